/*
 * Keeps process-wide audio settings in static fields: the static constructor sets defaults, then
 * Init or InitKW read a key = value file from a company-named folder under common application
 * data. Keys are matched case-insensitively and values clamped into range, and a missing file or
 * one whose version is below 16 is rewritten as a template of the current values and allowed
 * choices. Values read before Init are the defaults, and AudioCodecInfo caches some lookups made
 * from them.
 */
namespace GALVETIX.Audio {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Windows.Forms;
	using GALVETIX.Audio.G729;

	public static class AudioConfig {
	    private const int C_CUR_VERSION = 16;
		private const int C_MIN_VERSION = 4;

		public const int C_THREAD_STACK_SIZE = 256 * 1024;

		/// <summary>
		/// Set only by InitKW; it makes FrameSizeMs enforce an 80 ms minimum.
		/// </summary>
		private static bool m_isKW = false;
		private static int m_frameSizeMs;
		private static int m_recordSampleRate;
		private static int m_playbackSampleRate;
		private static byte m_defaultAudioCodecID;
		private static byte m_storeAuduioCodecID;
		private static short m_ncse;
		private static short m_agc;
		private static bool m_ambeSoftwareCodec;
		private static bool m_ambeHardwareCodec;
		private static List<string> m_dvsiDongles;
		private static int m_jitterMs;

		internal static bool ServerMode { get; set; } = false;
		
		/// <summary>
		/// Reading AudioCodecInfo.StoreMemory runs AudioCodecInfo's static constructor, so the
		/// store id starts as the PCMA id.
		/// </summary>
		static AudioConfig() {
			m_frameSizeMs				= 60;
			m_recordSampleRate			= 44100;
			m_playbackSampleRate		= 8000;
			m_defaultAudioCodecID		=	AudioCodecInfo.C_PCM_CODEC_8000;
			m_storeAuduioCodecID		=	AudioCodecInfo.StoreMemory.Id;
			m_ncse						= 1;
			m_agc						= 0;
			m_ambeSoftwareCodec			= true;
			m_ambeHardwareCodec			= false;
			m_dvsiDongles				= null;
			m_jitterMs					= 60;
		}

		/// <summary>
		/// Errors are logged, not thrown, so values parsed before a failure stay applied. A file
		/// below version 4 is not applied but is still overwritten; for versions 4 to 15 its values
		/// are applied first and then written into the new template.
		/// </summary>
		public static void Init(string companyName, bool serverMode = false) {
			try {
				ServerMode				= serverMode;

				var dirConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), companyName);
				if (!Directory.Exists(dirConfig)) {
					Directory.CreateDirectory(dirConfig);
				}
				var fileConfig = Path.Combine(dirConfig, "Audio3.config");

