/*
 * Builds three kinds of output. It turns each palette line into a 16-bit 5:6:5 colour written to
 * p. It gives every image id a width, height and fill colour. It then writes each image group's
 * records to its own g file and stores the group starts in t2. Last, it packs the numbers of
 * intro.txt as big-endian ints into b1.
 */
using System;
using System.Globalization;
using System.IO;

namespace TalteVan.Data
{
    public static partial class DataBuilder
    {
        //	palette.txt -> p; images.txt (then levels/images.txt) -> g0..g26, one
        //	8-bit record per id in id order (u16 w, u16 h, u8 palette 0, w*h pixels,
        //	u8 pad), every pixel the image's colour; image group starts
        //	p_indexTable2[1090..1117]; intro.txt -> b1
        static void WriteImages()
        {
            string[] colours = Lines("palette.txt");
            BigEndianWriter p = new BigEndianWriter();
            p.Byte(1);
            p.Byte(colours.Length + 1);
            foreach (string line in colours)
            {
                int rgb = int.Parse(Words(line)[0], NumberStyles.HexNumber);
                // For example, FF8040 gives red 31, green 32 and blue 8, which packs to 0xFC08.
                // Short keeps only the low 16 bits.
                p.Short(((rgb >> 19) & 0x1F) << 11 | ((rgb >> 10) & 0x3F) << 5 | ((rgb >> 3) & 0x1F));
            }
            Save("p", p);

            // There are room for ids 0..1724. An id that no line covers stays 0 by 0 with colour
            // 0, so it is written as a 6-byte record.
            int[] width = new int[1725], height = new int[1725], colour = new int[1725];
            ReadSizes("images.txt", width, height, colour, colours.Length);
            // The levels file is read second, so its ranges overwrite any ids that images.txt
            // already set.
            if (File.Exists(Path.Combine(dataDir, "levels", "images.txt")))
                ReadSizes(Path.Combine("levels", "images.txt"), width, height, colour, colours.Length);

            // The list needs at least 28 numbers. Group g covers ids start[g] up to start[g + 1] -
            // 1, and all 28 starts go to t2.
            int[] start = Numbers("index.txt", "imagegroups");
            for (int g = 0; g < 27; g++)
            {
                BigEndianWriter w = new BigEndianWriter();
                for (int id = start[g]; id < start[g + 1]; id++)
                {
                    w.Short(width[id]);
                    w.Short(height[id]);
                    w.Byte(0);
                    // A 10 by 4 image makes 40 pixel bytes, which gives a 46-byte record.
                    byte[] pixels = new byte[width[id] * height[id]];
                    Array.Fill(pixels, (byte)colour[id]);
                    w.Bytes(pixels);
                    w.Byte(0);
                }
                Save("g" + g, w);
            }
            for (int g = 0; g < 28; g++)
                t2[1090 + g] = (short)start[g];

            BigEndianWriter b1 = new BigEndianWriter();
            int n = 0;
            foreach (string line in Lines("intro.txt"))
                foreach (string word in Words(line))
                {
                    b1.Int(Int(word));
                    n++;
                }
            Save("b1", b1);
        }

        static void ReadSizes(string file, int[] width, int[] height, int[] colour, int colours)
        {
            foreach (string line in Lines(file))
            {
                int[] r = Array.ConvertAll(Words(line), Int);
                // The range r[0]..r[1] is inclusive.
                for (int id = r[0]; id <= r[1]; id++)
                {
                    width[id] = r[2];
                    height[id] = r[3];
                    // Without a fifth number the colour cycles through 2..16. For example, id 20
                    // gets 2 + 5 = 7.
                    colour[id] = r.Length > 4 ? r[4] : 2 + id % 15;
                }
            }
        }
    }
}
