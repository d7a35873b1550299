/*
 * Decodes the application layer of an M-Bus variable data response. Parse checks the CI byte,
 * reads the fixed header and then walks the records. It makes one VariableDataBlock per record
 * until the buffer ends or manufacturer-specific data begins. Append merges the records of a
 * follow-up response and takes over its more-records flag. Header values have private setters, so
 * only the constructors and the parse methods change them.
 */
using System.IO;

using System.Collections.Generic;

using Lorralor.Assemble.Model.Compatibility;



namespace Lorralor.Assemble.Model.Communication.MBus {
    public class VariableDataResponse {

        private List<VariableDataBlock> variableDataBlocks;



        private byte address;



        /// <summary>
        /// Filled in place by ReadFixedPartVariableResponse, so the array passed to the constructor
        /// needs at least four elements. The one-argument constructor makes a zeroed one.
        /// </summary>
        private byte[] meterID;



        private short manufacturerID;



        private byte version;



        private byte deviceType;



        private byte accessNumber;



        private byte status;



        /// <summary>
        /// Null until a record starts with 0x0F or 0x1F. From then on it holds every byte that
        /// follows that marker.
        /// </summary>
        private byte[] manufacturerData;



        /// <summary>
        /// Each ReadVariableData starts it as false, and only a 0x1F marker sets it true.
        /// </summary>
        private bool moreRecordsFollow;



        public VariableDataResponse(

            byte address,

            byte[] meterID,

            short manufacturerID,

            byte version,

            byte deviceType,

            byte accessNumber,

            byte status) {

            setAddress(address);

            setMeterID(meterID);

            setManufacturerID(manufacturerID);

            setVersion(version);

            setDeviceType(deviceType);

            setAccessNumber(accessNumber);

            setStatus(status);

            variableDataBlocks = new List<VariableDataBlock>();

        }



        /// <summary>
        /// Only the address is known here, and the other header values stay zero until Parse reads
        /// them.
        /// </summary>
        public VariableDataResponse(byte address) {

            setAddress(address);

            setMeterID(new byte[4]);

            variableDataBlocks = new List<VariableDataBlock>();

        }



        public byte Address {

            get {

                return address;

            }

        }

        private void setAddress(byte address) {

            this.address = address;

        }



        public byte[] MeterID {

            get {

                return meterID;

            }

        }

        private void setMeterID(byte[] meterID) {

            this.meterID = meterID;

        }



        public short ManufacturerID {

            get {

                return manufacturerID;

            }

        }

        private void setManufacturerID(short manufacturerID) {

            this.manufacturerID = manufacturerID;

        }



        public byte Version {

            get {

                return version;

            }

        }

        private void setVersion(byte version) {

            this.version = version;

        }



        public byte DeviceType {

            get {

                return deviceType;

            }

        }

        private void setDeviceType(byte deviceType) {

            this.deviceType = deviceType;

        }



        public byte AccessNumber {

            get {

                return accessNumber;

            }

        }

        private void setAccessNumber(byte accessNumber) {

            this.accessNumber = accessNumber;

        }



        public byte Status {

            get {

                return status;

            }

        }

        private void setStatus(byte status) {

            this.status = status;

        }



        public byte[] ManufacturerData {

            get {

                return manufacturerData;

            }

        }

        private void setManufacturerData(byte[] manufacturerData) {

            this.manufacturerData = manufacturerData;

        }



        public bool ReadMoreDataRecords {

            get {

                return moreRecordsFollow;

            }

        }

        private void setMoreRecordsFollow(bool moreRecordsFollow) {

            this.moreRecordsFollow = moreRecordsFollow;

        }

        public string GetMeterIDString() {

            // Formats the meter id bytes with the last byte first.
            return Util.ComposeHexStringFromByteArray(MeterID);

        }



        public string GetManufacturerIDString() {

            return Util.VendorID(ManufacturerID);

        }



