using System.Collections.Generic;

namespace TalteVan.Data
{
    public static partial class DataBuilder
    {
        //	index.txt keys -> p_indexTable2[0..23]; menus.txt -> menu records
        //	p_indexTable2[1154..1228], their offsets [1229..1249] and the elements
        //	[1250..1361] (type, param, state, text)
        static void WriteMenus()
        {
            int[] keys = Numbers("index.txt", "keys");
            Check(keys.Length == 24, "index.txt: keys needs 24 codes");
            foreach (int k in keys)
                Check(k >= 0 && (k < 80 || k == 255), "index.txt: key " + k + " is not an internal code 0..79 or 255");
            Check(keys[8] < 80 && keys[8] != 68 && keys[8] != 69, "index.txt: key [8] (select) must be a real key, not 68/69");
            Check(System.Array.IndexOf(keys, 73, 8, 3) >= 0, "index.txt: group 196616 ([8..10]) must hold 73");
            Check(System.Array.IndexOf(keys, 72, 11, 4) >= 0, "index.txt: group 262155 ([11..14]) must hold 72");
            Check(System.Array.IndexOf(keys, keys[8], 19, 5) >= 0, "index.txt: group 327699 ([19..23]) must hold [8]");
            for (int i = 0; i < 24; i++)
                t2[i] = (short)keys[i];

            //	records; menus with equal records share one
            List<int> records = new List<int>();
            Dictionary<string, int> shared = new Dictionary<string, int>();
            int menus = 0;
            foreach (string line in Lines("menus.txt"))
            {
                string[] w = Words(line);
                if (w[0] != "menu")
                    continue;
                string[] range = w[1].Split('-');
                int first = Int(range[0]), last = Int(range[^1]);
                int[] rec = new int[w.Length - 1];
                rec[0] = Int(w[2]);
                rec[1] = Int(w[3]);
                rec[2] = w.Length - 4;
                for (int i = 4; i < w.Length; i++)
                    rec[i - 1] = Int(w[i]);
                Check(rec[0] != 1 || rec[2] == 1, "menus.txt: text-box menu " + first + " needs one text");
                string key = string.Join(",", rec);
                if (!shared.TryGetValue(key, out int offset))
                {
                    offset = records.Count;
                    shared[key] = offset;
                    records.AddRange(rec);
                }
                for (int m = first; m <= last; m++)
                {
                    Check(m >= 0 && m < 21 && (menus & (1 << m)) == 0, "menus.txt: bad or repeated menu " + m);
                    menus |= 1 << m;
                    t2[1229 + m] = (short)offset;
                }
            }
            Check(menus == (1 << 21) - 1, "menus.txt: every menu 0..20 needs a record");
            Check(records.Count <= 75, "menus.txt: the records take " + records.Count + " shorts, 75 fit");
            for (int i = 0; i < records.Count; i++)
                t2[1154 + i] = (short)records[i];

            int elements = 0;
            foreach (int[] e in Records("menus.txt", "element"))
            {
                Check(e.Length == 5 && e[0] >= 0 && e[0] < 28 && (elements & (1 << e[0])) == 0, "menus.txt: bad or repeated element " + e[0]);
                elements |= 1 << e[0];
                Check(e[4] >= 0 && e[4] <= 150, "menus.txt: element " + e[0] + " names text " + e[4]);
                for (int i = 0; i < 4; i++)
                    t2[1250 + 4 * e[0] + i] = (short)e[1 + i];
            }
            Check(elements == (1 << 28) - 1, "menus.txt: every element 0..27 needs a record");
        }
    }
}
