using System.Collections.Generic;
using System.IO.Ports;


internal class EntryList
{
  protected List<ListEntry> m_entries = new List<ListEntry>();

  protected EntryList()
  {
  }

  /// <summary>
  /// Returns the position of the last entry whose GetActive() is non-zero, or -1 when the list is
  /// empty or none qualify.
  /// </summary>
  public int GetLastActiveIndex()
  {
    int lastIndex = -1;
    int index = 0;
    foreach (ListEntry entry in m_entries)
    {
      if (entry.GetActive() != 0 && lastIndex < index)
        lastIndex = index;
      ++index;
    }
    return lastIndex;
  }

  public ListEntry GetEntry(int index)
  {
    return m_entries[index];
  }
}
