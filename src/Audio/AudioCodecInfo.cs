/*
 * Describes each supported audio codec by a one-byte id and derives from that id its sample rate,
 * frame length in ms and bytes, timestamp clock and display names. A static table holds one
 * instance per id, and static properties find entries in it lazily and cache them, some keyed by
 * ids read from AudioConfig. Each instance also keeps its own pools of encoders and decoders:
 * GetEncoder and GetDecoder hand out a pooled object or build a codec-specific one and call Alloc
 * on it, and ReleaseEncoder and ReleaseDecoder put objects back.
 */
namespace GALVETIX.Audio {
	using System;
	using System.Collections.Generic;
	using GALVETIX.Audio.Acelp;
	using GALVETIX.Audio.AudioSes;
	using GALVETIX.Audio.DvsiDongle;
	using GALVETIX.Audio.Dspini;
	using GALVETIX.Audio.G711;
	using GALVETIX.Audio.G729;
	using GALVETIX.Audio.Opus;
	using GALVETIX.Lock;

	public class AudioCodecInfo {
		/// <summary>
		/// Each id appears once in the table built by the static constructor; the Opus and PCM
		/// variants share a Name, so only Id tells them apart.
		/// </summary>
		public const byte C_PCMU_CODEC					= 0;
		public const byte C_PCMA_CODEC					= 8;
		public const byte C_OPUS_CODEC					= 115;
		public const byte C_OPUS_CODEC_WB				= 116;
		public const byte C_OPUS_CODEC_FB				= 117;
		public const byte C_AMBE_CODEC					= 120;
		public const byte C_G729_CODEC					= 18;				// g729
		public const byte C_ACELP_CODEC					= 92;                   // acelp
		public const byte C_PCM_CODEC_8000				= 121;				// pcm 8k
		public const byte C_PCM_CODEC_16000				= 122;				// pcm 16k
		public const byte C_PCM_CODEC_22050				= 123;				// pcm 22.05k
		public const byte C_PCM_CODEC_44100				= 124;				// pcm 44.1k
		public const byte C_PCM_CODEC_48000				= 125;				// pcm 48k

		private const byte C_DEFAULT_CODEC_SIP_ID		= C_PCMU_CODEC;
		private const byte C_DEFAULT_STORE_ID			= C_PCMA_CODEC;

		private byte m_id;
		private string m_name;

		/// <summary>
		/// The constructor is private, so these are the only instances and every one has an id
		/// covered by the switches below. AudioConfig's static constructor reads StoreMemory, so
		/// the first use of either class runs this code, including AudioSesManager.Initialize.
		/// </summary>
		static AudioCodecInfo() {
			m_codecs = new AudioCodecInfo[] {
				new AudioCodecInfo(C_PCMU_CODEC					, "PCMU"),
				new AudioCodecInfo(C_PCMA_CODEC					, "PCMA"),
				new AudioCodecInfo(C_OPUS_CODEC					, "OPUS"),
				new AudioCodecInfo(C_OPUS_CODEC_WB				, "OPUS"),
				new AudioCodecInfo(C_OPUS_CODEC_FB				, "OPUS"),
				new AudioCodecInfo(C_AMBE_CODEC					, "AMBE"),
				new AudioCodecInfo(C_G729_CODEC					, "G729"),
				new AudioCodecInfo(C_ACELP_CODEC				, "ACELP"),
				new AudioCodecInfo(C_PCM_CODEC_8000				, "PCM"),
				new AudioCodecInfo(C_PCM_CODEC_16000			, "PCM"),
				new AudioCodecInfo(C_PCM_CODEC_22050			, "PCM"),
				new AudioCodecInfo(C_PCM_CODEC_44100			, "PCM"),
				new AudioCodecInfo(C_PCM_CODEC_48000			, "PCM")
			};

			AudioSesManager.Initialize();
		}

		private static AudioCodecInfo[] m_codecs;

