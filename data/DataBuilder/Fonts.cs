namespace TalteVan.Data
{
    public static partial class DataBuilder
    {
        //	fonts.txt -> bitmap fonts 3..6: printable ASCII 32..126, glyph 0 = space.
        //	One running glyph counter O_f for all fonts: t2[24+k] = t2[29+k] =
        //	t2[34+k] = t2[39+k] = t2[1362+k] = O_f, t2[43] = total; per glyph the
        //	code t2[44+..], advance t1[..], x/y offset t1[1032+..]/t1[2064+..],
        //	image id + 1 t2[1367+..]; heights t1[3096+k]
        static void WriteFonts()
        {
            int o = 0;
            for (int f = 3; f <= 6; f++)
            {
                int[] font = null;
                foreach (int[] r in Records("fonts.txt", "font"))
                    if (r[0] == f)
                        font = r;
                int k = f - 3, height = font[1], advance = font[2], space = font[3];
                t2[24 + k] = t2[29 + k] = t2[34 + k] = t2[39 + k] = t2[1362 + k] = (short)o;
                t1[3096 + k] = (sbyte)height;
                for (int c = 32; c <= 126; c++, o++)
                {
                    t2[44 + o] = (short)c;
                    t1[o] = (sbyte)(c == ' ' ? space : advance);
                    t1[1032 + o] = (sbyte)font[4];
                    t1[2064 + o] = (sbyte)font[5];
                    t2[1367 + o] = (short)(c == ' ' ? 0 : font[6] + (c - 32) + 1);
                }
            }
            t2[28] = t2[33] = t2[38] = t2[43] = t2[1366] = (short)o;
        }
    }
}
