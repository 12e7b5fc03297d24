/*
 * Declares the native libopus entry points used by the Native codec classes, along with the
 * library's error codes and request constants, and adds a helper that reads an Opus packet's
 * duration from its header. The static constructor runs before any member is first used. It loads
 * opus.dll through AudioHelper and calls a cheap library function as a probe, and IsAvailable
 * reports whether both steps succeeded. CalcFrameSizeMs works on packet bytes alone and makes no
 * native call.
 */
using System;
using System.Runtime.InteropServices;

namespace GALVETIX.Audio.Opus
{
    static class OpusApi
    {
        /// <summary>
        /// Set only by the static constructor.
        /// </summary>
        static bool m_available = false;

        /// <summary>
        /// Return codes of the native functions: success is zero and every error is negative, which
        /// is why callers test for res &gt; 0 to get a byte or sample count.
        /// </summary>
        public const int OPUS_OK = 0;
        public const int OPUS_BAD_ARG = -1;
        public const int OPUS_BUFFER_TOO_SMALL = -2;
        public const int OPUS_INTERNAL_ERROR = -3;
        public const int OPUS_INVALID_PACKET = -4; 
        public const int OPUS_UNIMPLEMENTED = -5;
        public const int OPUS_INVALID_STATE = -6;
        public const int OPUS_ALLOC_FAIL = -7;

        /// <summary>
        /// Application modes passed to opus_encoder_init; OPUS_RESET_STATE is the ctl request that
        /// clears codec history without freeing the state.
        /// </summary>
        public const int OPUS_APPLICATION_VOIP = 2048;
        public const int OPUS_APPLICATION_AUDIO= 2049;
        public const int OPUS_APPLICATION_RESTRICTED_LOWDELAY = 2051;
        public const int OPUS_RESET_STATE = 4028;

        /// <summary>
        /// Values for the signal-type and bandwidth ctl requests; the managed encoder sets full
        /// bandwidth through its own enum instead.
        /// </summary>
        public const int OPUS_SIGNAL_VOICE = 3001;
        public const int OPUS_SIGNAL_MUSIC = 3002;
        public const int OPUS_BANDWIDTH_NARROWBAND = 1101;
        public const int OPUS_BANDWIDTH_MEDIUMBAND = 1102;
        public const int OPUS_BANDWIDTH_WIDEBAND = 1103;
        public const int OPUS_BANDWIDTH_SUPERWIDEBAND = 1104;
        public const int OPUS_BANDWIDTH_FULLBAND = 1105;

        /// <summary>
        /// Argument values for the encoder's frame-duration request.
        /// </summary>
        public const int OPUS_FRAMESIZE_ARG = 5000; 
        public const int OPUS_FRAMESIZE_2_5_MS = 5001;
        public const int OPUS_FRAMESIZE_5_MS = 5002;
        public const int OPUS_FRAMESIZE_10_MS = 5003;
        public const int OPUS_FRAMESIZE_20_MS = 5004;
        public const int OPUS_FRAMESIZE_40_MS = 5005;
        public const int OPUS_FRAMESIZE_60_MS = 5006;

        /// <summary>
        /// Every import uses the C calling convention and resolves against the library named opus.
        /// </summary>
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr opus_get_version_string();