		/// <summary>
		/// Lazily filled caches for the static accessors below; null means the lookup has not run
		/// yet or found nothing.
		/// </summary>
		private static AudioCodecInfo m_codecNetwork;
		private static AudioCodecInfo m_codecDefaultSip;
		private static AudioCodecInfo m_codecDefaultStore;
		private static AudioCodecInfo m_codecStore;
		private static AudioCodecInfo m_codecAmbe;
		private static AudioCodecInfo m_codecOpus;
		private static AudioCodecInfo m_codecOpusWb;
		private static AudioCodecInfo m_codecOpusFb;
		private static AudioCodecInfo m_codecPcm8k;
		private static AudioCodecInfo m_codecPcm16k;
		private static AudioCodecInfo m_codecPcm22k;
		private static AudioCodecInfo m_codecPcm44k;
		private static AudioCodecInfo m_codecPcm48k;

		/// <summary>
		/// Per-instance pools of idle decoders and encoders; each list is also the object locked
		/// while it changes.
		/// </summary>
		private List<AudioDecoder>	m_decoders = new List<AudioDecoder>();
		private List<AudioEncoder>	m_encoders = new List<AudioEncoder>();

		private AudioCodecInfo(byte id, string name) {
			m_id   = id;
			m_name = name;
		}

		public byte Id {
			get { return m_id; }
		}

		/// <summary>
		/// All three Opus ids report 115, so the payload type is the same whatever Opus bandwidth
		/// is used locally; other codecs send their id unchanged.
		/// </summary>
		public byte PayloadType {
			get {
				if (IsOpus) {
					return C_OPUS_CODEC;
				}
				return Id;
			}
		}

		public string Name {
			get { return m_name; }
		}

		public bool IsOpus {
			get {
				switch (m_id) {
				case C_OPUS_CODEC:
				case C_OPUS_CODEC_WB:
				case C_OPUS_CODEC_FB:
					return true;
				default:
					return false;
				};
			}
		}

		public bool IsPcm {
			get {
				switch (m_id) {
				case C_PCM_CODEC_8000:
				case C_PCM_CODEC_16000:
				case C_PCM_CODEC_22050:
				case C_PCM_CODEC_44100:
				case C_PCM_CODEC_48000:
					return true;
				default:
					return false;
				};
			}
		}

		/// <summary>
		/// Ids must match or both must be Opus: OpusWb against OpusFb is true, PCM8k against PCM16k
		/// is false. A null other throws NullReferenceException.
		/// </summary>
		public bool IsCompatible(AudioCodecInfo other) {
			return m_id == other.m_id || IsOpus && other.IsOpus;
		}

		/// <summary>
		/// Only Opus frames vary in length, which is why GetFrameSize returns 0 for them and frame
		/// time is read from the packet.
		/// </summary>
		public bool IsVariableLength {
			get {
				switch (m_id) {
				case C_OPUS_CODEC:
				case C_OPUS_CODEC_WB:
				case C_OPUS_CODEC_FB:
					return true;
				default:
					return false;
				};
			}
		}

		public string FullName {
			get {
				switch (m_id) {
				case C_PCMA_CODEC:
					return "G.711 A-Law/" + SampleRate;
				case C_PCMU_CODEC:
					return "G.711 µ-Law/" + SampleRate;
				case C_G729_CODEC:
					return "G.729/" + SampleRate;
				default:
					return m_name + "/" + SampleRate;
				}
			}
		}

		/// <summary>
		/// Opus always gives 48000/2 whatever its variant; other codecs use SampleRate, e.g. PCMU
		/// gives "PCMU/8000".
		/// </summary>
		public string FullSipName {
			get {
				switch (m_id) {
				case C_OPUS_CODEC:
				case C_OPUS_CODEC_WB:
				case C_OPUS_CODEC_FB:
					return m_name + "/" + "48000/2";
				default:
					return m_name + "/" + SampleRate;
				}
			}
		}

		public string ShortName {
			get {
				switch (m_id) {
				case C_PCMU_CODEC:
					return "G711µ";
				case C_PCMA_CODEC:
					return "G711a";
				default:
					return Name;
				}
			}
		}

