/*
 * Makes each sound line a sine tone held in memory as a complete WAV image, indexed by sound id.
 * It then appends the sounds of each group to s in order and records every sound's type, offset
 * and size. The WAV fields are little-endian, so they go through the two helpers at the end rather
 * than the writer's own big-endian calls. A group that names an id with no sound line hits a null
 * entry in wav, and reading its Length throws.
 */
using System;
using System.Globalization;

namespace TalteVan.Data
{
    public static partial class DataBuilder
    {
        //	sounds.txt -> s: sine tones as RIFF WAV (type 3: 16-bit PCM mono, fmt
        //	chunk first, size 16), the sounds of each group back to back; types
        //	t1[3100+i], offsets t3[65+i], sizes t3[113+i], group counts and firsts
        //	t2[1118..1129], slot map t2[1130+i] = i
        static void WriteSounds()
        {
            const int rate = 22050;
            byte[][] wav = new byte[24][];
            foreach (string line in Lines("sounds.txt"))
            {
                string[] w = Words(line);
                if (w[0] != "sound")
                    continue;
                int id = Int(w[1]);
                double seconds = double.Parse(w[2], CultureInfo.InvariantCulture);
                double hz = double.Parse(w[3], CultureInfo.InvariantCulture);
                // For example, 0.25 s gives 5512 samples.
                int n = (int)(seconds * rate);
                if (seconds >= 1)	//	loops: a whole number of periods
                    n = (int)(Math.Round(seconds * hz) * rate / hz);
                BigEndianWriter d = new BigEndianWriter();
                foreach (char c in "RIFF") d.Byte(c);
                // This is the 36 header bytes that follow this field plus 2 bytes per sample.
                LittleInt(d, 36 + 2 * n);
                foreach (char c in "WAVEfmt ") d.Byte(c);
                LittleInt(d, 16);
                LittleShort(d, 1);			//	PCM
                LittleShort(d, 1);			//	mono
                LittleInt(d, rate);
                // For 16-bit mono the byte rate is 2 bytes per sample and the block align is 2.
                LittleInt(d, rate * 2);
                LittleShort(d, 2);
                LittleShort(d, 16);
                foreach (char c in "data") d.Byte(c);
                LittleInt(d, 2 * n);
                for (int i = 0; i < n; i++)
                {
                    // The ramp spans 220.5 samples at each end. For example, sample 110 is scaled
                    // by about 0.5, so a short tone starts and stops near zero.
                    double fade = Math.Min(1.0, Math.Min(i, n - i) / (rate * 0.01));
                    if (seconds >= 1)
                        fade = 1.0;
                    // The peak of 8000 stays well inside the 16-bit range.
                    LittleShort(d, (int)(8000 * fade * Math.Sin(2 * Math.PI * hz * i / rate)));
                }
                wav[id] = d.ToArray();
            }

            BigEndianWriter s = new BigEndianWriter();
            foreach (int[] g in Records("sounds.txt", "group"))
            {
                int group = g[0], first = g[1], count = g[2];
                t2[1118 + group] = (short)count;
                t2[1124 + group] = (short)first;
                for (int i = first; i < first + count; i++)
                {
                    t1[3100 + i] = 3;
                    // The offset is taken before the append, so it marks where this sound starts
                    // in s.
                    t3[65 + i] = s.Length;
                    t3[113 + i] = wav[i].Length;
                    s.Bytes(wav[i]);
                }
            }
            for (int i = 0; i < 24; i++)
                t2[1130 + i] = (short)i;
            Save("s", s);
        }

        /// <summary>
        /// The low byte comes first. LittleInt writes the low half, then the high half.
        /// </summary>
        static void LittleShort(BigEndianWriter w, int v) { w.Byte(v); w.Byte(v >> 8); }
        static void LittleInt(BigEndianWriter w, int v) { LittleShort(w, v); LittleShort(w, v >> 16); }
    }
}
