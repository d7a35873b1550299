/*
 * Parses frames that carry a length prefix. Byte 0 must have its top bit set. The low five bits of
 * byte 0 and all of byte 1 give the payload length, byte 2 holds the protocol ID, and the payload
 * starts at byte 3.
 */
using System;
using System.Collections.Generic;

internal sealed class LengthPrefixedFrame : ReceivedFrame
{

  public LengthPrefixedFrame()
  {
  }

  public override int GetPayloadLength(List<byte> pui01dataList)
  {
    if (pui01dataList.Count < 3)
      return 0;
    int highPart = pui01dataList[0] & 31;
    int lowPart = pui01dataList[1];
    // For example, bytes 0x82 and 0x05 give (2 << 8) + 5 = 517, so IsComplete waits for 520 bytes.
    return (highPart << 8) + lowPart;
  }

  public override bool ReadPayload(List<byte> pui01dataList)
  {
    if (!this.IsComplete(pui01dataList))
      return false;
    int frameEnd = this.GetPayloadLength(pui01dataList) + 3;
    this.m_uiProtokollID = pui01dataList[2];
    for (int index = 3; index < frameEnd; ++index)
      this.Enqueue(pui01dataList[index]);
    return true;
  }

  public override bool IsComplete(List<byte> pui01dataList)
  {
    if (pui01dataList.Count < 1)
      return false;
    if ((pui01dataList[0] & 128) == 0)
      return false;
    if (pui01dataList.Count < 3)
      return false;
    int payloadLength = this.GetPayloadLength(pui01dataList);
    return pui01dataList.Count >= payloadLength + 3;
  }
}
