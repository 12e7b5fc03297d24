using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace GALVETIX.Audio.Tests
{
	public class ToneDtmfTests
	{
		private static byte[] ToPcm(AudioDataInfo audio)
		{
			var decoder = audio.Codec.GetDecoder();
			var pcm = decoder.Decode(audio.Data);
			decoder.Release();
			return pcm;
		}

		/// <summary>Each digit: 100 ms of its DTMF tones, then 100 ms of silence (PCM 8 kHz).</summary>
		private static byte[] DtmfPcm(string digits)
		{
			var ms = new MemoryStream();
			foreach (char digit in digits)
			{
				var f = ToneGenerator.DTMFGetFrequences(digit);
				// 100 ms at 8 kHz is 1600 bytes, followed by 1600 bytes of silence.
				var tone = ToneGenerator.GenerateDualTone(f[0].Frequency, f[1].Frequency, 8000, 100, 50);
				ms.Write(tone, 0, tone.Length);
				ms.Write(new byte[1600], 0, 1600);
			}
			return ms.ToArray();
		}

		[Fact]
		public void GetAudioGivesSignalsAndPausesInStoreCodec()
		{
			// The first argument gives 50 ms of silence before the signals and the second 50 ms
			// after: 50 + 100 + 50 + 100 + 50 = 350 ms.
			var audio = ToneGenerator.GetAudio(50, 50, new List<ToneInfo.SignalInfo>
			{
				new ToneInfo.SignalInfo { Frequency1 = 697, Frequency2 = 1209, Duration = 100, Pause = 50 },
				new ToneInfo.SignalInfo { Frequency1 = 1000, Duration = 100 },
			});

			Assert.Same(AudioCodecInfo.StoreMemory, audio.Codec);
			Assert.Equal(AudioCodecInfo.C_PCMA_CODEC, audio.Codec.Id);
			// StoreMemory is A-law, one byte per sample: 350 ms × 8 = 2800 bytes.
			Assert.Equal(350 * 8, audio.Data.Length);

			var pcm = ToPcm(audio);
			Assert.True(TestAudio.Rms(TestAudio.Slice(pcm, 0, 800)) < 50);
			// Decoded PCM has 16 bytes per ms: 800 bytes is the leading 50 ms, 1600 bytes the 100
			// ms dual tone.
			var dual = TestAudio.Slice(pcm, 800, 1600);
			Assert.True(TestAudio.Level(dual, 697, 8000) > 1000);
			Assert.True(TestAudio.Level(dual, 1209, 8000) > 1000);
			Assert.True(TestAudio.Level(dual, 1000, 8000) < 200);
			Assert.True(TestAudio.Rms(TestAudio.Slice(pcm, 2400, 800)) < 50);
			Assert.InRange(TestAudio.Frequency(TestAudio.Slice(pcm, 3200, 1600), 8000), 980, 1020);
			Assert.True(TestAudio.Rms(TestAudio.Slice(pcm, 4800, 800)) < 50);

			// A 50 Hz frequency is refused with ArgumentException.
			Assert.Throws<ArgumentException>(() => ToneGenerator.GetAudio(0, 0, new List<ToneInfo.SignalInfo>
			{
				new ToneInfo.SignalInfo { Frequency1 = 50, Frequency2 = 1000, Duration = 100 },
			}));
		}

		[Fact]
		public void SingleAndDualToneFollowVolume()
		{
			var single = ToneGenerator.GenerateSingleTone(1000, 16000, 100, 50);
			Assert.Equal(3200, single.Length);
			// Volume 50 gives about half of full scale; volume 200 gives no more than 32767.
			Assert.InRange(TestAudio.Level(single, 1000, 16000), 16000, 16800);
			Assert.InRange(TestAudio.Level(ToneGenerator.GenerateSingleTone(1000, 8000, 100, 200), 1000, 8000), 32000, 32767);

			var dual = ToneGenerator.GenerateDualTone(770, 1336, 8000, 100, 80);
			Assert.Equal(1600, dual.Length);
			// At volume 80 it is the sum of the two tones that peaks between 25000 and 26300.
			Assert.InRange(TestAudio.Samples(dual).Max(s => Math.Abs((int)s)), 25000, 26300);
			Assert.True(TestAudio.Level(dual, 770, 8000) > 10000);
			Assert.True(TestAudio.Level(dual, 1336, 8000) > 10000);
		}

		[Fact]
		public void DtmfFrequencies()
		{
			Assert.Equal(new[] { 697f, 1633f }, ToneGenerator.DTMFGetFrequences('A').Select(t => t.Frequency));
			Assert.Null(ToneGenerator.DTMFGetFrequences('X'));
		}

		[Theory]
		[InlineData("123", "A", new[] { 441.6f, 489.8f })]
		[InlineData("123/123", "Long A", new[] { 441.6f, 489.8f })]
		[InlineData("123/456", "A/B", new[] { 441.6f, 489.8f, 602.6f, 691.8f })]
		[InlineData("0AB", null, null)]
		[InlineData("12", null, null)]
		[InlineData("123/456/789", null, null)]
		public void QuickCall1Parse(string capCode, string format, float[] frequencies)
		{
			// On failure the format is the empty string and the tone list null.
			bool ok = ToneGenerator.QuickCall1Parse(capCode, out string f, out List<ToneGenerator.Tone> tones);
			Assert.Equal(format != null, ok);
			Assert.Equal(format ?? string.Empty, f);
			Assert.Equal(frequencies, tones?.Select(t => t.Frequency));
		}

		[Theory]
		[InlineData("123", "A-B", new[] { 368.5f, 389.0f })]
		[InlineData("B423", "A-B", new[] { 368.5f, 669.9f })]
		[InlineData("111", "Long A", new[] { 349.0f })]
		[InlineData("K923", "A-B", new[] { 1185.2f, 378.6f })]
		[InlineData("L723", "A-B", new[] { 1185.2f, 389.0f })]
		[InlineData("T823", "A-B", new[] { 617.4f, 378.6f })]
		[InlineData("711", null, null)]
		[InlineData("X123", null, null)]
		[InlineData("123/456", null, null)]
		public void QuickCall2Parse(string capCode, string format, float[] frequencies)
		{
			bool ok = ToneGenerator.QuickCall2Parse(capCode, out string f, out List<ToneGenerator.Tone> tones);
			Assert.Equal(format != null, ok);
			Assert.Equal(format ?? string.Empty, f);
			Assert.Equal(frequencies, tones?.Select(t => t.Frequency));
		}

		[Theory]
		[InlineData(DTMFDecoder.DecoderModes.PCM)]
		[InlineData(DTMFDecoder.DecoderModes.DMR)]
		public void DecoderFindsDigitsOfToneGenerator(DTMFDecoder.DecoderModes mode)
		{
			using (var decoder = new DTMFDecoder(mode))
			{
				Assert.True(decoder.Init(8000));
				// Both modes must read the same digits from the generator's tones.
				Assert.Equal("159#", decoder.Decode(DtmfPcm("159#")));
			}
		}

		[Fact]
		public void DecodeAndCacheWaitsForHalfSecondOfSilence()
		{
			using (var decoder = new DTMFDecoder(DTMFDecoder.DecoderModes.PCM))
			{
				decoder.Init(8000);
				var tones = DtmfPcm("159#");
				// Fed in 20 ms pieces (320 bytes at 8 kHz); nothing is returned while tones still
				// arrive.
				for (int i = 0; i < tones.Length; i += 320)
				{
					Assert.Equal(string.Empty, decoder.DecodeAndCache(TestAudio.Slice(tones, i, 320)));
				}
				// the last tone ended 100 ms before the end of the data
				int silenceMs = 100;
				string digits = string.Empty;
				while (digits.Length == 0 && silenceMs < 2000)
				{
					digits = decoder.DecodeAndCache(new byte[320]);
					silenceMs += 20;
				}
				Assert.Equal("159#", digits);
				// The digits come out after 420 to 600 ms of silence, counting the 100 ms that
				// ended the data.
				Assert.InRange(silenceMs, 420, 600);
			}
		}

		[Fact]
		public void DecoderRefusesRateNotMultipleOf8000()
		{
			using (var decoder = new DTMFDecoder(DTMFDecoder.DecoderModes.PCM))
			{
				// 11025 is refused; 16000 is taken and SampleRate follows it.
				Assert.False(decoder.Init(11025));
				Assert.True(decoder.Init(16000));
				Assert.Equal(16000, decoder.SampleRate);
			}
		}
	}
}
