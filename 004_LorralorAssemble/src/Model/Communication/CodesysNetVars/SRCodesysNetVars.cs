/*
 * Exchanges lists of typed values with a Codesys controller as UDP telegrams: each telegram has a
 * 20-byte header (identity, ID, Index set to CobID, SubIndex, item count, total length, counter,
 * flags, checksum) followed by the packed item values. GetSubIndex lays the items out in 256-byte
 * blocks so no multi-byte item crosses a block border, and both SendValues and ReceiveValues use
 * it to decide which items belong to which SubIndex. SendValues broadcasts one telegram per block
 * from a socket it creates and closes itself. ReceiveValues uses the client opened by Connect,
 * opening it on demand, reassembles a run of telegrams starting at SubIndex 0 and writes the
 * decoded values back into each item's PinValue; Disconnect releases the client.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using Lorralor.Assemble.Model.Service.Logging;
using Lorralor.Assemble.Model.Communication.Codesys;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Ports.Devices;
using Lorralor.Assemble.Model.Service.Message;

namespace Lorralor.Assemble.Model.Communication.CodesysNetVars
{
    /// <summary>
    /// Holds the endpoint settings and the single receiving client; SendValues does not use that
    /// client, so sending works without Connect.
    /// </summary>
    public class SRCodesysNetVars
    {
        #region Fields (7) 

        /// <summary>
        /// Bound to Port by Connect and used only by ReceiveValues; null means not connected, which
        /// IsOpen and Disconnect test.
        /// </summary>
        private UdpClient _Client;
        /// <summary>
        /// Passed by ref to Receive; it starts as IpAddress:Port and is then overwritten with the
        /// address of whichever host sent the last datagram.
        /// </summary>
        private IPEndPoint _EP;
        private int _CobID;
        private int _Port;
        private string _IpAddress;
        /// <summary>
        /// Header and data of the last telegram ReceiveValues decoded, replaced for every datagram
        /// of at least 20 bytes, including ones for another CobID; null until the first such
        /// datagram.
        /// </summary>
        private CTelegram _TelegramReceive;
        /// <summary>
        /// Persists across SendValues calls and is advanced before every telegram, going from 65535
        /// back to 0, so the first telegram sent carries 1.
        /// </summary>
        private ushort _Counter;

        #endregion Fields 

        #region Constructors (1) 

        /// <summary>
        /// Defaults apply until the caller changes them; Connect and SendValues read Port and
        /// IpAddress when they run, so changes must come before Connect to affect receiving.
        /// </summary>
        public SRCodesysNetVars()
        {
            CobID = 1;
            Port = 1202;
            IpAddress = "127.0.0.1";
        }

        #endregion Constructors 

        #region Properties (4) 

        /// <summary>
        /// Sent as the 16-bit Index of each telegram; on receive it is compared with the single
        /// byte at offset 8, so only values 0 to 255 can match there.
        /// </summary>
        public int CobID
        {
            get
            {
                return _CobID;
            }
            set
            {
                _CobID = value;
            }
        }

        /// <summary>
        /// IPAddress.Parse reads this in Connect and SendValues and throws FormatException there if
        /// the text is not an address.
        /// </summary>
        public string IpAddress
        {
            get
            {
                return _IpAddress;
            }
            set
            {
                _IpAddress = value;
            }
        }

        /// <summary>
        /// Used both as the local port Connect binds to and as the destination port SendValues
        /// sends to.
        /// </summary>
        public int Port
        {
            get
            {
                return _Port;
            }
            set
            {
                _Port = value;
            }
        }

        public CTelegram TelegramReceive
        {
            get
            {
                return _TelegramReceive;
            }
        }

        #endregion Properties 

        #region Methods (7) 

        private void SetTelegramReceive(CTelegram telegram)
        {
            _TelegramReceive = telegram;
        }

        /// <summary>
        /// Gives the bytes an item occupies in a received telegram so ReceiveValues can check the
        /// datagram still holds it before decoding; strings take their configured Size and unknown
        /// types 0, so they always pass that check.
        /// </summary>
        private static int GetReceiveDataSize(CodesysDataTypes dataType, int itemSize)
        {
            switch (dataType)
            {
                case CodesysDataTypes.Bool:
                case CodesysDataTypes.Byte:
                case CodesysDataTypes.Sint:
                case CodesysDataTypes.Usint:
                    return 1;
                case CodesysDataTypes.Word:
                case CodesysDataTypes.Int:
                case CodesysDataTypes.Uint:
                    return 2;
                case CodesysDataTypes.Dword:
                case CodesysDataTypes.Dint:
                case CodesysDataTypes.Udint:
                case CodesysDataTypes.Real:
                    return 4;
                case CodesysDataTypes.Lreal:
                    return 8;
                case CodesysDataTypes.String:
                    return itemSize;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Returns the 256-byte block (SubIndex) in which the first count items end when packed
        /// back to back. One-byte types add 1; any other type adds its Size, and if that makes the
        /// offset within a block wrap, the item is moved to the start of the next block instead of
        /// straddling it. Example: with 250 bytes used, an 8-byte item would end at 258 (remainder
        /// 2 &lt;= 250), so it is placed at 256 and ends at 264, giving SubIndex 1. A count of 0
        /// gives 0.
        /// </summary>
        private int GetSubIndex(int count, CodesysPortConfigItem[] items)
        {
            int byteCount = 0;
            CodesysPortConfigItem item;
            int index;
            int currentCount;
            int previousCount = 0;
            currentCount = 0;
            for (index = 0; index < items.Length && index < count; index++)
            {
                previousCount = byteCount;
                item = items[index];
                // These one-byte types cannot cross a border and are counted as 1 byte whatever
                // their Size.
                if (item.DataType == CodesysDataTypes.Bool || item.DataType == CodesysDataTypes.Byte || item.DataType == CodesysDataTypes.Sint || item.DataType == CodesysDataTypes.Usint)
                {
                    byteCount++;
                    currentCount = byteCount;
                }
                else
                {
                    byteCount = byteCount + item.Size;
                    currentCount = byteCount;
                    // The item wraps when its end falls at or below the previous offset within the
                    // block; an end exactly on the border (remainder 0) fits and is not moved.
                    if (currentCount % 256 <= previousCount % 256 && currentCount % 256 != 0)
                    {
                        // Ceiling rounds the previous offset up to the next multiple of 256; an
                        // offset already on a multiple stays where it is.
                        byteCount = (int)(256 * Math.Ceiling((double)(previousCount / 256f))) + item.Size;
                    }
                }
            }
            int subIndex = (int)Math.Floor((double)(byteCount / 256f));
            // A total ending exactly on a border belongs to the block it fills, so 256 bytes give
            // SubIndex 0 and 257 give 1.
            if ((byteCount & 255) == 0 && subIndex > 0)
            {
                subIndex--;
            }
            return subIndex;
        }

        /// <summary>
        /// Binds a new UdpClient to Port; the 5000 ms ReceiveTimeout makes each Receive in
        /// ReceiveValues throw SocketException when nothing arrives in time.
        /// </summary>
        public void Connect()
        {
            _Client = new UdpClient(Port);
            _Client.Client.ReceiveTimeout = 5000;
            _EP = new IPEndPoint(IPAddress.Parse(IpAddress), Port);
        }

        /// <summary>
        /// Does nothing when no client is open; otherwise closes it and clears both fields, so
        /// IsOpen returns false and the next ReceiveValues reconnects.
        /// </summary>
        public void Disconnect()
        {
            if (_Client != null)
            {
                _Client.Close();
                _Client = null;
                _EP = null;
            }
        }

        public bool IsOpen()
        {
            return _Client != null;
        }

        /// <summary>
        /// Sends all items to IpAddress:Port over a new broadcast-enabled socket, one telegram per
        /// SubIndex from 0 up to the block where the last item ends, reading each value from
        /// PinValue in array order; trace adds a message per item and per telegram through MsgMfc.
        /// </summary>
        internal void SendValues(PortBaseMfc port, CodesysPortConfigItem[] items, bool trace)
        {
            CodesysPortConfigItem item;
            byte[] telegramBytes;
            CTelegram telegram;
            int offset;
            ushort[] ushortBuffer;
            int itemIndex;
            int itemCount;
            int subIndex;
            uint[] uintBuffer;
            char[] stringChars;
            int charIndex;
            int itemNo;
            int stringLength;
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            int telegramNo;
            byte[] stringBytes;
            int[] intBuffer;
            short[] shortBuffer;
            sbyte[] sbyteBuffer;
            float[] floatBuffer;
            double[] doubleBuffer;
            CodesysDataTypes dataType;
            // One telegram per block, e.g. when the last item ends in block 1 two telegrams are
            // sent.
            int telegramCount = GetSubIndex(items.Length, items) + 1;
            itemCount = 0;
            subIndex = 0;
            itemIndex = 0;
            telegram = new CTelegram();
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(IpAddress), Port);
            socket.EnableBroadcast = true;
            for (telegramNo = 0; telegramNo < telegramCount; telegramNo++)
            {
                if (_Counter >= 65535)
                {
                    _Counter = 0;
                }
                else
                {
                    _Counter++;
                }
                // itemIndex is the exclusive end of the items sent so far; each telegram starts
                // with one item and adds more while the end of the growing range stays in the
                // current SubIndex.
                itemCount = 0;
                itemIndex++;
                itemCount++;
                while (GetSubIndex(itemIndex, items) == subIndex && itemIndex != items.Length)
                {
                    itemCount++;
                    itemIndex++;
                }
                // The loop stops after taking an item that lands in the next block, so that item
                // is handed back to the next telegram. Example: three 100-byte items end in blocks
                // 0, 0 and 1, so telegram 0 carries items 0 and 1 and telegram 1 carries item 2.
                if (GetSubIndex(itemIndex, items) > subIndex)
                {
                    itemIndex--;
                    itemCount--;
                }
                // BlockCopy writes multi-byte header fields in the machine's byte order: Identity
                // at 0, ID at 4, Index at 8, SubIndex at 10, Items at 12, Length at 14 (filled in
                // after the data), Counter at 16, Flags at 18, Checksum at 19.
                telegramBytes = new byte[20];
                uintBuffer = new uint[1];
                intBuffer = new int[1];
                ushortBuffer = new ushort[1];
                shortBuffer = new short[1];
                sbyteBuffer = new sbyte[1];
                floatBuffer = new float[1];
                doubleBuffer = new double[1];
                // Identity, ID, Flags and Checksum are sent as the CTelegram instance holds them;
                // this method never sets them, and the same instance is reused for every telegram.
                System.Buffer.BlockCopy(telegram.Identity, 0, telegramBytes, 0, 4);
                uintBuffer[0] = telegram.ID;
                System.Buffer.BlockCopy(uintBuffer, 0, telegramBytes, 4, 4);
                telegram.Index = (ushort)CobID;
                ushortBuffer[0] = telegram.Index;
                System.Buffer.BlockCopy(ushortBuffer, 0, telegramBytes, 8, 2);
                telegram.SubIndex = (ushort)subIndex;
                ushortBuffer[0] = telegram.SubIndex;
                System.Buffer.BlockCopy(ushortBuffer, 0, telegramBytes, 10, 2);
                telegram.Items = (ushort)itemCount;
                ushortBuffer[0] = telegram.Items;
                System.Buffer.BlockCopy(ushortBuffer, 0, telegramBytes, 12, 2);
                telegram.Counter = _Counter;
                ushortBuffer[0] = telegram.Counter;
                System.Buffer.BlockCopy(ushortBuffer, 0, telegramBytes, 16, 2);
                telegramBytes[18] = telegram.Flags;
                telegramBytes[19] = telegram.Checksum;
                offset = 0;
                // offset advances by item.Size after each item, so every item takes exactly Size
                // bytes after the header whatever its type.
                for (itemNo = 0; itemNo < itemCount; offset = offset + item.Size, itemNo++)
                {
                    // The telegram's items are the itemCount entries ending just before itemIndex.
                    item = items[itemIndex - itemCount + itemNo];
                    // Growing the array zero-fills the new bytes, so a type with no case below is
                    // sent as zeros.
                    System.Array.Resize(ref telegramBytes, telegramBytes.Length + item.Size);
                    if (trace)
                    {
                        MsgMfc.SendTraceMessage(port, "E/A: " + itemNo.ToString() + " Type: " + item.DataType.ToString() + " Size: " + item.Size.ToString());
                    }
                    dataType = item.DataType;
                    switch (dataType)
                    {
                        case CodesysDataTypes.Bool:
                            // Only a PinValue of exactly 100 is sent as 1; every other value,
                            // including 1, is sent as 0.
                            telegramBytes[20 + offset] = System.Convert.ToByte(item.PinValue == 100);
                            break;
                        case CodesysDataTypes.Byte:
                            // Convert throws OverflowException when PinValue does not fit the
                            // target type; the same holds for the other numeric cases.
                            telegramBytes[20 + offset] = System.Convert.ToByte(item.PinValue);
                            break;
                        case CodesysDataTypes.Word:
                            ushortBuffer[0] = System.Convert.ToUInt16(item.PinValue);
                            // BlockCopy takes Size bytes from a buffer holding one value, so Size
                            // must not exceed the type's width (2 here) or ArgumentException is
                            // thrown; the same limit applies to the cases below.
                            System.Buffer.BlockCopy(ushortBuffer, 0, telegramBytes, 20 + offset, (int)item.Size);
                            break;
                        case CodesysDataTypes.Dword:
                            uintBuffer[0] = System.Convert.ToUInt32(item.PinValue);
                            System.Buffer.BlockCopy(uintBuffer, 0, telegramBytes, 20 + offset, (int)item.Size);
                            break;
                        case CodesysDataTypes.Sint:
                            sbyteBuffer[0] = System.Convert.ToSByte(item.PinValue);
                            System.Buffer.BlockCopy(sbyteBuffer, 0, telegramBytes, 20 + offset, (int)item.Size);
                            break;
                        case CodesysDataTypes.Usint:
                            telegramBytes[20 + offset] = System.Convert.ToByte(item.PinValue);
                            break;
                        case CodesysDataTypes.Int:
                            shortBuffer[0] = System.Convert.ToInt16(item.PinValue);
                            System.Buffer.BlockCopy(shortBuffer, 0, telegramBytes, 20 + offset, (int)item.Size);
                            break;
                        case CodesysDataTypes.Uint:
                            ushortBuffer[0] = System.Convert.ToUInt16(item.PinValue);
                            System.Buffer.BlockCopy(ushortBuffer, 0, telegramBytes, 20 + offset, (int)item.Size);
                            break;
                        case CodesysDataTypes.Dint:
                            intBuffer[0] = System.Convert.ToInt32(item.PinValue);
                            System.Buffer.BlockCopy(intBuffer, 0, telegramBytes, 20 + offset, (int)item.Size);
                            break;
                        case CodesysDataTypes.Udint:
                            uintBuffer[0] = System.Convert.ToUInt32(item.PinValue);
                            System.Buffer.BlockCopy(uintBuffer, 0, telegramBytes, 20 + offset, (int)item.Size);
                            break;
                        case CodesysDataTypes.Real:
                            // Converted through double, then narrowed to a 4-byte float.
                            floatBuffer[0] = (float)System.Convert.ToDouble(item.PinValue);
                            System.Buffer.BlockCopy(floatBuffer, 0, telegramBytes, 20 + offset, (int)item.Size);
                            break;
                        case CodesysDataTypes.Lreal:
                            doubleBuffer[0] = System.Convert.ToDouble(item.PinValue);
                            System.Buffer.BlockCopy(doubleBuffer, 0, telegramBytes, 20 + offset, (int)item.Size);
                            break;
                        case CodesysDataTypes.String:
                            // Both arrays are Size long; stringChars is replaced by the text's
                            // characters on the next line and later resized back to Size.
                            stringChars = new char[(int)item.Size];
                            stringBytes = new byte[(int)item.Size];
                            stringChars = System.Convert.ToString(item.PinValue).ToCharArray();
                            stringLength = stringChars.Length;
                            // A string short enough for FieldLength is padded to Size so a
                            // terminator can be placed right after the text; a longer one is cut
                            // to FieldLength first.
                            if (stringChars.Length <= item.FieldLength)
                            {
                                System.Array.Resize(ref stringChars, (int)item.Size);
                            }
                            else
                            {
                                stringLength = (int)item.FieldLength;
                                System.Array.Resize(ref stringChars, (int)item.Size);
                            }
                            // The terminator index is the text length or FieldLength, so it must
                            // be below Size, e.g. FieldLength 80 needs Size 81 or more; a
                            // 4-character text becomes its 4 characters, a zero, then zero
                            // padding.
                            stringChars[stringLength] = '\0';
                            for (charIndex = 0; charIndex < stringChars.Length; charIndex++)
                            {
                                // The cast keeps only the low 8 bits of each character, so
                                // characters above that range are not preserved.
                                stringBytes[charIndex] = (byte)stringChars[charIndex];
                            }
                            System.Buffer.BlockCopy(stringBytes, 0, telegramBytes, 20 + offset, stringBytes.Length);
                            break;
                        default:
                        if (trace)
                        {
                            MsgMfc.SendTraceMessage(port, "No such data type implemennted yet");
                        }
                        break;
                    }
                }
                // Length covers the whole telegram including the 20-byte header and can only be
                // written once all items have been appended.
                telegram.Length = (ushort)telegramBytes.Length;
                ushortBuffer[0] = telegram.Length;
                System.Buffer.BlockCopy(ushortBuffer, 0, telegramBytes, 14, 2);
                if (trace)
                {
                    MsgMfc.SendTraceMessage(port, "Send Telegram: Sub-Index:" + subIndex.ToString() + " Telegram Len:" + telegram.Length.ToString());
                }
                socket.SendTo(telegramBytes, endPoint);
                subIndex++;
            }
            socket.Close();
        }

        /// <summary>
        /// Receives telegrams until it holds a complete in-order run for CobID, from SubIndex 0 to
        /// the last block, writing each decoded value into the matching item's PinValue in place.
        /// Values are written as telegrams arrive, so if an exception ends the call some items may
        /// already hold new values.
        /// </summary>
        internal void ReceiveValues(PortBaseMfc port, CodesysPortConfigItem[] items, bool trace)
        {
            int dataOffset;
            byte[] telegramBytes;
            int itemNo;
            ushort[] ushortBuffer;
            int itemIndex;
            bool inSequence;
            int lastSubIndex;
            string stringVal;
            int stringLength;
            int charIndex;
            byte[] byteBuffer;
            CodesysPortConfigItem item;
            bool loop = true;
            DateTime startTime = DateTime.Now;
            // The zeroed array lets the loop condition read byte 8 before any datagram has
            // arrived.
            telegramBytes = new byte[12];
            inSequence = false;
            lastSubIndex = 0;
            ushort receivedSubIndex = 1;
            // Opens the client on demand, so a prior Connect is not required.
            if (_Client == null)
            {
                Connect();
            }
            itemIndex = 0;
            // | binds tighter than ||, so the loop continues while the last byte 8 differs from
            // CobID, loop is still true, the run is not in sequence, or not every item has been
            // filled; it ends only when all four are settled after a telegram.
            while (!(telegramBytes[8] == CobID) | telegramBytes == null || loop || !inSequence || !(itemIndex == items.Length))
            {
                // 100,000,000 ticks of 100 ns is 10 seconds from the start of this call, checked
                // once per datagram; a single Receive waiting longer than ReceiveTimeout throws
                // SocketException before this check is reached.
                if (DateTime.Now.Ticks - startTime.Ticks > 100000000)
                {
                  throw new Exception("Timeout! Codesys Server ist nicht verfbar");
                }
                // Blocks until a datagram arrives from any host and stores that sender in _EP.
                byte[] receivedBytes = _Client.Receive(ref _EP);
                // Anything shorter than the header is skipped and leaves the sequence state
                // unchanged.
                if (receivedBytes == null || receivedBytes.Length < 20)
                {
                    if (trace)
                    {
                        MsgMfc.SendTraceMessage(port, "Telegram too short, ignored");
                    }
                    continue;
                }
                telegramBytes = receivedBytes;
                dataOffset = 20;
                if (trace)
                {
                    MsgMfc.SendTraceMessage(port, "Telegram received: Telegram Length: " + telegramBytes.Length.ToString());
                }
                // The header is decoded with BlockCopy in the machine's byte order, mirroring
                // SendValues; copying Identity needs CTelegram to create an Identity array of at
                // least 4 bytes.
                SetTelegramReceive(new CTelegram());
                System.Buffer.BlockCopy(telegramBytes, 0, TelegramReceive.Identity, 0, 4);
                uint[] uintBuffer = new uint[1];
                ushortBuffer = new ushort[1];
                byteBuffer = new byte[1];
                System.Buffer.BlockCopy(telegramBytes, 4, uintBuffer, 0, 4);
                TelegramReceive.ID = uintBuffer[0];
                System.Buffer.BlockCopy(telegramBytes, 8, ushortBuffer, 0, 2);
                TelegramReceive.Index = ushortBuffer[0];
                System.Buffer.BlockCopy(telegramBytes, 10, ushortBuffer, 0, 2);
                TelegramReceive.SubIndex = ushortBuffer[0];
                // Kept for the end-of-run test below, and updated for telegrams of any CobID.
                receivedSubIndex = TelegramReceive.SubIndex;
                System.Buffer.BlockCopy(telegramBytes, 12, ushortBuffer, 0, 2);
                TelegramReceive.Items = ushortBuffer[0];
                System.Buffer.BlockCopy(telegramBytes, 14, ushortBuffer, 0, 2);
                TelegramReceive.Length = ushortBuffer[0];
                System.Buffer.BlockCopy(telegramBytes, 16, ushortBuffer, 0, 2);
                TelegramReceive.Counter = ushortBuffer[0];
                System.Buffer.BlockCopy(telegramBytes, 18, byteBuffer, 0, 1);
                TelegramReceive.Flags = byteBuffer[0];
                System.Buffer.BlockCopy(telegramBytes, 19, byteBuffer, 0, 1);
                TelegramReceive.Checksum = byteBuffer[0];
                // Data holds everything after the header; the item decoding below still reads
                // telegramBytes from offset 20.
                TelegramReceive.Data = new byte[telegramBytes.Length - 20];
                System.Buffer.BlockCopy(telegramBytes, 20, TelegramReceive.Data, 0, TelegramReceive.Data.Length);
                // SubIndex 0 for this CobID starts a new run, so items are refilled from the first
                // one.
                if (TelegramReceive.SubIndex == 0 & telegramBytes[8] == CobID)
                {
                    inSequence = true;
                    itemIndex = 0;
                    lastSubIndex = 0;
                    if (trace)
                    {
                        MsgMfc.SendTraceMessage(port, "============================");
                    }
                }
                // A SubIndex that does not follow the previous one ends the run until the next
                // SubIndex 0; the test is skipped right after SubIndex 0 because lastSubIndex is
                // then 0.
                if (!(lastSubIndex + 1 == TelegramReceive.SubIndex) & lastSubIndex != 0 & telegramBytes[8] == CobID)
                {
                    inSequence = false;
                    itemIndex = 0;
                    if (trace)
                    {
                        MsgMfc.SendTraceMessage(port, "============================");
                    }
                }
                // lastSubIndex follows only telegrams whose full Index field equals CobID.
                if (CobID == TelegramReceive.Index)
                {
                    lastSubIndex = TelegramReceive.SubIndex;
                }
                // The SubIndex must also be the block after the one where the items filled so far
                // end. Example: if telegram 0 filled items ending in block 0, the next must be
                // SubIndex 1; a jump from 0 to 2 is caught here because the test above is skipped
                // after SubIndex 0.
                if (!(lastSubIndex == GetSubIndex(itemIndex, items) + 1) & lastSubIndex != 0 & telegramBytes[8] == CobID)
                {
                    inSequence = false;
                    itemIndex = 0;
                    if (trace)
                    {
                        MsgMfc.SendTraceMessage(port, "Subindex wrong!");
                    }
                }
                if (telegramBytes[8] == CobID & inSequence)
                {
                    if (trace)
                    {
                        MsgMfc.SendTraceMessage(port, "Items in received Telegram: " + TelegramReceive.Items.ToString());
                    }
                    // Items in the telegram map to consecutive entries starting at itemIndex,
                    // which carries over between telegrams of a run.
                    for (itemNo = 0; itemNo < TelegramReceive.Items; itemIndex++, itemNo++)
                    {
                        // Items beyond the configured list are ignored.
                        if (itemIndex >= items.Length)
                        {
                            break;
                        }
                        item = items[itemIndex];
                        // Stops decoding this telegram when the next item would read past the end
                        // of the datagram.
                        if (dataOffset + GetReceiveDataSize(item.DataType, (int)item.Size) > telegramBytes.Length)
                        {
                            if (trace)
                            {
                                MsgMfc.SendTraceMessage(port, "Telegram data shorter than announced items");
                            }
                            break;
                        }
                        if (trace)
                        {
                            MsgMfc.SendTraceMessage(port, "Received DataType: " + itemNo.ToString() + " Type: " + item.DataType.ToString());
                        }
                        CodesysDataTypes dataType = item.DataType;
                        switch (dataType)
                        {
                            case CodesysDataTypes.Bool:
                                // Any nonzero byte becomes 100 and zero becomes 0, the same 100/0
                                // convention SendValues uses.
                                if (System.Convert.ToBoolean(telegramBytes[dataOffset]))
                                {
                                    // Values are stored by itemIndex, the position in the whole
                                    // list, where the type also comes from.
                                    items[itemIndex].PinValue = 100;
                                }
                                else
                                {
                                    items[itemIndex].PinValue = 0;
                                }
                                dataOffset++;
                                break;
                            case CodesysDataTypes.Byte:
                                items[itemIndex].PinValue = telegramBytes[dataOffset];
                                dataOffset++;
                                break;
                            case CodesysDataTypes.Word:
                                // Word and Uint are assembled low byte first, whatever the
                                // machine's byte order.
                                items[itemIndex].PinValue = System.Convert.ToUInt16(telegramBytes[dataOffset] | (telegramBytes[dataOffset + 1] << 8));
                                dataOffset = dataOffset + 2;
                                break;
                            case CodesysDataTypes.Dword:
                                // Shifting a byte by 24 can make the int negative; the uint cast
                                // restores the full value, e.g. bytes 00 00 00 80 give 2147483648.
                                items[itemIndex].PinValue = (uint)(telegramBytes[dataOffset] | (telegramBytes[dataOffset + 1] << 8) | telegramBytes[dataOffset + 2] << 16 | telegramBytes[dataOffset + 3] << 24);
                                dataOffset = dataOffset + 4;
                                break;
                            case CodesysDataTypes.Sint:
                                // The cast reads the byte as signed, so 0xFF becomes -1.
                                items[itemIndex].PinValue = (sbyte)telegramBytes[dataOffset];
                                dataOffset++;
                                break;
                            case CodesysDataTypes.Usint:
                                items[itemIndex].PinValue = telegramBytes[dataOffset];
                                dataOffset++;
                                break;
                            case CodesysDataTypes.Int:
                                // BitConverter reads in the machine's byte order, unlike the Word
                                // and Dword cases.
                                items[itemIndex].PinValue = System.BitConverter.ToInt16(telegramBytes, dataOffset);
                                dataOffset = dataOffset + 2;
                                break;
                            case CodesysDataTypes.Uint:
                                items[itemIndex].PinValue = System.Convert.ToUInt16(telegramBytes[dataOffset] | (telegramBytes[dataOffset + 1] << 8));
                                dataOffset = dataOffset + 2;
                                break;
                            case CodesysDataTypes.Dint:
                                items[itemIndex].PinValue = System.BitConverter.ToInt32(telegramBytes, dataOffset);
                                dataOffset = dataOffset + 4;
                                break;
                            case CodesysDataTypes.Udint:
                                items[itemIndex].PinValue = (uint)(telegramBytes[dataOffset] | (telegramBytes[dataOffset + 1] << 8) | telegramBytes[dataOffset + 2] << 16 | telegramBytes[dataOffset + 3] << 24);
                                dataOffset = dataOffset + 4;
                                break;
                            case CodesysDataTypes.Real:
                                items[itemIndex].PinValue = System.BitConverter.ToSingle(telegramBytes, dataOffset);
                                dataOffset = dataOffset + 4;
                                break;
                            case CodesysDataTypes.Lreal:
                                items[itemIndex].PinValue = System.BitConverter.ToDouble(telegramBytes, dataOffset);
                                dataOffset = dataOffset + 8;
                                break;
                            case CodesysDataTypes.String:
                                // Size bytes are decoded as UTF-8 and then cut at the first zero
                                // byte; for ASCII text each byte is one character, so that byte's
                                // index is the text length.
                                stringVal = System.Text.Encoding.UTF8.GetString(telegramBytes, dataOffset, (int)item.Size);
                                stringLength = stringVal.Length;
                                for (charIndex = 0; charIndex < stringVal.Length; charIndex++)
                                {
                                    if (telegramBytes[dataOffset + charIndex] == 0)
                                    {
                                        stringLength = charIndex;
                                        break;
                                    }
                                }
                                stringVal = stringVal.Substring(0, stringLength);
                                // The text is read as a number; when parsing fails,
                                // double.MinValue is stored instead.
                                if (!ConvertMfc.TryParseAnyDouble(stringVal, out items[itemIndex].PinValue))
                                {
                                    items[itemIndex].PinValue = double.MinValue;
                                }
                                // Strings advance by Size, matching the fixed-width layout
                                // SendValues writes.
                                dataOffset = dataOffset + item.Size;
                                break;
                            default:
                            // An item of an unlisted type is skipped without advancing dataOffset,
                            // so the next item is read from the same position.
                            if (trace)
                            {
                                MsgMfc.SendTraceMessage(port, "Telegramm could not be processed: No DataType");
                            }
                            break;
                        }
                    }
                }
                // Once an in-sequence telegram for CobID carries the last block's SubIndex or a
                // higher one, loop is cleared for the rest of the call, and the loop then ends
                // when all items are filled; e.g. three 100-byte items end in block 1, so SubIndex
                // 1 completes the run.
                if (GetSubIndex(items.Length, items) <= receivedSubIndex & inSequence & telegramBytes[8] == CobID)
                {
                    loop = false;
                    if (trace)
                    {
                        MsgMfc.SendTraceMessage(port, "Stop while loop in Telegram received");
                    }
                }
            }
        }

        #endregion Methods 
    }
}
