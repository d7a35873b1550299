/*
 * Maps numbered port addresses to Linux sysfs and debugfs files and routes port reads and writes
 * through a FileConnectionDriver. FilePinHandle describes one pin: how it is driven (MultiConfig),
 * its file paths, its raw range, its scaled range and optional scale data, and it has a versioned
 * binary form. LinuxComPort keeps a dictionary from port address to handle. InitializeModul
 * allocates every handle, SetPortValue and GetPortValue look up port.MAddress and hand the
 * connector and handle to the driver, and UnInitializeModul releases them. SRCComPins fills a
 * static table once. SRCComPort uses that same table and narrows three PWM ranges before
 * allocating.
 */
using System.Collections.Generic;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication.Linux
{
    /// <summary>
    /// Describes one file-backed pin: its name, direction, how it is driven, up to two file paths,
    /// the raw range (PinMin..PinMax), the scaled range (Min..Max) and optional scaling data. The
    /// properties are plain storage except Gpio, whose setter also sets the range and the config.
    /// </summary>
    public class FilePinHandle : ISerializeMfc
    {
        #region Private Fields

        /// <summary>
        /// Written as the first byte of every Serialize output; DeSerialize accepts only this
        /// value.
        /// </summary>
        private readonly byte serializeVersion = 0x01;

        #endregion Private Fields

        #region Public Constructors

        public FilePinHandle()
        {
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Setting a GPIO number also forces the raw range to 0..1 and MultiConfig to GPIO. In an
        /// object initializer, any MultiConfig or PinMin/PinMax assigned before Gpio is
        /// overwritten, and one assigned after Gpio wins.
        /// </summary>
        public ushort Gpio
        {
            get => gpio;
            set
            {
                gpio = value;
                PinMin = 0;
                PinMax = 1;
                MultiConfig = MultiPinConfig.GPIO;
            }
        }

        public string Name
        {
            get => name;
            set => name = value;
        }

        public string PinPath1
        {
            get => pinPath1;
            set => pinPath1 = value;
        }

        public string PinPath2
        {
            get => pinPath2;
            set => pinPath2 = value;
        }

        public PinDirection Direction
        {
            get => direction;
            set => direction = value;
        }

        public MultiPinConfig MultiConfig
        {
            get => multiConfig;
            set => multiConfig = value;
        }

        public double Min
        {
            get => min;
            set => min = value;
        }

        public double Max
        {
            get => max;
            set => max = value;
        }

        public long PinMin
        {
            get => pinMin;
            set => pinMin = value;
        }

        public long PinMax
        {
            get => pinMax;
            set => pinMax = value;
        }

        public byte DecimalPlaces
        {
            get => decimalPlaces;
            set => decimalPlaces = value;
        }

        public double Limit
        {
            get => limit;
            set => limit = value;
        }

        public double? Scale
        {
            get => scale;
            set => scale = value;
        }

        public ScaleValueList ScaleList
        {
            get => scaleList;
            set => scaleList = value;
        }

        /// <summary>
        /// PinStream1, PinStream1IsWriteOnly and PinStream2 are runtime state and are not part of
        /// the serialized form.
        /// </summary>
        public FileStream PinStream1
        {
            get => pinStream1;
            set => pinStream1 = value;
        }

        public bool PinStream1IsWriteOnly
        {
            get => pinStream1IsWriteOnly;
            set => pinStream1IsWriteOnly = value;
        }

        public FileStream PinStream2
        {
            get => pinStream2;
            set => pinStream2 = value;
        }

        #endregion Public Properties

        #region Private Fields

        private ushort gpio;
        private string name;
        private string pinPath1;
        private string pinPath2;
        private PinDirection direction;
        private MultiPinConfig multiConfig;
        private double min;
        private double max;
        private long pinMin;
        private long pinMax;
        private byte decimalPlaces;
        private double limit;
        private double? scale;
        private ScaleValueList scaleList;
        private FileStream pinStream1;

        private bool pinStream1IsWriteOnly;
        private FileStream pinStream2;

        #endregion Private Fields

        #region Public Methods

        /// <summary>
        /// Builds "Name Direction MultiConfig " followed by a config-specific tail. For example,
        /// GPIO 105 ends with the number 105, and Single ends with "(Single Type Min..Max)". Any
        /// other config ends right after the trailing space.
        /// </summary>
        public override string ToString()
        {
            var toStr = new System.Text.StringBuilder();

            toStr.Append(Name);
            toStr.Append(' ');
            toStr.Append(Direction.ToString());
            toStr.Append(' ');
            toStr.Append(MultiConfig.ToString());
            toStr.Append(' ');

            // Only GPIO, Boolean and Single add detail here; PWM, PT1000 and String fall through
            // with nothing appended.
            switch (MultiConfig)
            {
                case MultiPinConfig.GPIO:
                    toStr.Append(Gpio);
                    break;

                case MultiPinConfig.Boolean:
                    toStr.Append("(Bool Type)");
                    break;

                case MultiPinConfig.Single:
                    toStr.Append("(Single Type ");
                    toStr.Append(Min);
                    toStr.Append("..");
                    toStr.Append(Max);
                    toStr.Append(')');
                    break;
            }

            return toStr.ToString();
        }

        /// <summary>
        /// Layout: the version byte, then Name, Direction and MultiConfig, then a payload that
        /// depends on MultiConfig. DeSerialize reads the fields back in exactly this order, so any
        /// change to one method must be mirrored in the other.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // Raw byte, not passed through the serializer; DeSerialize reads it with
            // stream.ReadByte.
            stream.WriteByte(serializeVersion);

            stream.Write(serializer.SerializeString(Name));
            stream.Write(serializer.SerializeByte((byte)Direction));
            stream.Write(serializer.SerializeByte((byte)MultiConfig));

            // The config byte written just above decides which payload follows. A config not
            // listed here writes no payload, so only its name, direction and config are kept.
            switch (MultiConfig)
            {
                case MultiPinConfig.GPIO: stream.Write(serializer.SerializeUshort(gpio)); break;

                case MultiPinConfig.Boolean:
                case MultiPinConfig.String:
                    stream.Write(serializer.SerializeString(PinPath1));
                    break;

                // PWM stores only the range block: PinPath1, Min, Max, PinMin, PinMax and
                // DecimalPlaces.
                case MultiPinConfig.PWM: SerializeRange(serializer, stream); break;

                // PT1000 stores the range block followed by the second file path.
                case MultiPinConfig.PT1000:
                    SerializeRange(serializer, stream);
                    stream.Write(serializer.SerializeString(PinPath2));
                    break;

                // Single adds two optional parts, each preceded by a bool flag so the reader knows
                // whether the value follows.
                case MultiPinConfig.Single:
                    SerializeRange(serializer, stream);
                    stream.Write(serializer.SerializeBool(Scale.HasValue));
                    if (Scale.HasValue) stream.Write(serializer.SerializeDouble(Scale.Value));

                    // The scale list, together with Limit, is written only when it has at least
                    // two points. A null list or a list with one point writes a false flag, and
                    // Limit is then not stored either.
                    stream.Write(serializer.SerializeBool((ScaleList != null) && (ScaleList.Count > 1)));
                    if ((ScaleList != null) && (ScaleList.Count > 1))
                    {
                        stream.Write(serializer.SerializeDouble(Limit));
                        stream.Write(serializer.Serialize(ScaleList));
                    }

                    break;
            }
        }

        /// <summary>
        /// The field order here must match DeSerializeRange.
        /// </summary>
        private void SerializeRange(SerializeMfc serializer, Stream stream)
        {
            stream.Write(serializer.SerializeString(PinPath1));
            stream.Write(serializer.SerializeDouble(Min));
            stream.Write(serializer.SerializeDouble(Max));
            stream.Write(serializer.SerializeLong(PinMin));
            stream.Write(serializer.SerializeLong(PinMax));
            stream.Write(serializer.SerializeByte(DecimalPlaces));
        }

        /// <summary>
        /// Restores the fields in the order Serialize wrote them. Fields that the stored payload
        /// does not cover keep their current values.
        /// </summary>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // At end of stream ReadByte returns -1, which this cast turns into 0xFF, so an empty
            // stream ends in the NotSupportedException below.
            var readByte = (byte)stream.ReadByte();

            if (readByte == 0x01)
            {
                Name = serializer.DeSerializeString(stream);
                Direction = (PinDirection)(byte)stream.ReadByte();
                // MultiConfig is assigned before the switch so the switch can branch on the stored
                // config. In the GPIO case the Gpio setter then sets GPIO again.
                MultiConfig = (MultiPinConfig)(byte)stream.ReadByte();

                switch (MultiConfig)
                {
                    // Going through the Gpio setter also resets PinMin and PinMax to 0 and 1,
                    // because those values were not serialized for GPIO.
                    case MultiPinConfig.GPIO: Gpio = serializer.DeSerializeUshort(stream); break;

                    case MultiPinConfig.Boolean:
                    case MultiPinConfig.String:
                        PinPath1 = serializer.DeSerializeString(stream);
                        break;

                    case MultiPinConfig.PWM: DeSerializeRange(serializer, stream); break;

                    case MultiPinConfig.PT1000:
                        DeSerializeRange(serializer, stream);
                        PinPath2 = serializer.DeSerializeString(stream);
                        break;

                    case MultiPinConfig.Single:
                        DeSerializeRange(serializer, stream);
                        if (serializer.DeSerializeBool(stream))
                            Scale = serializer.DeSerializeDouble(stream);
                        else
                            Scale = null;

                        // When this flag is false, Limit and ScaleList are left as they were, not
                        // cleared.
                        if (serializer.DeSerializeBool(stream))
                        {
                            Limit = serializer.DeSerializeDouble(stream);
                            ScaleList = new ScaleValueList();
                            serializer.DeSerialize(stream, ScaleList);
                        }

                        break;
                }

                return;
            }

            // Reached for any version byte other than 0x01; the message includes the byte that was
            // read.
            throw new System.NotSupportedException("Serialize Version not suppported:" + readByte.ToString());
        }

        /// <summary>
        /// DecimalPlaces is read as one raw byte, matching the single byte that SerializeRange
        /// writes last.
        /// </summary>
        private void DeSerializeRange(SerializeMfc serializer, Stream stream)
        {
            PinPath1 = serializer.DeSerializeString(stream);
            Min = serializer.DeSerializeDouble(stream);
            Max = serializer.DeSerializeDouble(stream);
            PinMin = serializer.DeSerializeLong(stream);
            PinMax = serializer.DeSerializeLong(stream);
            DecimalPlaces = (byte)stream.ReadByte();
        }

        #endregion Public Methods
    }

    /// <summary>
    /// A port driver that talks to pins through files instead of a bus. The Connect family reports
    /// success without doing any I/O. The real work is per-pin allocation, release and value
    /// transfer through Driver, keyed by the port's MAddress.
    /// </summary>
    public class LinuxComPort : IComPortMfc
    {
        #region Private Fields

        /// <summary>
        /// Stored by Connect(CommunicationInterface) and exposed through ConnectInfo; nothing else
        /// in this class reads it.
        /// </summary>
        private CommunicationInterface connectInfo;

        #endregion Private Fields

        #region Public Constructors

        public LinuxComPort()
        {
        }

        #endregion Public Constructors

        #region Protected Fields

        /// <summary>
        /// Address-to-handle table. The base constructor leaves it null, so a derived class must
        /// assign it before InitializeModul, UnInitializeModul, SetPortValue or GetPortValue is
        /// called.
        /// </summary>
        protected Dictionary<ushort, FilePinHandle> IOPathList;
        /// <summary>
        /// One driver per port instance; it does the file work for every handle in IOPathList.
        /// </summary>
        protected FileConnectionDriver Driver = new FileConnectionDriver();

        #endregion Protected Fields

        #region Public Properties

        private bool trace;
        /// <summary>
        /// The setter forwards the flag to Driver so the driver's tracing follows the port's
        /// setting.
        /// </summary>
        public bool Trace { get => trace; set { trace = value; Driver.Trace = value; } }

        #endregion Public Properties

        #region Public Methods

        public ResultInfo Connect()
        {
            return ResultInfo.OK;
        }

        /// <summary>
        /// Stores the interface and then goes through DoConnect to the parameterless Connect, so
        /// the result is ResultInfo.OK.
        /// </summary>
        public ResultInfo Connect(CommunicationInterface oConnectInfo)
        {
            connectInfo = oConnectInfo;
            return DoConnect();
        }

        private ResultInfo DoConnect()
        {
            return Connect();
        }

        public ResultInfo Disconnect()
        {
            return ResultInfo.OK;
        }

        /// <summary>
        /// ReConnect and CanConnect both delegate to Connect() and therefore report OK; CanConnect
        /// does not look at its argument.
        /// </summary>
        public ResultInfo ReConnect()
        {
            return Connect();
        }

        public CommunicationInterface ConnectInfo { get => connectInfo; set => connectInfo = value; }

        public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
        {
            return Connect();
        }

        /// <summary>
        /// Initialize phisical pin depending config
        /// </summary>
        /// <param name="modul"></param>
        /// <returns></returns>
        public virtual ResultInfo InitializeModul(AnyModulMfc modul)
        {
            // Allocates every configured handle, whatever modul is passed. Handles are visited in
            // the dictionary's enumeration order.
            foreach (var pincfg in IOPathList.Values)
            {
                this.Driver.AllocatePin(pincfg);
            }

            return ResultInfo.OK;
        }

        /// <summary>
        /// The addressing and identification calls are not supported by a file-backed port and
        /// throw. They are virtual, so a derived class can replace them.
        /// </summary>
        public virtual ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
        {
            throw new System.NotSupportedException();
        }

        public virtual ResultInfo GetModulType(int timeout, ulong iAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            throw new System.NotSupportedException();
        }

        public virtual ResultInfo GetFirstModulType(int timeout, out ulong iAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            throw new System.NotSupportedException();
        }

        public virtual ResultInfo ResetModul(ulong iAddress)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Switch off
        /// </summary>
        /// <param name="modul"></param>
        /// <returns></returns>
        public virtual ResultInfo UnInitializeModul(AnyModulMfc modul)
        {
            // The counterpart of InitializeModul; it releases every handle in the same table.
            foreach (var pincfg in IOPathList.Values)
            {
                this.Driver.ReleasePin(pincfg);
            }

            return ResultInfo.OK;
        }

        /// <summary>
        /// Writes the value of BasicPortBase to the pin.
        /// </summary>
        /// <param name="port">Port to write the value from</param>
        /// <returns>ResultInfo</returns>
        public virtual ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            return SetPortValue(port, port.Current);
        }

        /// <summary>
        /// Checks run in a fixed order: a port with no Modul gives ComPortMissing, and an MAddress
        /// missing from IOPathList is logged and gives AddressOutOfRange. Otherwise the driver
        /// writes the connector value. Any exception from the driver is turned into a ResultInfo
        /// instead of propagating.
        /// </summary>
        public virtual ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            if (port.Modul == null)
                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "[For Link or simulation use]" }, true);

            if (!IOPathList.ContainsKey(port.MAddress))
            {
                LogMfc.Debug("Port " + port.Name + " has no config to " + port.MAddress + " to Link Adapter.");
                return new ResultInfo(SystemMessageId.AddressOutOfRange, new string[] { "[For Link or simulation use]" }, true);
            }

            try
            {
                // The ContainsKey check above guarantees that this indexer finds the handle.
                var phandle = IOPathList[port.MAddress];

                Driver.SetPortConnectorValue(connector, phandle);

                return ResultInfo.OK;
            }
            catch (System.Exception x)
            {
                return new ResultInfo(x, new string[] { "Set Port Value" });
            }
        }

        /// <summary>
        /// Requests the value of the port from adapter
        /// </summary>
        /// <param name="port">Port to read the value into</param>
        /// <returns>ResultInfo</returns>
        public virtual ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            return GetPortValue(port, port.Current);
        }

        /// <summary>
        /// Same checks and order as SetPortValue. A false result from the driver becomes
        /// InitializePortError, and an exception becomes a ResultInfo tagged "Get Port Value".
        /// </summary>
        public virtual ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            if (port.Modul == null)
                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "[For Link or simulation use]" }, true);

            if (!IOPathList.ContainsKey(port.MAddress))
            {
                LogMfc.Debug("Port " + port.Name + " has no config to " + port.MAddress + " to Link Adapter.");
                return new ResultInfo(SystemMessageId.AddressOutOfRange, new string[] { "[For Link or simulation use]" }, true);
            }

            try
            {
                var phandle = IOPathList[port.MAddress];

                if (Driver.GetPortConnectorValue(connector, phandle))
                    return ResultInfo.OK;

                return new ResultInfo(SystemMessageId.InitializePortError, new string[] { "[For Link or simulation use]" }, true);
            }
            catch (System.Exception x)
            {
                return new ResultInfo(x, new string[] { "Get Port Value" });
            }
        }

        /// <summary>
        /// Schema initialization and the port config and mode calls are accepted and report OK
        /// without doing anything.
        /// </summary>
        public ResultInfo Initialize(SchemaMfc schema)
        {
            return ResultInfo.OK;
        }

        public ResultInfo SetPortConfig(BasicPortBaseMfc port)
        {
            return ResultInfo.OK;
        }

        public ResultInfo GetPortConfig(BasicPortBaseMfc port)
        {
            return ResultInfo.OK;
        }

        public ResultInfo SetPortMode(KombiPortBaseMfc port)
        {
            return ResultInfo.OK;
        }

        public ResultInfo GetPortMode(KombiPortBaseMfc port)
        {
            return ResultInfo.OK;
        }

        #endregion Public Methods
    }

    /// <summary>
    /// The fixed address table for the SRC board. It is built once by the static constructor and
    /// shared by every SRCComPort through the same dictionary instance.
    /// </summary>
    public static class SRCComPins
    {
        #region Public Fields

        /// <summary>
        /// Keyed by port address (port.MAddress). SRCComPort holds a reference to this instance, so
        /// changes made through any port, such as the PWM limits, are seen by all of them.
        /// </summary>
        public static Dictionary<ushort, FilePinHandle> IOPathList = new Dictionary<ushort, FilePinHandle>();

        #endregion Public Fields

        #region Private Fields

        /// <summary>
        /// Calibration point lists for the scaled inputs. The handles hold references to these same
        /// objects, so a change to a list affects every handle that uses it.
        /// </summary>
        private static ScaleValueList pressureScale = new ScaleValueList();
        private static ScaleValueList cableBreakScale = new ScaleValueList();

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// The scale lists are filled first because the handle entries read their first and last
        /// points. Dictionary.Add throws on a duplicate key, which would make the static
        /// constructor fail on first use, so each address may appear only once. Keys are added out
        /// of numeric order, and that is allowed.
        /// </summary>
        static SRCComPins()
        {
            pressureScale.InsertNew(new ScaleValue(0, 0));
            pressureScale.InsertNew(new ScaleValue(283, 1));
            pressureScale.InsertNew(new ScaleValue(555, 2));
            pressureScale.InsertNew(new ScaleValue(856, 3));
            pressureScale.InsertNew(new ScaleValue(1142, 4));
            pressureScale.InsertNew(new ScaleValue(1419, 5));
            pressureScale.InsertNew(new ScaleValue(1696, 6));
            pressureScale.InsertNew(new ScaleValue(1983, 7));
            pressureScale.InsertNew(new ScaleValue(2254, 8));
            pressureScale.InsertNew(new ScaleValue(2562, 9));
            pressureScale.InsertNew(new ScaleValue(2819, 10));
            pressureScale.InsertNew(new ScaleValue(3113, 11));
            pressureScale.InsertNew(new ScaleValue(3363, 12));
            pressureScale.InsertNew(new ScaleValue(3452, 13));
            pressureScale.InsertNew(new ScaleValue(3489, 14));
            pressureScale.InsertNew(new ScaleValue(3509, 15));
            pressureScale.InsertNew(new ScaleValue(3524, 16));
            pressureScale.InsertNew(new ScaleValue(3537, 17));
            pressureScale.InsertNew(new ScaleValue(3545, 18));
            pressureScale.InsertNew(new ScaleValue(3553, 19));
            pressureScale.InsertNew(new ScaleValue(3561, 20));
            pressureScale.InsertNew(new ScaleValue(3567, 21));
            pressureScale.InsertNew(new ScaleValue(3571, 22));
            pressureScale.InsertNew(new ScaleValue(3576, 23));
            pressureScale.InsertNew(new ScaleValue(3581, 24));

            cableBreakScale.InsertNew(new ScaleValue(0, 0));
            cableBreakScale.InsertNew(new ScaleValue(281, 1));
            cableBreakScale.InsertNew(new ScaleValue(591, 2));
            cableBreakScale.InsertNew(new ScaleValue(875, 3));
            cableBreakScale.InsertNew(new ScaleValue(1150, 4));
            cableBreakScale.InsertNew(new ScaleValue(1438, 5));
            cableBreakScale.InsertNew(new ScaleValue(1719, 6));
            cableBreakScale.InsertNew(new ScaleValue(2009, 7));
            cableBreakScale.InsertNew(new ScaleValue(2292, 8));
            cableBreakScale.InsertNew(new ScaleValue(2575, 9));
            cableBreakScale.InsertNew(new ScaleValue(2869, 10));
            cableBreakScale.InsertNew(new ScaleValue(3161, 11));

            // PinMin and PinMax take the X of the first and last cable-break points, and Min and
            // Max take their Y. MultiConfig is not set, so it stays at the enum's default value.
            IOPathList.Add(1, new FilePinHandle
            {
                Name = "Cable Break Simulation",
                Direction = PinDirection.Input,
                PinPath1 = "/sys/kernel/debug/iio/iio:device0/in_voltage0_raw",
                PinMin = (long)cableBreakScale.Values[0].X,
                Min = cableBreakScale.Values[0].Y,
                Limit = 3000,
                PinMax = (long)cableBreakScale.Values[(int)cableBreakScale.Count - 1].X,
                Max = cableBreakScale.Values[(int)cableBreakScale.Count - 1].Y,
                ScaleList = cableBreakScale
            });

            // PT1000 inputs read two files: PinPath1 and PinPath2, which serialization stores as
            // the range block plus the second path.
            IOPathList.Add(2, new FilePinHandle
            {
                Name = "CPU Temperature",
                Direction = PinDirection.Input,
                PinPath1 = "/sys/kernel/debug/iio/iio:device1/in_resistance17_raw",
                PinPath2 = "/sys/kernel/debug/iio/iio:device1/in_resistance10_raw",
                MultiConfig = MultiPinConfig.PT1000,
                Min = -50,
                Max = 200,
                PinMin = 0,
                PinMax = 32767
            });

            // Gpio is assigned last, so its setter leaves this entry as GPIO with raw range 0..1.
            IOPathList.Add(3, new FilePinHandle
            {
                Name = "Control GPio1",
                Direction = PinDirection.Output,
                Gpio = 105
            });

            IOPathList.Add(4, new FilePinHandle
            {
                Name = "CPU Temperature 2",
                Direction = PinDirection.Input,
                PinPath1 = "/sys/kernel/debug/iio/iio:device1/in_resistance16_raw",
                PinPath2 = "/sys/kernel/debug/iio/iio:device1/in_resistance11_raw",
                MultiConfig = MultiPinConfig.PT1000,
                Min = -50,
                Max = 200,
                PinMin = 0,
                PinMax = 32767
            });

            IOPathList.Add(5, new FilePinHandle
            {
                Name = "Pressure",
                Direction = PinDirection.Input,
                PinPath1 = "/sys/kernel/debug/iio/iio:device0/in_voltage4_raw",
                Min = pressureScale.Values[0].Y,
                Max = pressureScale.Values[(int)pressureScale.Count - 1].Y,
                PinMin = (long)pressureScale.Values[0].X,
                PinMax = (long)pressureScale.Values[(int)pressureScale.Count - 1].X,
                Limit = 3000,
                ScaleList = pressureScale
            });

            IOPathList.Add(6, new FilePinHandle
            {
                Name = "Pressure 2",
                Direction = PinDirection.Input,
                PinPath1 = "/sys/kernel/debug/iio/iio:device0/in_voltage7_raw",
                Min = pressureScale.Values[0].Y,
                Max = pressureScale.Values[(int)pressureScale.Count - 1].Y,
                PinMin = (long)pressureScale.Values[0].X,
                PinMax = (long)pressureScale.Values[(int)pressureScale.Count - 1].X,
                Limit = 3000,
                ScaleList = pressureScale
            });

            // Addresses 7 to 10 share one file path and take their PinMax from the last pressure
            // point. Min and Max are not set and stay 0.
            IOPathList.Add(7, new FilePinHandle
            {
                Name = "Free Analog",
                Direction = PinDirection.Input,
                PinPath1 = "/sys/kernel/debug/iio/iio:device0/in_voltage0_raw",
                PinMin = 0,
                Limit = 3000,
                PinMax = (long)pressureScale.Values[(int)pressureScale.Count - 1].X,
            });

            IOPathList.Add(8, new FilePinHandle
            {
                Name = "Free Analog",
                Direction = PinDirection.Input,
                PinPath1 = "/sys/kernel/debug/iio/iio:device0/in_voltage0_raw",
                PinMin = 0,
                Limit = 3000,
                PinMax = (long)pressureScale.Values[(int)pressureScale.Count - 1].X,
            });

            IOPathList.Add(9, new FilePinHandle
            {
                Name = "Free Analog",
                Direction = PinDirection.Input,
                PinPath1 = "/sys/kernel/debug/iio/iio:device0/in_voltage0_raw",
                PinMin = 0,
                Limit = 3000,
                PinMax = (long)pressureScale.Values[(int)pressureScale.Count - 1].X,
            });

            IOPathList.Add(10, new FilePinHandle
            {
                Name = "Free Analog",
                Direction = PinDirection.Input,
                PinPath1 = "/sys/kernel/debug/iio/iio:device0/in_voltage0_raw",
                PinMin = 0,
                Limit = 3000,
                PinMax = (long)pressureScale.Values[(int)pressureScale.Count - 1].X,
            });

            IOPathList.Add(11, new FilePinHandle
            {
                Name = "Free GPio",
                Direction = PinDirection.Output,
                Gpio = 26
            });

            // The PWM entries point at a sysfs period file. PinMax is the upper bound that
            // SRCComPort.LimitPwmPeriod may lower at initialization.
            IOPathList.Add(16, new FilePinHandle {
                Name = "Bottle Fill PowerLevel",
                Direction = PinDirection.Output,
                PinPath1 = "/sys/devices/platform/2b000000.pwm/pwm/pwmchip0/pwm2/period",
                PinMin = 0,
                PinMax = 300000,
                MultiConfig = MultiPinConfig.PWM
            });

            IOPathList.Add(12, new FilePinHandle
            {
                Name = "Core 8 Watt",
                Direction = PinDirection.Output,
                Gpio = 117
            });

            // A file-path input, not a GPIO entry, so its range is the one given here and
            // MultiConfig stays at the default.
            IOPathList.Add(13, new FilePinHandle
            {
                Name = "Bottle Pause",
                Direction = PinDirection.Input,
                PinPath1 = "/sys/class/gpio/gpio120/value",
                PinMin = 0,
                PinMax = 0x100000000
            });

            // No Direction is set, so this entry keeps the enum's default direction.
            IOPathList.Add(17, new FilePinHandle
            {
                Name = "Core 8 Watt PowerLevel",
                PinPath1 = "/sys/devices/platform/2b0c0000.pwm/pwm/pwmchip1/pwm1/period",
                PinMin = 0,
                PinMax = 1000000,
                MultiConfig = MultiPinConfig.PWM
            });

            IOPathList.Add(19, new FilePinHandle
            {
                Name = "Cap Free Output",
                Direction = PinDirection.Output,
                Gpio = 83
            });

            IOPathList.Add(14, new FilePinHandle
            {
                Name = "Core Heater",
                Direction = PinDirection.Output,
                Gpio = 13
            });

            IOPathList.Add(18, new FilePinHandle
            {
                Name = "Core Heater PowerLevel",
                Direction = PinDirection.Output,
                PinPath1 = "/sys/devices/platform/2b0b0000.pwm/pwm/pwmchip1/pwm0/period",
                PinMin = 0,
                PinMax = 1000000,
                MultiConfig = MultiPinConfig.PWM
            });

            IOPathList.Add(20, new FilePinHandle
            {
                Name = "Body Heater",
                Direction = PinDirection.Output,
                Gpio = 82
            });

            IOPathList.Add(15, new FilePinHandle
            {
                Name = "Bottle Heater PowerLevel",
                Direction = PinDirection.Output,
                Gpio = 12
            });
        }

        #endregion Public Constructors

        #region Public Fields

        /// <summary>
        /// Addresses of the three PWM entries in IOPathList, used by SRCComPort to cap their
        /// periods.
        /// </summary>
        public const ushort SRCComPinUO1 = 18;
        public const ushort SRCComPinUO2 = 17;
        public const ushort SRCComPinAO1 = 16;

        #endregion Public Fields
    }

    /// <summary>
    /// A LinuxComPort bound to the SRCComPins table that caps the PWM periods before the pins are
    /// allocated.
    /// </summary>
    public class SRCComPort : LinuxComPort, IComPortMfc
    {
        #region Public Constructors

        public SRCComPort()
        {
            // Assigns the shared static dictionary; the entries are not copied.
            IOPathList = SRCComPins.IOPathList;
            // Goes through the Trace setter, so Driver.Trace is also set to false.
            Trace = false;
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// The limits must be applied before base.InitializeModul so the driver allocates the PWM
        /// pins with the narrowed PinMax. Address 16 uses a frequency of 3333, and addresses 18 and
        /// 17 use 5000.
        /// </summary>
        public override ResultInfo InitializeModul(AnyModulMfc modul)
        {
            LimitPwmPeriod(GetModulValue(modul, "Frequenz", 0, 3333), SRCComPins.SRCComPinAO1);
            LimitPwmPeriod(GetModulValue(modul, "Frequenz2", 1, 5000), SRCComPins.SRCComPinUO1);
            LimitPwmPeriod(GetModulValue(modul, "Frequenz3", 1, 5000), SRCComPins.SRCComPinUO2);

            // Allocation of every pin, including the ones just limited, happens in the base class.
            return base.InitializeModul(modul);
        }

        /// <summary>
        /// Returns the supplied default, so the frequencies used come from the defaults given by
        /// the caller.
        /// </summary>
        private static long GetModulValue(AnyModulMfc modul, string name, byte index, long defaultValue)
        {
            return defaultValue;
        }

        /// <summary>
        /// Computes a period as 1,000,000,000 divided by the frequency and can only lower the
        /// handle's PinMax, never raise it. Since the handles are shared and static, repeated calls
        /// keep the smallest value. A frequency of 0 makes the long division throw
        /// DivideByZeroException.
        /// </summary>
        private static void LimitPwmPeriod(long frequency, ushort address)
        {
            // Integer division: 3333 gives 300030, and 5000 gives 200000.
            var freq = 1000000000 / frequency;
            var pm = SRCComPins.IOPathList[address];

            // Address 16 has PinMax 300000 and 300030 is not smaller, so it is unchanged.
            // Addresses 18 and 17 have PinMax 1000000, so they drop to 200000.
            if (freq < pm.PinMax)
                pm.PinMax = freq;
        }

        #endregion Public Methods
    }
}
