using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Lorralor.Assemble.Model.Points
{
  /// <summary>
  /// A pool of licence points kept in the protected file PointsFilename and bound to the device by
  /// its hash. A record holds the first 8 bytes of that hash, the points and the creation ticks of
  /// the last pool merged into it (integers big-endian).
  /// </summary>
  public abstract class PoolBase
  {
    private const int HashPartLength = 8;
    private const int RecordLength = HashPartLength + 4 + 8;
    private static readonly object FileLock = new object();

    public string PointsFilename { get; set; }

    public string Name { get; set; }

    protected PoolBase()
    {
      Name = Environment.MachineName;
    }

    /// <summary>
    /// SHA-256 of the device's hardware address (of its name when it has none).
    /// </summary>
    public virtual byte[] GetHash()
    {
      string id = NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .Select(n => n.GetPhysicalAddress().ToString())
        .Where(a => a.Length > 0 && a.Trim('0').Length > 0)
        .OrderBy(a => a)
        .FirstOrDefault() ?? Environment.MachineName;
      using (SHA256Managed sha256 = new SHA256Managed())
      {
        return sha256.ComputeHash(Encoding.UTF8.GetBytes(id));
      }
    }

    protected abstract byte[] Protect(byte[] data);

    protected abstract byte[] ProtectMultiPlattform(byte[] data);

    protected abstract byte[] Unprotect(byte[] data);

    protected abstract byte[] UnprotectMultiPlattform(byte[] data);

    public int GetPoints()
    {
      lock (FileLock)
      {
        return ReadRecord(out long created);
      }
    }

    /// <summary>
    /// Adds the points of a pool made for this device. multiPlattform selects the XTEA protection
    /// instead of 3DES; a maxAge other than zero limits how old the pool may be. A pool is merged
    /// only once. Returns the points added.
    /// </summary>
    public int Merge(byte[] pool, bool multiPlattform, TimeSpan maxAge)
    {
      byte[] record = multiPlattform ? UnprotectMultiPlattform(pool) : Unprotect(pool);
      if (!IsOwnRecord(record))
      {
        throw new InvalidDataException("The points pool is not valid for this device");
      }
      int points = ReadInt(record, HashPartLength);
      long created = ReadLong(record, HashPartLength + 4);
      if (maxAge != TimeSpan.Zero && Math.Abs(DateTime.Now.Ticks - created) > maxAge.Ticks)
      {
        throw new InvalidDataException("The points pool has expired");
      }
      lock (FileLock)
      {
        int total = ReadRecord(out long lastCreated);
        if (created <= lastCreated)
        {
          return 0;
        }
        File.WriteAllBytes(PointsFilename, Protect(CreateRecord(total + points, created)));
      }
      return points;
    }

    private int ReadRecord(out long created)
    {
      created = 0;
      if (!File.Exists(PointsFilename))
      {
        return 0;
      }
      byte[] record = Unprotect(File.ReadAllBytes(PointsFilename));
      if (!IsOwnRecord(record))
      {
        return 0;
      }
      created = ReadLong(record, HashPartLength + 4);
      return ReadInt(record, HashPartLength);
    }

    private byte[] CreateRecord(int points, long created)
    {
      byte[] record = new byte[RecordLength];
      Array.Copy(GetHash(), record, HashPartLength);
      for (int i = 0; i < 4; i++)
      {
        record[HashPartLength + i] = (byte)(points >> (24 - 8 * i));
      }
      for (int i = 0; i < 8; i++)
      {
        record[HashPartLength + 4 + i] = (byte)(created >> (56 - 8 * i));
      }
      return record;
    }

    private bool IsOwnRecord(byte[] record)
    {
      return record != null && record.Length >= RecordLength && record.Take(HashPartLength).SequenceEqual(GetHash().Take(HashPartLength));
    }

    private static int ReadInt(byte[] data, int offset)
    {
      return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }

    private static long ReadLong(byte[] data, int offset)
    {
      return ((long)(uint)ReadInt(data, offset) << 32) | (uint)ReadInt(data, offset + 4);
    }
  }
}
