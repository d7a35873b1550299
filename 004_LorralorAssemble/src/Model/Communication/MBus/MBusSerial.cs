/*
 * Drives an M-Bus master over an IProtocolConnector. It builds short (0x10) and long (0x68) frames
 * with a checksum and stop byte, writes them, then reads back one reply frame and hands it to LPDU
 * for parsing. Each high-level call pairs one send with one ReceiveMessage, so a reply must be
 * read before the next send. Every call reuses the send buffer m_b and the receive buffer. The
 * last received frame stays in m_lpdu until the next ReceiveMessage, and GetLPDU reads it from
 * there. The Trace flag is forwarded to the connector so both layers log together.
 */
using Lorralor.Assemble.Model.Common;

using Lorralor.Assemble.Model.Compatibility;



namespace  Lorralor.Assemble.Model.Communication.MBus

{

    /// <summary>

    /// Summary description for MBusSerial.

    /// </summary>

    public class MBusSerial {

        /// <summary>
        /// Set to null at the start of each ReceiveMessage and replaced only once a frame has been
        /// collected, so after a timeout GetLPDU returns null.
        /// </summary>
        private LPDU m_lpdu;

        private bool _trace;

        private IProtocolConnector m_connector;



        /// <summary>
        /// Outgoing frame buffer shared by both send methods. A long frame takes length + 9 bytes,
        /// so it holds at most 291 data bytes.
        /// </summary>
        private byte[] m_b = new byte[300];

        /// <summary>
        /// Incoming frame buffer, filled from index 0 for each frame. Only the first count bytes
        /// are copied into the LPDU, so leftovers from longer earlier frames are ignored.
        /// </summary>
        private byte[] buffer = new byte[300];



        /// <summary>
        /// Passed to the connector both for waiting on a start byte and for reading the rest of a
        /// frame. It is also quoted in the error texts.
        /// </summary>
        public int ReceiveTimeout = 250;



        /// <summary>
        /// Half of this value, in milliseconds for Thread.Sleep, is waited before each send. With
        /// the default of 250 that is 125 ms.
        /// </summary>
        public int Sleep = 250;



        /// <summary>
        /// The connector must not be null, because its Trace flag is set at once. That pushes the
        /// field's default of false to it.
        /// </summary>
        public MBusSerial(IProtocolConnector connector) {

            this.m_connector = connector;

            m_connector.Trace = _trace;

        }



        /// <summary>
        /// Stores the flag and forwards it to the connector when one is present, so tracing
        /// switches on both layers together.
        /// </summary>
        public bool Trace {

            get { return _trace; }

            set {

                _trace = value;

                if (m_connector != null) {

                    m_connector.Trace = value;

                }

            }

        }



        /// <summary>

        /// connect

        /// </summary>

        /// <returns>true if connect is successful</returns>

        public ResultInfo Connect() {

            // Every exception from the connector is logged and turned into a ResultInfo, so
            // callers receive a result object instead of an exception.
            try {

                return m_connector.Connect();

            }

            catch (System.Exception e) {

                LogMfc.Debug("Error connect: " + e.Message);

                return new ResultInfo(e, "MBusSerial.Connect");

            }

        }



        /// <summary>

        /// Disconnect from MBus

        /// </summary>

        public ResultInfo Disconnect() {

            // Returns OK whenever the connector does not throw. Any exception becomes a ResultInfo
            // that holds it.
            try {

                m_connector.Disconnect();

                return ResultInfo.OK;

            }

            catch (System.Exception e) {

                LogMfc.Debug("MBusSerial disconnect error: " + e.Message);

                return new ResultInfo(e, "MBusSerial.Disconnect");

            }

        }



        /// <summary>

        /// Empfangt ein Datenpacket.

        /// Trage das empfangene Packet in ein LPDU Objekt

        /// </summary>

        /// <returns></returns>

