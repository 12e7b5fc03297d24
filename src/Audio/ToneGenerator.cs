/*
 * Produces 16-bit little-endian mono PCM sine tones and turns tone codes into frequencies read
 * from static tables. GenerateSingleTone builds one sine buffer. GenerateDualTone builds two of
 * them at a fixed level, sums them and rescales the sum to the requested volume. DTMFGetFrequences
 * maps a keypad character to a row and column pair, while the QuickCall lookups walk QC2_G to pick
 * two group keys and then take one tone per code character from QC1_F or QC2_F; no method here
 * writes those tables. GetAudio turns a list of signal descriptions into one buffer of zero-filled
 * pauses and generated tones and wraps it in an AudioDataInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GALVETIX.Audio
{
    /// <summary>
    /// Has only static members over static tables built by their field initializers, so every
    /// method can be called without setup and in any order.
    /// </summary>
    public static class ToneGenerator
    {
        /// <summary>
        /// Returns samplesCount 16-bit samples, two bytes each, low byte first. frequency is in
        /// cycles per second, since durationMs / 1000 treats sampleRate as samples per second and
        /// only frequency / sampleRate enters the phase. volume is a percentage clamped to 0..100.
        /// The phase restarts at zero on every call, so the first sample is 0 and back-to-back
        /// calls do not continue one waveform.
        /// </summary>
        public static byte[] GenerateSingleTone(double frequency, int sampleRate, int durationMs, short volume)
        {
            // Integer math truncates: 8000 samples per second for 250 ms gives 2000 samples, while
            // 22050 for 15 ms gives 330.75, cut to 330; a zero duration yields an empty buffer.
            int samplesCount = (sampleRate * durationMs / 1000);

            // Two bytes per sample because each sample is stored as a 16-bit short.
            byte[] buffer = new byte[samplesCount * 2];

            // Phase step in radians per sample: 1000 Hz at 8000 samples per second advances π/4
            // per sample, so one cycle spans 8 samples.
            double frequencyRadians = frequency * 2.0 * Math.PI / sampleRate;

            // Maps the clamped percentage onto the positive short range: 45 gives 0.45 × 32767 ≈
            // 14745.15 as the peak amplitude, values above 100 act as 100, and negative values act
            // as 0, which produces an all-zero buffer.
            double volumeFactor = Math.Min((short)100, Math.Max((short)0, volume)) / 100.0 * 32767.0;

            // i counts samples and _i the matching byte offset, stepping by 2 so each short gets
            // its own byte pair. The cast on the sample truncates toward zero, so no sample's
            // magnitude exceeds volumeFactor.
            for (int i = 0, _i = 0; i < samplesCount; i += 1, _i += 2)
            {
                //формируем семпл
                short sample = (short)(volumeFactor * Math.Sin(i * frequencyRadians));

                // The high byte goes to the odd offset, after the low byte, which makes the buffer
                // little-endian: sample -2, bits 0xFFFE, is stored as FE then FF. The mask keeps 8
                // bits after the arithmetic shift has spread the sign.
                buffer[_i + 1] = (byte)((sample >> 8) & 0xff);
                // Shifting by zero leaves the value unchanged and the mask keeps the low 8 bits,
                // so sample 300, bits 0x012C, puts 0x2C here and 0x01 at the following offset.
                buffer[_i] = (byte)((sample >> 0) & 0xff);
            }

            // The array is new on every call and nothing here keeps a reference to it.
            return buffer;
        }

        /// <summary>
        /// Mixes two sines of equal length and rescales the mix so its largest absolute sample
        /// becomes 32767 × volume / 100, computed in integers. Both component buffers are the same
        /// length because they share sampleRate and durationMs. Here volume is used directly rather
        /// than clamped as in GenerateSingleTone.
        /// </summary>
        public static byte[] GenerateDualTone(double frequency1, double frequency2, int sampleRate, int durationMs, short volume)
        {
            // Each component is generated at 45 percent, a peak of about 14745, so the sum of two
            // stays within about ±29490 and fits a short before rescaling. The volume argument
            // only enters in the second pass.
            byte[] bufferF1 = GenerateSingleTone(frequency1, sampleRate, durationMs, 45);
            // Same parameters as the first component apart from the frequency, which keeps both
            // buffers at the same length and sample positions aligned.
            byte[] bufferF2 = GenerateSingleTone(frequency2, sampleRate, durationMs, 45);

            // The mix is written into this new array first and then rescaled in place by the
            // second loop.
            byte[] buffer = new byte[bufferF1.Length];

            // Largest absolute mixed sample, later used as the divisor of the rescale factor.
            short buffer_max = 0;

            // Steps two bytes at a time over one sample; since the three arrays have equal length,
            // index i and i + 1 are valid in all of them.
            for (int i = 0; i < buffer.Length; i += 2)
            {
                // Reads back one sample that GenerateSingleTone wrote low byte first.
                short sampleF1 = BitConverter.ToInt16(bufferF1, i);
                short sampleF2 = BitConverter.ToInt16(bufferF2, i);

                // Adding the two shorts happens in int and the cast back cannot wrap, because each
                // term is at most about 14745 in magnitude.
                short sample = (short)(sampleF1 + sampleF2);

                // Keeps the peak for normalisation: if the mix reaches 29000 and -28500,
                // buffer_max ends as 29000.
                if (Math.Abs(sample) > buffer_max)
                    buffer_max = Math.Abs(sample);

                // Stores the mixed sample with the same little-endian layout used by
                // GenerateSingleTone.
                buffer[i+1] = (byte)((sample >> 8) & 0xff);
                buffer[i + 0] = (byte)((sample >> 0) & 0xff);
            }

            // The integer part is evaluated before the conversion to double: volume 10 gives
            // 327670 / 100 = 3276, so with a peak of 29000 the factor is 3276 / 29000 ≈ 0.113 and
            // the loudest sample becomes about 3276.
            double ampFactor = (double)(short)(32767 * volume / 100) / buffer_max;

            // The second pass scales every mixed sample by the same factor, which keeps the
            // waveform shape and sets only its peak level.
            for (int i = 0; i < buffer.Length; i+=2)
            {
                short sample = BitConverter.ToInt16(buffer, i);
                // The cast truncates toward zero, so a scaled sample can land one step short of
                // the exact product.
                sample = (short)(sample * ampFactor);

                // Writes the rescaled sample back over the same two bytes, little-endian.
                buffer[i + 1] = (byte)((sample >> 8) & 0xff);
                buffer[i + 0] = (byte)((sample >> 0) & 0xff);
            }

            // The returned length equals that of a single tone of the same duration.
            return buffer;
        }

        /// <summary>
        /// Immutable pair of a text code and a frequency. The QuickCall lookups hand out the
        /// instances stored in the tables, so resolving the same code twice gives reference-equal
        /// objects, which QuickCall1Parse relies on when it compares with ==.
        /// </summary>
        public class Tone
        {
            /// <summary>
            /// Stores both values as given; code may be empty, as for the DTMF tones.
            /// </summary>
            public Tone(string code, float frequency)
            {
                this.Code = code;
                this.Frequency = frequency;
            }

            /// <summary>
            /// Sort key used by the listing methods. Codes are not unique across tables: QC1_F and
            /// QC2_F each hold a separate Tone coded "CA".
            /// </summary>
            public string Code { get; }
            /// <summary>
            /// Stored as float; DTMF values are whole numbers, while the table values carry one
            /// decimal.
            /// </summary>
            public float Frequency { get; }
        }

        /// <summary>
        /// Returns the standard DTMF row and column frequencies for a keypad character: rows 697,
        /// 770, 852 and 941, columns 1209, 1336, 1477 and 1633. Letters must be upper case. Any
        /// other character returns null. Each call builds a new two-element array of new Tone
        /// objects whose Code is empty.
        /// </summary>
        public static Tone[] DTMFGetFrequences(char digit)
        {
            // Every case assigns both locals before use, and the default branch returns, so no
            // path reads them unassigned.
            float frequency1;
            float frequency2;

            // Cases are grouped by row, four keys per row, with the row tone in frequency1 and the
            // column tone in frequency2; for example '5' is row 770 with column 1336.
            switch (digit)
            {
                // First row, 697 Hz, paired in turn with the four column frequencies for '1', '2',
                // '3' and 'A'.
                case '1': frequency1 = 697.0f; frequency2 = 1209.0f; break;
                case '2': frequency1 = 697.0f; frequency2 = 1336.0f; break;
                case '3': frequency1 = 697.0f; frequency2 = 1477.0f; break;
                case 'A': frequency1 = 697.0f; frequency2 = 1633.0f; break;

                // Second row, 770 Hz, paired with the same four columns for '4', '5', '6' and 'B'.
                case '4': frequency1 = 770.0f; frequency2 = 1209.0f; break;
                case '5': frequency1 = 770.0f; frequency2 = 1336.0f; break;
                case '6': frequency1 = 770.0f; frequency2 = 1477.0f; break;
                case 'B': frequency1 = 770.0f; frequency2 = 1633.0f; break;

                // Third row, 852 Hz, for '7', '8', '9' and 'C'.
                case '7': frequency1 = 852.0f; frequency2 = 1209.0f; break;
                case '8': frequency1 = 852.0f; frequency2 = 1336.0f; break;
                case '9': frequency1 = 852.0f; frequency2 = 1477.0f; break;
                case 'C': frequency1 = 852.0f; frequency2 = 1633.0f; break;

                // Fourth row, 941 Hz, for '*', '0', '#' and 'D'.
                case '*': frequency1 = 941.0f; frequency2 = 1209.0f; break;
                case '0': frequency1 = 941.0f; frequency2 = 1336.0f; break;
                case '#': frequency1 = 941.0f; frequency2 = 1477.0f; break;
                case 'D': frequency1 = 941.0f; frequency2 = 1633.0f; break;

                // Anything outside the sixteen keys, including lower-case 'a' to 'd' and spaces,
                // yields null rather than an exception, so callers must check the result.
                default: return null;
            }

            // The row frequency always comes first and is always lower than the column frequency,
            // since the highest row, 941, is below the lowest column, 1209.
            return new Tone[] { new Tone(string.Empty, frequency1), new Tone(string.Empty, frequency2) };
        }

        /// <summary>
        /// Lists every tone of QC1_F, three groups of twelve, as one new list sorted by Code.
        /// Because codes end with the group letter, the sort interleaves the groups: "CA", "CB",
        /// "CZ", "DA" and so on. The list holds the tables' own Tone instances.
        /// </summary>
        public static List<Tone> QuickCall1GetFrequences()
        {
            List<Tone> result = new List<Tone>();
            // The outer loop walks the groups and the inner loop walks each group's key-to-tone
            // entries; the keys are dropped and only the tones are kept.
            foreach(var g0 in QC1_F)
                foreach (var g1 in g0.Value)
                    result.Add(g1.Value);

            // string.CompareTo uses the current culture's rules, so the order follows
            // culture-sensitive string comparison rather than raw character codes.
            result.Sort((Tone x, Tone y) => { return x.Code.CompareTo(y.Code); });
                
            return result;
        }

        /// <summary>
        /// Resolves a three-character code. The first character selects a row of QC2_G's 'Y' group,
        /// which names two QC1_F groups, and the second and third characters pick one tone from
        /// each. Example "412": row '4' gives ('A','B'), group A key '1' is DA 398.1 and group B
        /// key '2' is EB 457.1, so the result is [DA, EB]. Any failed step returns null.
        /// </summary>
        public static Tone[] QuickCall1GetFrequences(string capCode)
        {
            // Checking the length first keeps the reads of capCode[0] to capCode[2] in range; a
            // null capCode throws NullReferenceException here.
            if (capCode.Length != 3)
                return null;

            // Array.Find returns a default KeyValuePair when nothing matches, and its Key is the
            // null character, so comparing the found Key with the searched one is how each step
            // detects a miss.
            var gEntry = Array.Find(QC2_G, (item) => { return item.Key == 'Y'; });
            if (gEntry.Key != 'Y')
                return null;

            // Row '0' of the 'Y' group maps to ('x','x'), and no QC1_F group has key 'x', so a
            // code starting with '0' fails at the next step; a first character outside '0'..'9'
            // fails here.
            var g1Entry = Array.Find(gEntry.Value, (item) => { return item.Key == capCode[0]; });
            if (g1Entry.Key != capCode[0])
                return null;

            // Item1 names the QC1_F group, A, B or Z, that the second code character is looked up
            // in.
            var f1Entry = Array.Find(QC1_F, (item) => { return item.Key == g1Entry.Value.Item1; });
            if (f1Entry.Key != g1Entry.Value.Item1)
                return null;

            // QC1_F groups use keys '0'..'9' plus 'A' and 'B', so "4A1" resolves its first tone to
            // NA 1011.6 and its second to DB 412.1.
            var t1Entry = Array.Find(f1Entry.Value, (item) => { return item.Key == capCode[1]; });
            if (t1Entry.Key != capCode[1])
                return null;

            // Item2 names the group for the third character and may equal Item1: row '1' maps to
            // ('A','A'), so "100" yields CA twice as the very same Tone instance.
            var f2Entry = Array.Find(QC1_F, (item) => { return item.Key == g1Entry.Value.Item2; });
            if (f2Entry.Key != g1Entry.Value.Item2)
                return null;

            var t2Entry = Array.Find(f2Entry.Value, (item) => { return item.Key == capCode[2]; });
            if (t2Entry.Key != capCode[2])
                return null;

            // The tone for the second code character comes first, then the tone for the third.
            return new Tone[] { t1Entry.Value, t2Entry.Value };
        }

        /// <summary>
        /// Parses one or two three-character codes separated by '/', each resolved by
        /// QuickCall1GetFrequences. One code gives format "A" with two tones. Two different codes
        /// give "A/B" with four tones. The same code twice gives "Long A" and is reduced to its two
        /// tones. More than two parts, or any part that fails to resolve, returns false with an
        /// empty format and null tones.
        /// </summary>
        public static bool QuickCall1Parse(string capCode, out string format, out List<Tone> tones)
        {
            string parsedFormat = string.Empty;
            // Filled in the order the parts appear, two tones per accepted part.
            List<Tone> parsedTones = new List<Tone>();

            // Starts true so a failure in the first part is reported. Each iteration resets it and
            // sets it false only after its code is accepted, so any break leaves it true.
            bool incorrectSyntax = true;
            // Split yields at least one part. An empty string gives one empty part, and doubled or
            // trailing slashes give empty parts; each fails the length check and makes the whole
            // parse fail.
            foreach(string cc in capCode.Split('/'))
            {
                incorrectSyntax = true;

                var codeTones = QuickCall1GetFrequences(cc);
                // The length test guards the indexing of the pair below; QuickCall1GetFrequences
                // returns either null or two tones.
                if (codeTones == null || codeTones.Length != 2)
                    break;
                
                // Tones are appended in code order, so the first pair sits at indexes 0 and 1 and
                // a second pair at 2 and 3.
                parsedTones.Add(codeTones[0]);
                parsedTones.Add(codeTones[1]);

                // A third part pushes the count to six and stops the loop with incorrectSyntax
                // still true, so "123/456/789" is rejected.
                if(parsedTones.Count > 4)
                    break;

                // For Tone, == compares references, which works because a repeated code returns
                // the same table instances. "123/123" therefore becomes "Long A", while "123/456"
                // falls through to the branch that appends "/B" to "A".
                if (parsedTones.Count == 4 && parsedTones[0] == parsedTones[2] && parsedTones[1] == parsedTones[3])
                {
                    // Replaces the "A" set by the first part; the repeated pair is trimmed after
                    // the loop.
                    parsedFormat = "Long A";
                }
                else if (parsedFormat == string.Empty)
                    parsedFormat = "A";
                else
                    parsedFormat += "/B";    

                // Reached only when this part resolved and the total stays at four tones or fewer.
                incorrectSyntax = false;
            }

            if (incorrectSyntax == false)
            {
                // Same reference test as in the loop. Removing index 3 before index 2 keeps index
                // 2 valid, leaving only the first pair for "Long A".
                if (parsedTones.Count == 4 && parsedTones[0] == parsedTones[2] && parsedTones[1] == parsedTones[3])
                {
                    parsedTones.RemoveAt(3);
                    parsedTones.RemoveAt(2);
                }

                // Set only on success, together with the tone list built above.
                format = parsedFormat;
                tones = parsedTones;
            }
            else
            {
                // Both out parameters are assigned on every path; a failure gives an empty format
                // and null tones, never a partial list.
                format = string.Empty;
                tones = null;
            }

            return !incorrectSyntax;
        }

        /// <summary>
        /// Lists all QC2_F tones, fourteen groups of ten, sorted by Code with the same
        /// culture-sensitive comparison, so numeric codes such as "108" come before letter codes
        /// such as "A0" and "CA". The returned Tone instances are those stored in QC2_F.
        /// </summary>
        public static List<Tone> QuickCall2GetFrequences()
        {
            List<Tone> result = new List<Tone>();
            // Keys are dropped and only the tones are collected, group by group, before sorting.
            foreach(var g0 in QC2_F)
                foreach (var f in g0.Value)
                    result.Add(f.Value);

            result.Sort((Tone x, Tone y) => { return x.Code.CompareTo(y.Code); });

            return result;
        }
        /// <summary>
        /// Resolves a three- or four-character code to one or two QC2_F tones. A three-character
        /// code whose last two characters match and whose first is '1'..'6' returns one tone from
        /// that QC2_F group: "133" gives "113" 389.0. Any other three-character code gets a leading
        /// space and is handled as four characters through QC2_G's ' ' group. Four characters pick
        /// a QC2_G group and row, then one tone from each named QC2_F group. Any failed step
        /// returns null.
        /// </summary>
        public static Tone[] QuickCall2GetFrequences(string capCode)
        {
            if (capCode.Length==3)
            {
                // Differing last characters turn "123" into " 123"; the ' ' group's row '1' maps
                // to ('1','1'), giving tones "112" 368.5 and "113" 389.0.
                if (capCode[1] != capCode[2])
                    capCode = " " + capCode;
                else
                {
                    // Only groups '1'..'6' are accepted for the single-tone form, so "711" and
                    // "A11" return null even though QC2_F has groups '7' and 'A'.
                    if (capCode[0] >= '1' && capCode[0] <= '6')
                    {
                        // The first character names the QC2_F group directly here; QC2_G is not
                        // consulted for the single-tone form.
                        var fEntry = Array.Find(QC2_F, (item) => { return item.Key == capCode[0]; });
                        if (fEntry.Key != capCode[0])
                            return null;
                        // Keys within a QC2_F group are '0'..'9', so a repeated letter such as in
                        // "1AA" fails here.
                        var f1Entry = Array.Find(fEntry.Value, (item) => { return item.Key == capCode[1]; });
                        if (f1Entry.Key != capCode[1])
                            return null;

                        // A one-element array is the shape QuickCall2Parse reports as "Long A".
                        return new Tone[] { f1Entry.Value };
                    }
                    else
                        return null;
                }
            }

            // Every three-character input has either returned or been padded to four characters by
            // now; other lengths, including empty, two or five characters, return null.
            if (capCode.Length != 4)
                return null;

            // The first character selects a QC2_G group, such as 'B', or ' ' for padded codes; "
            // 123" passed directly behaves the same as "123".
            var gEntry = Array.Find(QC2_G, (item) => { return item.Key == capCode[0]; });
            if (gEntry.Key != capCode[0])
                return null;

            // The second character picks a row naming two QC2_F groups; rows mapping to ('x','x')
            // fail at the next step because no QC2_F group has key 'x'. Example "B512": group 'B'
            // row '5' gives ('1','3').
            var g1Entry = Array.Find(gEntry.Value, (item) => { return item.Key == capCode[1]; });
            if (g1Entry.Key != capCode[1])
                return null;

            // Item1 names the group for the third character. Rows in the 'Y' and '6' groups name
            // letter groups, A, B, Z or D, E, F, which QC2_F also holds.
            var f11Entry = Array.Find(QC2_F, (item) => { return item.Key == g1Entry.Value.Item1; });
            if (f11Entry.Key != g1Entry.Value.Item1)
                return null;

            // Continuing "B512", group '1' key '1' is "111" 349.0. QC2_F's A, B and Z groups lack
            // the keys 'A' and 'B', so "Y4A1" fails here even though "4A1" resolves in
            // QuickCall1GetFrequences.
            var t1Entry = Array.Find(f11Entry.Value, (item) => { return item.Key == capCode[2]; });
            if (t1Entry.Key != capCode[2])
                return null;

            // Item2 names the group for the fourth character; continuing the example, group '3' is
            // searched next.
            var f12Entry = Array.Find(QC2_F, (item) => { return item.Key == g1Entry.Value.Item2; });
            if (f12Entry.Key != g1Entry.Value.Item2)
                return null;

            // Group '3' key '2' is "108" 296.5, so "B512" returns ["111", "108"]. Results come
            // from QC2_F and are never the QC1_F instances, even when the code text is the same.
            var t2Entry = Array.Find(f12Entry.Value, (item) => { return item.Key == capCode[3]; });
            if (t2Entry.Key != capCode[3])
                return null;

            // The tone for the third character comes first, then the tone for the fourth.
            return new Tone[] { t1Entry.Value, t2Entry.Value };
        }

        /// <summary>
        /// Parses a single code through QuickCall2GetFrequences: a one-tone result gives "Long A"
        /// and a two-tone result gives "A-B". The input is split on '/', but any second part makes
        /// the parse fail, so "123/456" returns false with an empty format and null tones.
        /// </summary>
        public static bool QuickCall2Parse(string capCode, out string format, out List<Tone> tones)
        {
            string parsedFormat = string.Empty;
            // Holds one or two tones, depending on which form the single accepted code resolves
            // to.
            List<Tone> parsedTones = new List<Tone>();

            bool incorrectSyntax = true;
            foreach (string cc in capCode.Split('/'))
            {
                // Reset at the start of each part, so a break taken in this iteration reports
                // failure even after an earlier success.
                incorrectSyntax = true;

                // This check rejects every part after the first: once a format is set, the next
                // iteration breaks with incorrectSyntax true. On the first pass the format is
                // still empty.
                if (parsedFormat != string.Empty)
                    break;

                var codeTones = QuickCall2GetFrequences(cc);
                // Covers wrong lengths, unknown groups and missing keys alike; none of them are
                // told apart here.
                if (codeTones == null)
                    break;

                // QuickCall2GetFrequences returns null, one tone or two tones, so the final else
                // only guards lengths it does not produce.
                if(codeTones.Length == 1)
                {
                    // Example "133" resolves to the single tone "113" and is reported as "Long A".
                    parsedFormat = "Long A";
                    parsedTones.Add(codeTones[0]);
                }
                else if (codeTones.Length == 2)
                {
                    // Example "123" resolves to "112" and "113" and is reported as "A-B".
                    parsedFormat = "A-B";
                    parsedTones.Add(codeTones[0]);
                    parsedTones.Add(codeTones[1]);
                }
                else
                    break;

                // Set only after a part has been fully accepted.
                incorrectSyntax = false;
            }

            if (incorrectSyntax == false)
            {
                // Set only on success, with the tones in the order the lookup returned them.
                format = parsedFormat;
                tones = parsedTones;
            }
            else
            {
                // A failure gives an empty format and null tones; nothing partial leaks out.
                format = string.Empty;
                tones = null;
            }

            return !incorrectSyntax;
        }

        /// <summary>
        /// Three groups keyed 'A', 'B' and 'Z', each mapping '0'..'9', 'A' and 'B' to a Tone whose
        /// Code ends in the group letter. Lookups search linearly with Array.Find and take the
        /// first match, so entry order carries no meaning as long as keys stay unique within a
        /// group.
        /// </summary>
        private static KeyValuePair<char, KeyValuePair<char, Tone>[]>[] QC1_F = new KeyValuePair<char, KeyValuePair<char, Tone>[]>[]
        {
            new KeyValuePair<char, KeyValuePair<char, Tone>[]>('A', new KeyValuePair<char, Tone>[]
            {
                new KeyValuePair<char, Tone>('0', new Tone("CA", 358.9f)),
                new KeyValuePair<char, Tone>('1', new Tone("DA", 398.1f)),
                new KeyValuePair<char, Tone>('2', new Tone("EA", 441.6f)),
                new KeyValuePair<char, Tone>('3', new Tone("FA", 489.8f)),
                new KeyValuePair<char, Tone>('4', new Tone("GA", 543.3f)),
                new KeyValuePair<char, Tone>('5', new Tone("HA", 602.6f)),
                new KeyValuePair<char, Tone>('6', new Tone("JA", 668.3f)),
                new KeyValuePair<char, Tone>('7', new Tone("KA", 741.3f)),
                new KeyValuePair<char, Tone>('8', new Tone("LA", 822.2f)),
                new KeyValuePair<char, Tone>('9', new Tone("MA", 912.0f)),
                new KeyValuePair<char, Tone>('A', new Tone("NA", 1011.6f)),
                new KeyValuePair<char, Tone>('B', new Tone("PA", 1122.1f))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tone>[]>('B', new KeyValuePair<char, Tone>[]
            {
                new KeyValuePair<char, Tone>('0', new Tone("CB", 371.5f)),
                new KeyValuePair<char, Tone>('1', new Tone("DB", 412.1f)),
                new KeyValuePair<char, Tone>('2', new Tone("EB", 457.1f)),
                new KeyValuePair<char, Tone>('3', new Tone("FB", 507.0f)),
                new KeyValuePair<char, Tone>('4', new Tone("GB", 562.3f)),
                new KeyValuePair<char, Tone>('5', new Tone("HB", 623.7f)),
                new KeyValuePair<char, Tone>('6', new Tone("JB", 691.8f)),
                new KeyValuePair<char, Tone>('7', new Tone("KB", 767.4f)),
                new KeyValuePair<char, Tone>('8', new Tone("LB", 851.1f)),
                new KeyValuePair<char, Tone>('9', new Tone("MB", 944.1f)),
                new KeyValuePair<char, Tone>('A', new Tone("NB", 1047.1f)),
                new KeyValuePair<char, Tone>('B', new Tone("PB", 1161.4f))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tone>[]>('Z', new KeyValuePair<char, Tone>[]
            {
                new KeyValuePair<char, Tone>('0', new Tone("CZ", 346.7f)),
                new KeyValuePair<char, Tone>('1', new Tone("DZ", 384.6f)),
                new KeyValuePair<char, Tone>('2', new Tone("EZ", 426.6f)),
                new KeyValuePair<char, Tone>('3', new Tone("FZ", 473.2f)),
                new KeyValuePair<char, Tone>('4', new Tone("GZ", 524.8f)),
                new KeyValuePair<char, Tone>('5', new Tone("HZ", 582.1f)),
                new KeyValuePair<char, Tone>('6', new Tone("JZ", 645.7f)),
                new KeyValuePair<char, Tone>('7', new Tone("KZ", 716.1f)),
                new KeyValuePair<char, Tone>('8', new Tone("LZ", 794.3f)),
                new KeyValuePair<char, Tone>('9', new Tone("MZ", 881.0f)),
                new KeyValuePair<char, Tone>('A', new Tone("NZ", 977.2f)),
                new KeyValuePair<char, Tone>('B', new Tone("PZ", 1084.0f))
            }),
        };

        /// <summary>
        /// Fourteen groups of ten, keyed '1'..'8' and the letters A, B, Z, D, E and F, each mapping
        /// '0'..'9' to a Tone. The A, B and Z groups repeat QC1_F's frequencies and codes as
        /// separate instances without the 'A' and 'B' keys. Codes do not follow the keys: in group
        /// '3', key '1' holds code "138", and in group '7', key '1' holds "170".
        /// </summary>
        private static KeyValuePair<char, KeyValuePair<char, Tone>[]>[] QC2_F = new KeyValuePair<char, KeyValuePair<char, Tone>[]>[]
        {
            new KeyValuePair<char, KeyValuePair<char, Tone>[]>('1', new KeyValuePair<char, Tone>[]
            {
                new KeyValuePair<char, Tone>('1', new Tone("111", 349.0f)),
                new KeyValuePair<char, Tone>('2', new Tone("112", 368.5f)),
                new KeyValuePair<char, Tone>('3', new Tone("113", 389.0f)),
                new KeyValuePair<char, Tone>('4', new Tone("114", 410.8f)),
                new KeyValuePair<char, Tone>('5', new Tone("115", 433.7f)),
                new KeyValuePair<char, Tone>('6', new Tone("116", 457.9f)),
                new KeyValuePair<char, Tone>('7', new Tone("117", 483.5f)),
                new KeyValuePair<char, Tone>('8', new Tone("118", 510.5f)),
                new KeyValuePair<char, Tone>('9', new Tone("119", 539.0f)),
                new KeyValuePair<char, Tone>('0', new Tone("110", 330.5f))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tone>[]>('2', new KeyValuePair<char, Tone>[]
            {
                new KeyValuePair<char, Tone>('1', new Tone("121", 600.9f)),
                new KeyValuePair<char, Tone>('2', new Tone("122", 634.5f)),
                new KeyValuePair<char, Tone>('3', new Tone("123", 669.9f)),
                new KeyValuePair<char, Tone>('4', new Tone("124", 707.3f)),
                new KeyValuePair<char, Tone>('5', new Tone("125", 746.8f)),
                new KeyValuePair<char, Tone>('6', new Tone("126", 788.5f)),
                new KeyValuePair<char, Tone>('7', new Tone("127", 832.5f)),
                new KeyValuePair<char, Tone>('8', new Tone("128", 879.0f)),
                new KeyValuePair<char, Tone>('9', new Tone("129", 928.1f)),
                new KeyValuePair<char, Tone>('0', new Tone("120", 569.1f))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tone>[]>('3', new KeyValuePair<char, Tone>[]
            {
                new KeyValuePair<char, Tone>('1', new Tone("138", 288.5f)),
                new KeyValuePair<char, Tone>('2', new Tone("108", 296.5f)),
                new KeyValuePair<char, Tone>('3', new Tone("139", 304.7f)),
                new KeyValuePair<char, Tone>('4', new Tone("109", 313.0f)),
                new KeyValuePair<char, Tone>('5', new Tone("160", 953.7f)),
                new KeyValuePair<char, Tone>('6', new Tone("130", 979.9f)),
                new KeyValuePair<char, Tone>('7', new Tone("161", 1006.9f)),
                new KeyValuePair<char, Tone>('8', new Tone("131", 1034.7f)),
                new KeyValuePair<char, Tone>('9', new Tone("162", 1063.2f)),
                new KeyValuePair<char, Tone>('0', new Tone("189", 1092.4f))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tone>[]>('4', new KeyValuePair<char, Tone>[]
            {
                new KeyValuePair<char, Tone>('1', new Tone("141", 339.6f)),
                new KeyValuePair<char, Tone>('2', new Tone("142", 358.6f)),
                new KeyValuePair<char, Tone>('3', new Tone("143", 378.6f)),
                new KeyValuePair<char, Tone>('4', new Tone("144", 399.8f)),
                new KeyValuePair<char, Tone>('5', new Tone("145", 422.1f)),
                new KeyValuePair<char, Tone>('6', new Tone("146", 445.7f)),
                new KeyValuePair<char, Tone>('7', new Tone("147", 470.5f)),
                new KeyValuePair<char, Tone>('8', new Tone("148", 496.8f)),
                new KeyValuePair<char, Tone>('9', new Tone("149", 524.6f)),
                new KeyValuePair<char, Tone>('0', new Tone("140", 321.7f))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tone>[]>('5', new KeyValuePair<char, Tone>[]
            {
                new KeyValuePair<char, Tone>('1', new Tone("151", 584.8f)),
                new KeyValuePair<char, Tone>('2', new Tone("152", 617.4f)),
                new KeyValuePair<char, Tone>('3', new Tone("153", 651.9f)),
                new KeyValuePair<char, Tone>('4', new Tone("154", 688.3f)),
                new KeyValuePair<char, Tone>('5', new Tone("155", 726.8f)),
                new KeyValuePair<char, Tone>('6', new Tone("156", 767.4f)),
                new KeyValuePair<char, Tone>('7', new Tone("157", 810.2f)),
                new KeyValuePair<char, Tone>('8', new Tone("158", 855.5f)),
                new KeyValuePair<char, Tone>('9', new Tone("159", 903.2f)),
                new KeyValuePair<char, Tone>('0', new Tone("150", 553.9f))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tone>[]>('6', new KeyValuePair<char, Tone>[]
            {
                new KeyValuePair<char, Tone>('1', new Tone("191", 1153.4f)),
                new KeyValuePair<char, Tone>('2', new Tone("192", 1185.2f)),
                new KeyValuePair<char, Tone>('3', new Tone("193", 1217.8f)),
                new KeyValuePair<char, Tone>('4', new Tone("194", 1251.4f)),
                new KeyValuePair<char, Tone>('5', new Tone("195", 1285.8f)),
                new KeyValuePair<char, Tone>('6', new Tone("196", 1321.2f)),
                new KeyValuePair<char, Tone>('7', new Tone("197", 1357.6f)),
                new KeyValuePair<char, Tone>('8', new Tone("198", 1395.0f)),
                new KeyValuePair<char, Tone>('9', new Tone("199", 1433.4f)),
                new KeyValuePair<char, Tone>('0', new Tone("190", 1122.5f))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tone>[]>('7', new KeyValuePair<char, Tone>[]
            {
                new KeyValuePair<char, Tone>('1', new Tone("170", 1472.9f)),
                new KeyValuePair<char, Tone>('2', new Tone("171", 1513.5f)),
                new KeyValuePair<char, Tone>('3', new Tone("172", 1555.2f)),
                new KeyValuePair<char, Tone>('4', new Tone("173", 1598.0f)),
                new KeyValuePair<char, Tone>('5', new Tone("174", 1642.0f)),
                new KeyValuePair<char, Tone>('6', new Tone("175", 1687.2f)),
                new KeyValuePair<char, Tone>('7', new Tone("176", 1733.7f)),
                new KeyValuePair<char, Tone>('8', new Tone("177", 1781.5f)),
                new KeyValuePair<char, Tone>('9', new Tone("178", 1830.5f)),
                new KeyValuePair<char, Tone>('0', new Tone("179", 1881.0f))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tone>[]>('8', new KeyValuePair<char, Tone>[]
            {
                new KeyValuePair<char, Tone>('1', new Tone("200", 1930.2f)),
                new KeyValuePair<char, Tone>('2', new Tone("201", 1989.0f)),
                new KeyValuePair<char, Tone>('3', new Tone("202", 2043.8f)),
                new KeyValuePair<char, Tone>('4', new Tone("203", 2094.5f)),
                new KeyValuePair<char, Tone>('5', new Tone("204", 2155.6f)),
                new KeyValuePair<char, Tone>('6', new Tone("205", 2212.2f)),
                new KeyValuePair<char, Tone>('7', new Tone("206", 2271.7f)),
                new KeyValuePair<char, Tone>('8', new Tone("207", 2334.6f)),
                new KeyValuePair<char, Tone>('9', new Tone("208", 2401.0f)),
                new KeyValuePair<char, Tone>('0', new Tone("209", 2468.2f))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tone>[]>('A', new KeyValuePair<char, Tone>[]
            {
                new KeyValuePair<char, Tone>('0', new Tone("CA", 358.9f)),
                new KeyValuePair<char, Tone>('1', new Tone("DA", 398.1f)),
                new KeyValuePair<char, Tone>('2', new Tone("EA", 441.6f)),
                new KeyValuePair<char, Tone>('3', new Tone("FA", 489.8f)),
                new KeyValuePair<char, Tone>('4', new Tone("GA", 543.3f)),
                new KeyValuePair<char, Tone>('5', new Tone("HA", 602.6f)),
                new KeyValuePair<char, Tone>('6', new Tone("JA", 668.3f)),
                new KeyValuePair<char, Tone>('7', new Tone("KA", 741.3f)),
                new KeyValuePair<char, Tone>('8', new Tone("LA", 822.2f)),
                new KeyValuePair<char, Tone>('9', new Tone("MA", 912.0f))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tone>[]>('B', new KeyValuePair<char, Tone>[]
            {
                new KeyValuePair<char, Tone>('0', new Tone("CB", 371.5f)),
                new KeyValuePair<char, Tone>('1', new Tone("DB", 412.1f)),
                new KeyValuePair<char, Tone>('2', new Tone("EB", 457.1f)),
                new KeyValuePair<char, Tone>('3', new Tone("FB", 507.0f)),
                new KeyValuePair<char, Tone>('4', new Tone("GB", 562.3f)),
                new KeyValuePair<char, Tone>('5', new Tone("HB", 623.7f)),
                new KeyValuePair<char, Tone>('6', new Tone("JB", 691.8f)),
                new KeyValuePair<char, Tone>('7', new Tone("KB", 767.4f)),
                new KeyValuePair<char, Tone>('8', new Tone("LB", 851.1f)),
                new KeyValuePair<char, Tone>('9', new Tone("MB", 944.1f))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tone>[]>('Z', new KeyValuePair<char, Tone>[]
            {
                new KeyValuePair<char, Tone>('0', new Tone("CZ", 346.7f)),
                new KeyValuePair<char, Tone>('1', new Tone("DZ", 384.6f)),
                new KeyValuePair<char, Tone>('2', new Tone("EZ", 426.6f)),
                new KeyValuePair<char, Tone>('3', new Tone("FZ", 473.2f)),
                new KeyValuePair<char, Tone>('4', new Tone("GZ", 524.8f)),
                new KeyValuePair<char, Tone>('5', new Tone("HZ", 582.1f)),
                new KeyValuePair<char, Tone>('6', new Tone("JZ", 645.7f)),
                new KeyValuePair<char, Tone>('7', new Tone("KZ", 716.1f)),
                new KeyValuePair<char, Tone>('8', new Tone("LZ", 794.3f)),
                new KeyValuePair<char, Tone>('9', new Tone("MZ", 881.0f)),
            }),
            new KeyValuePair<char, KeyValuePair<char, Tone>[]>('D', new KeyValuePair<char, Tone>[]
            {
                new KeyValuePair<char, Tone>('0', new Tone("A0", 682.5f)),
                new KeyValuePair<char, Tone>('1', new Tone("A1", 592.5f)),
                new KeyValuePair<char, Tone>('2', new Tone("A2", 757.5f)),
                new KeyValuePair<char, Tone>('3', new Tone("A3", 802.5f)),
                new KeyValuePair<char, Tone>('4', new Tone("A4", 847.5f)),
                new KeyValuePair<char, Tone>('5', new Tone("A5", 892.5f)),
                new KeyValuePair<char, Tone>('6', new Tone("A6", 937.5f)),
                new KeyValuePair<char, Tone>('7', new Tone("A7", 547.5f)),
                new KeyValuePair<char, Tone>('8', new Tone("A8", 727.5f)),
                new KeyValuePair<char, Tone>('9', new Tone("A9", 637.5f))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tone>[]>('E', new KeyValuePair<char, Tone>[]
            {
                new KeyValuePair<char, Tone>('0', new Tone("B0", 652.5f)),
                new KeyValuePair<char, Tone>('1', new Tone("B1", 607.5f)),
                new KeyValuePair<char, Tone>('2', new Tone("B2", 787.5f)),
                new KeyValuePair<char, Tone>('3', new Tone("B3", 832.5f)),
                new KeyValuePair<char, Tone>('4', new Tone("B4", 877.5f)),
                new KeyValuePair<char, Tone>('5', new Tone("B5", 922.5f)),
                new KeyValuePair<char, Tone>('6', new Tone("B6", 967.5f)),
                new KeyValuePair<char, Tone>('7', new Tone("B7", 517.5f)),
                new KeyValuePair<char, Tone>('8', new Tone("B8", 562.5f)),
                new KeyValuePair<char, Tone>('9', new Tone("B9", 697.5f))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tone>[]>('F', new KeyValuePair<char, Tone>[]
            {
                new KeyValuePair<char, Tone>('0', new Tone("C0", 667.5f)),
                new KeyValuePair<char, Tone>('1', new Tone("C1", 712.5f)),
                new KeyValuePair<char, Tone>('2', new Tone("C2", 772.5f)),
                new KeyValuePair<char, Tone>('3', new Tone("C3", 817.5f)),
                new KeyValuePair<char, Tone>('4', new Tone("C4", 862.5f)),
                new KeyValuePair<char, Tone>('5', new Tone("C5", 907.5f)),
                new KeyValuePair<char, Tone>('6', new Tone("C6", 952.5f)),
                new KeyValuePair<char, Tone>('7', new Tone("C7", 532.5f)),
                new KeyValuePair<char, Tone>('8', new Tone("C8", 577.5f)),
                new KeyValuePair<char, Tone>('9', new Tone("C9", 622.5f))
            })
        };

        /// <summary>
        /// Groups keyed by a character, each row mapping a code character to a pair of group keys
        /// that the lookups then search in QC1_F or QC2_F. A row of ('x','x') matches no frequency
        /// group, so codes using it resolve to null. QuickCall1GetFrequences reads only group 'Y'.
        /// The ' ' group serves three-character codes padded with a leading space. Some groups are
        /// short: '6' has only the keys '0', '6' and '8', and '9' has only '9'.
        /// </summary>
        private static KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>[] QC2_G = new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>[]
        {
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>(' ', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('1','1')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('2','2')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('1','2')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('4','4')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('5','5')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('2','1')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('4','5')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('5','4')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('2','4')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('4','2')),
                new KeyValuePair<char, Tuple<char, char>>('A', new Tuple<char, char>('3','3'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('B', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('1','1')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('2','2')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('3','3')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('1','2')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('1','3')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('2','1')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('3','1')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('2','3')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('3','2')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('2','4'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('C', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('1','1')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('2','2')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('1','2')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('4','4')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('1','4')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('2','1')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('4','1')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('2','4')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('4','2')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('x','x'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('D', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('1','1')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('2','2')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('1','2')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('1','5')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('5','5')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('2','1')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('5','1')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('2','5')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('5','2')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('x','x'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('E', new KeyValuePair<char, Tuple<char, char>>[]
            {
               new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('1','1')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('2','2')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('1','2')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('2','1')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('1','6')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('6','6')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('6','1')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('2','6')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('6','2')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('x','x'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('F', new KeyValuePair<char, Tuple<char, char>>[]
            {
               new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('1','1')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('1','3')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('3','3')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('4','4')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('3','1')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('1','4')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('4','1')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('3','4')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('4','3')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('x','x'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('G', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('1','1')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('1','3')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('3','3')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('3','1')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('5','5')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('1','5')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('5','1')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('3','5')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('5','3')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('x','x'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('H', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('1','1')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('1','3')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('3','3')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('3','1')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('1','6')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('6','6')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('6','1')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('3','6')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('6','3')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('x','x'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('J', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('1','1')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('1','4')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('4','1')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('4','4')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('5','5')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('1','5')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('4','5')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('5','4')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('5','1')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('x','x'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('K', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('1','1')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('1','4')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('4','1')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('4','4')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('1','6')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('6','6')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('6','1')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('4','6')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('6','4')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('x','x'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('L', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('1','1')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('1','5')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('5','1')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('1','6')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('5','5')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('6','6')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('6','1')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('5','6')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('6','5')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('x','x'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('M', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('2','3')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('2','2')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('3','3')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('4','4')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('3','2')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('2','4')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('4','2')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('3','4')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('4','3')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('x','x'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('N', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('2','3')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('2','2')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('3','3')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('3','2')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('5','5')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('2','5')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('5','2')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('3','5')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('5','3')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('4','2'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('P', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('2','3')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('2','2')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('3','3')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('3','2')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('2','6')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('6','6')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('6','2')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('3','6')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('6','3')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('4','2'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('Q', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('2','4')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('2','2')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('4','2')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('4','4')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('5','5')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('2','5')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('4','5')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('5','4')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('5','2')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('x','x'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('R', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('2','4')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('2','2')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('4','2')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('4','4')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('2','6')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('6','6')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('6','2')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('4','6')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('6','4')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('x','x'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('S', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('2','5')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('2','2')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('5','2')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('2','6')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('5','5')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('6','6')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('6','2')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('5','6')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('6','5')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('4','2'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('T', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('3','4')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('4','3')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('3','3')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('4','4')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('5','5')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('3','5')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('4','5')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('5','4')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('5','3')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('4','2'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('U', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('3','4')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('4','3')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('3','3')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('4','4')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('3','6')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('6','6')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('6','3')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('4','6')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('6','4')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('4','2'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('V', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('3','5')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('5','3')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('3','3')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('3','6')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('5','5')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('6','6')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('6','3')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('5','6')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('6','5')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('4','2'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('W', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('4','6')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('6','4')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('5','6')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('4','4')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('5','5')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('6','6')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('4','5')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('5','4')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('6','5')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('4','2'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('Y', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('A','A')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('B','B')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('Z','Z')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('A','B')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('A','Z')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('B','A')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('Z','A')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('B','Z')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('Z','B')),
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('x','x'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('1', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('4','2')),
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('1','1')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('2','2')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('1','2')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('4','4')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('5','5')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('2','1')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('4','5')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('5','4')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('2','4'))
            }),

            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('2', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('6','6')),
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('1','5')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('5','1')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('1','4')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('4','1')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('2','5')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('5','2'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('3', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('1','3')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('3','1')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('2','3')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('3','2')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('3','4')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('4','3')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('3','5')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('5','3')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('3','3'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('4', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('6','1')),
                new KeyValuePair<char, Tuple<char, char>>('1', new Tuple<char, char>('6','2')),
                new KeyValuePair<char, Tuple<char, char>>('2', new Tuple<char, char>('6','3')),
                new KeyValuePair<char, Tuple<char, char>>('3', new Tuple<char, char>('6','4')),
                new KeyValuePair<char, Tuple<char, char>>('4', new Tuple<char, char>('6','5')),
                new KeyValuePair<char, Tuple<char, char>>('5', new Tuple<char, char>('1','6')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('2','6')),
                new KeyValuePair<char, Tuple<char, char>>('7', new Tuple<char, char>('3','6')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('4','6')),
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('5','6'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('6', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('0', new Tuple<char, char>('D','D')),
                new KeyValuePair<char, Tuple<char, char>>('6', new Tuple<char, char>('E','E')),
                new KeyValuePair<char, Tuple<char, char>>('8', new Tuple<char, char>('F','F'))
            }),
            new KeyValuePair<char, KeyValuePair<char, Tuple<char, char>>[]>('9', new KeyValuePair<char, Tuple<char, char>>[]
            {
                new KeyValuePair<char, Tuple<char, char>>('9', new Tuple<char, char>('Z','Z')),
            })

        };
        /// <summary>
        /// Builds one audio buffer: durationBeforeMs of silence, then each signal's tone followed
        /// by its pause, then durationAfterMs of silence. A Frequency2 below 100 counts as absent,
        /// while a Frequency1 below 100 or a Duration under 10 is rejected. Silence is written as
        /// whole zero-filled frames, each counted as 10 ms by the loops. Tones are generated at
        /// volume 10 and ac.SampleRate, and the result is then passed to ChangeCodec with
        /// AudioCodecInfo.StoreMemory.
        /// </summary>
        public static AudioDataInfo GetAudio(int durationBeforeMs, int durationAfterMs, List<ToneInfo.SignalInfo> signals)
        {

            // ac fixes the sample rate the tones are generated at and the size of the silence
            // frame; it is requested for StoreMemory's sample rate.
            AudioCodecInfo ac = AudioCodecInfo.GetBestPcmCodec(AudioCodecInfo.StoreMemory.SampleRate);

            // Collects the pieces in order; an ArgumentException from a later signal abandons
            // everything written so far.
            MemoryStream ms = new MemoryStream();

            // pause_before
            byte[] frame = new byte[ac.GetFrameSize(10)];

            // The frame is a new all-zero array reused for every silence write. Integer division
            // rounds down: 25 ms gives two frames and anything under 10 ms gives none; the
            // trailing pause is counted the same way.
            for (int i = 0; i < durationBeforeMs / 10; i++)
                ms.Write(frame, 0, frame.Length);

            // signal
            foreach (var signal in signals)
            {
                // Checked per signal inside the loop, so a bad signal stops the build only when it
                // is reached; the exception carries no message.
                if (signal.Frequency1 < 100)
                    throw new ArgumentException();

                // Duration is passed to the generators as durationMs; anything under 10 is
                // rejected before generation.
                if (signal.Duration < 10)
                    throw new ArgumentException();

                byte[] audio_signal;
                // A Frequency2 under 100, such as 0, selects a single tone; otherwise both
                // frequencies are mixed.
                if (signal.Frequency2 < 100)
                {
                    // Volume 10 is a percentage, giving a peak of about 0.1 × 32767 ≈ 3276.
                    audio_signal = ToneGenerator.GenerateSingleTone(signal.Frequency1, ac.SampleRate, signal.Duration, 10);
                }
                else
                {
                    // GenerateDualTone rescales the mix so its peak is 32767 × 10 / 100 = 3276,
                    // matching the single-tone level.
                    audio_signal = ToneGenerator.GenerateDualTone(signal.Frequency1, signal.Frequency2, ac.SampleRate, signal.Duration, 10);
                }

                // The tone bytes follow directly after the preceding pause, with no gap.
                ms.Write(audio_signal, 0, audio_signal.Length);

                // pause
                for (int i = signal.Pause; i > 0; i-=10)
                {
                    // The countdown writes one frame for every started 10 ms, so it rounds up:
                    // Pause 25 gives 3 frames for i = 25, 15 and 5, while a zero or negative Pause
                    // gives none. The before and after pauses round down instead.
                    ms.Write(frame, 0, frame.Length);
                }
            }

            // pause_after
            for (int i = 0; i < durationAfterMs/10; i++)
                ms.Write(frame, 0, frame.Length);

            // ToArray copies the bytes, so the result does not depend on the MemoryStream
            // afterwards.
            var result = new AudioDataInfo(ac, ms.ToArray());
            // The data was generated for ac; ChangeCodec is then given StoreMemory and acts on the
            // returned object.
            result.ChangeCodec(AudioCodecInfo.StoreMemory);

            return result;
        }
    }
}
