using System;
using System.Linq;
using Xunit;

namespace GALVETIX.Audio.Tests
{
	public class VocoderSpeechTests
	{
		[Theory]
		[InlineData(AudioCodecInfo.C_G729_CODEC, 60)]
		[InlineData(AudioCodecInfo.C_ACELP_CODEC, 36)]
		public void VocoderRoundTripFollowsTone(byte id, int codedBytes)
		{
			var codec = AudioCodecInfo.GetCodec(id);
			var pcm = TestAudio.Tone(500, 8000, 60);
			byte[] coded;
			// For 60 ms of 8000 Hz 16-bit input (960 bytes), G.729 gives 60 bytes (six 10-byte
			// frames) and ACELP gives 36.
			var decoded = TestAudio.RoundTrip(codec, pcm, out coded);

			Assert.Equal(codedBytes, coded.Length);
			Assert.Equal(960, decoded.Length);
			Assert.InRange(TestAudio.Frequency(decoded, 8000), 480, 520);
			Assert.InRange(TestAudio.Level(decoded, 500, 8000), 6000, 10000);
			// the samples themselves follow the input, not just the tone
			var a = TestAudio.Samples(pcm);
			var b = TestAudio.Samples(decoded);
			double error = 0;
			for (int i = 0; i < a.Length; i++)
			{
				error += (double)(b[i] - a[i]) * (b[i] - a[i]);
			}
			// The round-trip RMS error must stay under a quarter of the input's RMS.
			Assert.True(Math.Sqrt(error / a.Length) < TestAudio.Rms(pcm) / 4);
		}

		[Fact]
		public void G729EncoderHoldsPartFrameUntilNextCallAndReleaseDropsIt()
		{
			var codec = AudioCodecInfo.GetCodec(AudioCodecInfo.C_G729_CODEC);
			var pcm = TestAudio.Tone(500, 8000, 20);
			var encoder = codec.GetEncoder();
			// 250 bytes fills one 160-byte frame and holds 90; adding 70 completes the second
			// frame.
			Assert.Equal(10, encoder.Encode(TestAudio.Slice(pcm, 0, 250)).Length);
			Assert.Equal(10, encoder.Encode(TestAudio.Slice(pcm, 250, 70)).Length);
			Assert.Empty(encoder.Encode(TestAudio.Slice(pcm, 0, 100)));
			encoder.Release();

			// A fresh encoder must not carry the 100 bytes left before Release.
			encoder = codec.GetEncoder();
			Assert.Empty(encoder.Encode(TestAudio.Slice(pcm, 0, 60)));
			encoder.Release();
		}

		[Fact]
		public void SynthesizerSpeaksWithEspeakVoicesIntoStoreCodec()
		{
			var voices = AudioSynthesizer.GetAllVoices().ToList();
			Assert.Contains("English (America)", voices);

			var store = AudioCodecInfo.StoreMemory;
			var plain = AudioSynthesizer.GenerateSpeech("one two three");
			var speech = AudioSynthesizer.GenerateSpeech("one two three", 100, 100);
			Assert.Same(store, speech.Codec);
			Assert.InRange(store.GetFrameTime(plain.Data).TotalSeconds, 0.8, 4);
			// The two 100 arguments add about 200 ms.
			Assert.InRange((store.GetFrameTime(speech.Data) - store.GetFrameTime(plain.Data)).TotalMilliseconds, 170, 230);

			var decoder = store.GetDecoder();
			var pcm = decoder.Decode(speech.Data);
			decoder.Release();
			// SampleRate*2/10 bytes is 100 ms of 16-bit audio.
			int pause = store.SampleRate * 2 / 10;
			Assert.InRange(TestAudio.Rms(TestAudio.Slice(pcm, 0, pause)), 0, 20);
			Assert.InRange(TestAudio.Rms(TestAudio.Slice(pcm, pause, pcm.Length - 2 * pause)), 300, 30000);

			var unknown = AudioSynthesizer.GenerateSpeech("one two three", 100, 100, "no such voice");
			var american = AudioSynthesizer.GenerateSpeech("one two three", 100, 100, "English (America)");
			// An unknown voice name gives the same output as the default voice.
			Assert.Equal(speech.Data, unknown.Data);
			Assert.NotEqual(speech.Data, american.Data);
		}
	}
}
