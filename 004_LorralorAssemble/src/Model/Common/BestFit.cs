/*
 * Packs sized items into bins of a fixed capacity with a best-fit rule: CreateBins first
 * insertion-sorts a copy of the items by Size, then places each one in the fullest existing bin
 * that still has room, opening a new bin when none fits. Each item uses its Size plus
 * ItemPrefixLength of capacity. Zero-size items are dropped after packing, and each bin is
 * returned as an ISizedObject[] inside an ArrayList. The result is also kept in a static field
 * that every call replaces.
 */
using System.Collections;

namespace Lorralor.Assemble.Model.Common
{
    public static class BestFit
    {
        private static ArrayList bins;

        public static ArrayList CreateBins(ISizedObject[] Elements, int BinSize, int ItemPrefixLength, bool Decreasing)
        {
            bins = new ArrayList();

            if (Elements == null)
            {
                // A null input gives a single empty bin, not an empty list.
                bins.Add(new ISizedObject[0]);
                return bins;
            }

            ISizedObject[] A = new ISizedObject[Elements.Length];
            int i;
            int j;
            int k;
            int l;
            int m = 0;
            int n, o;
            int p = 0;
            int q = 0;
            i = 0;
            int r = 0;

            if (Decreasing)
            {
                // Insertion sort into A; Decreasing puts the largest items first.
                for (j = 0; j < Elements.Length; j++)
                {
                    for (k = j - 1; (k >= 0) && (Elements[j].Size > A[k].Size); k--)
                        A[k + 1] = A[k];

                    A[k + 1] = Elements[j];
                }
            }
            else
            {
                for (j = 0; j < Elements.Length; j++)
                {
                    for (k = j - 1; (k >= 0) && (Elements[j].Size < A[k].Size); k--)
                        A[k + 1] = A[k];

                    A[k + 1] = Elements[j];
                }
            }

            bins.Add(new ArrayList());

            for (k = 0; k < A.Length; k++)
            {
                r = -1;
                p = -1;

                // Scans bins 0..m and keeps the fullest one the item still fits in. Strict p < i
                // means ties go to the earliest bin, and p starting at -1 lets an empty bin
                // qualify. Example with BinSize 10, prefix 1, sizes 5,4,3: 5 goes to bin 0 (used
                // 6); 4 fails there (6+4+1=11) and opens bin 1; 3 fits bin 0 exactly (6+3+1=10),
                // so bin 0 holds 5 and 3.
                for (l = 0; l <= m; l++)
                {
                    q = ((ArrayList)bins[l]).Count;
                    i = 0;

                    for (n = 0; n < q; n++)
                    {
                        i += ((ISizedObject)((ArrayList)bins[l])[n]).Size + ItemPrefixLength;
                    }

                    if ((p < i) && (i + A[k].Size + ItemPrefixLength <= BinSize))
                    {
                        p = i;
                        r = l;
                    }
                }

                // An item that fits no bin, even one larger than BinSize, still gets a new bin of
                // its own.
                if (r == -1)
                {
                    bins.Add(new ArrayList());
                    m += 1;
                    ArrayList alTemp = (ArrayList)bins[m];
                    q = 0;
                    alTemp.Add(A[k]);
                }
                else
                {
                    ArrayList alTemp = (ArrayList)bins[r];

                    q = alTemp.Count;
                    alTemp.Add(A[k]);
                }
            }

            for (j = 0; j <= m; j++)
            {
                ArrayList alTemp = (ArrayList)bins[j];

                // Runs backwards so RemoveAt does not shift items not yet checked. Zero-size items
                // used prefix space during packing but are removed from the result.
                for (o = alTemp.Count - 1; o >= 0; o--)
                {
                    if (((ISizedObject)alTemp[o]).Size == 0)
                    {
                        alTemp.RemoveAt(o);
                    }
                }

                bins[j] = (ISizedObject[])alTemp.ToArray(typeof(ISizedObject));
            }

            return bins;
        }
    }
}