        public short GetManufacturerID() {

            return this.ManufacturerID;

        }



        public byte GetVersion() {

            return this.Version;

        }



        public byte GetDeviceType() {

            return this.DeviceType;

        }



        public void Append(VariableDataResponse nextRes) {

            // Takes only the records and the flag and keeps this object's own header. The block
            // objects are added by reference, so both responses share them.
            variableDataBlocks.AddRange(nextRes.variableDataBlocks);

            setMoreRecordsFollow(nextRes.ReadMoreDataRecords);

        }



        public VariableDataBlock[] GetVariableDataBlocks() {

            // Returns a new array on each call, while the block objects stay shared with the list.
            return variableDataBlocks.ToArray();

        }





        #region Read Data

        private void ReadFixedPartVariableResponse(ByteBuffer buf) {

            // Header order is 4 id bytes, 2 manufacturer bytes, version, device type, access
            // number and status. Two reserved bytes follow and are skipped, making 12 bytes in
            // all.
            MeterID[0] = (byte)buf.Get();

            MeterID[1] = (byte)buf.Get();

            MeterID[2] = (byte)buf.Get();

            MeterID[3] = (byte)buf.Get();

            setManufacturerID((short)buf.GetShort());

            setVersion((byte)buf.Get());

            setDeviceType((byte)buf.Get());

            setAccessNumber((byte)buf.Get());

            setStatus((byte)buf.Get());

            buf.GetShort(); //Reserved

        }

        private void ReadVariableData(ByteBuffer buf) 

