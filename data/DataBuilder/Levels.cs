using System;
using System.Collections.Generic;
using System.IO;

namespace TalteVan.Data
{
    /// <summary>
    /// The level data of the three game modes, from the plain sources under
    /// data/levels/ (each file describes its own format):
    ///   hof.txt      hidden-object scenes          -> b2 (book 0), b3 (book 2), b4 (book 1), b5 (book 3)
    ///   flip.txt     find-the-difference scenes    -> b6..b13 (book * 2 + hard)
    ///   m3/levels.txt the 32 match-3 levels: map, path, time
    ///   m3/*.map     match-3 maps (rows of tile codes) -> b19, run-length coded, one after another
    ///   m3/paths.txt camera tours ((x, y) tile pairs) -> b20, one after another
    ///                level times -> b14; (group, position, size) of each level's map and path
    ///                -> p_indexTable3[137 + 3k], k = 22..29, 38..45, 54..61, 70..77 (maps)
    ///                and 30..37, 46..53, 62..69, 78..85 (paths)
    ///   endanim.txt  exit animation offsets        -> b15..b18
    /// The readers are m3_setState/m3_loadLevel/decompressLevel/tileLayer_init (shared,
    /// Assets) and mg_setState/initElement/initAreas (talvaria).
    /// </summary>
    public static partial class DataBuilder
    {
        const int MapFile = 19;
        const int PathFile = 20;
        const int MapSide = 100;

        static void WriteLevels()
        {
            Dictionary<int, int[]> sizes = LevelImageSizes();
            WriteHiddenObjectScenes(sizes);
            WriteFindTheDifferenceScenes(sizes);
            WriteMatch3Levels();
            WriteEndAnimations();
        }

        // the fields of a line, without a trailing # comment
        static string[] Fields(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0)
                line = line.Substring(0, hash);
            return line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        static int[] Ints(string[] f, int from)
        {
            int[] r = new int[f.Length - from];
            for (int i = 0; i < r.Length; i++)
                r[i] = int.Parse(f[from + i]);
            return r;
        }

        static Exception Bad(string file, string what)
        {
            return new InvalidDataException("data/levels/" + file + ": " + what);
        }

        //	data/levels/images.txt: first last width height; only used here to check that
        //	objects lie inside their picture (the image builder reads it for the images)
        static Dictionary<int, int[]> LevelImageSizes()
        {
            Dictionary<int, int[]> sizes = new Dictionary<int, int[]>();
            foreach (string line in Lines("levels/images.txt"))
            {
                int[] v = Ints(Fields(line), 0);
                if (v.Length == 0)
                    continue;
                for (int id = v[0]; id <= v[1]; id++)
                    sizes[id] = new int[] { v[2], v[3] };
            }
            return sizes;
        }

        static int[] Size(Dictionary<int, int[]> sizes, string file, int id)
        {
            int[] s;
            if (!sizes.TryGetValue(id, out s))
                throw Bad(file, "image " + id + " has no size in levels/images.txt");
            return s;
        }

        static void CheckInside(Dictionary<int, int[]> sizes, string file, string what, int bg, int x, int y, int w, int h)
        {
            int[] b = Size(sizes, file, bg);
            if (x < 0 || y < 0 || x + w > b[0] || y + h > b[1])
                throw Bad(file, what + " (" + x + "," + y + " " + w + "x" + h + ") lies outside picture " + bg + " (" + b[0] + "x" + b[1] + ")");
        }

