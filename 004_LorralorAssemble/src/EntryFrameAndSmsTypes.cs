using System.Collections.Generic;

// Global classes that the obfuscator left only as names, named by what their users (EntryList,
// LengthPrefixedFrame, SmsMessageHandler) do with them; members as their users call them.

/// <summary>
/// An entry that tells by GetActive() whether it is active (non-zero).
/// </summary>
internal abstract class EntryBase
{
  public abstract int GetActive();
}

internal abstract class ListEntry : EntryBase
{
}

/// <summary>
/// A received frame: the derived class says when the bytes form a whole frame and how long its
/// payload is; the payload is queued byte by byte, the protocol id kept apart.
/// </summary>
internal abstract class ReceivedFrame
{
  protected readonly Queue<byte> m_payload = new Queue<byte>();

  public byte m_uiProtokollID { get; set; }

  public void Enqueue(byte value)
  {
    m_payload.Enqueue(value);
  }

  public abstract int GetPayloadLength(List<byte> pui01dataList);

  public abstract bool IsComplete(List<byte> pui01dataList);

  public abstract bool ReadPayload(List<byte> pui01dataList);
}

/// <summary>
/// A short message handed to SmsMessageHandler.
/// </summary>
internal class SmsMessage
{
}
