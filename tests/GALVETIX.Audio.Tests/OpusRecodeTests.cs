using System;
using System.Linq;
using System.Reflection;
using Xunit;

namespace GALVETIX.Audio.Tests
{
	public class OpusRecodeTests
	{
		[Fact]
		public void CatalogueFindsCodecsAndFollowsConfig()
		{
			// The id and the enum give the very same instance, not an equal copy.
			Assert.Same(AudioCodecInfo.GetCodec(AudioCodecInfo.C_PCMA_CODEC), AudioCodecInfo.GetCodec(AudioCodecs.ALaw));
			Assert.Same(AudioCodecInfo.DefaultSip, AudioCodecInfo.GetCodec(AudioCodecs.uLaw));
			Assert.Null(AudioCodecInfo.GetCodec(99));
			// Lists compare in order, so the order of the ids is part of what is tested.
			Assert.Equal(new byte[] { 0, 8, 115, 18 }, AudioCodecInfo.SipCodecs.Select(c => c.Id));
			Assert.Equal(new byte[] { 0, 8, 121, 122 }, AudioCodecInfo.StoreCodecs.Select(c => c.Id));
			// InnerCodecs is AllCodecs in the same order with only ACELP left out.
			Assert.Equal(AudioCodecInfo.AllCodecs.Where(c => c.Id != AudioCodecInfo.C_ACELP_CODEC), AudioCodecInfo.InnerCodecs);

			// A rate between catalogue rates rounds down: 11025 gives 8 kHz, 32000 gives 22 kHz;
			// 96000 gives the top, 48 kHz.
			Assert.Same(AudioCodecInfo.PCM8k, AudioCodecInfo.GetBestPcmCodec(11025));
			Assert.Same(AudioCodecInfo.PCM22k, AudioCodecInfo.GetBestPcmCodec(32000));
			Assert.Same(AudioCodecInfo.PCM48k, AudioCodecInfo.GetBestPcmCodec(96000));
			Assert.Same(AudioCodecInfo.Opus, AudioCodecInfo.GetBestOpusCodec(11025));
			Assert.Same(AudioCodecInfo.OpusWb, AudioCodecInfo.GetBestOpusCodec(44100));
			Assert.Same(AudioCodecInfo.OpusFb, AudioCodecInfo.GetBestOpusCodec(48000));

			// Network and StoreFile are looked up from AudioConfig once, then kept
			var network = AudioConfig.DefaultAudioCodecID;
			var store = AudioConfig.StoreAuduioCodecID;
			// StoreFile's cache has no public reset, so it is cleared through the private static
			// field.
			var storeCache = typeof(AudioCodecInfo).GetField("m_codecStore", BindingFlags.NonPublic | BindingFlags.Static);
			try
			{
				AudioConfig.DefaultAudioCodecID = AudioCodecInfo.C_G729_CODEC;
				// Setting Network to null clears its cache; the next read takes the config, and a
				// later config change is not seen.
				AudioCodecInfo.Network = null;
				Assert.Equal(AudioCodecInfo.C_G729_CODEC, AudioCodecInfo.Network.Id);
				AudioConfig.DefaultAudioCodecID = AudioCodecInfo.C_PCMU_CODEC;
				Assert.Equal(AudioCodecInfo.C_G729_CODEC, AudioCodecInfo.Network.Id);

				AudioConfig.StoreAuduioCodecID = AudioCodecInfo.C_PCM_CODEC_16000;
				storeCache.SetValue(null, null);
				Assert.Same(AudioCodecInfo.PCM16k, AudioCodecInfo.StoreFile);
				// An unknown store id falls back to StoreMemory.
				AudioConfig.StoreAuduioCodecID = 99;
				storeCache.SetValue(null, null);
				Assert.Same(AudioCodecInfo.StoreMemory, AudioCodecInfo.StoreFile);
			}
			finally
			{
				// Config and both caches are put back so other tests see the defaults.
				AudioConfig.DefaultAudioCodecID = network;
				AudioConfig.StoreAuduioCodecID = store;
				AudioCodecInfo.Network = null;
				storeCache.SetValue(null, null);
			}
		}

		private static T Managed<T>(string name, AudioCodecInfo codec)
		{
			// The managed Opus types are built by name; true makes a missing type throw, and the
			// constructor takes the codec.
			var type = typeof(AudioCodecInfo).Assembly.GetType("GALVETIX.Audio.Opus.Managed." + name, true);
			return (T)Activator.CreateInstance(type, codec);
		}

		[Theory]
		[InlineData(8000)]
		[InlineData(16000)]
		[InlineData(48000)]
		public void OpusNativeAndManagedCodePacketsOfTheFrameTime(int rate)
		{
			var codec = AudioCodecInfo.GetBestOpusCodec(rate);
			var encoder = codec.GetEncoder();
			var decoder = codec.GetDecoder();
			try
			{
				// libopus0 is reached through GALVETIX.Audio.dll.config: GetEncoder/GetDecoder take the native path
				Assert.Equal("GALVETIX.Audio.Opus.Native.AudioEncoderOpus", encoder.GetType().FullName);
				Assert.Equal("GALVETIX.Audio.Opus.Native.AudioDecoderOpus", decoder.GetType().FullName);
				var encoders = new[] { encoder, Managed<AudioEncoder>("AudioEncoderOpus", codec) };
				var decoders = new[] { decoder, Managed<AudioDecoder>("AudioDecoderOpus", codec) };

				// 60 ms is one Opus frame; 100 ms is five 20 ms frames joined by the repacketizer
				foreach (var ms in new[] { 60, 100 })
				{
					var pcm = TestAudio.Tone(440, rate, ms);
					foreach (var e in encoders)
					{
						// Every encoder's packet must be decoded by both decoders, native and
						// managed alike.
						var packet = e.Encode(pcm);
						Assert.Equal(TimeSpan.FromMilliseconds(ms), codec.GetFrameTime(packet));
						foreach (var d in decoders)
						{
							var decoded = d.Decode(packet);
							// Decoding gives back as many bytes as were encoded.
							Assert.Equal(pcm.Length, decoded.Length);
							Assert.True(TestAudio.Level(decoded, 440, rate) > 3000);
						}
					}
				}
			}
			finally
			{
				encoder.Release();
				decoder.Release();
			}
		}

