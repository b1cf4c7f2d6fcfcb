/*
 * Fills three t2 regions: the 24 key values, the menu records, and the element quadruples. Each
 * menu line becomes one record, and every menu number in the line's range points to that record's
 * offset. Identical records are stored only once.
 */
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
            for (int i = 0; i < 24; i++)
                t2[i] = (short)keys[i];

            //	records; menus with equal records share one
            List<int> records = new List<int>();
            Dictionary<string, int> shared = new Dictionary<string, int>();
            foreach (string line in Lines("menus.txt"))
            {
                string[] w = Words(line);
                if (w[0] != "menu")
                    continue;
                // "3-5" gives menus 3 to 5. A single "7" gives 7 for both ends through ^1.
                string[] range = w[1].Split('-');
                int first = Int(range[0]), last = Int(range[^1]);
                int[] rec = new int[w.Length - 1];
                rec[0] = Int(w[2]);
                rec[1] = Int(w[3]);
                // For example, "menu 2 10 20 4 5" gives the record 10, 20, 2, 4, 5.
                rec[2] = w.Length - 4;
                for (int i = 4; i < w.Length; i++)
                    rec[i - 1] = Int(w[i]);
                // The key includes the count, so records of different lengths never compare equal.
                string key = string.Join(",", rec);
                if (!shared.TryGetValue(key, out int offset))
                {
                    // The offset counts shorts from t2[1154].
                    offset = records.Count;
                    shared[key] = offset;
                    records.AddRange(rec);
                }
                for (int m = first; m <= last; m++)
                {
                    t2[1229 + m] = (short)offset;
                }
            }
            for (int i = 0; i < records.Count; i++)
                t2[1154 + i] = (short)records[i];

            // Element e[0] fills four shorts starting at 1250 + 4 * e[0]. For example, element 3
            // fills 1262..1265.
            foreach (int[] e in Records("menus.txt", "element"))
                for (int i = 0; i < 4; i++)
                    t2[1250 + 4 * e[0] + i] = (short)e[1 + i];
        }
    }
}
