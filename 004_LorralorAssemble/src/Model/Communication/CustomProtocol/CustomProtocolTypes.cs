/*
 * Holds the custom protocol's value encodings, its connection kinds and a slave-mode reader
 * contract; the encoding values leave gaps at 2–3 and 10–100.
 */
namespace Lorralor.Assemble.Model.Communication.CustomProtocol
{
    public enum ByteOrders : byte
    {
        Low_Byte_First = 0,
        High_Byte_First = 1,
        StringDecimal = 4,
        StringHex = 5,
        StringAscii = 6,
        StringUnicodeNT = 7,
        StringAsciiDelimited = 8,
        BoolBytes = 9,
        EkeySerial2Address = 101,
        EkeyFingerCode = 102,
        EkeyRelaisCode = 103,
    }

    public enum ConnectionTypes
    {
        None = 0,
        Ethernet = 1,
        Serial = 2,
    }

    public interface ISlaveModeReader
    {
        void SlaveModeReader();
    }
}
