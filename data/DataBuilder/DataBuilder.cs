using System;
using System.IO;

namespace TalteVan.Data
{
    /// <summary>
    /// Builds the game's content files (i, l, p, g0..g26, s, b1..) from the plain
    /// sources under data/ into the game's output folder. The readers in src/
    /// are the format: p_loadIndexTables, txt_loadGroup, p_loadGlobalPalettes,
    /// gfx_loadGroup, sfx_loadGroup and p_getFile_byte/int.
    /// </summary>
    public static partial class DataBuilder
    {
        //	the index file i: 3124 bytes, 2399 big-endian shorts, 395 big-endian ints
        static sbyte[] t1 = new sbyte[3124];
        static short[] t2 = new short[2399];
        static int[] t3 = new int[395];

        static string dataDir;
        static string outDir;

        public static int Main(string[] args)
        {
            dataDir = args[0];
            outDir = args[1];
            Directory.CreateDirectory(outDir);
            WriteTexts();
            WriteImages();
            WriteSounds();
            WriteLevels();
            WriteMenus();
            WriteFonts();
            WriteIndex();
            return 0;
        }

        static void WriteIndex()
        {
            BigEndianWriter w = new BigEndianWriter();
            foreach (sbyte b in t1)
                w.Byte(b);
            foreach (short s in t2)
                w.Short(s);
            foreach (int n in t3)
                w.Int(n);
            Save("i", w);
        }

        static void Save(string name, BigEndianWriter w)
        {
            File.WriteAllBytes(Path.Combine(outDir, name), w.ToArray());
        }

        //	the lines of a plain source, without blank lines and # comments
        static string[] Lines(string path)
        {
            return Array.FindAll(File.ReadAllLines(Path.Combine(dataDir, path)), l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#"));
        }
    }

    public class BigEndianWriter
    {
        MemoryStream ms = new MemoryStream();

        public int Length { get { return (int)ms.Length; } }
        public void Byte(int b) { ms.WriteByte((byte)b); }
        public void Short(int s) { Byte(s >> 8); Byte(s); }
        public void Int(int n) { Short(n >> 16); Short(n); }
        public void Bytes(byte[] b) { ms.Write(b, 0, b.Length); }
        public byte[] ToArray() { return ms.ToArray(); }
    }
}