		public override string ToString() {
			return FullName;
		}

		/// <summary>
		/// Opus reports 48000 here even for its 8000 and 16000 variants, matching the 48 ticks per
		/// ms used by GetTimestamp.
		/// </summary>
		public int SampleRateLogical {
			get {
				switch (m_id) {
				case C_OPUS_CODEC:
				case C_OPUS_CODEC_WB:
				case C_OPUS_CODEC_FB:
					return 48000;
				default:
					return SampleRate;
				}
			}
		}

		/// <summary>
		/// Samples per second; Opus entries give the rate of their bandwidth variant, not the 48000
		/// clock.
		/// </summary>
		public int SampleRate {
			get {
				switch (m_id) {
				case C_PCMU_CODEC:		return   8000;
				case C_PCMA_CODEC:		return   8000;
				case C_OPUS_CODEC:		return   8000;
				case C_OPUS_CODEC_WB:	return  16000;
				case C_OPUS_CODEC_FB:	return  48000;
				case C_AMBE_CODEC:		return   8000;
				case C_G729_CODEC:		return   8000;
				case C_ACELP_CODEC:		return   8000;
				case C_PCM_CODEC_8000:	return   8000;
				case C_PCM_CODEC_16000:	return  16000;
				case C_PCM_CODEC_22050:	return  22050;
				case C_PCM_CODEC_44100:	return  44100;
				case C_PCM_CODEC_48000:	return  48000;
				default: throw new Exception("Codec is not supported");
				}
			}
		}

		/// <summary>
		/// Smallest frame duration in ms; GetFrameSize and GetFrameTime count whole multiples of
		/// it.
		/// </summary>
		public int MinFrameSizeMs {
			get {
				switch (m_id) {
				case C_PCMU_CODEC:		return 10;
				case C_PCMA_CODEC:		return 10;
				case C_OPUS_CODEC:		return 20;
				case C_OPUS_CODEC_WB:	return 20;
				case C_OPUS_CODEC_FB:	return 20;
				case C_AMBE_CODEC:		return 20;
				case C_G729_CODEC:		return 20;
				case C_ACELP_CODEC:		return 30;
				case C_PCM_CODEC_8000:	return 10;
				case C_PCM_CODEC_16000:	return 10;
				case C_PCM_CODEC_22050:	return 10;
				case C_PCM_CODEC_44100:	return 10;
				case C_PCM_CODEC_48000:	return 10;
				default: throw new Exception("Codec is not supported");
				}
			}
		}

		public int GetFrameSize() {
			return GetFrameSize(AudioConfig.FrameSizeMs);
		}

		/// <summary>
		/// Encoded bytes for frameSizeMs, truncated to whole minimal frames. At 60 ms: G.711
		/// 60/10*80 = 480, G.729 60/20*20 = 60, ACELP 60/30*18 = 36, AMBE 60/20*7 = 21. A 25 ms
		/// request on G.711 gives 2*80 = 160. Opus returns 0 because its frames have no fixed size.
		/// </summary>
		public int GetFrameSize(int frameSizeMs) {
			switch (m_id) {
				case C_PCMU_CODEC:
					return frameSizeMs / MinFrameSizeMs * 80;
				case C_PCMA_CODEC:
					return frameSizeMs / MinFrameSizeMs * 80;
				case C_PCM_CODEC_8000:
				case C_PCM_CODEC_16000:
				case C_PCM_CODEC_22050:
				case C_PCM_CODEC_44100:
				case C_PCM_CODEC_48000:
					return GetPcmFrameSize(frameSizeMs);
				case C_G729_CODEC:
					return frameSizeMs / MinFrameSizeMs * 20;
				case C_ACELP_CODEC:
					return frameSizeMs / MinFrameSizeMs * 18;
				case C_AMBE_CODEC:
					return frameSizeMs / MinFrameSizeMs * 7;
				case C_OPUS_CODEC:
				case C_OPUS_CODEC_WB:
				case C_OPUS_CODEC_FB:
					return 0;
				default:
					throw new Exception("Codec is not supported");
				};
		}

