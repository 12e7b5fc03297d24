using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using GALVETIX.Audio.Filters;
using Xunit;

namespace GALVETIX.Audio.Tests
{
	public class FilterTests
	{
		/// <summary>Share of a tone's amplitude left after the filter (second half, past the transient).</summary>
		private static double Pass(IAudioFilter filter, double frequency, int sampleRate)
		{
			// At 8 kHz the 400 ms tone is 3200 samples (6400 bytes), so the measured second half
			// is the last 200 ms, past the filter's start-up transient.
			var pcm = TestAudio.Tone(frequency, sampleRate, 400);
			filter.Filter(sampleRate, pcm);
			// Dividing by 8000, the tone's default amplitude, makes 1.0 an unchanged tone and 0.15
			// a drop to 15 %.
			return TestAudio.Level(TestAudio.Slice(pcm, pcm.Length / 2, pcm.Length / 2), frequency, sampleRate) / 8000;
		}

		/// <summary>
		/// Gives either filter type with a setter for both bounds, so each theory runs the same
		/// steps on both.
		/// </summary>
		private static IAudioFilter Range(bool butterworth, out Action<int, int> set)
		{
			if (butterworth)
			{
				var b = new AudioFilterRangeButterworth();
				set = (min, max) => { b.FrequenceMin = min; b.FrequenceMax = max; };
				return b;
			}
			var q = new AudioFilterRange();
			set = (min, max) => { q.FrequenceMin = min; q.FrequenceMax = max; };
			return q;
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void RangeFilterKeepsVoiceBandAt8And16kHz(bool butterworth)
		{
			// One instance serves both rates, so the second pass only holds if the 16 kHz call
			// rebuilds what the 8 kHz call set up.
			var filter = Range(butterworth, out var set);
			set(300, 3400);
			// one filter for both rates: the rate change must rebuild it
			foreach (int rate in new[] { 8000, 16000 })
			{
				Assert.InRange(Pass(filter, 100, rate), 0, 0.15);
				Assert.InRange(Pass(filter, 1000, rate), 0.95, 1.02);
				// 3800 Hz is only 400 Hz above the top bound, so only a mild drop is required.
				Assert.InRange(Pass(filter, 3800, rate), 0, 0.65);
			}
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void RangeFilterFollowsNewBoundsAndZeroTurnsASideOff(bool butterworth)
		{
			var filter = Range(butterworth, out var set);
			set(300, 0);
			// With the upper bound at zero, 6000 Hz at 16 kHz must pass almost whole.
			Assert.InRange(Pass(filter, 100, 16000), 0, 0.15);
			Assert.InRange(Pass(filter, 6000, 16000), 0.95, 1.02);
			set(0, 2000);
			// With the lower bound at zero, 100 Hz now passes, while 3000 Hz above the 2000 Hz
			// bound falls to half or less.
			Assert.InRange(Pass(filter, 100, 16000), 0.95, 1.02);
			Assert.InRange(Pass(filter, 3000, 16000), 0, 0.5);
		}

		/// <summary>Adds steady white-ish noise of the RMS to the data.</summary>
		private static byte[] Noisy(byte[] pcm, double rms, int seed)
		{
			var random = new Random(seed);
			var s = TestAudio.Samples(pcm);
			for (int i = 0; i < s.Length; i++)
			{
				double n = 0;
				// Twelve uniform draws minus 6 have mean 0 and variance 12 × 1/12 = 1, so rms × (n
				// - 6) is roughly Gaussian with the asked RMS.
				for (int j = 0; j < 12; j++)
				{
					n += random.NextDouble();
				}
				// Clamped before the cast so a loud tone plus noise saturates instead of wrapping
				// round.
				s[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, s[i] + rms * (n - 6)));
			}
			// The noisy samples are written back over the input array, which is also returned.
			Buffer.BlockCopy(s, 0, pcm, 0, pcm.Length);
			return pcm;
		}

		/// <summary>Filters the data in 20 ms pieces, as a stream arrives.</summary>
		private static byte[] FilterStream(IAudioFilter filter, int sampleRate, byte[] pcm)
		{
			// rate / 25 bytes is rate / 50 samples of 2 bytes, i.e. 20 ms: 320 bytes at 8 kHz, 640
			// at 16 kHz.
			int piece = sampleRate / 25;
			for (int i = 0; i < pcm.Length; i += piece)
			{
				// The last piece may be shorter than 20 ms.
				var p = TestAudio.Slice(pcm, i, Math.Min(piece, pcm.Length - i));
				filter.Filter(sampleRate, p);
				Buffer.BlockCopy(p, 0, pcm, i, p.Length);
			}
			return pcm;
		}

		private static byte[] SecondHalf(byte[] pcm)
		{
			return TestAudio.Slice(pcm, pcm.Length / 2, pcm.Length / 2);
		}

		[Theory]
		[InlineData(8000)]
		[InlineData(16000)]
		public void NoiseReductionLowersSteadyNoiseAndKeepsTone(int rate)
		{
			using (var nr = new AudioNoiceReduction())
			{
				nr.Initialize(2);
				// rate * 4 bytes is 2 s of noise; the same instance then filters the tone, so what
				// it learnt from the noise carries over.
				var noise = FilterStream(nr, rate, Noisy(new byte[rate * 4], 1000, 1));
				var tone = FilterStream(nr, rate, Noisy(TestAudio.Tone(1000, rate, 2000, 4000), 1000, 2));
				Assert.InRange(TestAudio.Rms(SecondHalf(noise)), 0, 500);
				// The tone has amplitude 4000; it must stay between 3600 and 4100 while noise of
				// RMS 1000 drops to 500 or less.
				Assert.InRange(TestAudio.Level(SecondHalf(tone), 1000, rate), 3600, 4100);
			}
		}

		[Fact]
		public void NoiseReductionLevelZeroLeavesDataAndRateChangeStartsAnew()
		{
			using (var nr = new AudioNoiceReduction())
			using (var fresh = new AudioNoiceReduction())
			{
				nr.Initialize(1);
				// Leaves 8 kHz state in the reducer; at 16 kHz it must then give exactly what a
				// fresh one gives.
				FilterStream(nr, 8000, Noisy(TestAudio.Tone(1000, 8000, 500), 1000, 3));
				var pcm = Noisy(TestAudio.Tone(1000, 16000, 200), 1000, 4);
				var expected = (byte[])pcm.Clone();
				fresh.Initialize(1);
				nr.Filter(16000, pcm);
				fresh.Filter(16000, expected);
				Assert.Equal(expected, pcm);

				// Level zero must leave the data byte for byte as it was.
				nr.Initialize(0);
				expected = (byte[])pcm.Clone();
				nr.Filter(16000, pcm);
				Assert.Equal(expected, pcm);
			}
		}

		/// <summary>Speech-like sound: syllables of 200 ms (glottal pulses at a rising pitch through a formant), 100 ms silence between.</summary>
		private static byte[] Voiced(int rate, int ms)
		{
			var s = new short[rate * ms / 1000];
			// Two-pole resonator at 600 Hz with pole radius 0.97; a = 2 × 0.97 × cos(ω), the
			// second coefficient is 0.97².
			double y1 = 0, y2 = 0, phase = 0, a = 2 * 0.97 * Math.Cos(2 * Math.PI * 600 / rate);
			for (int i = 0; i < s.Length; i++)
			{
				// t is the place within the 300 ms cycle: the first 200 ms are a syllable, the
				// last 100 ms silence.
				double t = (double)i / rate % 0.3;
				// Pitch rises from 100 Hz to 140 Hz (100 + 200 × 0.2) over a syllable; a pulse of
				// 3000 fires each time the phase passes 1.
				phase += (100 + 200 * t) / rate;
				double y = (phase >= 1 && t < 0.2 ? 3000 : 0) + a * y1 - 0.97 * 0.97 * y2;
				phase -= Math.Floor(phase);
				y2 = y1;
				y1 = y;
				s[i] = (short)y;
			}
			var ret = new byte[s.Length * 2];
			Buffer.BlockCopy(s, 0, ret, 0, ret.Length);
			return ret;
		}

		[Fact]
		public void VoiceDetectorFindsVoicedSyllablesNotSilence()
		{
			using (var vad = new AudioVoiceDetector(8000))
			{
				var voiced = Voiced(8000, 3000);
				int syllableFrames = 0, detected = 0;
				// 150 frames of 320 bytes (160 samples, 20 ms at 8 kHz) cover the 3000 ms; 15
				// frames make one 300 ms cycle.
				for (int f = 0; f < 150; f++)
				{
					bool voice = vad.Detect(TestAudio.Slice(voiced, f * 320, 320));
					// Frames 0-9 of a cycle are the syllable; frame 10 is not checked, as the
					// resonator's ring-out falls in it; frames 11-14 must read as silence.
					if (f % 15 < 10)
					{
						syllableFrames++;
						detected += voice ? 1 : 0;
					}
					else if (f % 15 > 10)
					{
						Assert.False(voice, "pause " + f);
					}
				}
				// At least 70 % of syllable frames must be found.
				Assert.InRange(detected, syllableFrames * 7 / 10, syllableFrames);
				// Zero frames, null and empty input must never count as voice.
				Assert.DoesNotContain(true, Enumerable.Range(0, 20).Select(i => vad.Detect(new byte[320])));
				Assert.False(vad.Detect(null));
				Assert.False(vad.Detect(new byte[0]));
			}
		}

		[Fact]
		public void MixerRunsChannelThroughVoiceDetectionGainControlAndNoiseReduction()
		{
			var codec = AudioCodecInfo.PCM16k;
			// channel 1 speaks over steady noise, channel 2 sends silence, channel 3 listens
			var voiced = Voiced(16000, 10000);
			var speech = Noisy((byte[])voiced.Clone(), 1000, 5);
			var got = new List<AudioDataEventArgs>();
			int offset = 0;
			using (var mixer = new AudioMixerPlayer(codec) { UseVoiceDetection = true, NoiceReduction = 2, GainControl = 24 })
			{
				mixer.OpenChannel(1, null);
				mixer.OpenChannel(2, null);
				mixer.OpenChannel(3, (s, e) =>
				{
					// one frame fed per frame mixed: the queues never overflow however slow the machine
					lock (got)
					{
						got.Add(e);
						int frame = e.Data.Length;
						// Once the speech runs out no more frames are fed.
						if (offset + frame <= speech.Length)
						{
							mixer.WriteChannel(1, codec, TestAudio.Slice(speech, offset, frame));
							mixer.WriteChannel(2, codec, new byte[frame]);
							offset += frame;
						}
					}
				});
				mixer.Start();
				var sw = Stopwatch.StartNew();
				// 16000 × 2 × 3 bytes is 3 s of 16-bit audio at 16 kHz; the loop gives up after 30
				// s.
				while (sw.Elapsed.TotalSeconds < 30 && Volatile.Read(ref offset) < 16000 * 2 * 3)
				{
					Thread.Sleep(50);
				}
				mixer.Stop();
			}

			List<AudioDataEventArgs> last;
			lock (got)
			{
				Assert.True(offset >= 16000 * 2 * 3, "mixer fed " + offset + " bytes");
				last = got.Skip(got.Count - 20).ToList();
			}
			// Channel 2 sends only zeros: it counts as active but never as voice.
			Assert.All(last, e => Assert.Equal(new uint[] { 1 }, e.VoiceSsrc));
			Assert.All(last, e => Assert.Contains(2u, e.ActiveSsrc));
			var output = last.SelectMany(e => e.Data).ToArray();
			// Each window is 1280 bytes (40 ms at 16 kHz) and starts 640 bytes after the last, so
			// neighbours overlap by half.
			var windows = Enumerable.Range(0, output.Length / 640 - 1).Select(i => TestAudio.Rms(TestAudio.Slice(output, i * 640, 1280))).ToList();
			// the pauses between syllables held only noise: lowered; the syllables pass
			Assert.InRange(windows.Min(), 0, 500);
			// Output RMS must reach 60 % of the clean signal's RMS over the same length, so the
			// syllables are not suppressed with the noise.
			Assert.True(TestAudio.Rms(output) > 0.6 * TestAudio.Rms(TestAudio.Slice(voiced, 0, output.Length)));
		}
	}
}
