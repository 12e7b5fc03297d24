using System;
using Xunit;

namespace GALVETIX.Audio.Tests
{
	public class CodecTests
	{
		[Fact]
		public void FrameMathOfFixedSizeCodecAndOpus()
		{
			var pcma = AudioCodecInfo.GetCodec(AudioCodecInfo.C_PCMA_CODEC);
			// G.711 codes 1 byte per 8 kHz sample. So 60 ms is 480 coded bytes and 960 bytes of
			// 16-bit PCM.
			Assert.Equal(480, pcma.GetFrameSize(60));
			Assert.Equal(960, pcma.GetPcmFrameSize(60));
			Assert.Equal(TimeSpan.FromMilliseconds(60), pcma.GetFrameTime(480));
			Assert.Equal(480u, pcma.GetTimestamp(60));
			// Timestamps count samples: 44100 × 0.02 s = 882. One hour is 44100 × 3600 =
			// 158760000, which fits in a uint.
			Assert.Equal(882u, AudioCodecInfo.PCM44k.GetTimestamp(20));
			Assert.Equal(44100u * 3600, AudioCodecInfo.PCM44k.GetTimestamp(TimeSpan.FromHours(1)));

			var opus = AudioCodecInfo.OpusWb;
			// Opus has no fixed frame size, so this gives 0. Its PCM side is 16 kHz, so 60 ms is
			// 1920 bytes, while the timestamp advances 2880, which is 48 kHz.
			Assert.Equal(0, opus.GetFrameSize(60));
			Assert.Equal(1920, opus.GetPcmFrameSize(60));
			Assert.Equal(2880u, opus.GetTimestamp(60));
			Assert.Equal(AudioCodecInfo.C_OPUS_CODEC, opus.PayloadType);
		}

		[Theory]
		[InlineData(AudioCodecInfo.C_PCMA_CODEC)]
		[InlineData(AudioCodecInfo.C_PCMU_CODEC)]
		public void G711RoundTripKeepsTone(byte id)
		{
			var codec = AudioCodecInfo.GetCodec(id);
			var pcm = TestAudio.Tone(1000, 8000, 60);
			byte[] coded;
			var decoded = TestAudio.RoundTrip(codec, pcm, out coded);

			Assert.Equal(480, coded.Length);
			Assert.Equal(pcm.Length, decoded.Length);
			var a = TestAudio.Samples(pcm);
			var b = TestAudio.Samples(decoded);
			for (int i = 0; i < a.Length; i++)
			{
				// ±300 is the allowed G.711 quantisation error per 16-bit sample at this level.
				Assert.InRange(b[i] - a[i], -300, 300);
			}
		}

		[Fact]
		public void ReleaseReturnsCoderToPool()
		{
			// The pool hands out its oldest coder first: other tests may have left some before this one.
			var codec = AudioCodecInfo.GetCodec(AudioCodecInfo.C_PCMA_CODEC);
			var encoder = codec.GetEncoder();
			encoder.Release();
			var encoders = new System.Collections.Generic.List<AudioEncoder>();
			// The loop stops at the released encoder or after 100 tries, so a broken pool fails
			// the assertion instead of looping forever. Every coder drawn is released again below.
			do { encoders.Add(codec.GetEncoder()); } while (encoders[encoders.Count - 1] != encoder && encoders.Count < 100);
			Assert.Same(encoder, encoders[encoders.Count - 1]);
			encoders.ForEach(e => e.Release());

			var decoder = codec.GetDecoder();
			decoder.Release();
			var decoders = new System.Collections.Generic.List<AudioDecoder>();
			do { decoders.Add(codec.GetDecoder()); } while (decoders[decoders.Count - 1] != decoder && decoders.Count < 100);
			Assert.Same(decoder, decoders[decoders.Count - 1]);
			decoders.ForEach(d => d.Release());
		}

		[Fact]
		public void RecoderFromPcm8kToPcmaAndBackToPcm16kKeepsFrequency()
		{
			var pcma = AudioCodecInfo.GetCodec(AudioCodecInfo.C_PCMA_CODEC);
			using (var toPcma = new AudioRecoder(pcma))
			using (var toPcm16 = new AudioRecoder(AudioCodecInfo.PCM16k))
			{
				var alaw = toPcma.Recode(AudioCodecInfo.PCM8k, TestAudio.Tone(700, 8000, 200));
				// 200 ms at 8 kHz is 1600 A-law bytes.
				Assert.Equal(1600, alaw.Length);
				var pcm = toPcm16.Recode(pcma, alaw);
				// The ideal length at 16 kHz is 6400 bytes. The range and slice allow for
				// resampler delay at the edges.
				Assert.InRange(pcm.Length, 6000, 6400);
				Assert.InRange(TestAudio.Frequency(TestAudio.Slice(pcm, 1000, 4000), 16000), 680, 720);
			}
		}
	}
}
