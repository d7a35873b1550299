using System;

namespace Lorralor.Assemble.Model.Points
{
  /// <summary>
  /// Merges points pools received from the designer or left by an older version into the device's
  /// Pool.
  /// </summary>
  public static class Pools
  {
    public static int MergeSdPoolMultiPlattform(byte[] b)
    {
      return new Pool().Merge(b, true, TimeSpan.Zero);
    }

    public static int MergeSdPoolWithTime(byte[] b, TimeSpan maxAge)
    {
      return new Pool().Merge(b, false, maxAge);
    }
  }
}
