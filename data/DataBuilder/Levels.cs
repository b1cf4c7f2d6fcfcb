using System;
using System.Collections.Generic;

namespace TalteVan.Data
{
    public static partial class DataBuilder
    {
        //	the level data of the three game modes, from data/levels/ (each file
        //	describes its format): hof.txt -> b2..b5, flip.txt -> b6..b13,
        //	m3/levels.txt with m3/*.map and m3/paths.txt -> b14 (times), b19 (maps,
        //	run-length coded), b20 (paths) and their (group, position, size) at
        //	p_indexTable3[137 + 3k]; endanim.txt -> b15..b18
        static void WriteLevels()
        {
            //	hidden object, books 0, 1, 2, 3 -> b2, b4, b3, b5: hud and icons, 5,
            //	objects, exit and highlight, region and effect
            int[] fileOfBook = { 2, 4, 3, 5 };
            foreach (KeyValuePair<int, List<string[]>> book in Blocks("hof.txt"))
            {
                BigEndianWriter w = new BigEndianWriter();
                foreach (string part in new[] { "hud icon", "object", "exit highlight", "region effect" })
                {
                    if (part == "object")
                        w.Int(5);
                    foreach (string[] f in book.Value)
                        if (Array.IndexOf(part.Split(' '), f[0]) >= 0)
                            for (int i = 1; i < f.Length; i++)
                                w.Int(Int(f[i]));
                }
                Save("b" + fileOfBook[book.Key], w);
            }

            //	find the difference, scene book * 2 + hard -> b6..b13: 3, then image, x, y
            foreach (KeyValuePair<int, List<string[]>> scene in Blocks("flip.txt"))
            {
                BigEndianWriter w = new BigEndianWriter();
                w.Int(scene.Value.Count);
                foreach (string[] f in scene.Value)
                    for (int i = 1; i < f.Length; i++)
                        w.Int(Int(f[i]));
                Save("b" + (6 + scene.Key), w);
            }

            //	match-3: level (book * 8 + n) -> map triple k = 22 + 16 * book + n - 1,
            //	path triple k + 8
            Dictionary<string, int[]> paths = new Dictionary<string, int[]>();
            foreach (string line in Lines("levels/m3/paths.txt"))
            {
                string[] f = Words(line);
                paths[f[0]] = Array.ConvertAll(f[1..], Int);
            }
            BigEndianWriter times = new BigEndianWriter(), maps = new BigEndianWriter(), tours = new BigEndianWriter();
            Dictionary<string, int[]> placed = new Dictionary<string, int[]>();
            foreach (string line in Lines("levels/m3/levels.txt"))
            {
                string[] f = Words(line);
                int k = 22 + 16 * ((Int(f[0]) - 1) >> 3) + ((Int(f[0]) - 1) & 7);
                if (!placed.ContainsKey("map " + f[1]))
                {
                    byte[] rle = Compress(ReadMap(f[1]));
                    placed["map " + f[1]] = new[] { 19, maps.Length, rle.Length };
                    maps.Bytes(rle);
                }
                if (!placed.ContainsKey("path " + f[2]))
                {
                    placed["path " + f[2]] = new[] { 20, tours.Length, paths[f[2]].Length };
                    foreach (int c in paths[f[2]])
                        tours.Byte(c);
                }
                Array.Copy(placed["map " + f[1]], 0, t3, 137 + 3 * k, 3);
                Array.Copy(placed["path " + f[2]], 0, t3, 137 + 3 * (k + 8), 3);
                times.Int(Int(f[3]));
            }
            Save("b14", times);
            Save("b19", maps);
            Save("b20", tours);

            //	exit animation offsets, signed bytes, books 0..3 -> b15..b18
            foreach (string line in Lines("levels/endanim.txt"))
            {
                string[] f = Words(line);
                BigEndianWriter w = new BigEndianWriter();
                for (int i = 2; i < f.Length; i++)
                    w.Byte(Int(f[i]));
                Save("b" + (15 + Int(f[1])), w);
            }
        }

        //	the lines of data/levels/<file> under "book N" or "scene N easy|hard"
        //	headers, keyed by N (by N * 2 + hard for scenes)
        static SortedDictionary<int, List<string[]>> Blocks(string file)
        {
            SortedDictionary<int, List<string[]>> blocks = new SortedDictionary<int, List<string[]>>();
            List<string[]> current = null;
            foreach (string line in Lines("levels/" + file))
            {
                string[] f = Words(line);
                if (f[0] == "book" || f[0] == "scene")
                    blocks[f[0] == "book" ? Int(f[1]) : Int(f[1]) * 2 + (f[2] == "hard" ? 1 : 0)] = current = new List<string[]>();
                else
                    current.Add(f);
            }
            return blocks;
        }

        //	a map: "at X Y", then rows of tile codes, in a 100 x 100 map
        static sbyte[] ReadMap(string name)
        {
            sbyte[] map = new sbyte[100 * 100];
            int x0 = 0, y = 0;
            foreach (string line in Lines("levels/m3/" + name + ".map"))
            {
                string[] f = Words(line);
                if (f[0] == "at")
                {
                    x0 = Int(f[1]);
                    y = Int(f[2]);
                    continue;
                }
                for (int i = 0; i < f.Length; i++)
                    map[y * 100 + x0 + i] = (sbyte)Int(f[i]);
                y++;
            }
            return map;
        }

        //	run-length code as decompressLevel reads it: a byte 0..127 is one cell of
        //	that code, 128 + n is followed by the code of a run of n cells; the
        //	trailing void is left out (levelMap starts zeroed)
        static byte[] Compress(sbyte[] map)
        {
            int end = map.Length;
            while (end > 0 && map[end - 1] == 0)
                end--;
            List<byte> o = new List<byte>();
            for (int i = 0; i < end;)
            {
                int n = 1;
                while (i + n < end && n < 127 && map[i + n] == map[i])
                    n++;
                if (n > 1)
                    o.Add((byte)(128 + n));
                o.Add((byte)map[i]);
                i += n;
            }
            return o.ToArray();
        }
    }
}