		public int GetPcmFrameSize() {
			return GetPcmFrameSize(AudioConfig.FrameSizeMs);
		}

		/// <summary>
		/// Two bytes per sample with no rounding to minimal frames: 16000 * 2 * 60 / 1000 = 1920
		/// and 22050 * 2 * 10 / 1000 = 441.
		/// </summary>
		public int GetPcmFrameSize(int frameSizeMs) {
			return SampleRate * 2 * frameSizeMs / 1000;
		}

		/// <summary>
		/// Counts whole minimal frames in length: for PCMA, 480 bytes / 80 = 6 frames = 60 ms, and
		/// 500 bytes also gives 60 ms. The zero check keeps Opus from dividing by zero.
		/// </summary>
		public TimeSpan GetFrameTime(int length) {
			var size = GetFrameSize(MinFrameSizeMs);
			if (size == 0) {
				return TimeSpan.Zero;
			}
			return TimeSpan.FromMilliseconds((length / size) * MinFrameSizeMs);
		}

		/// <summary>
		/// Null or empty data is zero time; Opus duration comes from parsing the packet, since its
		/// length does not fix it.
		/// </summary>
		public TimeSpan GetFrameTime(byte[] data) {
			if (data == null || data.Length == 0) {
				return TimeSpan.Zero;
			}
			switch (m_id) {
				case C_OPUS_CODEC:
				case C_OPUS_CODEC_WB:
				case C_OPUS_CODEC_FB:
					return TimeSpan.FromMilliseconds(GALVETIX.Audio.Opus.OpusApi.CalcFrameSizeMs(data));
				default:
					return GetFrameTime(data.Length);
				};
		}

		public uint GetTimestamp(TimeSpan frameTime) {
			return GetTimestamp((int)frameTime.TotalMilliseconds);
		}

		/// <summary>
		/// Opus uses a 48 kHz clock for every variant, so 20 ms gives 960; others use SampleRate,
		/// e.g. 60 ms at 8000 gives 480. The long cast keeps the product from overflowing int.
		/// </summary>
		public uint GetTimestamp(int frameTimeMs) {
			switch (m_id) {
				case C_OPUS_CODEC:
				case C_OPUS_CODEC_WB:
				case C_OPUS_CODEC_FB:
					return (uint)(48 * frameTimeMs);
				default:
					return (uint)((long)frameTimeMs * SampleRate / 1000);
				};
		}

		/// <summary>
		/// Caches the codec for AudioConfig.DefaultAudioCodecID on first read, so later changes to
		/// that setting are not seen unless a value is set here. An id missing from the table
		/// leaves the cache null and the lookup repeats on each read; setting null also forces a
		/// fresh lookup.
		/// </summary>
		public static AudioCodecInfo Network {
			get {
				var ret = m_codecNetwork;
				if (ret == null) {
					ret = Array.Find<AudioCodecInfo>(m_codecs, item => item.Id == AudioConfig.DefaultAudioCodecID); 
					m_codecNetwork = ret;
				}
				return ret;
			}
			set {
				m_codecNetwork = value;
			}
		}

		public static AudioCodecInfo DefaultSip {
			get {
				var ret = m_codecDefaultSip;
				if (ret == null) {
					ret = Array.Find<AudioCodecInfo>(m_codecs, item => item.Id == C_DEFAULT_CODEC_SIP_ID); 
					m_codecDefaultSip = ret;
				}
				return ret;
			}
		}

		public static AudioCodecInfo StoreMemory {
			get {
				var ret = m_codecDefaultStore;
				if (ret == null) {
					ret = Array.Find(m_codecs, item => item.Id == C_DEFAULT_STORE_ID); 
					m_codecDefaultStore = ret;
				}
				return ret;
			}
		}

