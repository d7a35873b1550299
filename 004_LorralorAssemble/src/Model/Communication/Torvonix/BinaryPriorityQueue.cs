using System;
using System.Collections;

namespace Lorralor.Assemble.Model.Communication.Torvonix
{
    /// <summary>
    /// Binärer Heap über IComparable Elementen: Pop liefert das größte Element (CompareTo &gt; 0 zuerst).
    /// </summary>
    public class BinaryPriorityQueue : IPriorityQueue
    {
        protected ArrayList InnerList = new ArrayList();

        #region IPriorityQueue
        public int Push(object O)
        {
            int p = InnerList.Count;
            InnerList.Add(O);
            while (p > 0)
            {
                int parent = (p - 1) / 2;
                if (Compare(p, parent) <= 0)
                    break;
                Swap(p, parent);
                p = parent;
            }
            return p;
        }

        public object Pop()
        {
            object result = InnerList[0];
            int last = InnerList.Count - 1;
            InnerList[0] = InnerList[last];
            InnerList.RemoveAt(last);
            SiftDown(0);
            return result;
        }

        public object Peek()
        {
            return InnerList.Count > 0 ? InnerList[0] : null;
        }

        /// <summary>
        /// Stellt die Heap Ordnung wieder her, nachdem sich das Element an Position i geändert hat.
        /// </summary>
        public void Update(int i)
        {
            int p = i;
            while (p > 0 && Compare(p, (p - 1) / 2) > 0)
            {
                Swap(p, (p - 1) / 2);
                p = (p - 1) / 2;
            }
            SiftDown(p);
        }
        #endregion

        private void SiftDown(int p)
        {
            while (true)
            {
                int child = 2 * p + 1;
                if (child >= InnerList.Count)
                    return;
                if (child + 1 < InnerList.Count && Compare(child + 1, child) > 0)
                    child++;
                if (Compare(child, p) <= 0)
                    return;
                Swap(child, p);
                p = child;
            }
        }

        private int Compare(int i, int j)
        {
            return ((IComparable)InnerList[i]).CompareTo(InnerList[j]);
        }

        private void Swap(int i, int j)
        {
            object h = InnerList[i];
            InnerList[i] = InnerList[j];
            InnerList[j] = h;
        }

        #region IList, ICollection, ICloneable
        public object this[int index]
        {
            get { return InnerList[index]; }
            set { InnerList[index] = value; Update(index); }
        }
        public int Add(object o) { return Push(o); }
        public bool Contains(object value) { return InnerList.Contains(value); }
        public int IndexOf(object value) { return InnerList.IndexOf(value); }
        public void Clear() { InnerList.Clear(); }
        public void Insert(int index, object value) { throw new NotSupportedException(); }
        public void Remove(object value) { throw new NotSupportedException(); }
        public void RemoveAt(int index) { throw new NotSupportedException(); }
        public bool IsFixedSize { get { return false; } }
        public bool IsReadOnly { get { return false; } }
        public int Count { get { return InnerList.Count; } }
        public bool IsSynchronized { get { return InnerList.IsSynchronized; } }
        public object SyncRoot { get { return this; } }
        public void CopyTo(Array array, int index) { InnerList.CopyTo(array, index); }
        public IEnumerator GetEnumerator() { return InnerList.GetEnumerator(); }
        public object Clone()
        {
            BinaryPriorityQueue clone = new BinaryPriorityQueue();
            clone.InnerList = (ArrayList)InnerList.Clone();
            return clone;
        }
        #endregion
    }
}