        //	hidden object: hudPosition[18] then elementPos[30], big-endian ints
        static void WriteHiddenObjectScenes(Dictionary<int, int[]> sizes)
        {
            const string file = "hof.txt";
            int[] fileOfBook = { 2, 4, 3, 5 };
            int[] bgOfBook = { 1191, 1223, 1207, 1239 };
            Dictionary<int, List<string[]>> books = Blocks(file, "book");
            for (int book = 0; book < 4; book++)
            {
                if (!books.ContainsKey(book))
                    throw Bad(file, "book " + book + " is missing");
                List<int> hud = new List<int>(), objects = new List<int>(), areas = new List<int>(), regions = new List<int>();
                foreach (string[] f in books[book])
                {
                    int[] v = Ints(f, 1);
                    switch (f[0])
                    {
                        case "hud": if (hud.Count != 0) throw Bad(file, "book " + book + ": hud must come first"); hud.AddRange(v); break;
                        case "icon": hud.AddRange(v); break;
                        case "object":
                            CheckInside(sizes, file, "book " + book + " object " + v[0], bgOfBook[book], v[1], v[2], Size(sizes, file, v[0])[0], Size(sizes, file, v[0])[1]);
                            objects.AddRange(v);
                            break;
                        case "exit":
                        case "highlight":
                            CheckInside(sizes, file, "book " + book + " " + f[0], bgOfBook[book], v[1], v[2], Size(sizes, file, v[0])[0], Size(sizes, file, v[0])[1]);
                            areas.AddRange(v);
                            break;
                        case "region":
                        case "effect":
                            CheckInside(sizes, file, "book " + book + " " + f[0], bgOfBook[book], v[0], v[1], v[2], v[3]);
                            regions.AddRange(v);
                            break;
                        default: throw Bad(file, "unknown line '" + string.Join(" ", f) + "'");
                    }
                }
                if (hud.Count != 18 || objects.Count != 15 || areas.Count != 6 || regions.Count != 8 || f0(books[book], "exit") > f0(books[book], "highlight") || f0(books[book], "region") > f0(books[book], "effect"))
                    throw Bad(file, "book " + book + " needs hud, 5 icons, 5 objects, exit, highlight, region, effect (exit before highlight, region before effect)");
                BigEndianWriter w = new BigEndianWriter();
                foreach (int n in hud) w.Int(n);
                w.Int(5);
                foreach (int n in objects) w.Int(n);
                foreach (int n in areas) w.Int(n);
                foreach (int n in regions) w.Int(n);
                Save("b" + fileOfBook[book], w);
            }
        }

        static int f0(List<string[]> lines, string key)
        {
            return lines.FindIndex(f => f[0] == key);
        }

        //	the lines of a file grouped under "KEY n" header lines ("scene n easy|hard" gives
        //	block n * 2 + hard), keyed by n
        static Dictionary<int, List<string[]>> Blocks(string file, string key)
        {
            Dictionary<int, List<string[]>> blocks = new Dictionary<int, List<string[]>>();
            List<string[]> current = null;
            foreach (string line in Lines("levels/" + file))
            {
                string[] f = Fields(line);
                if (f.Length == 0)
                    continue;
                if (f[0] == key)
                {
                    int id = int.Parse(f[1]);
                    if (key == "scene")
                        id = id * 2 + (f[2] == "hard" ? 1 : f[2] == "easy" ? 0 : throw Bad(file, "scene " + f[1] + ": easy or hard?"));
                    if (blocks.ContainsKey(id))
                        throw Bad(file, key + " " + f[1] + " twice");
                    blocks[id] = current = new List<string[]>();
                }
                else if (current == null)
                    throw Bad(file, "'" + line + "' before the first " + key);
                else
                    current.Add(f);
            }
            return blocks;
        }

        //	find the difference: count 3, then 3 x (image, x, y), big-endian ints
        static void WriteFindTheDifferenceScenes(Dictionary<int, int[]> sizes)
        {
            const string file = "flip.txt";
            Dictionary<int, List<string[]>> scenes = Blocks(file, "scene");
            for (int k = 0; k < 8; k++)
            {
                if (!scenes.ContainsKey(k) || scenes[k].Count != 3)
                    throw Bad(file, "scene " + (k >> 1) + (k % 2 == 1 ? " hard" : " easy") + " needs 3 diff lines");
                BigEndianWriter w = new BigEndianWriter();
                w.Int(3);
                foreach (string[] f in scenes[k])
                {
                    int[] v = Ints(f, 1);
                    if (f[0] != "diff" || v.Length != 3)
                        throw Bad(file, "scene " + k + ": 'diff IMG X Y' expected");
                    if (v[0] < 1275 + 4 * k || v[0] > 1277 + 4 * k)
                        throw Bad(file, "scene " + k + ": image " + v[0] + " is not in its group (" + (1275 + 4 * k) + ".." + (1277 + 4 * k) + ")");
                    int[] s = Size(sizes, file, v[0]);
                    CheckInside(sizes, file, "scene " + k + " difference " + v[0], 1278 + 4 * k, v[1], v[2], s[0], s[1]);
                    foreach (int n in v) w.Int(n);
                }
                Save("b" + (6 + k), w);
            }
        }