		/// <summary>
		/// Falls back to StoreMemory (PCMA) when AudioConfig.StoreAuduioCodecID is not in the
		/// table; the result is cached after the first read.
		/// </summary>
		public static AudioCodecInfo StoreFile {
			get {
				if (m_codecStore == null) {
					m_codecStore = Array.Find(m_codecs, item => item.Id == AudioConfig.StoreAuduioCodecID); 
					if (m_codecStore == null) {
						m_codecStore = StoreMemory;
					}
				}
				return m_codecStore;
			}
		}

		/// <summary>
		/// These accessors look up fixed ids that are all in the table, so each finds its entry on
		/// first read and then returns the cached instance.
		/// </summary>
		public static AudioCodecInfo Ambe {
			get {
				var ret = m_codecAmbe;
				if (ret == null) {
					ret = Array.Find(m_codecs, item => item.Id == C_AMBE_CODEC); 
					m_codecAmbe = ret;
				}
				return ret;
			}
		}

		public static AudioCodecInfo Opus {
			get {
				var ret = m_codecOpus;
				if (ret == null) {
					ret = Array.Find(m_codecs, item => item.Id == C_OPUS_CODEC); 
					m_codecOpus = ret;
				}
				return ret;
			}
		}

		public static AudioCodecInfo OpusWb {
			get {
				var ret = m_codecOpusWb;
				if (ret == null) {
					ret = Array.Find(m_codecs, item => item.Id == C_OPUS_CODEC_WB); 
					m_codecOpusWb = ret;
				}
				return ret;
			}
		}

		public static AudioCodecInfo OpusFb {
			get {
				var ret = m_codecOpusFb;
				if (ret == null) {
					ret = Array.Find(m_codecs, item => item.Id == C_OPUS_CODEC_FB); 
					m_codecOpusFb = ret;
				}
				return ret;
			}
		}

		public static AudioCodecInfo PCM8k {
			get {
				var ret = m_codecPcm8k;
				if (ret == null) {
					ret = Array.Find(m_codecs, item => item.Id == C_PCM_CODEC_8000); 
					m_codecPcm8k = ret;
				}
				return ret;
			}
		}

		public static AudioCodecInfo PCM16k {
			get {
				var ret = m_codecPcm16k;
				if (ret == null) {
					ret = Array.Find(m_codecs, item => item.Id == C_PCM_CODEC_16000); 
					m_codecPcm16k = ret;
				}
				return ret;
			}
		}

		public static AudioCodecInfo PCM22k {
			get {
				var ret = m_codecPcm22k;
				if (ret == null) {
					ret = Array.Find(m_codecs, item => item.Id == C_PCM_CODEC_22050); 
					m_codecPcm22k = ret;
				}
				return ret;
			}
		}

		public static AudioCodecInfo PCM44k {
			get {
				var ret = m_codecPcm44k;
				if (ret == null) {
					ret = Array.Find(m_codecs, item => item.Id == C_PCM_CODEC_44100); 
					m_codecPcm44k = ret;
				}
				return ret;
			}
		}

		public static AudioCodecInfo PCM48k {
			get {
				var ret = m_codecPcm48k;
				if (ret == null) {
					ret = Array.Find(m_codecs, item => item.Id == C_PCM_CODEC_48000); 
					m_codecPcm48k = ret;
				}
				return ret;
			}
		}

		public static IEnumerable<AudioCodecInfo> AllCodecs {
			get {
				foreach (var codec in m_codecs) {
					yield return codec;
				}
			}
		}

		/// <summary>
		/// Yields PCMU, PCMA, narrowband OPUS and G729, in table order.
		/// </summary>
		public static IEnumerable<AudioCodecInfo> SipCodecs {
			get {
				foreach (var codec in m_codecs) {
					switch (codec.Id) {
					case C_ACELP_CODEC:
					case C_OPUS_CODEC_WB:
					case C_OPUS_CODEC_FB:
					case C_AMBE_CODEC:
					case C_PCM_CODEC_8000:
					case C_PCM_CODEC_16000:
					case C_PCM_CODEC_22050:
					case C_PCM_CODEC_44100:
					case C_PCM_CODEC_48000:
						break;
					default:
						yield return codec;
						break;
					};
				}
			}
		}