        public ResultInfo ReceiveMessage() {

            ResultInfo result = ResultInfo.OK;

            byte _byte;





            int idx = 0;

            int count = 0;





            try {

                // Cleared first so that a timeout leaves no stale frame for GetLPDU.
                m_lpdu = null;

                bool go = true;

                // Runs until a long frame, a short frame or an 0xE5 byte is taken. A rejected
                // long-frame header or an unknown start byte leaves go true, so the loop waits for
                // the next start byte. Each unknown start byte adds its own error to result.
                while (go) {

                    if (_trace) {

                        LogMfc.Debug("SER: check acknowledge...");

                    }

                    // A zero return is treated as a timeout. The method returns at once with a
                    // STOP error naming the timeout and builds no LPDU.
                    _byte = m_connector.Wait4Any(LPDU.STARTZEICHEN, ReceiveTimeout);

                    if (_byte == 0) {

                        return ResultInfo.Add(result, new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "STOP " + ReceiveTimeout.ToString() }, true));

                    }

                    idx = 0;

                    buffer[idx] = _byte;



                    switch (_byte) {

                        case LPDU.MSG_LONG://0x68

                            // The long-frame header is 0x68 L L 0x68, and L counts C, A, CI and
                            // the user data. A value below 3 therefore cannot form a frame, and
                            // the header is dropped.
                            byte length = m_connector.ReadByte();

                            if (length < 3) {

                                LogMfc.Debug("SER: ERR: Length =  witchin < 3 " + length.ToString("X02"));

                                break;

                            }

                            ++idx;

                            buffer[idx] = length;



                            _byte = m_connector.ReadByte();



                            // Both length bytes must match. On a mismatch the loop starts over and
                            // looks for a new start byte.
                            if (_byte != length) {

                                LogMfc.Debug("SER: ERR: LENGTH1 = " + length.ToString("X02") + " LENGTH2" + _byte.ToString("X02"));

                                break;

                            }



                            ++idx;

                            buffer[idx] = _byte;



                            _byte = m_connector.ReadByte();



                            if (_byte != LPDU.MSG_LONG) {

                                LogMfc.Debug("SER: ERR: NICHT 0X68 = " + _byte.ToString("X02"));

                                break;

                            }

                            ++idx;

                            buffer[idx] = _byte;



                            go = false;

                            // The whole frame is L plus the four header bytes, the checksum and
                            // the stop byte. Example: L = 3 gives count 9. Bytes 0..3 are already
                            // in the buffer, so 5 more (C, A, CI, checksum, 0x16) are read from
                            // index 4.
                            count = (length & 0xff) + 6;

                            // userdata('length') + cnt('1') + crc('1') + 0x16('1') + 0x68('1') + 0x68('1') + length('1'), length('1')

                            if (!m_connector.ReadBytes(buffer, 4, count - 4, ReceiveTimeout)) {

                                // A short read only records the error. Because go is already
                                // false, the loop ends and the buffer is still wrapped and parsed
                                // below.
                                result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "COMMUNICATION ERROR: " + count + " BYTES EXPECTED IN " + ReceiveTimeout }, true));

                            }

                            else if (_trace) {

                                LogMfc.Debug("SER: receive remaining bytes on 0x68 (" + count.ToString() + " bytes)");

                            }

                            break;

                        case LPDU.MSG_SHORT://0x10

                            go = false;

                            // A short frame is 0x10, C, A, checksum, 0x16, five bytes in all. The
                            // start byte is already in place, so four bytes are read from index 1.
                            count = 5; // shortframe

