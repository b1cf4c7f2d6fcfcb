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
                p.Short(((rgb >> 19) & 0x1F) << 11 | ((rgb >> 10) & 0x3F) << 5 | ((rgb >> 3) & 0x1F));
            }
            Save("p", p);

            int[] width = new int[1725], height = new int[1725], colour = new int[1725];
            ReadSizes("images.txt", width, height, colour, colours.Length);
            if (File.Exists(Path.Combine(dataDir, "levels", "images.txt")))
                ReadSizes(Path.Combine("levels", "images.txt"), width, height, colour, colours.Length);

            int[] start = Numbers("index.txt", "imagegroups");
            Check(start.Length == 28 && start[0] == 0 && start[27] <= 1725, "index.txt: imagegroups needs 28 starts from 0 to <= 1725");
            for (int g = 0; g < 27; g++)
            {
                Check(start[g] < start[g + 1], "index.txt: image group " + g + " is empty");
                BigEndianWriter w = new BigEndianWriter();
                for (int id = start[g]; id < start[g + 1]; id++)
                {
                    Check(width[id] > 0 && height[id] > 0, "images.txt: image " + id + " has no size");
                    w.Short(width[id]);
                    w.Short(height[id]);
                    w.Byte(0);
                    byte[] pixels = new byte[width[id] * height[id]];
                    Array.Fill(pixels, (byte)colour[id]);
                    w.Bytes(pixels);
                    w.Byte(0);
                }
                Check(Packs(width[start[g]..start[g + 1]], height[start[g]..start[g + 1]]), "images.txt: image group " + g + " does not fit a 2047x2047 atlas");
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
            Check(n == 34, "intro.txt: b1 needs 34 ints");
            Save("b1", b1);
        }

        static void ReadSizes(string file, int[] width, int[] height, int[] colour, int colours)
        {
            foreach (string line in Lines(file))
            {
                int[] r = Array.ConvertAll(Words(line), Int);
                Check(r.Length >= 4 && r[0] >= 0 && r[0] <= r[1] && r[1] < 1725, file + ": bad line '" + line + "'");
                Check(r[2] >= 1 && r[2] <= 2045 && r[3] >= 1 && r[3] <= 2043, file + ": bad size in '" + line + "'");
                for (int id = r[0]; id <= r[1]; id++)
                {
                    width[id] = r[2];
                    height[id] = r[3];
                    colour[id] = r.Length > 4 ? r[4] : 2 + id % 15;
                    Check(colour[id] >= 1 && colour[id] <= colours, file + ": colour " + colour[id] + " is not in palette.txt");
                }
            }
        }

        //	the atlas packer of gfx_loadGroup (FourElements/TalteVan/TalteVan.cs):
        //	by falling height, 1-px border, rows 1..2045, columns < 2048
        static bool Packs(int[] width, int[] height)
        {
            int[] order = new int[width.Length];
            for (int i = 0; i < order.Length; i++)
                order[i] = i;
            Array.Sort(order, (a, b) => height[b] - height[a]);
            int[] cols = new int[2048];
            foreach (int im in order)
            {
                int im_w = width[im] + 2, im_h = height[im] + 2, w2 = 2048 - im_w, y = 1;
                bool placed = false;
                while (y < 2046 && !placed)
                {
                    int x = cols[y];
                    if (x < w2)
                    {
                        bool diff = false;
                        for (int i = 1; i < im_h; ++i)
                        {
                            int yy = y + i;
                            if (yy >= 2046 || cols[yy] != x)
                            {
                                y = yy;
                                diff = true;
                                break;
                            }
                        }
                        if (diff)
                            continue;
                        for (int i = 0; i < im_h; ++i)
                            cols[y + i] = x + im_w;
                        placed = true;
                    }
                    else
                        ++y;
                }
                if (!placed)
                    return false;
            }
            return true;
        }
    }
}