		public static AudioCodecInfo MobileCodec {
			get {
				return Opus;
			}
		}

		public static IEnumerable<AudioCodecInfo> StoreCodecs {
			get {
				foreach (var codec in m_codecs) {
					switch (codec.Id) {
					case C_PCMU_CODEC:
					case C_PCMA_CODEC:
					case C_PCM_CODEC_8000:
					case C_PCM_CODEC_16000:
						yield return codec;
						break;
					default:
						break;
					};
				}
			}
		}

		/// <summary>
		/// Every codec except ACELP; AudioConfig builds its template's codec list from this.
		/// </summary>
		public static IEnumerable<AudioCodecInfo> InnerCodecs {
			get {
				foreach (var codec in m_codecs) {
					switch (codec.Id) {
					case C_ACELP_CODEC:
						break;
					default:
						yield return codec;
						break;
					};
				}
			}
		}

		public static AudioCodecInfo GetCodec(byte codecId) {
			return Array.Find(m_codecs, item => item.Id == codecId); 
		}

		/// <summary>
		/// Picks the highest PCM rate not above sampleRate, with PCM8k as the floor: 32000 gives
		/// PCM22k, and 11025 or anything below 8000 gives PCM8k.
		/// </summary>
		public static AudioCodecInfo GetBestPcmCodec(int sampleRate) {
			if (sampleRate >= 48000) {
				return PCM48k;
			}
			if (sampleRate >= 44100) {
				return PCM44k;
			}
			if (sampleRate >= 22050) {
				return PCM22k;
			}
			if (sampleRate >= 16000) {
				return PCM16k;
			}
			return PCM8k;
		}

		/// <summary>
		/// Same rule over the Opus variants: 44100 gives OpusWb, 8000 gives Opus.
		/// </summary>
		public static AudioCodecInfo GetBestOpusCodec(int sampleRate) {
			if (sampleRate >= 48000) {
				return OpusFb;
			}
			if (sampleRate >= 16000) {
				return OpusWb;
			}
			return Opus;
		}

		/// <summary>
		/// Native Opus when OpusApi is available, else the managed one; AMBE through AudioSes when
		/// available, else Dspini; PCM ids get AudioDecoderEmpty.
		/// </summary>
		private AudioDecoder createDecoder() {
			switch (m_id) {
			case C_OPUS_CODEC:
			case C_OPUS_CODEC_WB:
			case C_OPUS_CODEC_FB:
				if (OpusApi.IsAvailable) {
					return new GALVETIX.Audio.Opus.Native.AudioDecoderOpus(this);
				}
				return new GALVETIX.Audio.Opus.Managed.AudioDecoderOpus(this);
			case C_AMBE_CODEC:
				if (AudioSesManager.IsAvailable) {
					return new AudioDecoderAudioSes();
				}
				return new AudioDecoderDspini();
			case C_ACELP_CODEC:
				return new AudioDecoderAcelp(this);
			case C_PCM_CODEC_8000:
			case C_PCM_CODEC_16000:
			case C_PCM_CODEC_22050:
			case C_PCM_CODEC_44100:
			case C_PCM_CODEC_48000:
				return new AudioDecoderEmpty(this);
			case C_PCMU_CODEC:
			case C_PCMA_CODEC:
				return new AudioDecoderG711(this);
			case C_G729_CODEC:
				return new AudioDecoderG729(this);
			default:
				throw new Exception(string.Format("Codec '{0}' is not supported", m_name));
			}
		}

		/// <summary>
		/// Takes the oldest pooled decoder under the list lock with a one-second timeout, or builds
		/// one when the pool is empty, then calls Alloc on whichever is returned. Pools belong to
		/// each codec instance, so Opus WB and FB never share decoders.
		/// </summary>
		public AudioDecoder GetDecoder() {
			AudioHelper.Unlock();

			// Get decoder from list

			AudioDecoder ret = null;
			using (LockManager.Lock(m_decoders, new TimeSpan(0, 0, 1), "AudioCodecInfo.Decoders")) {
				if (m_decoders.Count > 0) {
					ret = m_decoders[0];
					m_decoders.RemoveAt(0);
				}
			}
			if (ret == null) {
				ret = createDecoder();
			}

			// Alloc reference

			ret.Alloc();

			// OK

			return ret;
		}