        {

            setMoreRecordsFollow(false);

            // Scratch buffers reused for every record; each block receives exact-size copies
            // below, so no block shares these arrays. Eleven bytes allow the DIF or VIF plus ten
            // extensions.
            byte[] dib = new byte[11];

            byte[] vib = new byte[11];



            // Holds the last LVAR read and is passed with every later record, not only
            // variable-length ones. It is -1 until a variable-length record appears.
            int lvar = -1;



            while (buf.Position() < buf.Length()) {

                dib[0] = (byte)(buf.Get());



                // Position just after the DIF, used only in the error text for an unknown data
                // field.
                long start = buf.Position();

                // Masking bit 4 matches both 0x0F and 0x1F. The rest of the buffer becomes
                // manufacturer data and parsing ends, and 0x1F also flags that more records
                // follow.
                if ((dib[0] & 0xEF) == 0x0F) {

                    if (dib[0] == 0x1F) {

                        setMoreRecordsFollow(true);

                    }

                    int remaining = buf.Length() - buf.Position();

                    setManufacturerData(new byte[remaining]);

                    for (int c = 0; c < remaining; c++) {

                        ManufacturerData[c] = (byte)buf.Get();

                    }

                    return;

                }



                // 0x2F is a filler byte with no record behind it.
                if (dib[0] == 0x2F) {

                    continue;

                }



                int dataField = dib[0] & 0x0F;



                int cntDIBs = 1;

                // Each byte with bit 7 set is followed by another DIFE. More than ten extensions
                // throw.
                while ((dib[cntDIBs - 1] & 0x80) == 0x80) {

                    if (cntDIBs >= dib.Length) {

                        throw new IOException("Too many DIFE. Error at " + buf.Position());

                    }

                    dib[cntDIBs] = (byte)buf.Get();

                    cntDIBs++;

                }



                int cntVIBs = 0;

                // At least one VIF is always read, and each byte with bit 7 set pulls in a further
                // VIFE.
                do {

                    if (cntVIBs >= vib.Length) {

                        throw new IOException("Too many VIFE. Error at " + buf.Position());

                    }

                    vib[cntVIBs] = (byte)buf.Get();

                    cntVIBs++;

                }

                while ((vib[cntVIBs - 1] & 0x80) == 0x80);



                int length;

                switch (dataField) {

                    case 0x0: // no data

                        length = 0;

                        break;

                    case 0x1: // 8 bit int

                        length = 1;

                        break;

                    case 0x2: // 16 bit int

                        length = 2;

                        break;

                    case 0x3:

                        length = 3;

                        break;

                    case 0x4: // 32 bit int

                        length = 4;

                        break;

                    case 0x5: // 32 bit float

                        length = 4;

                        break;

                    case 0x6: // 48 bit int

                        length = 6;

                        break;

                    case 0x7: // 64 bit int

                        length = 8;

                        break;

                    case 0x8: // selection for readout

                        length = 0;

                        break;

                    case 0x9: // 2 digit BCD

                        length = 1;

                        break;

                    case 0xA: // 4 digit BCD

                        length = 2;

                        break;

                    case 0xB: // 6 digit BCD

                        length = 3;

                        break;

                    case 0xC: // 8 digit BCD

                        length = 4;

                        break;

                    case 0xD: // variable length

                        lvar = 255 & buf.Get();

                        // LVAR below 0xC0 is the length itself. 0xC0–0xC9 and 0xD0–0xD9 take the
                        // low digit, 0xE0–0xEF the low nibble and 0xF8 four bytes. For example,
                        // 0xD3 gives 3 bytes, and any other value throws.
                        if (lvar < 0xC0) {

                            length = lvar;

                        }

                        else if (lvar >= 0xC0 && lvar <= 0xC9) {

                            length = lvar - 0xC0;

                        }

                        else if (lvar >= 0xD0 && lvar <= 0xD9) {

                            length = lvar - 0xD0;

                        }

                        else if (lvar >= 0xE0 && lvar <= 0xEF) {

                            length = lvar - 0xE0;

                        }

                        else if (lvar == 0xF8) {

                            length = 4;

                        }

                        else {

                            throw new IOException("Error at VIF position " + lvar + ": " + (buf.Position() - 1));

                        }

                        break;

                    case 0xE: // 12 digit BCD

                        length = 6;

                        break;

                    default:

                        // Only data field 0xF gets here. Because 0x0F and 0x1F returned and 0x2F
                        // was skipped above, every other DIF ending in F throws.
                        throw new IOException("Wrong DIB. Data field = " + dataField + ". Error at " + start);

                }



                byte[] dib2 = new byte[cntDIBs];

                byte[] vib2 = new byte[cntVIBs];

                byte[] data2 = new byte[length];



                for (int cnt2 = 0; cnt2 < cntDIBs; cnt2++) {

                    dib2[cnt2] = dib[cnt2];

                }

                for (int cnt3 = 0; cnt3 < cntVIBs; cnt3++) {

                    vib2[cnt3] = vib[cnt3];

                }

                for (int cnt4 = 0; cnt4 < length; cnt4++) {

                    data2[cnt4] = (byte)buf.Get();

                }



                variableDataBlocks.Add(new VariableDataBlock(dib2, vib2, data2, lvar));

            }

        }



        public void Parse(ByteBuffer buf) {

            try {

                byte start = (byte)buf.Get();

                // The CI byte selects the layout, and only 0x72 is decoded. 0x7A and 0xA0–0xB7 are
                // rejected with their own messages, and anything else as a wrong start.
                switch (start) {

                    case 0x72:

                        ReadFixedPartVariableResponse(buf);

                        ReadVariableData(buf);

                        break;



                    case 0x7A:

                        throw new IOException("Compact ValueInformationBlock not implemented.");



                    default:

                        if (start >= 0xA0 && start <= 0xB7) {

                            throw new IOException("manufacturerType not supported!");

                        }

                        throw new IOException("Wrong Start. First byte should be 0x72. Is " + start);

                }

            }

            catch (System.Exception e) {

                // Every failure, including those thrown above, is rethrown as a new IOException
                // that carries only the message. The caught exception's type and stack trace are
                // not kept.
                throw new IOException(e.Message);

            }

        }

        #endregion

    }

}
