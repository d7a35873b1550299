using System.Collections.Generic;
using System.IO.Ports;


internal class EntryList
{
  protected List<bt> m_entries = new List<bt>();

  protected EntryList()
  {
  }

  /// <summary>
  /// Returns the position of the last entry whose hao() is non-zero, or -1 when the list is empty
  /// or none qualify.
  /// </summary>
  public int GetLastActiveIndex()
  {
    int lastIndex = -1;
    int index = 0;
    foreach (bt entry in m_entries)
    {
      if (((ah)(object) entry).hao() != 0 && lastIndex < index)
        lastIndex = index;
      ++index;
    }
    return lastIndex;
  }

  public bt GetEntry(int index)
  {
    return m_entries[index];
  }
}
