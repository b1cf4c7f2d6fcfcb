using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TalteVan.Data
{
    public static partial class DataBuilder
    {
        //	the words of a plain-source line, without its trailing # comment
        static string[] Words(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0)
                line = line.Substring(0, hash);
            return line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        static int Int(string s)
        {
            return int.Parse(s, CultureInfo.InvariantCulture);
        }

        //	the numbers after <key> on the line of <file> that starts with <key>
        static int[] Numbers(string file, string key)
        {
            foreach (string line in Lines(file))
            {
                string[] w = Words(line);
                if (w.Length > 0 && w[0] == key)
                    return Array.ConvertAll(w[1..], Int);
            }
            throw new InvalidDataException(file + ": no line '" + key + "'");
        }

        //	all lines of <file> that start with <key>, as numbers (key dropped)
        static List<int[]> Records(string file, string key)
        {
            List<int[]> list = new List<int[]>();
            foreach (string line in Lines(file))
            {
                string[] w = Words(line);
                if (w.Length > 0 && w[0] == key)
                    list.Add(Array.ConvertAll(w[1..], Int));
            }
            return list;
        }
    }
}
