/*
 * Holds one record of an M-Bus variable data response as its raw DIF/DIFE, VIF/VIFE and data
 * bytes, and decodes it on request. Parse first reads storage number, tariff, unit bits and
 * function from the DIF bytes. It then maps the VIF to a quantity and a power-of-ten exponent and
 * converts the data bytes according to the data field code. Finally it writes a scaled text to
 * OutputData. Every getter for a decoded value throws until Parse has run.
 */
using System;


using Lorralor.Assemble.Model.Compatibility;







namespace Lorralor.Assemble.Model.Communication.MBus {
    public class VariableDataBlock {

        private byte[] dib;

        private byte[] vib;

        private byte[] data;

        private int storageNumber;



        private bool isDecoded;



        /// <summary>
        /// Holds the decoded value: a float, the BCD class's ToLong result, a string for
        /// variable-length data, or a long for binary integers. It is null before Parse.
        /// </summary>
        public Object Data;



        public String OutputData;



        private FunctionFields fieldFunction;



        private byte fieldData;



        private long storagenumber;



        private int tariff;



        private short unit;



        private EnergyTypes description;



        /// <summary>
        /// The exponent is stored as a byte, so negative values wrap: -3 is kept as 253. DoScale
        /// maps values of 128 and above back by subtracting 256.
        /// </summary>
        private byte scaler;



        /// <summary>
        /// Set only by a VIF with a known exponent, and cleared again for text data. When it is
        /// false, OutputData is the unscaled value.
        /// </summary>
        private bool scalePossible;



        private Units unitDescription;



        public VariableDataBlock(byte[] dib, byte[] vib, byte[] data, int lvar) {

            this.dib = dib;

            this.vib = vib;

            storageNumber = lvar;

            this.data = data;



            isDecoded = false;

            scalePossible = false;

        }





        public byte[] GetDIB() {

            return dib;

        }



        public byte[] GetVIB() {

            return vib;

        }



        public byte[] GetDataBytes() {

            return data;

        }



        public string GetData() {

            if (isDecoded) {

                return OutputData;

            }

            throw new Exception("VariableDataBlock not decoded");

        }



        public FunctionFields GetFunctionField() {

            if (isDecoded) {

                return fieldFunction;

            }

            throw new Exception("VariableDataBlock not decoded");

        }



        public byte GetDataField() {

            if (isDecoded) {

                return fieldData;

            }

            throw new Exception("VariableDataBlock not decoded");

        }



        public long GetStorageNumber() {

            if (isDecoded) {

                return storagenumber;

            }

            throw new Exception("VariableDataBlock not decoded");

        }



        public int GetTariff() {

            if (isDecoded) {

                return tariff;

            }

            throw new Exception("VariableDataBlock not decoded");

        }



        public short GetDeviceUnit() {

            if (isDecoded) {

                return unit;

            }

            throw new Exception("VariableDataBlock not decoded");

        }



        public EnergyTypes GetDescription() {

            if (isDecoded) {

                return description;

            }

            throw new Exception("VariableDataBlock not decoded");

        }



        public byte GetScaler() {

            if (isDecoded) {

                return scaler;

            }

            throw new Exception("VariableDataBlock not decoded");

        }



        public Units GetUnit() {

            if (isDecoded) {

                return unitDescription;

            }

            throw new Exception("VariableDataBlock not decoded");

        }





        /// <summary>
        /// Decodes DIB, VIB and data bytes (EN 13757-3) and scales the value; returns a trace text
        /// when withDebug is set, otherwise an empty string.
        /// </summary>
        public string Parse(bool withDebug) {
            // DIF layout: the low nibble is the data field, bits 4–5 the function and bit 6 the
            // lowest storage-number bit.
            fieldData = (byte)(dib[0] & 0x0F);
            fieldFunction = (FunctionFields)((dib[0] >> 4) & 0x03);
            storagenumber = (dib[0] >> 6) & 0x01;
            tariff = 0;
            unit = 0;
            // Each DIFE adds four storage bits above those already held, plus two tariff bits and
            // one unit bit. Example: dib {0x44, 0x12} gives data field 4, storage 1 | (2 << 1) =
            // 5, tariff 1 and unit 0.
            for (int i = 1; i < dib.Length; i++) {
                storagenumber |= (long)(dib[i] & 0x0F) << (1 + 4 * (i - 1));
                tariff |= ((dib[i] >> 4) & 0x03) << (2 * (i - 1));
                unit |= (short)(((dib[i] >> 6) & 0x01) << (i - 1));
            }
            DecodeVif();
            DecodeData();
            // Set before scaling so the getters work from here on. DoScale reads the fields
            // directly.
            isDecoded = true;
            DoScale(withDebug);
            if (!withDebug) {
                return string.Empty;
            }
            return "SER: " + fieldFunction + " " + description + " = " + OutputData;
        }

        private void SetVif(EnergyTypes type, int exponent) {
            description = type;
            scaler = (byte)exponent;
            scalePossible = true;
        }