		[Fact]
		public void ChangeCodecCarriesToneThroughOpusAndG711()
		{
			// 120 ms at 16 kHz is 1920 samples, 3840 bytes.
			var info = new AudioDataInfo(AudioCodecInfo.PCM16k, TestAudio.Tone(1000, 16000, 120));
			info.ChangeCodec(AudioCodecInfo.OpusWb);
			Assert.Equal(TimeSpan.FromMilliseconds(120), AudioCodecInfo.OpusWb.GetFrameTime(info.Data));
			info.ChangeCodec(AudioCodecInfo.GetCodec(AudioCodecInfo.C_PCMU_CODEC));
			// PCMU at 8 kHz is one byte per sample: 120 × 8 = 960; as 16-bit PCM 8 kHz it is 1920
			// bytes.
			Assert.Equal(960, info.Data.Length);
			info.ChangeCodec(AudioCodecInfo.PCM8k);
			Assert.Equal(1920, info.Data.Length);
			// Bytes 400 to 1800 are taken, away from the ends where codec start-up and end effects
			// lie.
			Assert.InRange(TestAudio.Frequency(TestAudio.Slice(info.Data, 400, 1400), 8000), 960, 1040);

			var stereo = new AudioDataInfo(AudioCodecInfo.PCM8k, TestAudio.Tone(500, 8000, 100), TestAudio.Tone(1500, 8000, 100));
			stereo.ChangeCodec(AudioCodecInfo.GetCodec(AudioCodecInfo.C_PCMA_CODEC));
			// Stereo data lives only in DataLeft and DataRight; 100 ms of A-law is 800 bytes a
			// side.
			Assert.Null(stereo.Data);
			Assert.Equal(800, stereo.DataLeft.Length);
			Assert.Equal(800, stereo.DataRight.Length);
			stereo.ChangeCodec(AudioCodecInfo.PCM8k);
			Assert.InRange(TestAudio.Frequency(stereo.DataLeft, 8000), 480, 520);
			Assert.InRange(TestAudio.Frequency(stereo.DataRight, 8000), 1450, 1550);
		}

		[Fact]
		public void RecoderKeepsPartialFramesForNextCallAndResetForgetsThem()
		{
			var opus = AudioCodecInfo.OpusWb;
			using (var recoder = new AudioRecoder(opus))
			{
				// whole 20 ms frames go out, the rest waits
				Assert.Equal(TimeSpan.FromMilliseconds(40), opus.GetFrameTime(recoder.RecodePcm(16000, TestAudio.Tone(440, 16000, 50))));
				Assert.Equal(TimeSpan.FromMilliseconds(40), opus.GetFrameTime(recoder.RecodePcm(16000, TestAudio.Tone(440, 16000, 30))));
				// at most 120 ms a call
				Assert.Equal(TimeSpan.FromMilliseconds(120), opus.GetFrameTime(recoder.RecodePcm(16000, TestAudio.Tone(440, 16000, 200))));
				Assert.Equal(TimeSpan.FromMilliseconds(100), opus.GetFrameTime(recoder.RecodePcm(16000, TestAudio.Tone(440, 16000, 25))));
				Assert.Empty(recoder.RecodePcm(16000, TestAudio.Tone(440, 16000, 10)));
				recoder.Reset();
				// After Reset the 15 ms that waited are gone: 30 ms gives 20, not 40.
				Assert.Equal(TimeSpan.FromMilliseconds(20), opus.GetFrameTime(recoder.RecodePcm(16000, TestAudio.Tone(440, 16000, 30))));
			}

			var pcma = AudioCodecInfo.GetCodec(AudioCodecInfo.C_PCMA_CODEC);
			using (var recoder = new AudioRecoder(pcma))
			{
				// 25 ms gives one 20 ms frame of 160 A-law bytes; 5 ms waits.
				var alaw = recoder.RecodePcm(8000, TestAudio.Tone(440, 8000, 25));
				Assert.Equal(160, alaw.Length);
				// data of the codec itself passes as it is only when nothing waits
				Assert.Equal(160, recoder.Recode(pcma, alaw).Length);
				Assert.NotSame(alaw, recoder.Recode(pcma, alaw));
				recoder.Reset();
				Assert.Same(alaw, recoder.Recode(pcma, alaw));
				// Opus 48 kHz to A-law 8 kHz
				var encoder = AudioCodecInfo.OpusFb.GetEncoder();
				var decoder = pcma.GetDecoder();
				// 60 ms of Opus at 48 kHz becomes 480 A-law bytes, 960 bytes once decoded to
				// 16-bit PCM.
				var decoded = decoder.Decode(recoder.Recode(AudioCodecInfo.OpusFb, encoder.Encode(TestAudio.Tone(700, 48000, 60))));
				encoder.Release();
				decoder.Release();
				Assert.Equal(960, decoded.Length);
				Assert.InRange(TestAudio.Frequency(TestAudio.Slice(decoded, 320, 640), 8000), 650, 750);
			}
		}
	}
}
