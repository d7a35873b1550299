/*
 * Reads room temperature, room humidity, a CPU temperature and two sensor inputs from sysfs files,
 * and drives two relay outputs and a 0 to 10 analog output by writing to sysfs files through bash.
 * GetPortValue is the polling path. Under LockObject it reads each file through getAnalog, divides
 * by a divisor, adds the matching Kalibri offset, checks the range and stores either the number or
 * a NullReasons code, then sets Current to 100 or 0. Writes take the other path:
 * ConnectorValueChanged forwards input-side connector changes to SetPortValue, which sends
 * Relais1, Relais2 and Analog010VOut to setBool or setAnalog. Serialization puts a one-byte
 * version in front of the base data.
 */
using System;
using Lorralor.Assemble.Model.Connect;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using System.Diagnostics;
using System.Threading;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public class RoomiPortMfc : LogicPortBaseMfc, ITimedGetValue, ISerializeMfc
    {
        /// <summary>
        /// Numbers that identify each connector; Init casts each one to byte when it builds the
        /// matching PortConnector.
        /// </summary>
        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
            KalibriRoomTemp = 5,
            KalibriRoomHumidity = 6,
            KalibriSensor1 = 7,
            KalibriSensor2 = 8,
            RoomTemp = 11,
            RoomHumidity = 12,
            CpuTemp = 13,
            Sensor1 = 21,
            Sensor2 = 22,
            Relais1 = 26,
            Relais2 = 27,
            Analog010VOut = 28,
        }

        /// <summary>
        /// Measured values written by GetPortValue, plus the three output connectors whose changes
        /// SetPortValue writes to files.
        /// </summary>
        public PortConnector RoomTemp;
        public PortConnector RoomHumidity;
        public PortConnector CpuTemp;
        public PortConnector Sensor1;
        public PortConnector Sensor2;
        public PortConnector Relais1;
        public PortConnector Relais2;
        public PortConnector Analog010VOut;


        /// <summary>
        /// Offsets limited to -10 to 10 and starting at 0. getAnalog adds them to the matching
        /// reading after the divisor is applied; CpuTemp has no offset.
        /// </summary>
        public PortConnector KalibriRoomTemp;
        public PortConnector KalibriRoomHumidity;
        public PortConnector KalibriSensor1;
        public PortConnector KalibriSensor2;

        /// <summary>
        /// Source files for the readings; each poll reads a file as text and parses it as one
        /// number.
        /// </summary>
        string inRoomTemp1 = "/sys/class/i2c-adapter/i2c-1/1-0040/iio:device0/in_temp_raw";
        string inRoomHumidity = "/sys/class/i2c-adapter/i2c-1/1-0040/iio:device0/in_humidityrelative_raw";
        string inCpuTemp = "/sys/class/i2c-adapter/i2c-2/2-0048/iio:device2/in_temp_raw";
        string inSensor1 = "/sys/class/i2c-adapter/i2c-1/1-0010/iio:device1/input_6_7_raw";
        string inSensor2 = "/sys/class/i2c-adapter/i2c-1/1-0010/iio:device1/input_0_1_raw";

        /// <summary>
        /// Targets written by setBool and setAnalog; if a file is missing, the write does nothing
        /// except send a trace message.
        /// </summary>
        string outRelais1 = "/sys/class/leds/led2/brightness";
        string outRelais2 = "/sys/class/leds/led3/brightness";
        string outAnalog = "/sys/class/i2c-adapter/i2c-2/2-0060/analog_out";


        /// <summary>
        /// Divisor applied to the raw reading before the offset: a temperature file holding 2350
        /// gives 23.5. inHumidityDiv is 1, so humidity and both Sensor readings keep their raw
        /// value.
        /// </summary>
        double inTempDiv = 100;
        double inHumidityDiv = 1;

        /// <summary>
        /// Version byte that Serialize writes first; DeSerialize accepts only this value.
        /// </summary>
        byte serializeVersion = 1;

        /// <summary>
        /// Both constructors run the same Init; this one sets the port type to Roomi.
        /// </summary>
        public RoomiPortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.Roomi)
        {

           Init();
        }

        public RoomiPortMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType) : base(fb, iFBAddress, portType)
        {

           Init();
        }

        /// <summary>
        /// Builds every connector, fixes its limits and registers it in ConnectorList. Temperature
        /// and sensor connectors allow -50 to 200, humidity 0 to 100 and Analog010VOut 0 to 10. The
        /// relays use 0 to 100, which setBool reduces to 1 or 0. The Kalibri offsets are marked
        /// Send2Flash, while the measured connectors are barred from it.
        /// </summary>
        private void Init()
        {

            CanChangeConfig = false;
            Current = new PortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.Double);
            Current.CanChangeLimits = false;
            // Current starts at its minimum. GetPortValue later sets it to 100 when every read
            // parsed and to 0 otherwise.
            Current.Value = Current.Min;
            Current.CanSend2Flash = false;

            RoomTemp = new PortConnector(this, (byte)Connectors.RoomTemp, false, true, new PortConnectorValues(PortConnectorValueTypes.Analog, 1, -50, 200));
            RoomTemp.CanChangeLimits = false;
            RoomTemp.CanSend2Flash = false;
            
            RoomHumidity = new PortConnector(this, (byte)Connectors.RoomHumidity, false, true, new PortConnectorValues(PortConnectorValueTypes.Analog, 1, 0, 100));
            RoomHumidity.CanChangeLimits = false;
            RoomHumidity.CanSend2Flash = false;

            CpuTemp = new PortConnector(this, (byte)Connectors.CpuTemp, false, true, new PortConnectorValues(PortConnectorValueTypes.Analog, 1, -50, 200));
            CpuTemp.CanChangeLimits = false;
            CpuTemp.CanSend2Flash = false;
            
            Sensor1 = new PortConnector(this, (byte)Connectors.Sensor1, false, true, new PortConnectorValues(PortConnectorValueTypes.Analog, 1, -50, 200));
            Sensor1.CanChangeLimits = false;
            Sensor1.CanSend2Flash = false;

            Sensor2 = new PortConnector(this, (byte)Connectors.Sensor2, false, true, new PortConnectorValues(PortConnectorValueTypes.Analog, 1, -50, 200));
            Sensor2.CanChangeLimits = false;
            Sensor2.CanSend2Flash = false;

            KalibriRoomTemp = new PortConnector(this, (byte)Connectors.KalibriRoomTemp, false, false, new PortConnectorValues(PortConnectorValueTypes.Analog, 1, -10, 10));
            KalibriRoomTemp.Value = 0d;
            KalibriRoomTemp.Send2Flash = true;
            KalibriRoomTemp.CanChangeLimits = false;
            
            KalibriRoomHumidity = new PortConnector(this, (byte)Connectors.KalibriRoomHumidity, false, false, new PortConnectorValues(PortConnectorValueTypes.Analog, 1, -10, 10));
            KalibriRoomHumidity.Value = 0d;
            KalibriRoomHumidity.Send2Flash = true;
            KalibriRoomHumidity.CanChangeLimits = false;

            KalibriSensor1 = new PortConnector(this, (byte)Connectors.KalibriSensor1, false, false, new PortConnectorValues(PortConnectorValueTypes.Analog, 1, -10, 10));
            KalibriSensor1.Value = 0d;
            KalibriSensor1.Send2Flash = true;
            KalibriSensor1.CanChangeLimits = false;

            KalibriSensor2 = new PortConnector(this, (byte)Connectors.KalibriSensor2, false, false, new PortConnectorValues(PortConnectorValueTypes.Analog, 1, -10, 10));
            KalibriSensor2.Value = 0d;
            KalibriSensor2.Send2Flash = true;
            KalibriSensor2.CanChangeLimits = false;

            Relais1 = new PortConnector(this, (byte)Connectors.Relais1, true, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 100)); //0 = Bool
            Relais2 = new PortConnector(this, (byte)Connectors.Relais2, true, true, new PortConnectorValues(PortConnectorValueTypes.Double, 0, 0, 100)); //0 = Bool
            Analog010VOut = new PortConnector(this, (byte)Connectors.Analog010VOut, true, true, new PortConnectorValues(PortConnectorValueTypes.Analog, 1, 0, 10));

            ConnectorList.Add(Current);
            ConnectorList.Add(RoomTemp);
            ConnectorList.Add(RoomHumidity);
            ConnectorList.Add(Sensor1);
            ConnectorList.Add(Sensor2);
            ConnectorList.Add(CpuTemp);

            ConnectorList.Add(Relais1);
            ConnectorList.Add(Relais2);
            ConnectorList.Add(Analog010VOut);

            ConnectorList.Add(KalibriRoomTemp);
            ConnectorList.Add(KalibriRoomHumidity);
            ConnectorList.Add(KalibriSensor1);
            ConnectorList.Add(KalibriSensor2);
            Relais1.Value = 0d;
            Relais2.Value = 0d;
            Analog010VOut.Value = 0d;
        }

        public override void SchemaStarted()
        {
            base.SchemaStarted();
        }

        public override void SchemaStopping()
        {
            base.SchemaStopping();
        }
        #region general
        public override void ResetPort()
        {
            base.ResetPort();
        }

        /// <summary>
        /// Releases each connector field through DisposeConnector by reference before the base
        /// cleanup runs.
        /// </summary>
        public override void Dispose()
        {
            DisposeConnector(ref RoomTemp);
            DisposeConnector(ref RoomHumidity);
            DisposeConnector(ref CpuTemp);
            DisposeConnector(ref Sensor1);
            DisposeConnector(ref Sensor2);
            DisposeConnector(ref Relais1);
            DisposeConnector(ref Relais2);
            DisposeConnector(ref Analog010VOut);
            DisposeConnector(ref KalibriRoomTemp);
            DisposeConnector(ref KalibriRoomHumidity);
            DisposeConnector(ref KalibriSensor1);
            DisposeConnector(ref KalibriSensor2);
            base.Dispose();
        }

        public override void OnFreigabeChanged()
        {
            // Taken so that a Freigabe change cannot interleave with a poll or a write, because
            // GetPortValue and SetPortValue hold the same LockObject.
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.OnFreigabeChanged();
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }
        #endregion general
        #region ReactOnConnectorValueChange
        /// <summary>
        /// Lets the base react first, then forwards only input-side connectors to SetPortValue.
        /// SetPortValue enters LockObject again on the same thread, and each entry is paired with
        /// its own Monitor.Exit. Any exception is reported through MsgMfc.SendCVCException instead
        /// of reaching the caller.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);
                if (connector.IsInput)
                {
                    SetPortValue(connector);
                }
            }
            catch (Exception exc)
            {
                MsgMfc.SendCVCException(connector, exc);
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }
        #endregion ReactOnConnectorValueChange
        #region regular port value requests
        /// <summary>
        /// Polls the five readings in a fixed order under LockObject. Returns false only when
        /// FreigabeEIC is off, in which case no value is touched. Otherwise it returns true and
        /// reports how the reads went through Current instead.
        /// </summary>
        public override bool GetPortValue()
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                if (!FreigabeEIC) { return false; }
                bool ok = true;

                //cpu values
                if (Trace) { MsgMfc.SendTraceMessage(this, "///Prozessort f" + '\u00FC' + "r Spannung"); }
                // The &= operator always evaluates its right side, so a failed read does not skip
                // the later ones. ok ends false if any read hit a missing file or text that did
                // not parse.
                ok &= getAnalog(inCpuTemp, CpuTemp, inTempDiv);
                
                if(Trace)
                {
                    MsgMfc.SendTraceMessage(this, "///Raumtemperatur");
                }
                ok &= getAnalog(inRoomTemp1, RoomTemp, KalibriRoomTemp, inTempDiv);
                
                if(Trace)
                {
                    MsgMfc.SendTraceMessage(this, "///Raumfeuchtigkeit");
                }
                ok &= getAnalog(inRoomHumidity, RoomHumidity, KalibriRoomHumidity, inHumidityDiv);

                if(Trace)
                {
                    MsgMfc.SendTraceMessage(this, "///MessFuehler 1");
                }
                ok &= getAnalog(inSensor1, Sensor1, KalibriSensor1, inHumidityDiv);
                
                if(Trace)
                {
                    MsgMfc.SendTraceMessage(this, "///MessFuehler 2");
                }
                ok &= getAnalog(inSensor2, Sensor2, KalibriSensor2, inHumidityDiv);


                // An out-of-range reading still counts as success here, because getAnalog returns
                // true as soon as the text parses.
                if (ok)
                {
                    Current.Value = 100d;
                }
                else
                {
                    Current.Value = 0d;
                }


                return true;
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// Scales sent by 1/1000 and solves B·t² + A·t + (1 - sent) = 0 for t with the quadratic
        /// formula; R0 is 1. The plus-sign root is returned when it lies strictly between 0 and
        /// 200; otherwise the minus-sign root is returned with no range check. Example: sent 1100
        /// becomes 1.1 and the plus root is about 25.7, which is returned. A negative discriminant
        /// makes Math.Sqrt return NaN, which fails the range test and comes back from the second
        /// branch.
        /// </summary>
        private double ConvertTemp(double sent)
        {
            double R0 = 1;

            double A = 0.0039083;
            double B = -0.0000005775;

            sent = sent / 1000;

            double divr = R0 * -1 * A;
            divr = divr + Math.Sqrt(R0 * R0 * A * A - 4 * R0 * B * (1 - sent));
            divr = divr / (2 * R0 * B);

            if (divr > 0 && divr < 200)
                return divr;

            divr = R0 * -1 * A;
            divr = divr - Math.Sqrt(R0 * R0 * A * A - 4 * R0 * B * (1 - sent));
            divr = divr / (2 * R0 * B);

            return divr;
        }

        /// <summary>
        /// Overloads for readings with no offset connector and no fixed offset; both pass 0 for
        /// inOff.
        /// </summary>
        private bool getAnalog(string path,  PortConnector connector, double inDiv)
        {
            return getAnalog(path, connector, null, inDiv, 0);
        }
        private bool getAnalog(string path, PortConnector connector, PortConnector connectorKal, double inDiv)
        {
            return getAnalog(path, connector, connectorKal,  inDiv, 0);
        }

        /// <summary>
        /// Reads one sysfs value and stores the result on connector. The value is raw / inDiv, plus
        /// the Kalibri offset when that connector exists and has a value, plus inOff. Example:
        /// RoomTemp text 2350 with offset 0.5 gives 23.5 + 0.5 = 24.0, which is inside -50..200 and
        /// is stored. Returns true whenever the text parses, even if a NullReasons code was stored,
        /// and false for a missing file or text that does not parse.
        /// </summary>
        private bool getAnalog(string path, PortConnector connector, PortConnector connectorKal, double inDiv , double inOff)
        {
            if (File.Exists(path))
            {
                double getDouble;

                string text = File.ReadAllText(path);

                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, "getAnalog Text: " + text +" Off: "+inOff.ToString());
                }
                if (ConvertMfc.TryParseAnyDouble(text, out getDouble))
                {

                    if (connectorKal != null && connectorKal.Value.HasValue)
                    {
                        getDouble = getDouble / inDiv + connectorKal.Value.Value + inOff;
                    }
                    else
                        getDouble = getDouble / inDiv + inOff;

                    // Checked after dividing and adding the offset. So for temperatures a raw
                    // 350000 becomes 3500 and lands here, before the connector limits are
                    // consulted.
                    if (getDouble > (3300))
                    {
                        connector.Value = NullReasons.ToBeAnalyzed;
                    }
                    else if (getDouble > connector.Max || getDouble < connector.Min)
                    {
                        // A value outside the connector's own Min/Max, for example humidity 120
                        // against 0..100, is replaced by UnplausibleNumber rather than clamped.
                        connector.Value = NullReasons.UnplausibleNumber;
                    }
                    else
                    {
                        connector.Value = getDouble;
                    }

                    return true;
                }
                else
                {
                    connector.Value = NullReasons.NoNumber;
                }

            }
            else
            {
                // A missing file is reported as PathOrFileNotExisting, unlike the FileNotExisting
                // that getBool uses.
                connector.Value = NullReasons.PathOrFileNotExisting;
                if (Trace) { MsgMfc.SendTraceMessage(this, "getAnalog PFE:    "); }
            }

            return false;
        }


        private bool getTemp(string path, PortConnector connector)
        {
            return getTemp(path, connector, null);
        }

        /// <summary>
        /// Works like getAnalog, but passes the parsed number through ConvertTemp and adds the
        /// Kalibri offset without any range or 3300 check. It still returns true once the text
        /// parses.
        /// </summary>
        private bool getTemp(string path, PortConnector connector, PortConnector connectorKal)
        {
            if (File.Exists(path))
            {
                double getDouble;

                string text = File.ReadAllText(path);

                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, "Temp Text: " + text);
                }
                if (ConvertMfc.TryParseAnyDouble(text, out getDouble))
                {

                    if (connectorKal != null && connectorKal.Value.HasValue)
                    {
                        connector.Value = ConvertTemp(getDouble) + connectorKal.Value;
                    }
                    else
                        connector.Value = ConvertTemp(getDouble);

                    return true;
                }
                else
                {
                    connector.Value = NullReasons.NoNumber;
                }

            }
            else
            {
                connector.Value = NullReasons.PathOrFileNotExisting;
                if (Trace) { MsgMfc.SendTraceMessage(this, "getTemp PFE:    "); }
            }

            return false;
        }

        /// <summary>
        /// Maps any parsed number above 0 to 100, and zero or below to 0, matching the 0 to 100
        /// scale of the relay connectors.
        /// </summary>
        private bool getBool(string path, PortConnector connector)
        {
            if (File.Exists(path))
            {
                double getDouble;

                string text = File.ReadAllText(path);

                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, "Temp Text: " + text);
                }
                if (ConvertMfc.TryParseAnyDouble(text, out getDouble))
                {

                    if (getDouble>0)
                    {
                        connector.Value = 100d;
                    }
                    else
                        connector.Value = 0d;

                    return true;
                }
                else
                {
                    connector.Value = NullReasons.NoNumber;
                }

            }
            else
            {
                connector.Value = NullReasons.FileNotExisting;
                if (Trace) { MsgMfc.SendTraceMessage(this, "getBool PFE:    "); }
            }

            return false;
        }
        #endregion regular port value requests
        #region regular port value change
        /// <summary>
        /// Writes a changed output connector to its file. Returns false without writing when
        /// FreigabeErr is off, which is a different flag from the FreigabeEIC used by polling.
        /// Otherwise it returns true, including for connectors that match none of the three
        /// outputs; those are ignored.
        /// </summary>
        public bool SetPortValue(PortConnector connector)
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                if(!FreigabeErr)
                {
                    return false;
                }
				
                //incoming values from server connectors
                if (connector == Relais1)
                {
                    setBool(outRelais1, Relais1);
                }

                if (connector == Relais2)
                {
                    setBool(outRelais2, Relais2);
                }
                if (connector == Analog010VOut)
                {
                    setAnalog(outAnalog,Analog010VOut);
                }
                return true;
            }
            finally
            {
                Monitor.Exit(LockObject);
            }

        }
        /// <summary>
        /// Multiplies the value by 10 and truncates toward zero before writing, so 7.35 becomes 73
        /// and 0.09 becomes 0. A connector with no value writes 00. The write runs as bash echo
        /// piped to tee --append, and WaitForExit blocks, still under LockObject, until it
        /// finishes.
        /// </summary>
        private void setAnalog(string path, PortConnector connector)
        {
            if (File.Exists(path))
            {
                if (Trace) { MsgMfc.SendTraceMessage(this, "setBool: " + connector.Value.HasValueGT0); }
                //yield value
                if (connector.Value.HasValue)
                {
                    int x = (int)(connector.Value.Value*10);
                    using (Process p = Process.Start("bash", "-c \"echo "+ x.ToString()+" | tee --append " + path + "\"")) { p.WaitForExit(); };
                }
                else
                {
                    using (Process p = Process.Start("bash", "-c \"echo 00 | tee --append " + path + "\"")) { p.WaitForExit(); };
                }
            }
            else
            {
                if (Trace) { MsgMfc.SendTraceMessage(this, "setBool PFE:    "); }
            }
        }

        /// <summary>
        /// Writes 1 when HasValueGT0 is true and 0 otherwise, so the relay's 0 to 100 value
        /// collapses to two states.
        /// </summary>
        private void setBool(string path, PortConnector connector)
        {
            if (File.Exists(path))
            {
                if (Trace) { MsgMfc.SendTraceMessage(this, "setBool: " + connector.Value.HasValueGT0); }
                //yield value
                if (connector.Value.HasValueGT0)
                {
                    using (Process p = Process.Start("bash", "-c \"echo 1 | tee --append " + path + "\"")) { p.WaitForExit(); };
                }
                else
                {
                    using (Process p = Process.Start("bash", "-c \"echo 0 | tee --append " + path + "\"")) { p.WaitForExit(); };
                    
                }
            }
            else
            {
                if (Trace) { MsgMfc.SendTraceMessage(this, "setBool PFE:    "); }
            }
        }
        #endregion regular port value change
        #region save/serialize
        /// <summary>
        /// Writes the version byte before the base data so DeSerialize can check it first. These
        /// methods hide the base ones rather than override them, so a call through a base-class
        /// reference skips the version byte.
        /// </summary>
        public new void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(serializeVersion);

            base.Serialize(serializer, stream);
        }

        public new void DeSerialize(SerializeMfc serializer, Stream stream)
        {

            // ReadByte returns -1 at the end of the stream. Cast to byte in an unchecked context
            // this becomes 255, which ends in NotSupportedException like any other unknown
            // version.
            byte loadedVersion = (byte)stream.ReadByte();

            if (loadedVersion == 1)
            {
                base.DeSerialize(serializer, stream);
            }
            else
            {
                throw new NotSupportedException("RoomiPortMfc.DeSerialize - wrong version: " + loadedVersion);
            }
        }
        #endregion save/serialize
    }
}
