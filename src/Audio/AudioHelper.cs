using System;
using System.IO;
using System.Runtime.InteropServices;

namespace GALVETIX.Audio
{
	/// <summary>
	/// Processor architecture of the running process.
	/// </summary>
	public enum ProcessorArchitecture
	{
		x86,
		x64,
		Arm,
		Arm64
	}

	/// <summary>
	/// Helpers of the audio library.
	/// </summary>
	public static class AudioHelper
	{
		[DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr LoadLibrary(string fileName);

		/// <summary>
		/// Called before the library's classes are used; the library holds no licence logic behind it.
		/// </summary>
		public static void Unlock()
		{
		}

		/// <summary>
		/// Processor architecture of the running process (x86 only in a 32-bit process).
		/// </summary>
		public static ProcessorArchitecture ProcessorArchitecture
		{
			get
			{
				switch (RuntimeInformation.ProcessArchitecture)
				{
					case Architecture.X64: return ProcessorArchitecture.x64;
					case Architecture.Arm: return ProcessorArchitecture.Arm;
					case Architecture.Arm64: return ProcessorArchitecture.Arm64;
					default: return ProcessorArchitecture.x86;
				}
			}
		}

		/// <summary>
		/// Loads the native library built for the running processor (folder named by ProcessorArchitecture beside the assembly).
		/// Elsewhere than on Windows the runtime finds the library itself, through GALVETIX.Audio.dll.config.
		/// </summary>
		public static bool LoadProcessorRelativeLibrary(string file)
		{
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
			{
				return true;
			}
			string folder = Path.GetDirectoryName(typeof(AudioHelper).Assembly.Location);
			return LoadLibrary(Path.Combine(folder, ProcessorArchitecture.ToString(), file)) != IntPtr.Zero;
		}

		/// <summary>
		/// Changes the volume of PCM 16 bit data in place: -100 silences, 0 leaves the data as it is, 100 doubles.
		/// </summary>
		public static void ChangeVolume(byte[] data, short volume)
		{
			if (volume == 0 || data == null)
			{
				return;
			}
			int factor = 100 + volume;
			for (int i = 0; i + 1 < data.Length; i += 2)
			{
				int s = BitConverter.ToInt16(data, i) * factor / 100;
				s = Math.Max(short.MinValue, Math.Min(short.MaxValue, s));
				data[i] = (byte)(s & 0xFF);
				data[i + 1] = (byte)((s >> 8) & 0xFF);
			}
		}
	}
}