        /// <summary>
        /// The create/destroy pairs allocate native state; the codec classes use the get_size/init
        /// pairs instead and keep the state in pinned managed arrays.
        /// </summary>
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr opus_encoder_create(int samplerate, int channels, int application, ref int error);
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_encoder_get_size(int channels);
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_encoder_init(IntPtr st, int samplerate, int channels, int application);
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_encode(IntPtr st, IntPtr pcm, int pcm_size, IntPtr data, int data_size);
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_encoder_ctl(IntPtr st, int request);
        /// <summary>
        /// Binds the same native ctl entry point with one extra int argument, for requests that set
        /// a value.
        /// </summary>
        [DllImport("opus", EntryPoint = "opus_encoder_ctl", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_encoder_ctl_int(IntPtr st, int request, int value);
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern void opus_encoder_destroy(IntPtr st);

        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr opus_decoder_create(int samplerate, int channels, ref int error);
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_decoder_get_size(int channels);
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_decoder_init(IntPtr st,int samplerate, int channels);
        /// <summary>
        /// pcm_size is the capacity in samples per channel; the return is the number of samples
        /// decoded per channel or a negative error code.
        /// </summary>
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_decode(IntPtr st, IntPtr data, int data_size, IntPtr pcm, int pcm_size, int decode_fec);
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_decoder_ctl(IntPtr st, int request);
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern void opus_decoder_destroy(IntPtr st);

        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr opus_repacketizer_create();
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_repacketizer_get_size();
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr opus_repacketizer_init(IntPtr rp);
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern void opus_repacketizer_destroy(IntPtr rp);
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_repacketizer_cat(IntPtr rp, IntPtr data, int len);
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_repacketizer_get_nb_frames(IntPtr rp);
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_repacketizer_out(IntPtr rp, IntPtr data, int maxlen);
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_repacketizer_out_range(IntPtr  rp,int begin, int end, IntPtr data, int maxlen);

        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_packet_pad(IntPtr data, int len, int new_len);
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_packet_unpad(IntPtr data, int len);
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_multistream_packet_pad(IntPtr data, int len, int new_len, int nb_streams);
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_multistream_packet_unpad(IntPtr data, int len, int nb_streams);


        /// <summary>
        /// Any exception while loading or probing, such as a missing file or entry point, leaves
        /// the library marked unavailable.
        /// </summary>
        static OpusApi()
        {
            try
            {
                if (AudioHelper.LoadProcessorRelativeLibrary("opus.dll"))
                {
                    // The return value is unused; the call only shows that the exports resolve.
                    opus_get_version_string();
                    m_available = true;
                }
                else
                {
                    m_available = false;
                }
            }
            catch
            {
                m_available = false;
            }
        }
        public static bool IsAvailable
        {
            get { return m_available; }
        }


        /// <summary>
        /// Get frame duration in milliseconds
        /// </summary>
        public static int CalcFrameSizeMs(byte[] packet)
        {
            // Null or empty input yields 0.
            if (packet == null || packet.Length == 0)
                return 0;

            // In RFC 6716 the first byte holds the configuration in its top five bits, a stereo
            // flag in bit 2 and the frame-count code in its low two bits; the stereo flag does not
            // affect duration.
            byte config = (byte)(packet[0] >> 3);
            byte code = (byte)(packet[0] & 0b11);
            // Durations are kept in tenths of a millisecond, so 2.5 ms is stored exactly as 25.
            int frame_duration_mc = 0;

            // Configs 0–11 are SILK at 10, 20, 40 or 60 ms, 12–15 hybrid at 10 or 20 ms, and 16–31
            // CELT at 2.5, 5, 10 or 20 ms; a byte shifted right by 3 is at most 31, so every value
            // has a case.
            switch (config)
            {

                case 0: frame_duration_mc = 10*10; break;
                case 1: frame_duration_mc = 20 * 10; break;
                case 2: frame_duration_mc = 40 * 10; break;
                case 3: frame_duration_mc = 60 * 10; break;
                case 4: frame_duration_mc = 10 * 10; break;
                case 5: frame_duration_mc = 20 * 10; break;
                case 6: frame_duration_mc = 40 * 10; break;
                case 7: frame_duration_mc = 60 * 10; break;
                case 8: frame_duration_mc = 10 * 10; break;
                case 9: frame_duration_mc = 20 * 10; break;
                case 10: frame_duration_mc = 40 * 10; break;
                case 11: frame_duration_mc = 60 * 10; break;
                case 12: frame_duration_mc = 10 * 10; break;
                case 13: frame_duration_mc = 20 * 10; break;
                case 14: frame_duration_mc = 10 * 10; break;
                case 15: frame_duration_mc = 20 * 10; break;
                case 16: frame_duration_mc = 2 * 10+5; break;
                case 17: frame_duration_mc = 5 * 10; break;
                case 18: frame_duration_mc = 10 * 10; break;
                case 19: frame_duration_mc = 20 * 10; break;
                case 20: frame_duration_mc = 2 * 10+5; break;
                case 21: frame_duration_mc = 5 * 10; break;
                case 22: frame_duration_mc = 10 * 10; break;
                case 23: frame_duration_mc = 20 * 10; break;
                case 24: frame_duration_mc = 2 * 10+5; break;
                case 25: frame_duration_mc = 5 * 10; break;
                case 26: frame_duration_mc = 10 * 10; break;
                case 27: frame_duration_mc = 20 * 10; break;
                case 28: frame_duration_mc = 2 * 10+5; break;
                case 29: frame_duration_mc = 5 * 10; break;
                case 30: frame_duration_mc = 10 * 10; break;
                case 31: frame_duration_mc = 20 * 10; break;
            }

            // Code 0 is one frame, codes 1 and 2 hold two frames, and code 3 stores the frame
            // count in the low six bits of the second byte.
            switch (code)
            {
                case 1:
                case 2:
                    frame_duration_mc *= 2;
                    break;
                case 3:
                    // Example: bytes 0x0B, 0x03 give config 1 (200), code 3 and three frames, so
                    // 600 and a result of 60 ms.
                    code = (byte)(packet[1]& 0b111111);
                    frame_duration_mc *= code;
                break;
              case 0:
                default:
                    break;
            }

            // Integer division truncates, so one 2.5 ms CELT frame (25) returns 2.
            return frame_duration_mc/10;
        }

    }
}