        private void DecodeVif() {
            // Bit 7 only marks an extension and is masked out. n is the low three bits, which
            // carry the exponent in most ranges.
            int v = vib[0] & 0x7F;
            int n = v & 0x07;
            scalePossible = false;
            // 0xFD selects the extended table, read from the second VIB byte, and the method
            // returns afterwards without using the primary table. Codes 0x0B–0x0E give identifiers
            // without scaling.
            if (vib[0] == 0xFD && vib.Length > 1) {
                int e = vib[1] & 0x7F;
                if (e >= 0x0B && e <= 0x0E) {
                    description = new[] { EnergyTypes.ParameterSetId, EnergyTypes.ModelVersion, EnergyTypes.HardwareVersion, EnergyTypes.FirmwareVersion }[e - 0x0B];
                }
                else if ((e & 0x70) == 0x40) {
                    // Example: e = 0x47 gives the exponent 7 - 9 = -2.
                    SetVif(EnergyTypes.Voltage, (e & 0x0F) - 9);
                    unitDescription = Units.VOLT;
                }
                else if ((e & 0x70) == 0x50) {
                    SetVif(EnergyTypes.Current, (e & 0x0F) - 12);
                    unitDescription = Units.AMPERE;
                }
                return;
            }
            // Each range of eight codes shares one quantity and differs only in exponent; for
            // example, v = 0x13 is Volume with 3 - 6 = -3. A code that matches no branch leaves
            // description, scaler and unit as they were, and scalePossible false.
            if (v < 0x08) SetVif(EnergyTypes.Energy, n - 3);
            else if (v < 0x10) SetVif(EnergyTypes.Energy, n);
            else if (v < 0x18) SetVif(EnergyTypes.Volume, n - 6);
            else if (v < 0x20) SetVif(EnergyTypes.Mass, n - 3);
            else if (v < 0x28) description = EnergyTypes.OperatingTime;
            else if (v < 0x30) SetVif(EnergyTypes.Power, n - 3);
            else if (v < 0x38) SetVif(EnergyTypes.Power, n);
            else if (v < 0x40) SetVif(EnergyTypes.VolumeFlow, n - 6);
            else if (v < 0x48) SetVif(EnergyTypes.VolumeFlowExternal, n - 7);
            else if (v < 0x50) SetVif(EnergyTypes.VolumeFlowExternal, n - 9);
            else if (v < 0x58) SetVif(EnergyTypes.MassFlow, n - 3);
            else if (v < 0x6C) {
                EnergyTypes[] types = { EnergyTypes.FlowTemperature, EnergyTypes.ReturnTemperature, EnergyTypes.TemperatureDifference, EnergyTypes.ExternalTemperature, EnergyTypes.Pressure };
                // Blocks of four: 0x58–0x5B flow, 0x5C–0x5F return, 0x60–0x63 difference,
                // 0x64–0x67 external temperature and 0x68–0x6B pressure. For example, 0x59 is flow
                // temperature with exponent -2, in degrees Celsius.
                SetVif(types[(v - 0x58) >> 2], (v & 0x03) - 3);
                if (description != EnergyTypes.TemperatureDifference && description != EnergyTypes.Pressure) {
                    unitDescription = Units.DEGREE_CELSIUS;
                }
            }
            else if (v == 0x6C) description = EnergyTypes.Date;
            else if (v == 0x6D) description = EnergyTypes.DateTime;
            else if (v == 0x78) description = EnergyTypes.FabricationNumber;
        }

        private void DecodeData() {
            switch (fieldData) {
                case 0x5:
                    // Reads four bytes in the platform's byte order through BitConverter, so data
                    // must hold at least four bytes.
                    Data = BitConverter.ToSingle(data, 0);
                    break;
                case 0x9:
                case 0xA:
                case 0xB:
                case 0xC:
                case 0xE:
                    Data = new BCD(data).ToLong();
                    break;
                case 0xD:
                    // The text is stored last character first, so the bytes are reversed. Scaling
                    // is turned off because the value is not numeric.
                    char[] text = new char[data.Length];
                    for (int i = 0; i < data.Length; i++) {
                        text[i] = (char)data[data.Length - 1 - i];
                    }
                    Data = new string(text);
                    scalePossible = false;
                    break;
                default:
                    long value = 0;
                    // Little-endian: the last byte is shifted in first. Values shorter than eight
                    // bytes with the top bit set are sign-extended, e.g. {0xFE, 0xFF} gives 0xFFFE
                    // - 0x10000 = -2. Empty data gives 0.
                    for (int i = data.Length - 1; i >= 0; i--) {
                        value = (value << 8) | data[i];
                    }
                    if (data.Length > 0 && data.Length < 8 && (data[data.Length - 1] & 0x80) != 0) {
                        value -= 1L << (8 * data.Length);
                    }
                    Data = value;
                    break;
            }
        }

        private void DoScale(bool withDebug) {

            if (!scalePossible) {

                OutputData = Data.ToString();

                if (withDebug) {

                    LogMfc.Debug("SER: Data no scale (" + OutputData);

                }

                return;

            }

            string strData = Data.ToString();

            if (withDebug) {

                LogMfc.Debug("SER: Check Value (" + strData);

            }

            double factor = 0;

            factor = Convert.ToDouble(strData);



            if (scaler < 128) {

                factor = factor * Math.Pow(10, scaler);

            }

            else {

                // Example: Data 1234 with scaler 253, meaning -3, yields 1.234.
                factor = factor * Math.Pow(10, scaler - 256);

            }





            OutputData = factor.ToString();

            if (withDebug) {

                LogMfc.Debug(" SER: DATA scaled (" + OutputData);

            }



        }

    }

}