                            if (!m_connector.ReadBytes(buffer, 1, count - 1, ReceiveTimeout)) {

                                result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "COMMUNICATION ERROR: " + count + " BYTES EXPECTED IN " + ReceiveTimeout }, true));

                            }

                            else if (_trace) {

                                LogMfc.Debug("SlaveDevice get a 'Reset remote link' from MasterDevice");

                            }

                            break;

                        default:

                            // 0xE5 is the M-Bus single-character acknowledgement. It is a complete
                            // one-byte frame, so no further bytes are read.
                            if (_byte == 0xE5) // acknoledgment (slave is ready to  get data)

                            {

                                count = 1;

                                go = false;

                                if (_trace) {

                                    LogMfc.Debug(" SER: got ack (0xE5)");

                                }

                            }

                            else {

                                result = ResultInfo.Add(result, new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { " SER: ERROR: unexpected start character " + _byte.ToString("X02") }, true));

                            }

                            break;

                    }

                }



                // Only the first count bytes form the LPDU. The returned result combines any error
                // recorded above with the outcome of LPDU.Parse.
                m_lpdu = new LPDU(buffer.CopyFromByteArray(0, count));

                return ResultInfo.Add(result, m_lpdu.Parse());

            }

            catch (System.Exception e) {

                // Exceptions from the connector or from parsing are folded into result rather than
                // thrown.
                result = ResultInfo.Add(result, new ResultInfo(e, "MBusSerial.SendLongMessage"));

            }

            return result;

        }



        /// <summary>

        /// Get a  reference to the most recent received message

        /// </summary>

        /// <returns></returns>

        public LPDU GetLPDU() {

            return m_lpdu;

        }



        /// <summary>

        /// Send short frame to slave (C2)

        /// </summary>

        /// <param name="slaveAddr">Slave Address</param>

        /// <param name="cmd">Command</param>

        /// <returns>true, if send successful</returns>

        public bool SendShortMessage(int slaveAddr, int cmd) {

            // The frame layout is 0x10, C field, address, checksum, 0x16. Both cmd and slaveAddr
            // are cut to their low byte.
            m_b[0] = LPDU.MSG_SHORT;

            m_b[1] = (byte)cmd;

            m_b[2] = (byte)slaveAddr;

            // The checksum is the low byte of C + A. For example, cmd 0x40 and address 5 give
            // 0x45, and sums above 255 keep only their low 8 bits.
            m_b[3] = (byte)(cmd + slaveAddr);

            m_b[4] = 0x16;

            System.Threading.Thread.Sleep(Sleep / 2);

            if (_trace) {

                LogMfc.Debug(" SER: send command: " + cmd.ToString("X02") + " slaveAddr.: " + slaveAddr.ToString());

            }

            // Only IOException is caught and mapped to false. Any other exception from the
            // connector reaches the caller.
            try {

                m_connector.DiscardBuffer();



                return m_connector.WriteBytes(m_b, 5);

            }

            catch (System.IO.IOException) {

                return false;

            }

        }



        /// <summary>

        /// Send long frame to the slave (C3) (data is transparent)

        /// </summary>

        /// <param name="slaveAddr">Slave Address</param>

        /// <param name="cmd">Command</param>

        /// <param name="ci">Control Information</param>

        /// <param name="length">Length of the data</param>

        /// <param name="data">The data</param>

        /// <returns>true, if send successful</returns>

        public bool SendLongMessage(int slaveAddr, int cmd, int ci, int length, byte[] data) {

            int i, j, cs = 0;



            m_b[0] = LPDU.MSG_LONG;

            // L is the data length + 3, which counts C, A and CI, and it is written twice.
            // Precondition: length is at most 252 so that L fits in one byte, and data holds at
            // least length bytes.
            m_b[1] = (byte)(length + 3);

            m_b[2] = (byte)(length + 3);

            m_b[3] = LPDU.MSG_LONG;

            m_b[4] = (byte)cmd;

            m_b[5] = (byte)slaveAddr;

            m_b[6] = (byte)ci;



            for (i = 0; i < length; i++) {

                m_b[7 + i] = data[i];

            }



            /* Berechne Checksum ueber das Paket ohne Start- und Kennzeichen */

            for (j = 4; j < i + 7; j++) {

                // Sums C, A, CI and the data bytes, indices 4 to 6 + length; after the copy loop,
                // i equals length. Example: C 0x53, A 1, CI 0x51 and no data give 0xA5. Only the
                // low byte is stored.
                cs += m_b[j];

            }

            m_b[i + 7] = (byte)cs;



            m_b[i + 8] = 0x16; // Tail

            System.Threading.Thread.Sleep(Sleep / 2);



            if (_trace) {

                LogMfc.Debug("SER: send "

                    + m_b[0].ToString() + " "

                    + m_b[1].ToString() + " "

                    + m_b[2].ToString() + " "

                    + m_b[3].ToString() + " "

                    + m_b[4].ToString() + " "

                    + m_b[5].ToString() + " "

                    + m_b[6].ToString() + " CS:"

                    + m_b[7 + i].ToString() + " "

                    + m_b[i + 8].ToString()

                    );

            }



            try {

                m_connector.DiscardBuffer();

                // Writes i + 9 bytes: four header bytes, C, A, CI, the data, the checksum and the
                // stop byte. For example, 8 data bytes give 17.
                return m_connector.WriteBytes(m_b, i + 9);

            }

            catch (System.IO.IOException) {

                return false;

            }

        }



        /// <summary>
        /// Reports false without a connector instead of throwing.
        /// </summary>
        public bool IsOpen {

            get {

                if (m_connector == null) {

                    return false;

                }

                else {

                    return m_connector.IsOpen();

                }

            }

        }



        #region High Level MBus functions



        /// <summary>

        /// Send user data to slave  (Transparant Data)

        /// </summary>

        /// <param name="slaveAddr">Address  of the Slave</param>

        /// <param name="data">User Data</param>

        /// <returns>true if user data sent successful</returns>

        public bool MasterToSlaveDataSend(int slaveAddr, byte[] data) {

            // C3, CI 51

            SendLongMessage(slaveAddr, 0x53, 0x51, data.Length, data);



            // Success rests on the reply alone, because the bool from SendLongMessage is not
            // checked. True needs a continuable result and a stored LPDU.
            ResultInfo result = ReceiveMessage();

            if (result.CanContinue && GetLPDU() != null) {

                return true;

            }

            return false;

        }



        /// <summary>

        /// Select a slave  component

        /// </summary>

        /// <param name="id">Id of the component</param>

        /// <param name="manuf">Manufacturer id of the component</param>

        /// <param name="version">Version of the component</param>

        /// <param name="medium">Medium of the component</param>

        /// <returns>true if successful</returns>

        public bool SelectComponent(int id, ushort manuf, byte version, byte medium) {

            byte[] data = new byte[8];

            for (int i = 0; i < 4; i++) {

                int sh = (i << 3);

                // Places id big-endian in data[0..3]: i = 0 masks the low byte into data[3]. So id
                // 0x12345678 yields 12 34 56 78.
                data[3 - i] = (byte)((id & (0xFF << sh)) >> sh);

            }

            // The manufacturer code follows high byte first, so 0x1234 gives 0x12 then 0x34.
            data[4] = (byte)(manuf / 256);

            data[5] = (byte)(manuf % 256);

            data[6] = version;

            data[7] = medium;

            // Sent to address 253 with C 0x53 and CI 0x52. In M-Bus, 253 is the address used for
            // selecting a device by secondary address.
            SendLongMessage(253, 0x53, 0x52, 8, data);

            ResultInfo result = ReceiveMessage();

            if (result.CanContinue) {

                LPDU lpdu = GetLPDU();

                // The selection counts as confirmed only when the stored reply parses again and is
                // a single-character frame.
                if (lpdu != null && lpdu.Parse().CanContinue && lpdu.GetMsgType() == LPDU.MSG_TYPE.SIMPLE_CHAR) {

                    return true;

                }

            }

            return false;

        }

        #endregion High Level MBus functions

    }

}
