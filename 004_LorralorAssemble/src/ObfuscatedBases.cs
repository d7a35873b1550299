using System.Collections.Generic;

// Global base classes that the obfuscator left only as names (EntryList, LengthPrefixedFrame,
// SmsMessageHandler); members as their users call them.

/// <summary>
/// An entry that tells by hao() whether it is active (non-zero).
/// </summary>
internal abstract class ah
{
  public abstract int hao();
}

internal abstract class bt : ah
{
}

/// <summary>
/// A received frame: the derived class says when the bytes form a whole frame and how long its
/// payload is; the payload is queued byte by byte, the protocol id kept apart.
/// </summary>
internal abstract class bu
{
  protected readonly Queue<byte> m_payload = new Queue<byte>();

  public byte m_uiProtokollID { get; set; }

  public void Enqueue(byte value)
  {
    m_payload.Enqueue(value);
  }

  public abstract int __n1dd7d946a198232f8946d7e5(List<byte> pui01dataList);

  public abstract bool __n9fe19936945c8f75e8110dbd(List<byte> pui01dataList);

  public abstract bool __nb159d59cfb33f1c1bc86cb15(List<byte> pui01dataList);
}

/// <summary>
/// A short message handed to SmsMessageHandler.
/// </summary>
internal class cj
{
}
