using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace GALVETIX.Audio.Tests
{
	/// <summary>AudioConfig on files in its config folder (/usr/share/&lt;company&gt; on Mono); each test restores AudioConfig and removes the folder.</summary>
	public class ConfigTests : IDisposable
	{
		/// <summary>
		/// Each test instance gets its own folder, so config files never carry over between tests.
		/// </summary>
		private readonly string m_company = "GALVETIX.Tests." + Guid.NewGuid().ToString("N");
		/// <summary>
		/// Init sets AudioConfig's static fields. Every non-const private static is saved here and
		/// written back in Dispose, so later tests see the earlier values. Const fields are skipped
		/// because they cannot be set.
		/// </summary>
		private readonly FieldInfo[] m_fields = typeof(AudioConfig).GetFields(BindingFlags.NonPublic | BindingFlags.Static).Where(f => !f.IsLiteral).ToArray();
		private readonly object[] m_saved;

		public ConfigTests()
		{
			m_saved = m_fields.Select(f => f.GetValue(null)).ToArray();
		}

		public void Dispose()
		{
			for (int i = 0; i < m_fields.Length; i++)
			{
				m_fields[i].SetValue(null, m_saved[i]);
			}
			if (Directory.Exists(Folder))
			{
				Directory.Delete(Folder, true);
			}
		}

		private string Folder
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), m_company); }
		}

		private string Write(string name, params string[] lines)
		{
			Directory.CreateDirectory(Folder);
			var path = Path.Combine(Folder, name);
			File.WriteAllLines(path, lines);
			return path;
		}

		[Fact]
		public void InitWritesTemplateThenReadsChangedValues()
		{
			AudioConfig.Init(m_company);
			var file = Path.Combine(Folder, "Audio3.config");
			var template = File.ReadAllLines(file);
			// With no file present, Init writes a version 16 template and uses its defaults.
			Assert.Equal("Version = 16", template[0]);
			Assert.Contains("FrameSizeMS = 60", template);
			Assert.Contains("AMBE_TYPE = 0", template);
			Assert.Equal(60, AudioConfig.FrameSizeMs);

			Write("Audio3.config", "Version = 16", "FrameSizeMS = 100", "JitterMS = 200", "AudioCodec = 0", "NCSE = 3", "AGC = 2",
				"AMBE_TYPE = 1", "DVSI_DONGLES = COM6, COM8");
			AudioConfig.Init(m_company);
			Assert.Equal(100, AudioConfig.FrameSizeMs);
			Assert.Equal(200, AudioConfig.JitterMs);
			// AudioCodec 0 maps to the µ-law codec. Dongle names are split on commas, trimmed and
			// lowercased.
			Assert.Equal(AudioCodecInfo.C_PCMU_CODEC, AudioConfig.DefaultAudioCodecID);
			Assert.Equal(3, AudioConfig.NCSE);
			Assert.Equal(2, AudioConfig.AGC);
			Assert.False(AudioConfig.AmbeSoftwareCodec);
			Assert.True(AudioConfig.AmbeHardwareCodec);
			Assert.Equal(new[] { "com6", "com8" }, AudioConfig.DvsiDongles);
			// a file of the current version is left as it is
			Assert.Equal(8, File.ReadAllLines(file).Length);
		}

		[Fact]
		public void InitClampsValuesOutOfRange()
		{
			Write("Audio3.config", "Version = 16", "FrameSizeMS = 1000", "JitterMS = 135", "RecordSampleRate = 4000", "PlaybackSampleRate = 96000",
				"AudioCodec = 99", "NCSE = 9", "AGC = -2", "DVSI_DONGLES = Auto");
			AudioConfig.Init(m_company);
			// Frame size is clamped between 20 and 720. Jitter 135 becomes 130. The rates are
			// brought to 8000 and 48000, codec 99 falls back to 8 kHz PCM, NCSE is limited to 5
			// and AGC to 0, and "Auto" leaves no dongle list.
			Assert.Equal(720, AudioConfig.FrameSizeMs);
			Assert.Equal(130, AudioConfig.JitterMs);
			Assert.Equal(8000, AudioConfig.RecordSampleRate);
			Assert.Equal(48000, AudioConfig.PlaybackSampleRate);
			Assert.Equal(AudioCodecInfo.C_PCM_CODEC_8000, AudioConfig.DefaultAudioCodecID);
			Assert.Equal(5, AudioConfig.NCSE);
			Assert.Equal(0, AudioConfig.AGC);
			Assert.Null(AudioConfig.DvsiDongles);

			Write("Audio3.config", "Version = 16", "FrameSizeMS = 10");
			AudioConfig.Init(m_company);
			Assert.Equal(20, AudioConfig.FrameSizeMs);
		}

		[Fact]
		public void OldFileIsReadFromVersion4AndRewrittenWithItsValues()
		{
			var file = Write("Audio3.config", "Version = 3", "FrameSizeMS = 100");
			AudioConfig.Init(m_company);
			// A version 3 file is older than 4, so its values are ignored. Defaults apply and the
			// file is rewritten with them.
			Assert.Equal(60, AudioConfig.FrameSizeMs);
			Assert.Contains("FrameSizeMS = 60", File.ReadAllLines(file));

			Write("Audio3.config", "Version = 10", "FrameSizeMS = 100", "AMBE_TYPE = 2");
			AudioConfig.Init(m_company);
			// A version 10 file keeps its values and is rewritten as version 16 with them.
			Assert.Equal(100, AudioConfig.FrameSizeMs);
			Assert.True(AudioConfig.AmbeSoftwareCodec && AudioConfig.AmbeHardwareCodec);
			var lines = File.ReadAllLines(file);
			Assert.Equal("Version = 16", lines[0]);
			Assert.Contains("FrameSizeMS = 100", lines);
			Assert.Contains("AMBE_TYPE = 2", lines);
		}

		[Fact]
		public void InitKWUsesNexedgeConfig()
		{
			var legacy = Write("Audio3.config", "Version = 16");
			AudioConfig.InitKW(m_company);
			// InitKW removes Audio3.config and writes its own file, where the default jitter is
			// 160.
			Assert.False(File.Exists(legacy));
			var file = Path.Combine(Folder, "Nexedge.config");
			Assert.Contains("JitterMS = 160", File.ReadAllLines(file));

			Write("Nexedge.config", "Version = 16", "FrameSizeMS = 40", "JitterMS = 300");
			AudioConfig.InitKW(m_company);
			Assert.Equal(300, AudioConfig.JitterMs);
			// Kenwood frames are never shorter than 80 ms
			Assert.Equal(80, AudioConfig.FrameSizeMs);
		}
	}
}
