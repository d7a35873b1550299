using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.EnOcean;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// EnOcean Port: ein Sender (SenderID) mit EEP (ConfigType = EnoceanPortTypes). Der EEP-Parser schreibt die
    /// empfangenen Telegramme in Current und die Multi-Connectoren (32 + n, EnoceanPortConnector).
    /// </summary>
    public class EnoceanPortMfc : MultiPortBaseMfc, ITimedGetValue, ISerializeMfc, IDisposable
    {
        private byte _serializeVersion = 1;
        private EEPParser _eepParser;
        public PortConnector Timestamp;
        public PortConnector[] MultiOutputs = new PortConnector[0];
        public EnoceanId SenderID = EnoceanId.Empty;
        /// <summary>
        /// Smart Acknowledge: der Sender wird im Gateway-Postfach eingelernt
        /// </summary>
        public bool SMACK;
        /// <summary>
        /// Sendekanal des EVC Gateways (Thermokon) für Antworten an diesen Sender
        /// </summary>
        public byte SendChannelThermokon;

        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
            Timestamp = 3,
            MultiOutputs = 32
        }

        #region Constructor / Init
        public EnoceanPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Enocean)
        {
            InitPort();
        }

        private void InitPort()
        {
            CanChangeConfig = false;
            Current = new EnoceanPortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.Number);
            Current.CanSend2Flash = false;
            ConnectorList.Add(Current);
            // Minuten seit Mitternacht des letzten Telegramms
            Timestamp = new PortConnector(this, (byte)Connectors.Timestamp, false, true, PortConnectorValueTypes.Number);
            Timestamp.CanSend2Flash = false;
            ConnectorList.Add(Timestamp);

            ConnectorCountChanged += EnoceanPortMfc_ConnectorCountChanged;
            ConnectorCount = 0;
        }

        public override void Dispose()
        {
            ConnectorCountChanged -= EnoceanPortMfc_ConnectorCountChanged;
            DisposeConnectors(MultiOutputs);
            base.Dispose();
        }
        #endregion

        #region Properties
        public EnoceanPortTypes EnoceanPortType
        {
            get { return (EnoceanPortTypes)ConfigType; }
        }

        /// <summary>
        /// Parser des EEP, beim ersten Zugriff aus ConfigType und den Connectoren erzeugt.
        /// </summary>
        public EEPParser EEPParser
        {
            get
            {
                if (_eepParser == null)
                    _eepParser = CreateParser();
                return _eepParser;
            }
        }

        protected override void SignalConfigChanged()
        {
            _eepParser = null;
            base.SignalConfigChanged();
        }
        #endregion

        #region Parser
        /// <summary>
        /// Der Name des EEP (z.B. A50401) ergibt RORG A5, FUNC 04 und TYPE 01; der TYPE ist der DeviceType des Parsers.
        /// </summary>
        private EEPParser CreateParser()
        {
            string eep = EnoceanPortType.ToString();
            if (eep.Length != 6)
                throw new NotSupportedException("EnoceanPortMfc: unknown EEP " + ConfigType.ToString());
            string func = eep.Substring(0, 4);
            byte type = Convert.ToByte(eep.Substring(4, 2), 16);
            PortConnector[] multi = MultiOutputs;
            switch (func)
            {
                case "F602": return new Rocker2Parser_F602((Rocker2Parser_F602.DeviceTypes)type, Current, multi);
                case "F603": return new Rocker4Parser_F603((Rocker4Parser_F603.DeviceTypes)type, Current, multi);
                case "F604": return new KeyCardParser_F604((KeyCardParser_F604.DeviceTypes)type, Current);
                case "F605": return new LeakageParser_F605((LeakageParser_F605.DeviceTypes)type, Current);
                case "F610": return new WindowHandleParser_F610((WindowHandleParser_F610.DeviceTypes)type, Current);
                case "D500": return new ContactSwitchParser_D500((ContactSwitchParser_D500.DeviceTypes)type, Current);
                case "A502": return new TemperatureParser_A502((TemperatureParser_A502.DeviceTypes)type, Current);
                case "A504": return new TempHumidityParser_A504((TempHumidityParser_A504.DeviceTypes)type, Current, multi);
                case "A505": return new BarometricParser_A505((BarometricParser_A505.DeviceTypes)type, Current, Find(EnoceanPortConnectorTypes.EventTriggered));
                case "A506": return new LightSensorParser_A506((LightSensorParser_A506.DeviceTypes)type, Current, Find(EnoceanPortConnectorTypes.SupplyVoltage));
                case "A507": return new OccupancySensorParser_A507((OccupancySensorParser_A507.DeviceTypes)type, Current, Find(EnoceanPortConnectorTypes.SupplyVoltage), Find(EnoceanPortConnectorTypes.Illumination));
                case "A508": return new LightTempOccuSensorParser_A508((LightTempOccuSensorParser_A508.DeviceTypes)type, Current, Find(EnoceanPortConnectorTypes.Occupancy),
                    Find(EnoceanPortConnectorTypes.SupplyVoltage), Find(EnoceanPortConnectorTypes.Illumination), Find(EnoceanPortConnectorTypes.Temperature));
                case "A509": return new GasParser_A509((GasParser_A509.DeviceTypes)type, Current, multi);
                case "A510": return new RoomOperationParser_A510((RoomOperationParser_A510.DeviceTypes)type, Current, multi);
                case "A512": return new AutoMeterReadingParser_A512((AutoMeterReadingParser_A512.DeviceTypes)type, Current, multi);
                case "A513": return new EnvironmentParser_A513((EnvironmentParser_A513.DeviceTypes)type, Current, multi);
                case "A514": return new MultiFuncParser_A514((MultiFuncParser_A514.DeviceTypes)type, Current, multi);
                case "A520": return new HVACParser_A520((HVACParser_A520.DeviceTypes)type, Current, multi);
                case "A530": return new DigitalInputParser_A530((DigitalInputParser_A530.DeviceTypes)type, Current, multi);
                case "D200": return new RoomControlPanelParser_D200((RoomControlPanelParser_D200.DeviceTypes)type, Current, multi, FunctionBlock.Schema.SchemaTimeZone);
                case "D211": return new RoomOperationUnitParser_D211((RoomOperationUnitParser_D211.DeviceTypes)type, Current, multi);
                case "D201":
                    SwitchDimmerParser_D201 d201 = new SwitchDimmerParser_D201((SwitchDimmerParser_D201.DeviceTypes)type, this);
                    AssignD201(d201);
                    return d201;
            }
            throw new NotSupportedException("EnoceanPortMfc: unknown EEP " + eep);
        }

        private PortConnector Find(EnoceanPortConnectorTypes type)
        {
            foreach (PortConnector c in MultiOutputs)
            {
                EnoceanPortConnector ec = c as EnoceanPortConnector;
                if (ec != null && ec.EnoceanType == type)
                    return ec;
            }
            return null;
        }

        /// <summary>
        /// Verteilt die Connectoren nach FixedName auf die Parameter und Kanal-Arrays des D2-01 Parsers.
        /// </summary>
        private void AssignD201(SwitchDimmerParser_D201 p)
        {
            int ch = p.Channels;
            foreach (PortConnector c in MultiOutputs)
            {
                EnoceanPortConnector ec = c as EnoceanPortConnector;
                if (ec == null)
                    continue;
                int n = ec.EnoceanSuffix < ch ? ec.EnoceanSuffix : 0;
                // Parameter und Schaltbefehle gehen an das Gerät (Eingänge des Ports), Messwerte kommen vom Gerät
                bool toDevice = ec.FixedName != FixedNames.None && ec.FixedName < FixedNames.Status
                    || ec.FixedName == FixedNames.Status && ec.EnoceanType == EnoceanPortConnectorTypes.Switch;
                ec.IsInput = toDevice;
                ec.IsOutput = !toDevice;
                switch (ec.FixedName)
                {
                    case FixedNames.StatusTimer: p.StatusTimerPar = ec; break;
                    case FixedNames.ResetMeasurementE: p.ResetMeasurementParE = ec; break;
                    case FixedNames.MeasurementDeltaE: p.MeasurementDeltaParE = ec; break;
                    case FixedNames.MaxTimeE: p.MaxTimeParE = ec; break;
                    case FixedNames.MinTimeE: p.MinTimeParE = ec; break;
                    case FixedNames.MeasurementDeltaP: p.MeasurementDeltaParP = ec; break;
                    case FixedNames.MaxTimeP: p.MaxTimeParP = ec; break;
                    case FixedNames.MinTimeP: p.MinTimeParP = ec; break;
                    case FixedNames.TaughtInDevices: p.TaughtInDevicesPar = ec; break;
                    case FixedNames.Timer1: p.Timer1Par = ec; break;
                    case FixedNames.Timer2: p.Timer2Par = ec; break;
                    case FixedNames.Timer3: p.Timer3Par = ec; break;
                    case FixedNames.OverCurrentShutDown: p.OverCurrentShutDownPar = ec; break;
                    case FixedNames.ResetOverCurrentShutdown: p.ResetOverCurrentShutdownPar = ec; break;
                    case FixedNames.LocalControlConfig: p.LocalControlConfigPar = ec; break;
                    case FixedNames.UiMode: p.UiModePar = ec; break;
                    case FixedNames.PowerFailureDetection: p.PowerFailureDetectionPar = ec; break;
                    case FixedNames.DefaultState: p.DefaultStatePar = ec; break;
                    case FixedNames.DimmModus: Set(p.ModusPar, n, ec); break;
                    case FixedNames.Status:
                        if (ec.EnoceanType == EnoceanPortConnectorTypes.Switch) Set(p.ValueInp, n, ec); else Set(p.ValueOut, n, ec);
                        break;
                    case FixedNames.Energy: Set(p.EnergyOut, n, ec); break;
                    case FixedNames.Power: Set(p.PowerOut, n, ec); break;
                    case FixedNames.OverCurrent: Set(p.OverCurrentOut, n, ec); break;
                    case FixedNames.ErrorLevel: Set(p.ErrorOut, n, ec); break;
                    case FixedNames.PowerFailure: Set(p.PowerFailureOut, n, ec); break;
                }
            }
        }

        private static void Set(PortConnector[] array, int n, PortConnector c)
        {
            if (array != null && n < array.Length)
                array[n] = c;
        }
        #endregion

        #region Port Values
        /// <summary>
        /// Meldet den Port beim EnOcean ComPort an (Empfangsliste, beim EVC Gateway auch der Parser).
        /// </summary>
        public override void OnInitializePort()
        {
            base.OnInitializePort();
            EnoceanComPort comPort = Modul != null ? Modul.ComPort as EnoceanComPort : null;
            if (comPort != null)
                comPort.InitializePort(this);
        }

        protected override bool IsDeviceInput(PortConnector connector)
        {
            return connector is EnoceanPortConnector;
        }

        /// <summary>
        /// Fragt alle Ausgänge ab, deren Parser das Lesen unterstützt (IEnoceanGetValue).
        /// </summary>
        public override bool GetPortValue()
        {
            lock (LockObject)
            {
                if (!(EEPParser is IEnoceanGetValue))
                    return false;
                bool ok = true;
                foreach (PortConnector c in MultiOutputs)
                {
                    if (c.IsOutput)
                        ok &= base.GetPortValue(c);
                }
                return ok;
            }
        }
        #endregion

        #region Multi Ports
        private void EnoceanPortMfc_ConnectorCountChanged(object sender)
        {
            ManageMultiPortConnector(ref MultiOutputs, CreateMultiConnector);
            _eepParser = null;
        }

        private PortConnector CreateMultiConnector(int n)
        {
            return new EnoceanPortConnector(this, (byte)((byte)Connectors.MultiOutputs + n), false, true, PortConnectorValueTypes.Number);
        }
        #endregion

        #region ISerializeMfc
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(_serializeVersion);
            stream.Write(serializer.SerializeUint(SenderID.ToUint()));
            stream.WriteByte(serializer.SerializeBoolToByte(SMACK));
            stream.WriteByte(SendChannelThermokon);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte i = (byte)stream.ReadByte();
            if (i != 1)
                throw new NotSupportedException("EnoceanPortMfc.DeSerialize, unsupported version:" + i);
            SenderID = EnoceanId.FromUint(serializer.DeSerializeUint(stream));
            SMACK = serializer.DeSerializeBool(stream);
            SendChannelThermokon = (byte)stream.ReadByte();
            base.DeSerialize(serializer, stream);
            _eepParser = null;
        }
        #endregion
    }
}