				var ver = 0;
				if (File.Exists(fileConfig)) {
					var prms = File.ReadAllLines(fileConfig);
					ver = parseVersion(prms);
					if (ver >= C_MIN_VERSION) {
						parseParams(prms);
					}
				}
				if (ver < C_CUR_VERSION) {
					// Save config tamplate
					File.WriteAllLines(fileConfig, helpParams());
				}
			}
			catch (Exception err) {
				AudioLogger.WriteLog(err);
			}
		}

		/// <summary>
		/// Defaults are set before reading so they hold if reading fails, and ServerMode is left
		/// unchanged. Audio3.config is deleted and Nexedge.config follows the same version and
		/// template rules as Init.
		/// </summary>
		public static void InitKW(string companyName) {

			// Set default

			m_isKW = true;
			m_frameSizeMs				= 80;
			m_recordSampleRate			= 44100;
			m_playbackSampleRate		= 8000;
			m_jitterMs					= 160;

			m_defaultAudioCodecID		= AudioCodecInfo.C_PCM_CODEC_8000;

			try {
				var dirConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), companyName);
				if (!Directory.Exists(dirConfig)) {
					Directory.CreateDirectory(dirConfig);
				}
				var fileConfigHelp = Path.Combine(dirConfig, "Nexedge.config");
				var fileConfig     = Path.Combine(dirConfig, "Audio3.config");

				// Delete legacy config

				if (File.Exists(fileConfig)) {
					File.Delete(fileConfig);
				}

				var ver = 0;
				if (File.Exists(fileConfigHelp)) {
					var prms = File.ReadAllLines(fileConfigHelp);
					ver = parseVersion(prms);
					if (ver >= C_MIN_VERSION) {
						parseParams(prms);
					}
				}
				if (ver < C_CUR_VERSION) {
					// Save config tamplate
					File.WriteAllLines(fileConfigHelp, helpParams());
				}
			}
			catch (Exception err) {
				AudioLogger.WriteLog(err);
			}
		}

		private static string[] helpParams() {
			var ret = new List<string>(new string[] {
				"Version = " + C_CUR_VERSION,
				"FrameSizeMS = " + m_frameSizeMs,
				"JitterMS = " + m_jitterMs,
				"RecordSampleRate = " + m_recordSampleRate,
				"PlaybackSampleRate = " + m_playbackSampleRate,
				"AudioCodec = " + m_defaultAudioCodecID,
			});

			// Inner codecs up to 16000 Hz, skipping any compatible with one already listed, so the
			// Opus variants collapse to id 115: PCMU, PCMA, OPUS, AMBE, G729 and PCM at 8000 and
			// 16000.
			var codecs = new List<AudioCodecInfo>();
			foreach (var codec in AudioCodecInfo.InnerCodecs) {
				if (codec.SampleRate <= 16000) {
					if (!codecs.Exists(c => c.IsCompatible(codec))) {
						codecs.Add(codec);
						ret.Add("// " + codec.Id + " " + codec.FullName);
					}
				}
			}

			// These lines contain '=' but their left side never matches a key, so parseParams
			// ignores them.
			ret.Add("NCSE = " + m_ncse);
			ret.Add("// 0 NCSE Disabled");
			ret.Add("// 1 NCSE Enabled; ResNoise = -20 dB");
			ret.Add("// 2 NCSE Enabled; ResNoise = -17 dB");
			ret.Add("// 3 NCSE Enabled; ResNoise = -14 dB");
			ret.Add("// 4 NCSE Enabled; ResNoise = -11 dB");
			ret.Add("// 5 NCSE Enabled; ResNoise =  -7 dB");
			ret.Add("AGC = " + m_agc);
			ret.Add("// 0 AGC Disabled");
			ret.Add("// 1 AGC Enabled; ScaleMax = 20 dB");
			ret.Add("// 2 AGC Enabled; ScaleMax = 16 dB");
			ret.Add("// 3 AGC Enabled; ScaleMax = 12 dB");
			ret.Add("// 4 AGC Enabled; ScaleMax = 10 dB");
			ret.Add("// 5 AGC Enabled; ScaleMax =  6 dB");
			// Both flags true writes 2, hardware alone 1, anything else 0, so both false reads
			// back as software only.
			ret.Add("AMBE_TYPE = " + (m_ambeHardwareCodec ? (m_ambeSoftwareCodec ? "2" : "1") : "0"));
			ret.Add("// 0 Software");
			ret.Add("// 1 USB-3000");
			ret.Add("// 2 USB-3000 + Software");
			ret.Add("DVSI_DONGLES = " + (m_dvsiDongles == null ? "Auto" : string.Join(",", m_dvsiDongles)));
			ret.Add("// Available for USB-3000 only");
			ret.Add("// Auto - DVSI dongles will be detected automatically");
			ret.Add("// COM1[,COM2[,...]] - List of COM ports");
			ret.Add("// Example: COM6,COM8,COM9");

			return ret.ToArray();
		}

		/// <summary>
		/// Returns the first parsable version, or 0 if none; a bad number is logged and the scan
		/// continues.
		/// </summary>
		private static int parseVersion(string[] lines) {
			if (lines == null) {
				return 0;
			}
			foreach (var line in lines) {
				try {
					var idx = line.IndexOf('=');
					if (idx > 0) {
						var name  = line.Substring(0, idx).Trim().ToLowerInvariant();
						var value = line.Substring(idx + 1).Trim().ToLowerInvariant();
						if (value != string.Empty) {
							switch (name) {
							case "version":
								return int.Parse(value);
							}
						}
					}
				}
				catch (Exception err) {
					AudioLogger.WriteLog(err);
				}
			}
			return 0;
		}

		/// <summary>
		/// Each line has its own try block, so a bad value is logged and the rest still apply.
		/// Values are lowercased before use.
		/// </summary>
		private static void parseParams(string[] lines) {
			if (lines == null) {
				return;
			}
			foreach (var line in lines) {
				try {
					var idx = line.IndexOf('=');
					if (idx > 0) {
						var name  = line.Substring(0, idx).Trim().ToLowerInvariant();
						var value = line.Substring(idx + 1).Trim().ToLowerInvariant();
						if (value != string.Empty) {
							switch (name) {
							case "framesizems":
								// Rounds toward zero to a multiple of 20, then clamps to 20..720:
								// 50 gives 40, 10 gives 20, 1000 gives 720.
								m_frameSizeMs = int.Parse(value) / 20 * 20;
								if (m_frameSizeMs < 20) {
									m_frameSizeMs = 20;
								}
								if (m_frameSizeMs > 720) {
									m_frameSizeMs = 720;
								}
								break;
							case "jitterms":
								// Rounds toward zero to a multiple of 10 and clamps to 0..1440, so
								// 155 gives 150.
								m_jitterMs = int.Parse(value) / 10 * 10;
								if (m_jitterMs < 0) {
									m_jitterMs = 0;
								}
								if (m_jitterMs > 1440) {
									m_jitterMs = 1440;
								}
								break;
							case "recordsamplerate":
								// Clamped to 8000..48000 but not snapped to a standard rate.
								m_recordSampleRate = int.Parse(value);
								if (m_recordSampleRate < 8000) {
									m_recordSampleRate = 8000;
								}
								if (m_recordSampleRate > 48000) {
									m_recordSampleRate = 48000;
								}
								break;
							case "playbacksamplerate":
								m_playbackSampleRate = int.Parse(value);
								if (m_playbackSampleRate < 8000) {
									m_playbackSampleRate = 8000;
								}
								if (m_playbackSampleRate > 48000) {
									m_playbackSampleRate = 48000;
								}
								break;
							case "audiocodec":
								// Kept only if the id is in the codec table; a value above 255
								// fails byte.Parse and is logged.
								var codecID = byte.Parse(value);
								if (AudioCodecInfo.GetCodec(codecID) != null) {
									m_defaultAudioCodecID = codecID;
								}
								break;
							case "ncse":
								m_ncse = Math.Max((short)0, Math.Min((short)5, short.Parse(value)));
								break;
							case "agc":
								m_agc = Math.Max((short)0, Math.Min((short)5, short.Parse(value)));
								break;
							case "ambe_type":
								// An unrecognized value leaves both flags as they were.
								switch (value) {
								case "0":
									m_ambeSoftwareCodec = true;
									m_ambeHardwareCodec = false;
									break;
								case "1":
									m_ambeSoftwareCodec = false;
									m_ambeHardwareCodec = true;
									break;
								case "2":
									m_ambeSoftwareCodec = true;
									m_ambeHardwareCodec = true;
									break;
								}
								break;
							case "dvsi_dongles":
								// auto stores null; otherwise names keep the lowercasing, so
								// "COM6;COM8" becomes com6 and com8, and a value of only
								// separators leaves an empty list.
								if (value == "auto") {
									m_dvsiDongles = null;
								}
								else {
									m_dvsiDongles = new List<string>();
									var ps = value.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
									for (var i = 0; i < ps.Length; i++) {
										var port = ps[i];
										if (!string.IsNullOrWhiteSpace(port)) {
											m_dvsiDongles.Add(port.Trim());
										}
									}
								}
								break;
							}
						}
					}
				}
				catch (Exception err) {
					AudioLogger.WriteLog(err);
				}
			}
		}

		internal static string asmPath {
			get { return Application.ExecutablePath; }
		}

		/// <summary>
		/// In KW mode a value below 80 is raised and stored on read; the setter does not clamp, so
		/// the parsing limits apply only to file values.
		/// </summary>
		public static int FrameSizeMs {
			get {
				if (m_isKW) {
					if (m_frameSizeMs < 80) {
						m_frameSizeMs = 80;
					}
				}
				return m_frameSizeMs;
			}
			set { m_frameSizeMs = value; }
		}

		public static int RecordSampleRate {
			get { return m_recordSampleRate; }
			set { m_recordSampleRate = value; }
		}

		public static int PlaybackSampleRate {
			get { return m_playbackSampleRate; }
			set { m_playbackSampleRate = value; }
		}

		public static byte DefaultAudioCodecID {
			get { return m_defaultAudioCodecID; }
			set { m_defaultAudioCodecID = value; }
		}

		public static byte StoreAuduioCodecID {
			get { return m_storeAuduioCodecID; }
			set { m_storeAuduioCodecID = value; }
		}

		public static short NCSE {
			get { return m_ncse; }
			set { m_ncse = value; }
		}

		public static short AGC {
			get { return m_agc; }
			set { m_agc = value; }
		}

		public static bool AmbeSoftwareCodec {
			get { return m_ambeSoftwareCodec; }
			set { m_ambeSoftwareCodec = value; }
		}

		public static bool AmbeHardwareCodec {
			get { return m_ambeHardwareCodec; }
			set { m_ambeHardwareCodec = value; }
		}

		/// <summary>
		/// Returns the stored list itself; null means automatic detection.
		/// </summary>
		public static List<string> DvsiDongles {
			get { return m_dvsiDongles; }
		}

		public static int JitterMs {
			get { return m_jitterMs; }
			set { m_jitterMs = value; }
		}
	}
}
