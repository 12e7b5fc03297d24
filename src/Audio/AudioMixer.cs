/*
 * Mixes buffers of 16-bit PCM samples, stored low byte first, and pulls one channel out of an
 * interleaved buffer. The multi-channel MixAudio starts from a zeroed frame and folds each channel
 * into it in place.
 */
using System;
using System.Linq;
using System.Timers;

using Microsoft.DirectX.DirectSound;
using GALVETIX.Lock;

namespace GALVETIX.Audio
{
    public static class AudioMixer
    {
        public static byte[] MixAudio(int frameSize, params byte[][] channels)
        {
            byte[] mix = new byte[frameSize];

            foreach (byte[] channel in channels)
            {
                MixAudio(mix, channel);
            }

            return mix;
        }

        public static void MixAudio(byte[] origin, byte[] addition)
        {
            int length = Math.Min(origin.Length, addition.Length);
            //korekce šumu
            double addition_avg = 0;
            for (int item = 0; item < length; item += 2)
            {
                short addition_item = BitConverter.ToInt16(addition, item);
                addition_avg += addition_item;
            }
            // The mean of the added buffer is subtracted from its samples only when its magnitude
            // reaches 16383. Smaller offsets are treated as zero.
            addition_avg /= (length / 2);

            //šumpresser
            if(Math.Abs(addition_avg) < 16383)
            {
                addition_avg = 0;
            }
            
            //mícha samplů   
            for (int item = 0; item < length; item += 2)
            {
                double addition_item = (BitConverter.ToInt16(addition, item) - addition_avg);
                // Example: 10000 + 10000 becomes 20000 / (1 + 1e8 / 1073741824) ≈ 18296. Same-sign
                // sums shrink as their product grows, while opposite signs make the divisor less
                // than one.
                double origin_item = BitConverter.ToInt16(origin, item);

                //sýpčí kompreser
                short mixed = (short)((origin_item + addition_item) / (1 + addition_item * origin_item / 1073741824.0));

                origin[item + 1] = (byte)((mixed >> 8) & 0xFF);
                origin[item] = (byte)(mixed & 0xFF);
            }

        }
        
        public static byte[] ExtractChannel(byte[] data, int channelCount, int channelNo)
        {
            // Assumes 2-byte samples. For example, with channelCount 2 and channelNo 1, it reads
            // bytes 2–3, 6–7 and so on, one pair from each 4-byte frame.
            byte[] channel = new byte[data.Length / channelCount];

            int offset = channelNo * 2;
            for (int i = 0; i < channel.Length; i += 2)
            {
                channel[i] = data[i * channelCount + offset];
                channel[i + 1] = data[i * channelCount + 1 + offset];
            }

            return channel;
        }
    }
}