        //	the match-3 maps, paths and times
        static void WriteMatch3Levels()
        {
            const string file = "m3/levels.txt";
            Dictionary<string, int[]> paths = new Dictionary<string, int[]>();
            foreach (string line in Lines("levels/m3/paths.txt"))
            {
                string[] f = Fields(line);
                int[] v = Ints(f, 1);
                if (v.Length < 4 || v.Length % 2 != 0)
                    throw Bad("m3/paths.txt", f[0] + ": at least two (x, y) pairs");
                foreach (int c in v)
                    if (c < 0 || c >= MapSide)
                        throw Bad("m3/paths.txt", f[0] + ": " + c + " is off the map");
                paths[f[0]] = v;
            }

            int[] times = new int[32];
            BigEndianWriter maps = new BigEndianWriter();
            BigEndianWriter tours = new BigEndianWriter();
            Dictionary<string, int[]> mapAt = new Dictionary<string, int[]>();
            Dictionary<string, int[]> pathAt = new Dictionary<string, int[]>();
            foreach (string line in Lines("levels/" + file))
            {
                string[] f = Fields(line);
                if (f.Length == 0)
                    continue;
                if (f.Length != 4)
                    throw Bad(file, "'level map path time' expected: " + line);
                int level = int.Parse(f[0]);
                if (level < 1 || level > 32 || times[level - 1] != 0)
                    throw Bad(file, "level " + level + " is not in 1..32 or comes twice");
                int time = int.Parse(f[3]);
                if (time <= 0)
                    throw Bad(file, "level " + level + ": the time must be above 0");
                times[level - 1] = time;

                if (!mapAt.ContainsKey(f[1]))
                {
                    byte[] rle = Compress(ReadMap(f[1]));
                    mapAt[f[1]] = new int[] { MapFile, maps.Length, rle.Length };
                    maps.Bytes(rle);
                }
                if (!pathAt.ContainsKey(f[2]))
                {
                    if (!paths.ContainsKey(f[2]))
                        throw Bad(file, "level " + level + ": no path " + f[2] + " in m3/paths.txt");
                    pathAt[f[2]] = new int[] { PathFile, tours.Length, paths[f[2]].Length };
                    foreach (int c in paths[f[2]])
                        tours.Byte(c);
                }

                //	level (book * 8 + n) -> k = map_index / path_index of the book + n - 1
                int book = (level - 1) >> 3, n = (level - 1) & 7;
                SetTriple(22 + 16 * book + n, mapAt[f[1]]);
                SetTriple(30 + 16 * book + n, pathAt[f[2]]);
            }
            for (int i = 0; i < 32; i++)
                if (times[i] == 0)
                    throw Bad(file, "level " + (i + 1) + " is missing");

            BigEndianWriter t = new BigEndianWriter();
            foreach (int time in times)
                t.Int(time);
            Save("b14", t);
            Save("b" + MapFile, maps);
            Save("b" + PathFile, tours);
        }

        static void SetTriple(int k, int[] triple)
        {
            for (int i = 0; i < 3; i++)
                t3[137 + 3 * k + i] = triple[i];
        }

