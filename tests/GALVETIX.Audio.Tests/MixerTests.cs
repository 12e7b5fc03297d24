using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace GALVETIX.Audio.Tests
{
	public class MixerTests
	{
		private const int C_TIMEOUT_MS = 30000;
		private static readonly double[] C_TONES = { 500, 1000, 1500 };

		/// <summary>Polls the condition until it holds or the time-out passes.</summary>
		private static bool Until(Func<bool> condition)
		{
			var sw = Stopwatch.StartNew();
			while (!condition())
			{
				if (sw.ElapsedMilliseconds > C_TIMEOUT_MS)
				{
					return false;
				}
				Thread.Sleep(5);
			}
			return true;
		}

		/// <summary>Notes which of the test tones each mix a mixer hands out holds.</summary>
		private class Listener
		{
			private readonly List<bool[]> m_heard = new List<bool[]>();

			public void Handler(object sender, AudioDataEventArgs e)
			{
				// Decoder comes from the codec's pool and goes back with Release; the mix is 8 kHz
				// PCMU.
				var decoder = e.Codec.GetDecoder();
				var pcm = decoder.Decode(e.Data);
				decoder.Release();
				lock (m_heard)
				{
					// One flag per tone in C_TONES order; a flag is set when the level passes
					// 2000, a quarter of the written amplitude.
					m_heard.Add(C_TONES.Select(f => TestAudio.Level(pcm, f, 8000) > 2000).ToArray());
				}
			}

			/// <summary>A mix held exactly the tones of the sources (1-based).</summary>
			public bool Got(params int[] sources)
			{
				// The mix must hold exactly these tones: an extra tone makes it not count.
				var expected = C_TONES.Select((f, i) => sources.Contains(i + 1)).ToArray();
				lock (m_heard)
				{
					return m_heard.Any(h => h.SequenceEqual(expected));
				}
			}

			/// <summary>No mix so far held the tone of the source (1-based).</summary>
			public bool NeverHeard(int source)
			{
				lock (m_heard)
				{
					return m_heard.All(h => !h[source - 1]);
				}
			}
		}

		[Fact]
		public void MixAudioHoldsBothTonesAndExtractChannelSplitsStereo()
		{
			var a = TestAudio.Tone(500, 8000, 60);
			var b = TestAudio.Tone(1000, 8000, 60);
			var mix = AudioMixer.MixAudio(a.Length, a, b);
			// Both tones keep about their amplitude of 8000, so MixAudio adds without scaling
			// down; the peak sum of 16000 fits a short.
			Assert.InRange(TestAudio.Level(mix, 500, 8000), 7500, 8500);
			Assert.InRange(TestAudio.Level(mix, 1000, 8000), 7500, 8500);

			// Interleaved stereo: each 2-byte left sample at i × 2, the right one right after it.
			var stereo = new byte[a.Length * 2];
			for (int i = 0; i < a.Length; i += 2)
			{
				Buffer.BlockCopy(a, i, stereo, i * 2, 2);
				Buffer.BlockCopy(b, i, stereo, i * 2 + 2, 2);
			}
			Assert.Equal(a, AudioMixer.ExtractChannel(stereo, 2, 0));
			Assert.Equal(b, AudioMixer.ExtractChannel(stereo, 2, 1));
		}

		[Fact]
		public void ProcessorMixesChannelsAsDataArrives()
		{
			var pcmu = AudioCodecInfo.GetCodec(AudioCodecInfo.C_PCMU_CODEC);
			var all = new Listener();
			var one = new Listener();
			var two = new Listener();
			using (var mixer = new AudioMixerProcessor(pcmu))
			{
				mixer.Data += all.Handler;
				mixer.OpenChannel(1, one.Handler);
				mixer.OpenChannel(2, two.Handler);
				mixer.Start();

				// 20 ms frames of each source in real time, as RTP brings them
				var tone1 = TestAudio.Tone(C_TONES[0], 8000, 20);
				var tone2 = TestAudio.Tone(C_TONES[1], 8000, 20);
				var sw = Stopwatch.StartNew();
				for (int frame = 0; sw.ElapsedMilliseconds < C_TIMEOUT_MS; frame++)
				{
					Until(() => sw.ElapsedMilliseconds >= frame * 20);
					mixer.WriteChannel(1, AudioCodecInfo.PCM8k, tone1);
					mixer.WriteChannel(2, AudioCodecInfo.PCM8k, tone2);
					// Each channel's listener hears every other source but never its own: one
					// hears 2, two hears 1.
					if (all.Got(1, 2) && one.Got(2) && two.Got(1))
					{
						break;
					}
				}

				// after a pause of more than six frames the first frame written is mixed, not dropped
				long resume = sw.ElapsedMilliseconds + AudioConfig.FrameSizeMs * 10;
				Until(() => sw.ElapsedMilliseconds >= resume);
				mixer.WriteChannel(1, AudioCodecInfo.PCM8k, TestAudio.Tone(C_TONES[2], 8000, AudioConfig.FrameSizeMs));
			}
			Assert.True(all.Got(1, 2) && one.Got(2) && two.Got(1));
			// A mix holding only tone 3 shows the frame after the pause was mixed.
			Assert.True(all.Got(3));
			Assert.True(one.NeverHeard(1));
			Assert.True(two.NeverHeard(2));
		}

		[Fact]
		public void ProcessorNumbersEachFrameOnceWhenChannelsWriteFromTwoThreads()
		{
			var all = new Listener();
			var seqNumbers = new List<ushort>();
			using (var mixer = new AudioMixerProcessor(AudioCodecInfo.GetCodec(AudioCodecInfo.C_PCMU_CODEC)))
			{
				mixer.Data += all.Handler;
				mixer.Data += (s, e) => { lock (seqNumbers) seqNumbers.Add(e.SeqNumber); };
				mixer.OpenChannel(1, null);
				mixer.OpenChannel(2, null);
				mixer.Start();

				// each source on its own thread, both writing a frame as each frame begins
				var sw = Stopwatch.StartNew();
				// Both writers pass the barrier together, so WriteChannel runs on two threads at
				// about the same moment.
				var together = new Barrier(2);
				var writers = new uint[] { 1, 2 }.Select(ssrc => new Thread(() =>
				{
					var tone = TestAudio.Tone(C_TONES[ssrc - 1], 8000, AudioConfig.FrameSizeMs);
					for (int frame = 0; frame < 30; frame++)
					{
						Until(() => sw.ElapsedMilliseconds >= frame * AudioConfig.FrameSizeMs);
						together.SignalAndWait();
						mixer.WriteChannel(ssrc, AudioCodecInfo.PCM8k, tone);
					}
				})).ToList();
				writers.ForEach(w => w.Start());
				writers.ForEach(w => w.Join());
			}
			Assert.True(all.Got(1, 2));
			for (int i = 1; i < seqNumbers.Count; i++)
			{
				// Numbers must rise by exactly one per frame: none repeated, none skipped.
				Assert.Equal(seqNumbers[i - 1] + 1, seqNumbers[i]);
			}
		}

		[Fact]
		public void PlayerMixesChannelsOnItsOwnClock()
		{
			var all = new Listener();
			var one = new Listener();
			var two = new Listener();
			using (var mixer = new AudioMixerPlayer(AudioCodecInfo.GetCodec(AudioCodecInfo.C_PCMU_CODEC)))
			{
				mixer.Data += all.Handler;
				mixer.OpenChannel(1, one.Handler);
				mixer.OpenChannel(2, two.Handler);
				mixer.Start();
				// 2000 ms is written at once; the player takes it out at its own frame rate.
				mixer.WriteChannel(1, AudioCodecInfo.PCM8k, TestAudio.Tone(C_TONES[0], 8000, 2000));
				mixer.WriteChannel(2, AudioCodecInfo.PCM8k, TestAudio.Tone(C_TONES[1], 8000, 2000));

				Assert.True(Until(() => all.Got(1, 2) && one.Got(2) && two.Got(1)));
			}
			Assert.True(one.NeverHeard(1));
			Assert.True(two.NeverHeard(2));
		}

		[Fact]
		public void PlayerKeepsMixingWhileChannelsCloseOnAnotherThread()
		{
			var all = new Listener();
			using (var mixer = new AudioMixerPlayer(AudioCodecInfo.GetCodec(AudioCodecInfo.C_PCMU_CODEC)))
			{
				mixer.Data += all.Handler;
				mixer.OpenChannel(1, null);
				mixer.Start();

				// a listener channel comes and goes on this thread while the mixer's task mixes
				var sw = Stopwatch.StartNew();
				// Open and close race the mixing task for 2 s; channel 1 must still be mixed
				// afterwards.
				while (sw.ElapsedMilliseconds < 2000)
				{
					mixer.OpenChannel(2, (s, e) => { });
					mixer.CloseChannel(2);
				}
				mixer.WriteChannel(1, AudioCodecInfo.PCM8k, TestAudio.Tone(C_TONES[0], 8000, 2000));
				Assert.True(Until(() => all.Got(1)));
			}
		}

		[Fact]
		public void MuteChannelRemovesSourceFromListenersMix()
		{
			var all = new Listener();
			var two = new Listener();
			var three = new Listener();
			using (var mixer = new AudioMixerPlayer(AudioCodecInfo.GetCodec(AudioCodecInfo.C_PCMU_CODEC)))
			{
				mixer.Data += all.Handler;
				mixer.OpenChannel(1, null);
				mixer.OpenChannel(2, two.Handler);
				mixer.OpenChannel(3, three.Handler);
				// Listener 3 stops hearing source 1; with source 0 listener 2 hears no source at
				// all, as the asserts below show.
				mixer.MuteChannel(3, 1, true);
				mixer.MuteChannel(2, 0, true);
				mixer.Start();
				for (uint ssrc = 1; ssrc <= 3; ssrc++)
				{
					mixer.WriteChannel(ssrc, AudioCodecInfo.PCM8k, TestAudio.Tone(C_TONES[ssrc - 1], 8000, 2000));
				}

				// Muting only changes a listener's own mix: the common mix still holds all three
				// tones.
				Assert.True(Until(() => all.Got(1, 2, 3) && three.Got(2)));
				Assert.True(three.NeverHeard(1) && two.NeverHeard(1) && two.NeverHeard(3));

				// After unmuting, fresh data on both sources must reach listener 3 together.
				mixer.MuteChannel(3, 1, false);
				mixer.WriteChannel(1, AudioCodecInfo.PCM8k, TestAudio.Tone(C_TONES[0], 8000, 2000));
				mixer.WriteChannel(2, AudioCodecInfo.PCM8k, TestAudio.Tone(C_TONES[1], 8000, 2000));
				Assert.True(Until(() => three.Got(1, 2)));
			}
		}
	}
}
