using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.EnOcean;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    public class EnoceanComPortTests
    {
        // 0x55, header (data length, optional length, type), CRC8 header, data, optional data, CRC8 data
        static byte[] Esp3Radio(byte[] data)
        {
            byte[] opt = { 0x03, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 };
            byte[] header = { 0x00, (byte)data.Length, (byte)opt.Length, 0x01 };
            var h = new CRC8();
            h.Update(header, 0, header.Length);
            var d = new CRC8();
            d.Update(data, 0, data.Length);
            d.Update(opt, 0, opt.Length);
            var frame = new MemoryStream();
            frame.WriteByte(0x55);
            frame.Write(header, 0, header.Length);
            frame.WriteByte(h.Value);
            frame.Write(data, 0, data.Length);
            frame.Write(opt, 0, opt.Length);
            frame.WriteByte(d.Value);
            return frame.ToArray();
        }

        [Fact]
        public void Esp3TemperatureTelegramReachesThePort()
        {
            string dir = Path.Combine(Path.GetTempPath(), "eno-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // the interface's COM setting 1 is read as "COM1", a path relative to the working directory
            var socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + dir + "/COM1 pty,raw,echo=0,link=" + dir + "/peer") { UseShellExecute = false });
            for (int i = 0; i < 50 && !(File.Exists(dir + "/COM1") && File.Exists(dir + "/peer")); i++)
                Thread.Sleep(100);
            string oldDir = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            var com = new EnoceanComPort(ConnectionTypes.ESP3);
            try
            {
                var schema = new SchemaMfc(new PortFactoryMfc());
                schema.FunctionBlock = new FunctionBlockMfc(schema);
                var port = (EnoceanPortMfc)schema.PortFactory.CreatePort(PortTypes.Enocean, schema.FunctionBlock, 65535);
                port.ConfigType = (byte)EnoceanPortTypes.A50205;
                port.SenderID = EnoceanId.FromUint(0x01020304);
                port.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0, 40, 1, true);

                var ci = new CommunicationInterface(schema);
                ci.Settings[(byte)InterfaceSettingIndex.COM] = "1";
                ci.Settings[(byte)InterfaceSettingIndex.ID] = "FFAA0000";
                com.Initialize(schema);
                Assert.True(com.Connect(ci).CanContinue);
                com.AddPort(port);

                using (var peer = new FileStream(dir + "/peer", FileMode.Open, FileAccess.ReadWrite))
                {
                    // 4BS A5-02-05: DB1 = 0x80 of 255..0 over 0..40 °C, DB0 bit 3 = data telegram
                    byte[] frame = Esp3Radio(new byte[] { 0xA5, 0x00, 0x00, 0x80, 0x08, 0x01, 0x02, 0x03, 0x04, 0x00 });
                    peer.Write(frame, 0, frame.Length);
                    peer.Flush();
                    for (int i = 0; i < 50 && !port.Current.Value.HasValue; i++)
                        Thread.Sleep(100);
                }
                Assert.Equal(19.9, port.Current.Value.Value, 1);
            }
            finally
            {
                com.Disconnect();
                Environment.CurrentDirectory = oldDir;
                socat.Kill();
            }
        }
    }
}
