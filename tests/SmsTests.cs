using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    [Collection("serial")]
    public class SmsTests
    {
        const string Number = "491701234567";

        // GSM 7 bit: letters, digits and space are ASCII; '_' is septet 0x11
        static byte[] Pack7Bit(string text)
        {
            var b = new byte[(text.Length * 7 + 7) / 8];
            for (int n = 0; n < text.Length; n++)
            {
                int bit = n * 7;
                b[bit / 8] |= (byte)(text[n] << (bit % 8));
                if (bit % 8 > 1) b[bit / 8 + 1] |= (byte)(text[n] >> (8 - bit % 8));
            }
            return b;
        }

        static string Unpack7Bit(byte[] b, int offset, int septets)
        {
            var sb = new StringBuilder();
            for (int n = 0; n < septets; n++)
            {
                int bit = n * 7, i = offset + bit / 8;
                int v = b[i] >> (bit % 8);
                if (bit % 8 > 1 && i + 1 < b.Length) v |= b[i + 1] << (8 - bit % 8);
                sb.Append((v & 0x7F) == 0x11 ? '_' : (char)(v & 0x7F));
            }
            return sb.ToString();
        }

        static string SemiOctets(string digits)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < digits.Length; i += 2)
                sb.Append(i + 1 < digits.Length ? digits[i + 1] : 'F').Append(digits[i]);
            return sb.ToString();
        }

        // SMS-DELIVER from +491701234567, 7 bit, service centre time now
        static string Deliver(string text)
        {
            DateTime t = DateTime.Now.AddSeconds(1);
            return "0004" + "0C91" + SemiOctets(Number) + "0000" + SemiOctets(t.ToString("yyMMddHHmmss")) + "00"
                + text.Length.ToString("X2") + string.Concat(Pack7Bit(text).Select(x => x.ToString("X2")));
        }

        /// <summary>A modem that answers every command with OK and lists one unread message (AT+CMGL=0) in PDU mode.</summary>
        static Func<byte[], byte[]> Modem(List<string> commands, string unread)
        {
            var line = new StringBuilder();
            return b =>
            {
                line.Append(Encoding.ASCII.GetString(b));
                string s = line.ToString();
                if (!s.EndsWith("\r") || (s.StartsWith("AT+CMGW") && !s.Contains("\u001A"))) return null;
                line.Clear();
                lock (commands) commands.Add(s);
                string reply = s == "AT+CMGL=0\r" && unread != null ? "\r\n+CMGR: 3,0,,20\r\n" + Deliver(unread) + "\r\n\r\nOK\r\n" : "\r\nOK\r\n";
                return Encoding.ASCII.GetBytes(reply);
            };
        }

        static void Run(Func<byte[], byte[]> modem, Action<SmsPortMfc> configure, Action<SmsPortMfc> whileRunning)
        {
            using (var pty = new PtyPair())
            {
                pty.Serve(modem);
                var schema = RunningSchema.New();
                var ci = new CommunicationInterface(schema) { Type = CommunicationInterfaceTypes.CustomBusSerial };
                ci.Settings[(byte)InterfaceSettingIndex.COM] = "1";
                ci.Settings[(byte)InterfaceSettingIndex.BaudRate] = 9600;
                ci.Settings[(byte)InterfaceSettingIndex.Parity] = "None";
                ci.Settings[(byte)InterfaceSettingIndex.StopBits] = "One";
                ci.Settings[(byte)InterfaceSettingIndex.DataBits] = 8;
                ci.Settings[(byte)InterfaceSettingIndex.SleepTime] = 100;
                ci.Settings[(byte)InterfaceSettingIndex.SendTimeout] = 1000;
                ci.Settings[(byte)InterfaceSettingIndex.ReceiveTimeout] = 1000;
                schema.Interfaces.Add(ci);
                var modul = new AnyModulMfc(schema) { Address = 1 };
                modul.ConnectionObject = ci;
                schema.ModulesMfc.Add(modul);
                var port = (SmsPortMfc)schema.PortFactory.CreatePort(PortTypes.Sms, modul, modul.GetNextMAddress());
                schema.FunctionBlock.AddPort(port);
                port.PhoneNumber.Value = new DoubleN("+49 170 1234567");
                configure(port);
                RunningSchema.Run(schema, pty.InDir, () =>
                {
                    whileRunning(port);
                });
            }
        }

        [Fact]
        public void SwitchedPortSendsItsTemplateToTheNumberThroughTheModem()
        {
            var commands = new List<string>();
            Run(Modem(commands, null), p => p.Message = "Alarm {0}", p =>
            {
                p.Current.Value = 0;
                RunningSchema.Settle();
                p.Current.Value = 1;
                Assert.True(PtyPair.WaitFor(() => { lock (commands) return commands.Any(c => c.StartsWith("AT+CMGW")); }, 15000));
                string cmgw;
                lock (commands) cmgw = commands.First(c => c.StartsWith("AT+CMGW"));
                // AT+CMGW=<octets>\r<SMS-SUBMIT>^Z\r
                string[] parts = cmgw.TrimEnd('\r', '\u001A').Split('\r');
                byte[] pdu = Enumerable.Range(0, parts[1].TrimEnd('\u001A').Length / 2).Select(i => Convert.ToByte(parts[1].Substring(2 * i, 2), 16)).ToArray();
                Assert.Equal("AT+CMGW=" + (pdu.Length - 1), parts[0]);
                Assert.Equal(Number.Length, pdu[3]);
                Assert.Equal(0x91, pdu[4]);
                Assert.Equal(SemiOctets(Number), string.Concat(pdu.Skip(5).Take(6).Select(x => x.ToString("X2"))));
                // PID, DCS 0 (7 bit), validity, length, text
                Assert.Equal(0, pdu[12]);
                Assert.Equal("Alarm 1", Unpack7Bit(pdu, 15, pdu[14]));
            });
        }

        [Fact]
        public void ReceivedCommandSetsThePortsInput()
        {
            var commands = new List<string>();
            Run(Modem(commands, "LICHT=1"), p =>
            {
                p.ConfigType = (byte)SmsPortTypes.Read;
                p.ConnectorCount = 1;
                p.MultiInputs[0].SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0, 100, 0, true);
                p.Message = "1=LICHT";
                p.GetValueInterval = 60;
            }, p =>
            {
                // the interface's first poll reads the modem's messages (each listing command waits 6 s for the modem)
                Assert.True(PtyPair.WaitFor(() => p.MultiInputs[0].Value == 1, 40000));
            });
        }
    }
}
