using System;


using Lorralor.Assemble.Model.Compatibility;







namespace Lorralor.Assemble.Model.Communication.MBus {
    public class VariableDataBlock {

        private byte[] dib;

        private byte[] vib;

        private byte[] data;

        private int storageNumber;



        private bool isDecoded;



        public Object Data;



        public String OutputData;



        private FunctionFields fieldFunction;



        private byte fieldData;



        private long storagenumber;



        private int tariff;



        private short unit;



        private EnergyTypes description;



        private byte scaler;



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

                factor = factor * Math.Pow(10, scaler - 256);

            }





            OutputData = factor.ToString();

            if (withDebug) {

                LogMfc.Debug(" SER: DATA scaled (" + OutputData);

            }



        }

    }

}
