/*
 * Reads the texts by id and unescapes them. It then writes them group by group into l, each as a
 * byte count followed by UTF-8 bytes. Before each group, the current length of l is stored in all
 * five language slots, so every language reads the same strings.
 */
using System;
using System.Globalization;
using System.Text;

namespace TalteVan.Data
{
    public static partial class DataBuilder
    {
        //	texts.txt -> l (string records: big-endian u16 byte count + UTF-8, read by
        //	bi_getString), text group starts p_indexTable2[1076..1089] and the block
        //	offsets p_indexTable3[group + 13*language] (all 5 languages = English)
        static void WriteTexts()
        {
            string[] texts = new string[151];
            foreach (string line in Lines("texts.txt"))
            {
                // The id is the text before the first space. A line with no space makes Substring
                // throw.
                int space = line.IndexOf(' ');
                int id = Int(line.Substring(0, space));
                // A later line with the same id replaces the earlier text.
                texts[id] = Unescape(line.Substring(space + 1));
            }

            // The list needs 14 numbers. Group g covers ids start[g] up to start[g + 1] - 1.
            int[] start = Numbers("index.txt", "textgroups");
            BigEndianWriter w = new BigEndianWriter();
            for (int g = 0; g < 13; g++)
            {
                // The offset is taken before the group's strings are written, so it points at the
                // group's first string.
                for (int lang = 0; lang < 5; lang++)
                    t3[g + 13 * lang] = w.Length;
                for (int id = start[g]; id < start[g + 1]; id++)
                {
                    // An id in a group's range that texts.txt never set is null here, and GetBytes
                    // throws.
                    byte[] b = Encoding.UTF8.GetBytes(texts[id]);
                    // The count is in bytes, not characters. For example, "é" counts as 2.
                    w.Short(b.Length);
                    w.Bytes(b);
                }
            }
            for (int g = 0; g < 14; g++)
                t2[1076 + g] = (short)start[g];
            Save("l", w);
        }

        //	\n, \\ and \uXXXX
        static string Unescape(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // A backslash at the very end is kept as it is.
                if (s[i] != '\\' || i + 1 == s.Length)
                {
                    sb.Append(s[i]);
                    continue;
                }
                char c = s[++i];
                if (c == 'n')
                    sb.Append('\n');
                else if (c == 'u')
                {
                    sb.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber));
                    i += 4;
                }
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
