using System;
using System.Collections.Generic;

namespace Lorralor.Assemble.Model.Common
{
	/// <summary>
	/// Allows duplicate keys to be added to a sorted collection by ensuring
	/// a compare of items with duplicate keys does not return 0.
	/// </summary>
	public class DuplicateKeyComparer<TKey> : IComparer<TKey> where TKey : IComparable
	{
		public DuplicateKeyComparer()
		{
		}
		/// <summary>
		/// Never returns 0, so an equal key sorts after the existing ones, even when compared with
		/// itself. A sorted collection using this comparer cannot find or remove an entry by key.
		/// </summary>
		public int Compare(TKey x, TKey y)
		{
			int c = x.CompareTo(y);
			if (c == 0)
				return 1;
			else
				return c;
		}
	}
}
