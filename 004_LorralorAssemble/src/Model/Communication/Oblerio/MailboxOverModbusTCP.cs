/*
 * Carries a mailbox byte stream for a module over a Modbus TCP port by mapping it onto
 * process-data words. The base mailbox class drives it through the overridden Connect, Disconnect,
 * IsConnected, ReadInputBytes and WriteOutputBytes. Incoming bytes are unpacked from words of the
 * connection's InputImage, starting from the input and mailbox offsets. Outgoing bytes go through
 * the port's WriteData at the output offset. The running flag that Connect sets and Disconnect or
 * CloseMailbox clears is what IsConnected reports. ReadOutputBytes and WriteMultipleWords give
 * direct word access to the output image and the port.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Modules;
using System;
using System.Threading;

namespace Lorralor.Assemble.Model.Communication.Oblerio
{
    /// <summary>
    /// OBLERIO MBX over Modbus
    /// </summary>
    public class MailboxOverModbusTCP : global::Oblerio.MBusConnector.MBusTunnelProtocol.Mailbox.MailboxWithEventBase,
                                        global::Oblerio.MBusConnector.MBusTunnelProtocol.Mailbox.IMailbox
    {
        private ulong mbxPosition;

        private readonly Object lockobj;
        private readonly UInt32 mailboxByteOffset; // Offset of mailbox in PD area
        private readonly UInt32 pdiByteOffset;     // Offset of process data input in PD area
        private readonly UInt32 pdoByteOffset;     // Offset of process data output in PD area
        /// <summary>
        /// The module's ComPort, cast once in the constructor; every read and write in this class
        /// goes through it.
        /// </summary>
        private OblerioModbusComPort connection;
        private AnyModulMfc klemme;
        /// <summary>
        /// Set by Connect, cleared by Disconnect and CloseMailbox, and returned by IsConnected.
        /// </summary>
        private bool isMailboxRunning;

        /// <summary>
        /// The connection port is cast to OblerioModbusComPort here, so a module with any other port
        /// type throws at construction.
        /// </summary>
        internal MailboxOverModbusTCP(AnyModulMfc klemme, UInt32 pdiOffset, UInt32 pdoOffset, UInt32 mByteOffset, Int32 pollingRate, UInt64 mailboxPosition)
        {
            this.klemme = klemme;
            this.connection = (OblerioModbusComPort)klemme.ComPort;
            this.pdiByteOffset = pdiOffset;
            this.pdoByteOffset = pdoOffset;
            this.mailboxByteOffset = mByteOffset;
            this.ChangePosition(mailboxPosition);
            this.lockobj = new Object();
            // _pollingRate is not declared here, so it is an inherited field.
            this._pollingRate = pollingRate;

            // For example, a module with ID 3 and type X gets the name "3-X".
            Name = klemme.ID + "-" + klemme.ModulType;
        }

        public AnyModulMfc Klemme
        {
            get { return klemme; }
        }

        public uint ProcessDataInputByteOffset
        {
            get { return pdiByteOffset; }
        }
        public uint ProcessDataOutputByteOffset
        {
            get { return pdoByteOffset; }
        }
        public uint MailboxByteOffset
        {
            get { return mailboxByteOffset; }
        }
        public UInt64 Position
        {
            get { return mbxPosition; }
        }
        private void ChangePosition(ulong mailboxPosition)
        {
            mbxPosition = mailboxPosition;
        }

        public void CloseMailbox(bool closeUnderlyingConnection = false)
        {
            // The base mailbox is closed before the flag is cleared.
            CloseMBX();
            isMailboxRunning = false;
        }

        protected override bool Connect()
        {
            // A second Connect while running changes nothing; both paths return true, so this
            // override never reports failure.
            if (IsConnected())
            {
                return true;
            }
            isMailboxRunning = true;
            return isMailboxRunning;
        }

        protected override void Disconnect()
        {
            isMailboxRunning = false;
        }

        protected override bool IsConnected()
        {
            return isMailboxRunning;
        }

        protected override bool ReadInputBytes(ref byte[] bytes)
        {
            int i;
            // Counts the bytes still to fill; each stored byte decrements it, and it is checked
            // after every store so an odd-length array stops mid-word.
            int ibworkingIndex = bytes.Length;
            i = 0;
            // Each InputImage entry is one word. The scan starts mailboxByteOffset / 2 words past
            // pdiByteOffset and stops before pdiByteOffset + 24. If the array needs more bytes
            // than that range holds, the rest are left as they were and true is still returned. An
            // empty array returns true without reading.
            for (uint index = pdiByteOffset + mailboxByteOffset / 2; index < pdiByteOffset + 24; index++)
            {
                if (ibworkingIndex == 0) break;

                UInt16 value;
                DoubleN outputValue = connection.InputImage.GetValue((int)index);
                if (!outputValue.HasValue)
                    return false;
                // read process data
                value = (UInt16)outputValue.Value;
                // With an even offset, a word gives its low byte and then its high byte. For
                // example, with pdiByteOffset 10, mailboxByteOffset 4 and a 3-byte array, the
                // bytes are low(12), high(12), then low(13).
                if ((mailboxByteOffset & 0x01) == 0)
                {
                    // read low byte of process data word complete mailbox
                    byte lowbyteOfWord = (byte)(value);
                    bytes[i] = lowbyteOfWord;
                    i++;
                    ibworkingIndex--;
                    if (ibworkingIndex == 0) break;
                    // read high byte of process data word complete mailbox
                    byte highbyteOfWord = (byte)(value >> 8);
                    bytes[i] = highbyteOfWord;
                }
                else
                {
                    // read high byte of process data word complete mailbox
                    byte highbyteOfWord = (byte)(value >> 8);
                    bytes[i] = highbyteOfWord;
                    i++;
                    ibworkingIndex--;
                    if (ibworkingIndex == 0) break;
                    // read low byte of process data word complete mailbox
                    outputValue = connection.InputImage.GetValue((int)index + 1);
                    if (!outputValue.HasValue)
                        return false;
                    value = (UInt16)outputValue.Value;
                    byte lowbyteOfWord = (byte)(value);
                    bytes[i] = lowbyteOfWord;
                }
                i++;
                ibworkingIndex--;
            }
            return true;
        }

        /// <summary>
        /// 读取PDO(输出)数据
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="awData"></param>
        /// <returns></returns>
        public bool ReadOutputBytes(ushort offset, ref ushort[] awData)
        {
            // Reads the words at offset through offset + awData.Length - 1. On the first missing
            // value it returns false, keeping the entries already stored.
            for (int i = offset; i < offset + awData.Length; i++)
            {
                DoubleN outputValue = connection.OutputImage.GetValue(i);
                if (!outputValue.HasValue)
                    return false;
                ushort value = (UInt16)outputValue.Value;
                awData[i - offset] = value;
            }
            return true;
        }

        bool global::Oblerio.MBusConnector.MBusTunnelProtocol.Mailbox.IMailbox.InitMailbox(MBX_2_0.MbxConfig x, MBX_2_0.MbxConfig y)
        {
            return InitMailbox(x, y);
        }

        /// <summary>
        /// 写入多数据
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        protected override bool WriteOutputBytes(byte[] bytes)
        {
            int ibTransferCount = 0;
            bool resultOfoperation = false;
            // The module's connection lock is held across the write, and the finally block
            // releases it on every path, including the exception path.
            MonitorExt.Enter(klemme.ConnectionObject.LockObject);
            try
            {
                if ((mailboxByteOffset & 0x01) == 0)
                {
                    connection.WriteData(bytes, (UInt32)bytes.Length, (Byte)1, (ushort)pdoByteOffset, true, ref ibTransferCount, ref resultOfoperation);
                }
                else
                {
                    // For an odd mailbox offset, a new one-byte array and the payload are combined
                    // by ArrayExt.AddByteArrays. The write then starts one position below
                    // pdoByteOffset.
                    bytes = ArrayExt.AddByteArrays(new byte[1], bytes);
                    ushort offsetForWords = (ushort)(pdoByteOffset - 1);
                    connection.WriteData(bytes, (
                        UInt32)bytes.Length, (Byte)1, offsetForWords, true, ref ibTransferCount, ref resultOfoperation);
                }
            }
            catch (Exception)
            {
                // Any exception from the write is reported only as false.
                return false;
            }
            finally
            {
                Monitor.Exit(klemme.ConnectionObject.LockObject);
            }
            // Set by WriteData through its ref argument; it stays false if the write did not set
            // it.
            return resultOfoperation;
        }

        /// <summary>
        /// 写入多数据
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="awData"></param>
        /// <returns></returns>
        public bool WriteMultipleWords(ushort offset, ushort[] awData)
        {
            int i, ibTransferCount = 0;
            bool resultOfoperation = false;
            try
            {
                // Each word becomes two bytes at positions 2i and 2i+1. Their order is whatever
                // ArrayExt.ConvertUshortToByteArray returns.
                byte[] bytes = new byte[awData.Length * 2];
                byte[] abData;
                for (i = 0; i < awData.Length; i++)
                {
                    abData = ArrayExt.ConvertUshortToByteArray(awData[i]);
                    bytes[2 * i] = abData[0];
                    bytes[2 * i + 1] = abData[1];
                }
                connection.WriteData(bytes, (UInt32)bytes.Length, (Byte)1, (ushort)offset, true, ref ibTransferCount, ref resultOfoperation);
            }
            catch (Exception)
            {
                return false;
            }
            return resultOfoperation;
        }


        /// <summary>
        /// 所有的通道的信箱运转状态
        /// </summary>
        bool global::Oblerio.MBusConnector.MBusTunnelProtocol.Mailbox.IMailbox.IsMailboxRunning
        {
            // Returns the inherited IsMailboxRunning member, not this class's isMailboxRunning
            // field.
            get { return IsMailboxRunning; }
        }
    }
}