		/// <summary>
		/// An instance already in the list is not added again, so it cannot be handed out twice. If
		/// the locked step throws, the decoder is disposed instead of pooled. The pool has no size
		/// limit.
		/// </summary>
		internal void ReleaseDecoder(AudioDecoder decoder) {
			try {
				using (LockManager.Lock(m_decoders, new TimeSpan(0, 0, 1), "AudioCodecInfo.Decoders")) {
					if (m_decoders.IndexOf(decoder) >= 0) {
						return;
					}
					m_decoders.Add(decoder);
				}
			}
			catch {
				decoder.Dispose();
			}
		}

		private AudioEncoder createEncoder() {
			switch (m_id) {
			case C_OPUS_CODEC:
			case C_OPUS_CODEC_WB:
			case C_OPUS_CODEC_FB:
				if (OpusApi.IsAvailable) {
					return new GALVETIX.Audio.Opus.Native.AudioEncoderOpus(this);
				}
				return new GALVETIX.Audio.Opus.Managed.AudioEncoderOpus(this);
			case C_AMBE_CODEC:
				if (AudioSesManager.IsAvailable) {
					return new AudioEncoderAudioSes();
				}
				return new AudioEncoderDspini();
			case C_ACELP_CODEC:
				return new AudioEncoderAcelp(this);
			case C_PCM_CODEC_8000:
			case C_PCM_CODEC_16000:
			case C_PCM_CODEC_22050:
			case C_PCM_CODEC_44100:
			case C_PCM_CODEC_48000:
				return new AudioEncoderEmpty(this);
			case C_PCMU_CODEC:
			case C_PCMA_CODEC:
				return new AudioEncoderG711(this);
			case C_G729_CODEC:
				return new AudioEncoderG729(this);
			default:
				throw new Exception(string.Format("Codec '{0}' is not supported", m_name));
			}
		}

		public AudioEncoder GetEncoder() {
			AudioHelper.Unlock();

			// Get encoder from list

			AudioEncoder ret = null;
			using (LockManager.Lock(m_encoders, new TimeSpan(0, 0, 1), "AudioCodecInfo.Encoders")) {
				if (m_encoders.Count > 0) {
					ret = m_encoders[0];
					m_encoders.RemoveAt(0);
				}
			}
			if (ret == null) {
				ret = createEncoder();
			}

			// Alloc reference

			ret.Alloc();

			// OK

			return ret;
		}

		/// <summary>
		/// Mirrors ReleaseDecoder: duplicates are ignored and a failure disposes the encoder.
		/// </summary>
		internal void ReleaseEncoder(AudioEncoder encoder) {
			try {
				using (LockManager.Lock(m_encoders, new TimeSpan(0, 0, 1), "AudioCodecInfo.Encoders")) {
					if (m_encoders.IndexOf(encoder) >= 0) {
						return;
					}
					m_encoders.Add(encoder);
				}
			}
			catch {
				encoder.Dispose();
			}
		}

		/// <summary>
		/// With AmbeHardwareCodec set, each call builds and allocates a new DVSI dongle decoder
		/// outside any pool; otherwise the pooled AMBE decoder is used. AmbeSoftwareCodec is not
		/// consulted.
		/// </summary>
		public static AudioDecoder GetAmbeServerDecoder() {
			if (AudioConfig.AmbeHardwareCodec) {
				var ret = new AudioDecoderDvsiDongle();
				ret.Alloc();
				return ret;
			}
			return Ambe.GetDecoder();
		}

		public static AudioEncoder GetAmbeServerEncoder() {
			if (AudioConfig.AmbeHardwareCodec) {
				var ret = new AudioEncoderDvsiDongle();
				ret.Alloc();
				return ret;
			}
			return Ambe.GetEncoder();
		}
	}
}
