using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace GALVETIX.Audio.Tests
{
	public class AudioReaderTests
	{
		/// <summary>Writes a WAV file: format 1 (PCM 16 bit), 6 (A-law) or 7 (µ-law); G.711 files with an 18 byte fmt and a fact chunk.</summary>
		private static string WriteWav(short format, int channels, int rate, byte[] data)
		{
			// GetTempFileName leaves an empty file behind, and File.Create overwrites it. Every
			// caller must delete the path, as WithReader does.
			var path = Path.GetTempFileName();
			bool pcm = format == 1;
			// There are 2 bytes per sample for 16-bit PCM and 1 for G.711, times the channel
			// count. For example, stereo PCM at 16000 Hz has a block align of 4 and a byte rate of
			// 64000.
			int blockAlign = (pcm ? 2 : 1) * channels;
			using (var w = new BinaryWriter(File.Create(path)))
			{
				w.Write(Encoding.ASCII.GetBytes("RIFF"));
				w.Write(0);
				w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
				w.Write(pcm ? 16 : 18);
				w.Write(format);
				w.Write((short)channels);
				w.Write(rate);
				w.Write(rate * blockAlign);
				w.Write((short)blockAlign);
				w.Write((short)(pcm ? 16 : 8));
				if (!pcm)
				{
					// The zero extra-size field makes the fmt chunk 18 bytes. The fact value
					// counts samples per channel, so one second of mono G.711 gives 8000.
					w.Write((short)0);
					w.Write(Encoding.ASCII.GetBytes("fact"));
					w.Write(4);
					w.Write(data.Length / blockAlign);
				}
				w.Write(Encoding.ASCII.GetBytes("data"));
				w.Write(data.Length);
				w.Write(data);
			}
			return path;
		}

		private static byte[] Interleave(byte[] left, byte[] right)
		{
			var ret = new byte[left.Length * 2];
			// The index steps by 2 because samples are 16 bit. Each output frame of 4 bytes holds
			// the left sample, then the right. The right array must be at least as long as the
			// left.
			for (int i = 0; i < left.Length; i += 2)
			{
				Buffer.BlockCopy(left, i, ret, i * 2, 2);
				Buffer.BlockCopy(right, i, ret, i * 2 + 2, 2);
			}
			return ret;
		}

		private static void WithReader(string path, Action<AudioReader> action)
		{
			try
			{
				// The reader is disposed before the file is deleted. The finally block deletes the
				// file even when an assertion fails.
				using (var reader = new AudioReader(File.OpenRead(path)))
				{
					action(reader);
				}
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void StereoPcmFileGivesChannelsAndMonoMix()
		{
			var file = WriteWav(1, 2, 16000, Interleave(TestAudio.Tone(500, 16000, 2000), TestAudio.Tone(1500, 16000, 2000)));
			WithReader(file, reader =>
			{
				Assert.Equal(2, reader.ChannelCount);
				// 128000 data bytes at a byte rate of 64000 gives 2 seconds.
				Assert.Equal(TimeSpan.FromSeconds(2), reader.Duration);

				var right = reader.ReadChannel(AudioCodecInfo.PCM16k, 1);
				// One channel of 2 s at 16000 Hz is 32000 samples of 2 bytes each, so 64000 bytes.
				Assert.Equal(64000, right.Length);
				Assert.InRange(TestAudio.Frequency(right, 16000), 1480, 1520);

				var all = reader.ReadAllChannels(AudioCodecInfo.PCM16k);
				Assert.Equal(2, all.Length);
				Assert.InRange(TestAudio.Frequency(all[0], 16000), 490, 510);
				Assert.Equal(right, all[1]);

				AudioCodecInfo codec;
				var mono = reader.ReadPcmMono(out codec);
				Assert.Same(AudioCodecInfo.PCM16k, codec);
				Assert.Equal(64000, mono.Length);
				// The mix keeps both tones at a similar level, so each channel counts equally.
				Assert.InRange(TestAudio.Level(mono, 500, 16000), 7000, 9000);
				Assert.InRange(TestAudio.Level(mono, 1500, 16000), 7000, 9000);
			});
		}

		[Fact]
		public void ReadsSecondsAndConvertsToOtherCodecAndRate()
		{
			var pcm = TestAudio.Tone(400, 8000, 1000).Concat(TestAudio.Tone(800, 8000, 1000)).Concat(TestAudio.Tone(1200, 8000, 1000)).ToArray();
			WithReader(WriteWav(1, 1, 8000, pcm), reader =>
			{
				var second = reader.Read(AudioCodecInfo.PCM8k, 1, 1);
				// This reads 1 s starting at second 1, which is the 800 Hz part: 8000 samples × 2
				// bytes.
				Assert.Equal(16000, second.Length);
				Assert.InRange(TestAudio.Frequency(second, 8000), 790, 810);
				// reading stops at the end of the data
				var last = reader.Read(AudioCodecInfo.PCM8k, 2, 5);
				// Only 1 s is left after second 2, so 16000 bytes come back instead of 5 s.
				Assert.Equal(16000, last.Length);
				Assert.InRange(TestAudio.Frequency(last, 8000), 1190, 1210);

				var wide = reader.Read(AudioCodecInfo.PCM16k, 1, 1);
				// At 16 kHz the ideal length is 32000 bytes. The range and the slice from 2000 to
				// 28000 leave room for the resampler's edges.
				Assert.InRange(wide.Length, 31000, 32000);
				Assert.InRange(TestAudio.Frequency(TestAudio.Slice(wide, 2000, 28000), 16000), 790, 810);

				// encoded in frames of AudioConfig.FrameSizeMs, the last one filled up with silence
				var ulaw = AudioCodecInfo.GetCodec(AudioCodecInfo.C_PCMU_CODEC);
				var coded = reader.Read(ulaw, 1, 1);
				// At 60 ms, a frame is 480 bytes. 8000 / 480 gives 16 full frames, plus one padded
				// frame, for 8160 bytes.
				Assert.Equal((8000 / ulaw.GetFrameSize() + 1) * ulaw.GetFrameSize(), coded.Length);
				var decoder = ulaw.GetDecoder();
				var decoded = decoder.Decode(coded);
				// Release hands the decoder back to the codec's pool.
				decoder.Release();
				Assert.InRange(TestAudio.Frequency(TestAudio.Slice(decoded, 0, 16000), 8000), 790, 810);
			});
		}

		[Theory]
		[InlineData(6, AudioCodecInfo.C_PCMA_CODEC)]
		[InlineData(7, AudioCodecInfo.C_PCMU_CODEC)]
		public void G711FileDecodesToPcm(short format, byte codecId)
		{
			var encoder = AudioCodecInfo.GetCodec(codecId).GetEncoder();
			var data = encoder.Encode(TestAudio.Tone(1000, 8000, 1000));
			encoder.Release();
			WithReader(WriteWav(format, 1, 8000, data), reader =>
			{
				Assert.Equal(TimeSpan.FromSeconds(1), reader.Duration);
				AudioCodecInfo codec;
				var pcm = reader.ReadPcm(out codec);
				Assert.Same(AudioCodecInfo.PCM8k, codec);
				// G.711 decodes to 8 kHz PCM: 8000 samples × 2 bytes.
				Assert.Equal(16000, pcm.Length);
				Assert.InRange(TestAudio.Frequency(pcm, 8000), 990, 1010);
				Assert.InRange(TestAudio.Level(reader.Read(AudioCodecInfo.PCM16k), 1000, 16000), 7000, 9000);
			});
		}

		[Fact]
		public void PcmFileOfAnotherBitDepthIsRefused()
		{
			var path = WriteWav(1, 1, 8000, new byte[8000]);
			var bytes = File.ReadAllBytes(path);
			// In the 16-byte fmt header, block align sits at offset 32 and bits per sample at 34.
			// The high bytes are already 0, so this gives a consistent 8-bit mono header that must
			// be refused, not misread.
			bytes[32] = 1; // block align
			bytes[34] = 8; // bits per sample
			File.WriteAllBytes(path, bytes);
			try
			{
				using (var stream = File.OpenRead(path))
				{
					Assert.Equal("Unsupported file format", Assert.Throws<Exception>(() => new AudioReader(stream)).Message);
				}
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void FileThatIsNotRiffWaveIsRefused()
		{
			// The first head is RIFF but not WAVE, and the second is not RIFF at all. Both must
			// fail as invalid, not as unsupported.
			foreach (var head in new[] { "RIFF\0\0\0\0AVI LIST", "ID3\u0004 some mp3 data" })
			{
				var path = Path.GetTempFileName();
				File.WriteAllBytes(path, Encoding.ASCII.GetBytes(head));
				try
				{
					using (var stream = File.OpenRead(path))
					{
						Assert.Equal("Invalid file format", Assert.Throws<Exception>(() => new AudioReader(stream)).Message);
					}
				}
				finally
				{
					File.Delete(path);
				}
			}
		}
	}
}