        //	a map source: "at X Y", then rows of tile codes
        static sbyte[] ReadMap(string name)
        {
            string file = "m3/" + name + ".map";
            if (!File.Exists(Path.Combine(dataDir, "levels", file)))
                throw Bad(file, "no such map");
            sbyte[] map = new sbyte[MapSide * MapSide];
            int x0 = -1, y = -1;
            foreach (string line in Lines("levels/" + file))
            {
                string[] f = Fields(line);
                if (f.Length == 0)
                    continue;
                if (f[0] == "at")
                {
                    x0 = int.Parse(f[1]);
                    y = int.Parse(f[2]);
                    continue;
                }
                if (y < 0)
                    throw Bad(file, "'at X Y' must come first");
                int[] row = Ints(f, 0);
                for (int i = 0; i < row.Length; i++)
                {
                    int x = x0 + i;
                    if (x < 1 || x >= MapSide - 1 || y < 1 || y >= MapSide - 1)
                        throw Bad(file, "cell (" + x + "," + y + ") is on or off the map edge");
                    if (row[i] < 0 || row[i] > 48 || row[i] == 35)
                        throw Bad(file, "(" + x + "," + y + "): no tile code " + row[i]);
                    map[y * MapSide + x] = (sbyte)row[i];
                }
                y++;
            }
            CheckMap(file, map);
            return map;
        }

        //	the rules of tileLayer_init / m3_setRoomXY a level needs to load and be won
        static void CheckMap(string file, sbyte[] map)
        {
            int starts = 0, exits = 0, start = 0;
            for (int i = 0; i < map.Length; i++)
            {
                if (map[i] == 15) { starts++; start = i; }
                if (map[i] == 16) exits++;
            }
            if (starts != 1 || exits != 1)
                throw Bad(file, "needs exactly one start (15) and one exit (16)");
            int room = Array.IndexOf(map, (sbyte)18);
            if (room < 0)
                throw Bad(file, "needs room 18 (its top-left marker)");
            int tx = room % MapSide, ty = room / MapSide, mx = -1, my = -1;
            for (int y = 0; y < 14 && mx < 0; y++)
                for (int x = 0; x < 14 && mx < 0; x++)
                    if (room + y * MapSide + x < map.Length && map[room + y * MapSide + x] == 34)
                    {
                        mx = (room + y * MapSide + x) % MapSide;
                        my = (room + y * MapSide + x) / MapSide;
                    }
            if (mx < tx || my < ty)
                throw Bad(file, "room 18 has no bottom-right marker (34) within 14 x 14");
            if ((mx - tx + 1) * (my - ty + 1) > 196)
                throw Bad(file, "room 18 is larger than 196 cells");
            int sx = start % MapSide, sy = start / MapSide;
            if (sx <= tx || sx >= mx || sy <= ty || sy >= my)
                throw Bad(file, "the start (15) must lie inside room 18");
        }

        //	run-length code as decompressLevel reads it: a byte 0..127 is one cell of that
        //	code, 128 + n (n <= 127) is followed by the code of a run of n cells; the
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
                if (n == 1)
                    o.Add((byte)map[i]);
                else
                {
                    o.Add((byte)(128 + n));
                    o.Add((byte)map[i]);
                }
                i += n;
            }
            return o.ToArray();
        }

        //	b15 (book 0, 14 bytes) and b16..b18 (books 1..3, 18 bytes)
        static void WriteEndAnimations()
        {
            const string file = "endanim.txt";
            Dictionary<int, List<string[]>> books = new Dictionary<int, List<string[]>>();
            bool[] done = new bool[4];
            foreach (string line in Lines("levels/" + file))
            {
                string[] f = Fields(line);
                if (f.Length == 0)
                    continue;
                if (f[0] != "book")
                    throw Bad(file, "'book N DX DY ...' expected");
                int book = int.Parse(f[1]);
                int[] v = Ints(f, 2);
                int size = book == 0 ? 14 : 18;
                if (book < 0 || book > 3 || done[book] || v.Length != size)
                    throw Bad(file, "book " + book + ": " + size + " numbers, once");
                done[book] = true;
                BigEndianWriter w = new BigEndianWriter();
                foreach (int n in v)
                {
                    if (n < -128 || n > 127)
                        throw Bad(file, "book " + book + ": " + n + " is not a signed byte");
                    w.Byte(n);
                }
                Save("b" + (15 + book), w);
            }
            for (int b = 0; b < 4; b++)
                if (!done[b])
                    throw Bad(file, "book " + b + " is missing");
        }
    }
}
