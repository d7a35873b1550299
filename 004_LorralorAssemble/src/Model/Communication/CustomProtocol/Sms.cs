using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Lorralor.Assemble.Model.Communication.CustomProtocol
{
    /// <summary>
    /// Speicherplatz einer SMS im Modem (Speicher, Index).
    /// </summary>
    public class SmsMemoryIndex
    {
        public string Storage;
        public int Index;

        public SmsMemoryIndex(string storage, int index)
        {
            Storage = storage;
            Index = index;
        }
    }

    public class SmsAddress
    {
        public string Number;

        public SmsAddress(string number)
        {
            Number = number;
        }
    }

    /// <summary>
    /// Empfangene SMS, aus dem Text-Modus oder aus einer SMS-DELIVER PDU (GSM 03.40).
    /// </summary>
    public class SMS
    {
        public SmsAddress Sender;
        public DateTime Time;
        public string Text = string.Empty;
        public bool IsMultipart;
        public int Reference;
        public int PartNumber;
        public int PartCount;
        public List<SmsMemoryIndex> Locations = new List<SmsMemoryIndex>();

        public SMS(string sender, DateTime time, string text, SmsMemoryIndex location)
        {
            Sender = new SmsAddress(sender);
            Time = time;
            Text = text;
            Locations.Add(location);
        }

        public SMS(string pdu, SmsMemoryIndex location)
        {
            Locations.Add(location);
            byte[] b = PduEx.HexToBytes(pdu);
            int i = b[0] + 1;                       // SMSC
            byte first = b[i++];
            int oaDigits = b[i++];
            byte toa = b[i++];
            int oaOctets = (oaDigits + 1) / 2;
            // Ziffern ohne "+", wie ConvertMfc.FormatPhoneNumber die Nummern des Ports schreibt
            Sender = new SmsAddress((toa & 0x70) == 0x50
                ? PduEx.Unpack7Bit(b, i, oaDigits * 4 / 7, 0)
                : PduEx.DecodeSemiOctets(b, i, oaOctets).Substring(0, oaDigits));
            i += oaOctets;
            i++;                                    // PID
            byte dcs = b[i++];
            Time = PduEx.DecodeScts(b, i);
            i += 7;
            int udl = b[i++];
            int udhLength = 0;
            if ((first & 0x40) != 0)
            {
                udhLength = b[i] + 1;
                for (int k = i + 1; k < i + udhLength; k += 2 + b[k + 1])
                {
                    if (b[k] == 0x00 || b[k] == 0x08)
                    {
                        // Verkettete SMS: Referenz (8 oder 16 Bit), Anzahl, Teil
                        int n = b[k] == 0x00 ? 1 : 2;
                        Reference = n == 1 ? b[k + 2] : b[k + 2] * 256 + b[k + 3];
                        PartCount = b[k + 2 + n];
                        PartNumber = b[k + 3 + n];
                        IsMultipart = PartCount > 1;
                    }
                }
            }
            switch (dcs & 0x0C)
            {
                case 0x08:
                    Text = Encoding.BigEndianUnicode.GetString(b, i + udhLength, udl - udhLength);
                    break;
                case 0x04:
                    Text = Encoding.ASCII.GetString(b, i + udhLength, udl - udhLength);
                    break;
                default:
                    int skipSeptets = (udhLength * 8 + 6) / 7;
                    Text = PduEx.Unpack7Bit(b, i, udl, skipSeptets);
                    break;
            }
        }

        public override string ToString()
        {
            return Time.ToString("yyyy-MM-dd HH:mm:ss") + " " + Sender.Number + ": " + Text;
        }
    }

    /// <summary>
    /// SMS-SUBMIT PDU (ohne SMSC, 7-Bit GSM oder UCS2) zum Speichern/Senden mit AT+CMGW.
    /// </summary>
    public class SmsPdu
    {
        public string PduString;

        public SmsPdu(SmsAddress destination, string text)
        {
            string number = destination.Number.TrimStart('+');
            // Die Nummern des Ports sind international ohne Präfix (der Text-Modus sendet sie mit "+")
            List<byte> pdu = new List<byte> { 0x00, 0x11, 0x00, (byte)number.Length, 0x91 };
            pdu.AddRange(PduEx.EncodeSemiOctets(number));
            pdu.Add(0x00);                          // PID
            bool gsm = text.All(c => PduEx.GsmAlphabet.IndexOf(c) >= 0 && c != '\u001B');
            pdu.Add((byte)(gsm ? 0x00 : 0x08));     // DCS
            pdu.Add(0xAA);                          // Gültigkeit 4 Tage
            if (gsm)
            {
                pdu.Add((byte)text.Length);
                pdu.AddRange(PduEx.Pack7Bit(text));
            }
            else
            {
                byte[] ud = Encoding.BigEndianUnicode.GetBytes(text);
                pdu.Add((byte)ud.Length);
                pdu.AddRange(ud);
            }
            PduString = string.Concat(pdu.Select(x => x.ToString("X2")));
        }
    }

    public static class PduEx
    {
        /// <summary>
        /// GSM 03.38 Standardalphabet, Index = Septett
        /// </summary>
        public const string GsmAlphabet = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\u001BÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";

        /// <summary>
        /// Zeitstempel als 7 Halboktette (PDU, 14 Hex-Zeichen) oder im Text-Modus "yy/MM/dd,HH:mm:ss+zz".
        /// </summary>
        public static bool performDecode(string value, out DateTime scts)
        {
            scts = DateTime.MinValue;
            try
            {
                if (value.Length == 14 && value.All(Uri.IsHexDigit))
                {
                    scts = DecodeScts(HexToBytes(value), 0);
                    return true;
                }
                string s = value.Trim('"');
                if (s.Length > 17)
                    s = s.Substring(0, 17);
                return DateTime.TryParseExact(s, "yy/MM/dd,HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out scts);
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static byte[] HexToBytes(string hex)
        {
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return b;
        }

        internal static string DecodeSemiOctets(byte[] b, int offset, int count)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = offset; i < offset + count; i++)
                sb.Append((char)('0' + (b[i] & 0x0F))).Append((char)('0' + (b[i] >> 4)));
            return sb.ToString();
        }

        internal static byte[] EncodeSemiOctets(string digits)
        {
            if (digits.Length % 2 == 1)
                digits += "F";
            byte[] b = new byte[digits.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = Convert.ToByte(digits.Substring(2 * i + 1, 1) + digits.Substring(2 * i, 1), 16);
            return b;
        }

        /// <summary>
        /// Service Centre Time Stamp: Jahr, Monat, Tag, Stunde, Minute, Sekunde, Zeitzone (Viertelstunden).
        /// </summary>
        internal static DateTime DecodeScts(byte[] b, int offset)
        {
            int[] v = new int[6];
            for (int i = 0; i < 6; i++)
                v[i] = (b[offset + i] & 0x0F) * 10 + (b[offset + i] >> 4);
            return new DateTime(CultureInfo.InvariantCulture.Calendar.ToFourDigitYear(v[0]), v[1], v[2], v[3], v[4], v[5]);
        }

        internal static string Unpack7Bit(byte[] b, int offset, int septets, int skipSeptets)
        {
            StringBuilder sb = new StringBuilder();
            for (int n = skipSeptets; n < septets; n++)
            {
                int bit = n * 7;
                int i = offset + bit / 8;
                int v = b[i] >> (bit % 8);
                if (bit % 8 > 1 && i + 1 < b.Length)
                    v |= b[i + 1] << (8 - bit % 8);
                sb.Append(GsmAlphabet[v & 0x7F]);
            }
            return sb.ToString();
        }

        internal static byte[] Pack7Bit(string text)
        {
            byte[] b = new byte[(text.Length * 7 + 7) / 8];
            for (int n = 0; n < text.Length; n++)
            {
                int v = GsmAlphabet.IndexOf(text[n]);
                int bit = n * 7;
                b[bit / 8] |= (byte)(v << (bit % 8));
                if (bit % 8 > 1)
                    b[bit / 8 + 1] |= (byte)(v >> (8 - bit % 8));
            }
            return b;
        }
    }
}
