/*
 * Models one configured link to external I/O modules: it holds the bus type, a byte-keyed settings
 * table and the input, fast-input and output port lists, and builds the matching IComPortMfc on
 * request. Setting Type picks which cyclic poll commands exist, and Start puts them on a
 * TimedCommandQueue and arms a 40 s reactivation timer plus, for some types, a heartbeat timer.
 * Queue callbacks, timer callbacks, Start, Stop and Dispose all take adminLock, so they run one at
 * a time per interface. Serialize and DeSerialize write and read a versioned record of id, type,
 * name, settings and, from version 3, the active flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Bacnet;
using Lorralor.Assemble.Model.Communication.EnOcean;
using Lorralor.Assemble.Model.Communication.KNX;
using Lorralor.Assemble.Model.Communication.Linux;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Communication.Phoenix;
using Lorralor.Assemble.Model.Communication.OpcXml;
using Lorralor.Assemble.Model.Communication.Oblerio;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Communication.Torvonix;
using Lorralor.Assemble.Model.Communication.MBus;
using Lorralor.Assemble.Model.Communication.Dali;
using Lorralor.Assemble.Model.Communication.Eap;
using Lorralor.Assemble.Model.Communication.Codesys;
using Lorralor.Assemble.Model.Communication.SMI;
using Lorralor.Assemble.Model.Communication.DundH;
using Lorralor.Assemble.Model.Communication.Snmp;
using Lorralor.Assemble.Model.Communication.CustomProtocol;
using Lorralor.Assemble.Model.Communication.Raspberry;

namespace Lorralor.Assemble.Model.Communication.Interfaces
{
    /// <summary>
    /// CommunicationInterface zur Kommunikation mit externen I/O-Modulen
    /// </summary>
    public class CommunicationInterface : ISerializeMfc, IDisposable
    {
        /// <summary>
        /// Backed by isActive, which starts as true; it is written to and read from the stream only
        /// when the format version is above 2.
        /// </summary>
        public bool IsActive { get => isActive; set => isActive = value; }

        /// <summary>
        /// Normalerweise wird in CheckNextOutputPort ein Entscheidung aufgrund synchronErrorCount getroffen, ob alle oder nur der nächst OutputPort überprüft wird. Wenn immer alle überprüft werden sollen ist diese Eigenschaft auf false zu setzen
        /// </summary>
        private bool checkAllOutputPortsAtOnce;
        /// <summary>
        /// When true, each ExecuteInputsComplex pass calls CheckAllOutputPorts; when false (the
        /// constructor default), it calls CheckNextOutputPort instead.
        /// </summary>
        public bool CheckAllOutputPortsAtOnce { get => checkAllOutputPortsAtOnce; set => checkAllOutputPortsAtOnce = value; }
        /// <summary>
        /// Lock-Objekt für Zugriff auf für CommunicationInterface
        /// </summary>
        public TraceLockObject LockObject;
        /// <summary>
        /// Lock-Objekt zum direkten Zugriff auf interne Variablen. Mehrfache Locks im gleichen Thread können ohne Deadlock genutzt werden.
        /// </summary>
        private TraceLockObject adminLock;

        /// <summary>
        /// Kommandoqueue für IoBroker Pakete. Verwaltet die Kommandos, die Senden, Empfangen, Entschlüsseln, behandeln, verarbeiten.
        /// </summary>
        private TimedCommandQueue commandQueue;

        /// <summary>
        /// zyklisches Kommando für Input-Polling
        /// </summary>
        private TimedCommandItem inputCommand;
        /// <summary>
        /// Schnelles zyklisches Kommando für Input-Polling
        /// </summary>
        private TimedCommandItem fastInputCommand;
        /// <summary>Nur schnelles Polling: die Input-Ports gehören in FastInputPorts</summary>
        public bool PollsFastOnly => inputCommand == null && fastInputCommand != null;
        /// <summary>
        /// Verwendung der Einstellungen für die Testverbindung
        /// </summary>
        private bool useTestConnection;
        /// <summary>
        /// Written through the Type setter, which also rebuilds the poll commands; assigning the
        /// field alone would leave those commands unchanged.
        /// </summary>
        private CommunicationInterfaceTypes type;
        /// <summary>
        /// Settings im Plainformat für Interfacetype in Abhängigkeit zum Index abgelegt.
        /// </summary>
        private Dictionary<byte, object> settings = new Dictionary<byte, object>();

        /// <summary>
        /// Name des Communication-Interfaces
        /// </summary>
        private string name;
        /// <summary>
        /// Written through ID, which also renames LockObject; DeSerialize writes this field
        /// directly.
        /// </summary>
        private ushort interfaceId;
        /// <summary>
        /// Gives access to FunctionBlock, Trace and NextInterfaceId; the timer callbacks, the
        /// complex poll and DeSerialize all dereference it.
        /// </summary>
        private SchemaMfc interfaceSchema;
        /// <summary>
        /// Polled by ExecuteInputsFast; Start queues the fast command only if this list already
        /// holds ports at that moment.
        /// </summary>
        public PortBaseMfcList FastInputPorts;
        /// <summary>
        /// Polled by ExecuteInputsSimple or ExecuteInputsComplex, whichever the Type put into
        /// inputCommand.
        /// </summary>
        public PortBaseMfcList InputPorts;
        /// <summary>
        /// Checked at the end of each ExecuteInputsComplex pass; the simple and fast polls do not
        /// touch it.
        /// </summary>
        public PortBaseMfcList OutputPorts;

        /// <summary>
        /// A null schema gives id 1; otherwise the schema's NextInterfaceId is used as it is,
        /// without being advanced here.
        /// </summary>
        public CommunicationInterface(SchemaMfc schema) : this(schema, schema == null ? (ushort)1 : schema.NextInterfaceId)
        {
        }

        /// <summary>
        /// Default-Konstruktor mit Id.
        /// </summary>
        /// <param name="id"></param>
        public CommunicationInterface(SchemaMfc schema, ushort id)
        {
            // Both locks are created before ID is assigned, because the ID setter writes
            // LockObject.Name.
            LockObject = new TraceLockObject("CommunicationInterface" + id.ToString());
            adminLock = new TraceLockObject("CommunicationInterfaceAdmin" + id.ToString());
            interfaceSchema = schema;
            // Goes through the ID setter, which renames LockObject to the same text it already
            // has.
            ID = id;
            FastInputPorts = new PortBaseMfcList();
            InputPorts = new PortBaseMfcList();
            OutputPorts = new PortBaseMfcList();
            // The queue exists before any Name or Type assignment can happen, because the Name
            // setter calls commandQueue.SetName.
            commandQueue = new TimedCommandQueue(interfaceSchema, "IoBroker-CommandQueue");
            // Both timers are only created here; nothing runs until Start arms them.
            reactivateTimer = new TimerMfc(OnReactivateTimer, null);
            heartBeatTimer = new TimerMfc(OnHeartBeatTimer, null);
            CheckAllOutputPortsAtOnce = false;
        }

        /// <summary>
        /// Methode zum Starten des Pollings und der Aktualisierung der Schnittstelle.
        /// </summary>
        public void Start()
        {
            // Poll commands exist only after Type has been set; calling Start before that only
            // starts the queue and the timers.
            MonitorExt.Enter2(adminLock, interfaceSchema)/*Admin*/; try
            {
                commandQueue.Start();
                if (inputCommand != null)
                    commandQueue.EnqueueWithDelay(inputCommand);
                // A fast command with an empty FastInputPorts list is not queued; ports added
                // after Start are not polled until Start runs again.
                if (fastInputCommand != null && FastInputPorts.Count > 0)
                {
                    commandQueue.EnqueueWithDelay(fastInputCommand);
                }

                // First reactivation after 40 000 ms; OnReactivateTimer re-arms the timer for the
                // same interval after each run.
                reactivateTimer.Start(40000);

                // Only these nine types get a heartbeat; other types never start heartBeatTimer.
                if (Type == CommunicationInterfaceTypes.BacnetIP ||
                    Type == CommunicationInterfaceTypes.ModbusIP ||
                    Type == CommunicationInterfaceTypes.ModbusRTU ||
                    Type == CommunicationInterfaceTypes.Oblerio ||
                    Type == CommunicationInterfaceTypes.OblerioModbus ||
                    Type == CommunicationInterfaceTypes.PhoenixModbus ||
                    Type == CommunicationInterfaceTypes.DaliIP ||
                    Type == CommunicationInterfaceTypes.DaliRS232 ||
                    Type == CommunicationInterfaceTypes.OblerioSRCDali)
                {
                    // The first heartbeat comes after 60 000 ms, and OnHeartBeatTimer then re-arms
                    // the timer with 1000 ms.
                    heartBeatTimer.Start(60000);
                }
            }
            finally { Monitor.Exit(adminLock); } 
        }
        /// <summary>
        /// Methode zum Stoppen des Pollings und der Aktualisierung der Schnittstelle.
        /// </summary>
        public void Stop()
        {
            // Stops the queue and both timers under the same lock as Start; the poll commands and
            // port lists stay in place for a later Start.
            MonitorExt.Enter2(adminLock, interfaceSchema)/*Admin*/; try
            {
                commandQueue.Stop();
                reactivateTimer.Stop();
                heartBeatTimer.Stop();
            }
            finally { Monitor.Exit(adminLock); }
        }
        public TimedCommandQueue CommandQueue { get { return commandQueue; } }
        /// <summary>
        /// Gibt an, ob die Einstellungen der Testverbindung verwendet werden
        /// </summary>
        public bool UseTestConnection { get => useTestConnection; set => useTestConnection = value; }
        /// <summary>
        /// Typ der Kommunikation, z.B. MBus, BacnetIP, KNXIP
        /// </summary>
        public CommunicationInterfaceTypes Type
        {
            get => type;
            // The order matters: the commands are built first, so that a default Name assigned
            // next also renames them; if Name is already set, the new commands keep whatever name
            // TimedCommandItem gives them until Name is assigned again.
            set
            {
                type = value;
                CreateInputCommand();
                CreateFastInputCommand();
                if (string.IsNullOrEmpty(Name))
                    Name = GetTypeName(type);
            }
        }
        /// <summary>
        /// Chooses the slow poll handler by type: 1000 ms simple polling, 1000 ms complex polling
        /// for TorvonixModbus, or 60 000 ms simple polling for MBus.
        /// </summary>
        private void CreateInputCommand()
        {
            switch (type)
            {
                case CommunicationInterfaceTypes.Torvonix:
                case CommunicationInterfaceTypes.Beckhoff:
                case CommunicationInterfaceTypes.KNXIP:
                case CommunicationInterfaceTypes.KNXTinySerial:
                case CommunicationInterfaceTypes.EnoceanESP3:
                case CommunicationInterfaceTypes.DundH:
                case CommunicationInterfaceTypes.Raspberry:
                case CommunicationInterfaceTypes.OblerioModbus:
                case CommunicationInterfaceTypes.OpcXml:
                case CommunicationInterfaceTypes.OpcDa:
                case CommunicationInterfaceTypes.OpcUa:
                case CommunicationInterfaceTypes.Oblerio:
                case CommunicationInterfaceTypes.EnoceanEVC:
                case CommunicationInterfaceTypes.OblerioSRC:
                case CommunicationInterfaceTypes.OblerioSRCExtension:
                case CommunicationInterfaceTypes.PhoenixModbus:
                case CommunicationInterfaceTypes.PhoenixAxl:
                case CommunicationInterfaceTypes.EapModbus:
                case CommunicationInterfaceTypes.EapModbusTcp:
                // The types listed above and any type not named in this switch leave inputCommand
                // as it was, so it is null only if no earlier Type assignment created one.
                default:
                    break;

                case CommunicationInterfaceTypes.ModbusRTU:
                case CommunicationInterfaceTypes.ModbusIP:
                case CommunicationInterfaceTypes.BacnetIP:
                case CommunicationInterfaceTypes.CustomBusSerial:
                case CommunicationInterfaceTypes.Codesys:
                case CommunicationInterfaceTypes.DaliIP:
                case CommunicationInterfaceTypes.DaliRS232:
                case CommunicationInterfaceTypes.Snmp:
                case CommunicationInterfaceTypes.CustomBusEthernet:
                case CommunicationInterfaceTypes.OblerioSRCDali:
                case CommunicationInterfaceTypes.SmiRS485:
                case CommunicationInterfaceTypes.NayaxRS232:
                    // Both the constructor arguments and DelayMS/RepeatMS are set to the same
                    // value, so the first run and each repeat are one second apart.
                    inputCommand = new TimedCommandItem(1000, 1000, ExecuteInputsSimple, null);
                    inputCommand.DelayMS = 1000; inputCommand.RepeatMS = 1000;
                    break;

                // The only type whose slow poll also packs history data and checks output ports
                // (see ExecuteInputsComplex).
                case CommunicationInterfaceTypes.TorvonixModbus:
                    inputCommand = new TimedCommandItem(1000, 1000, ExecuteInputsComplex, null);
                    inputCommand.DelayMS = 1000; inputCommand.RepeatMS = 1000;
                    break;

                // MBus is polled once a minute: first run after 60 000 ms, then every 60 000 ms.
                case CommunicationInterfaceTypes.MBus:
                    inputCommand = new TimedCommandItem(60000, 60000, ExecuteInputsSimple, null);
                    inputCommand.DelayMS = 60000; inputCommand.RepeatMS = 60000;
                    break;
            }
        }

        /// <summary>
        /// Only types named here get a fast poll command; for the rest fastInputCommand keeps its
        /// earlier value.
        /// </summary>
        private void CreateFastInputCommand()
        {
            switch (type)
            {
                case CommunicationInterfaceTypes.Torvonix:
                    // Torvonix fast inputs run every 50 ms; the Modbus-style types below run every 20
                    // ms.
                    fastInputCommand = new TimedCommandItem(50, 50, ExecuteInputsFast, null);
                    fastInputCommand.DelayMS = 50; fastInputCommand.RepeatMS = 50;
                    break;

                // These twelve types poll FastInputPorts every 20 ms; the Oblerio, Phoenix, Eap
                // and Beckhoff types among them have no slow command, so PollsFastOnly is true for
                // them.
                case CommunicationInterfaceTypes.Beckhoff:
                case CommunicationInterfaceTypes.ModbusRTU:
                case CommunicationInterfaceTypes.ModbusIP:
                case CommunicationInterfaceTypes.OblerioModbus:
                case CommunicationInterfaceTypes.Oblerio:
                case CommunicationInterfaceTypes.OblerioSRC:
                case CommunicationInterfaceTypes.OblerioSRCExtension:
                case CommunicationInterfaceTypes.PhoenixModbus:
                case CommunicationInterfaceTypes.PhoenixAxl:
                case CommunicationInterfaceTypes.EapModbus:
                case CommunicationInterfaceTypes.EapModbusTcp:
                case CommunicationInterfaceTypes.TorvonixModbus:
                    fastInputCommand = new TimedCommandItem(20, 20, ExecuteInputsFast, null);
                    fastInputCommand.DelayMS = 20; fastInputCommand.RepeatMS = 20;
                    break;
            }
        }
        /// <summary>
        /// Liefert einen IComPortMfc zur Verwendung im Polling
        /// </summary>
        /// <returns></returns>
        public IComPortMfc ToComPort()
        {
            return ToComPort(false);
        }
        /// <summary>
        /// Returns null when simulateInterfaces is true and for types without a case here, such as
        /// Beckhoff, OpcDa, OpcUa and NayaxRS232; callers must handle null.
        /// </summary>
        public IComPortMfc ToComPort(bool simulateInterfaces)
        {
            IComPortMfc result = null;

            if (!simulateInterfaces)
            {
                switch (type)
                {
                    default: break;

                    // The RS485 connect object is built before the port check and is discarded
                    // when the port file is missing.
                    case CommunicationInterfaceTypes.Torvonix:
                        IConnectRS485 connect = new Lorralor.Assemble.Model.Communication.Torvonix.ConnectRS485();
                        // Serial types first check their COM setting: a NoComPort placeholder
                        // comes back when no file exists at that path; otherwise null, and the
                        // real port is built below.
                        result = GetNoComPortIfMissing(GetStringSetting(InterfaceSettingIndex.COM));
                        if (result != null)
                            break;

                        result = new TorvonixRS485ComPort(connect);
                        break;

                    case CommunicationInterfaceTypes.TorvonixModbus:
                        result = new TorvonixModbusComPort { ConnectionType = Communication.Modbus.ConnectionTypes.RTU };
                        break;

                    case CommunicationInterfaceTypes.EapModbus:
                        result = new EapModbusComPort();
                        break;

                    case CommunicationInterfaceTypes.EapModbusTcp:
                        result = new EapModbusTcpComPort();
                        break;

                    case CommunicationInterfaceTypes.MBus:
                        result = GetNoComPortIfMissing(GetStringSetting(InterfaceSettingIndex.COM));
                        if (result != null)
                            break;

                        result = new Communication.MBus.MBus();
                        break;

                    case CommunicationInterfaceTypes.KNXIP:
                        result = new KNXComPort { ConnectionType = KNX.ConnectionTypes.IP };
                        break;

                    case CommunicationInterfaceTypes.KNXTinySerial:
                        result = GetNoComPortIfMissing(GetStringSetting(InterfaceSettingIndex.COM));
                        if (result != null)
                            break;

                        result = new KNXComPort { ConnectionType = KNX.ConnectionTypes.TinySerial };
                        break;

                    case CommunicationInterfaceTypes.ModbusRTU:
                        result = GetNoComPortIfMissing(GetStringSetting(InterfaceSettingIndex.COM));
                        if (result != null)
                            break;

                        result = new ModbusComPort { ConnectionType = Communication.Modbus.ConnectionTypes.RTU };
                        break;

                    case CommunicationInterfaceTypes.ModbusIP:
                        result = new ModbusComPort { ConnectionType = Communication.Modbus.ConnectionTypes.TCP };
                        break;

                    case CommunicationInterfaceTypes.DaliIP:
                        result = new DaliComPort { ConnectionType = Dali.ConnectionTypes.TCP };
                        break;

                    case CommunicationInterfaceTypes.DaliRS232:
                        result = GetNoComPortIfMissing(GetStringSetting(InterfaceSettingIndex.COM));
                        if (result != null)
                            break;

                        result = new DaliComPort { ConnectionType = Dali.ConnectionTypes.RS232 };
                        break;

                    case CommunicationInterfaceTypes.SmiRS485:
                        result = GetNoComPortIfMissing(GetStringSetting(InterfaceSettingIndex.COM));
                        if (result != null)
                            break;

                        result = new SmiComPort();
                        break;

                    case CommunicationInterfaceTypes.PhoenixModbus:
                        result = new PhoenixModbusComPort { ConnectionType = Communication.Modbus.ConnectionTypes.TCP };
                        break;

                    case CommunicationInterfaceTypes.PhoenixAxl:
                        result = new PhoenixAxlComPort(ID);
                        break;

                    case CommunicationInterfaceTypes.OblerioModbus:
                        result = new OblerioModbusComPort { ConnectionType = Communication.Modbus.ConnectionTypes.TCP };
                        break;

                    case CommunicationInterfaceTypes.Oblerio:
                        result = new OblerioComPort { ConnectionType = Communication.Modbus.ConnectionTypes.TCP };
                        break;

                    case CommunicationInterfaceTypes.OblerioSRC:
                        result = new SRCComPort();
                        break;

                    case CommunicationInterfaceTypes.OblerioSRCExtension:
                        result = GetNoComPortIfMissing(GetStringSetting(InterfaceSettingIndex.COM));
                        if (result != null)
                            break;

                        result = new OblerioSrcExtComPort { ConnectionType = Communication.Modbus.ConnectionTypes.RTU };
                        break;

                    case CommunicationInterfaceTypes.OblerioSRCDali:
                        result = GetNoComPortIfMissing(GetStringSetting(InterfaceSettingIndex.COM));
                        if (result != null)
                            break;

                        result = new OblerioSrcDaliComPort();
                        break;

                    case CommunicationInterfaceTypes.EnoceanESP3:
                        result = GetNoComPortIfMissing(GetStringSetting(InterfaceSettingIndex.COM));
                        if (result != null)
                            break;

                        result = new EnoceanComPort(EnOcean.ConnectionTypes.ESP3);
                        break;

                    case CommunicationInterfaceTypes.EnoceanEVC:
                        result = GetNoComPortIfMissing(GetStringSetting(InterfaceSettingIndex.COM));
                        if (result != null)
                            break;

                        result = new EnoceanComPort(EnOcean.ConnectionTypes.EVC);
                        break;

                    case CommunicationInterfaceTypes.CustomBusEthernet:
                        result = new CustomComPort { ConnectionType = CustomProtocol.ConnectionTypes.Ethernet };
                        break;

                    case CommunicationInterfaceTypes.CustomBusSerial:
                        result = GetNoComPortIfMissing(GetStringSetting(InterfaceSettingIndex.COM));
                        if (result != null)
                            break;

                        result = new CustomComPort { ConnectionType = CustomProtocol.ConnectionTypes.Serial };
                        break;

                    case CommunicationInterfaceTypes.Codesys:
                        result = new CodesysComPort();
                        break;

                    case CommunicationInterfaceTypes.Snmp:
                        result = new SnmpComPort();
                        break;

                    case CommunicationInterfaceTypes.OpcXml:
                        result = new OpcXmlComPort();
                        break;

                    case CommunicationInterfaceTypes.BacnetIP:
                        result = new BacnetComPort { ConnectionType = Bacnet.ConnectionTypes.IP };
                        break;

                    case CommunicationInterfaceTypes.DundH:
                        result = GetNoComPortIfMissing(GetStringSetting(InterfaceSettingIndex.COM));
                        if (result != null)
                            break;

                        result = new Communication.DundH.DundHComPort();
                        break;
                    case CommunicationInterfaceTypes.Raspberry:
                        result = new Communication.Raspberry.RaspberryComPort();
                        break;
                }
            }
            // Every non-null port, including a NoComPort placeholder, gets this interface as
            // ConnectInfo so it can read the settings.
            if (result != null)
                result.ConnectInfo = this;
            return result;
        }
        /// <summary>
        /// Checks the name as a file path with File.Exists; an empty name never exists, so an unset
        /// COM setting also yields a NoComPort.
        /// </summary>
        private IComPortMfc GetNoComPortIfMissing(string comPortName)
        {
            IComPortMfc result = null;
            if (!File.Exists(comPortName))
                result = new NoComPort();
            return result;
        }
        /// <summary>
        /// Display names for the Type setter's default Name and for anything else that needs a
        /// label.
        /// </summary>
        public static string GetTypeName(CommunicationInterfaceTypes type)
        {
            switch (type)
            {
                case CommunicationInterfaceTypes.EapModbus:
                    return "EAP ModbusRTU";
                case CommunicationInterfaceTypes.EapModbusTcp:
                    return "EAP ModbusTCP";
                case CommunicationInterfaceTypes.Torvonix:
                    return "Torvonix-RS485";
                case CommunicationInterfaceTypes.TorvonixModbus:
                    return "Torvonix-ModbusRTU";
                case CommunicationInterfaceTypes.Beckhoff:
                    return "Beckhoff-ADS";
                case CommunicationInterfaceTypes.MBus:
                    return "MBus";
                case CommunicationInterfaceTypes.KNXIP:
                    return "KNX-IP";
                case CommunicationInterfaceTypes.KNXTinySerial:
                    return "KNX-TP-UART";
                case CommunicationInterfaceTypes.ModbusRTU:
                    return "Modbus-RTU";
                case CommunicationInterfaceTypes.ModbusIP:
                    return "Modbus-TCP";
                case CommunicationInterfaceTypes.DaliIP:
                    return "DALI-IP";
                case CommunicationInterfaceTypes.DaliRS232:
                    return "DALI-RS232";
                case CommunicationInterfaceTypes.PhoenixModbus:
                    return "Phoenix-Modbus";
                case CommunicationInterfaceTypes.PhoenixAxl:
                    return "Phoenix-Axioline";
                case CommunicationInterfaceTypes.OblerioModbus:
                    return "Oblerio-Modbus";
                case CommunicationInterfaceTypes.Oblerio:
                    return "Oblerio-660-x3x";
                case CommunicationInterfaceTypes.OblerioSRCExtension:
                    return "Oblerio-SRC-Extension";
                case CommunicationInterfaceTypes.OblerioSRC:
                    return "Oblerio-SRC";
                case CommunicationInterfaceTypes.OblerioSRCDali:
                    return "Oblerio-SRC-DALI";
                case CommunicationInterfaceTypes.EnoceanESP3:
                    return "EnOcean-ESP3";
                case CommunicationInterfaceTypes.EnoceanEVC:
                    return "EnOcean-EVC";
                case CommunicationInterfaceTypes.BacnetIP:
                    return "BACnet-UDP";
                case CommunicationInterfaceTypes.Codesys:
                    return "Codesys";
                case CommunicationInterfaceTypes.Snmp:
                    return "SNMP";
                case CommunicationInterfaceTypes.NayaxRS232:
                    return "Nayax-RS232";
                case CommunicationInterfaceTypes.OpcXml:
                    return "OPC XML";
                case CommunicationInterfaceTypes.OpcDa:
                    return "OPC DA";
                case CommunicationInterfaceTypes.OpcUa:
                    return "OPC UA";
                case CommunicationInterfaceTypes.DundH:
                    return "DundH-Hotel";
                case CommunicationInterfaceTypes.Raspberry:
                    return "WebInterface";
                case CommunicationInterfaceTypes.CustomBusSerial:
                    return "CustomBus RS232";
                case CommunicationInterfaceTypes.CustomBusEthernet:
                    return "CustomBus Ethernet";
                case CommunicationInterfaceTypes.SmiRS485:
                    return "SMI";
            }
            // Types without a case return an empty string, so after the Type setter the Name stays
            // empty for them.
            return string.Empty;
        }
        /// <summary>
        /// Settings im Plainformat für Interfacetype in Abhängigkeit zum Index abgelegt
        /// </summary>
        public Dictionary<byte, object> Settings { get => settings; }
        /// <summary>
        /// ID des Interfaces außerhalb der SchemaTabelle. Ab Version 1.2. wird die ID im Objekt gespeichert und nicht aus dem Namen bestimmt.
        /// </summary>
        public ushort ID
        {
            // Renames LockObject as well; adminLock keeps the name it got at construction.
            get => interfaceId; set
            {
                interfaceId = value;
                LockObject.Name = "CommunicationInterface" + interfaceId.ToString();
            }
        }
        /// <summary>
        /// Schema, welches das IoBrokerProject enthält.
        /// </summary>
        public SchemaMfc Schema => interfaceSchema;
        /// <summary>
        /// Name des Communication-Interfaces, der dazu dient unable-Objekte mit dem CommunicationInterface im Editor zu verknüpfen
        /// </summary>
        public string Name
        {
            // Renames the queue and any existing poll commands using DetailName, so a later change
            // to Settings is not reflected until Name is assigned again.
            get => name; set
            {
                name = value;
                commandQueue.SetName(DetailName);

                if (inputCommand != null) inputCommand.Name = "TimedCommandInputsSimple " + DetailName;
                if (fastInputCommand != null) fastInputCommand.Name = "TimedCommandInputsFast " + DetailName;
            }
        }
        /// <summary>
        /// Builds "ID-Name" or "ID-Name-FirstSetting", where FirstSetting is the first value in the
        /// dictionary's enumeration order; for ModbusIP with key 2 present, the value at key 2 is
        /// appended as UnitId, e.g. id 5, Name "Modbus-TCP", settings {3:"A", 2:"7"} gives
        /// "5-Modbus-TCP-A-UnitId-7".
        /// </summary>
        public string DetailName
        {
            get
            {
                if (Settings.Count > 0)
                {
                    if (Type == CommunicationInterfaceTypes.ModbusIP)
                    {
                        // Key 2 is compared as a raw byte; it is not looked up through
                        // InterfaceSettingIndex.
                        if (Settings.ContainsKey((byte)2))
                            return string.Format("{0}-{1}-{2}-UnitId-{3}", ID, Name, Settings.Values.FirstOrDefault(), Settings[(byte)2]);
                        else
                            return string.Format("{0}-{1}-{2}", ID, Name, Settings.Values.FirstOrDefault());
                    }
                    else
                        return string.Format("{0}-{1}-{2}", ID, Name, Settings.Values.FirstOrDefault());
                }
                return string.Format("{0}-{1}", ID, Name);
            }
        }
        /// <summary>
        /// Overwrites any existing value for the index and keeps the object as it is; after a
        /// DeSerialize all values are strings.
        /// </summary>
        public void AddOrUpdateSetting(InterfaceSettingIndex index, object value)
        {
            Settings[(byte)index] = value;
        }
        /// <summary>
        /// Missing keys and null values give an empty string. For the index whose byte value is 0,
        /// the stored value gets a "COM" prefix, e.g. 3 becomes "COM3".
        /// </summary>
        public string GetStringSetting(InterfaceSettingIndex index)
        {
            object tmpObject;
            // With the test connection on, index 0, ID (unless the type is EnoceanESP3) and IP
            // (unless the type is OpcUa) are all read from the TestConnection slot; other indexes
            // are read as usual.
            if (UseTestConnection == false)
            {
                if (!Settings.ContainsKey((byte)index))
                    return string.Empty;
                tmpObject = Settings[(byte)index];
                if (tmpObject == null)
                    return string.Empty;
                else if ((byte)index == 0)
                    tmpObject = "COM" + (tmpObject?.ToString());

                return tmpObject.ToString();
            }
            else
            {
                // After redirection the "COM" prefix below applies only if the index in use still
                // has byte value 0.
                if ((byte)index == 0 ||
                    (index == InterfaceSettingIndex.ID && Type != CommunicationInterfaceTypes.EnoceanESP3) ||
                    (index == InterfaceSettingIndex.IP && Type != CommunicationInterfaceTypes.OpcUa)
                   )
                    index = InterfaceSettingIndex.TestConnection;

                if (!Settings.ContainsKey((byte)index))
                    return string.Empty;
                tmpObject = Settings[(byte)index];
                if (tmpObject == null)
                    return string.Empty;
                else if ((byte)index == 0)
                    tmpObject = "COM" + (tmpObject?.ToString());

                return tmpObject.ToString();
            }
        }

        /// <summary>
        /// Returns the missing value (int.MinValue unless given) for an absent key or a null value,
        /// so a stored int.MinValue cannot be told apart from a missing one.
        /// </summary>
        public int GetIntSetting(InterfaceSettingIndex index, int missing = int.MinValue)
        {
            if (!Settings.ContainsKey((byte)index))
                return missing;

            object tmpObject = Settings[(byte)index];
            if (tmpObject == null)
                return missing;
            // Convert.ToInt32 also parses string values, which is what settings loaded by
            // DeSerialize hold; text that is not a number throws FormatException.
            return Convert.ToInt32(tmpObject);
        }

        /// <summary>
        /// Absent keys and null values count as false.
        /// </summary>
        public bool GetBoolSetting(InterfaceSettingIndex index)
        {
            if (!Settings.ContainsKey((byte)index))
                return false;

            object tmpObject = Settings[(byte)index];
            if (tmpObject == null)
                return false;
            // Convert.ToBoolean accepts "True" and "False" in any case, which is the text
            // Serialize writes for a bool; other text throws FormatException.
            return Convert.ToBoolean(tmpObject);
        }

        /// <summary>
        /// Runs on the timer, asks the function block to queue its reactivation commands on this
        /// interface's queue, and logs how many were started.
        /// </summary>
        private void OnReactivateTimer(object s)
        {
            MonitorExt.Enter2(adminLock, interfaceSchema, reactivateLockReason/*Admin*/); try
            {
                LogMfc.Debug("Automatische Reaktivierung");
                int cc = Schema.FunctionBlock.ExecuteReactivate(CommandQueue);
                LogMfc.Debug("Es wurden " + cc.ToString() + " Reaktivierungs-Kommandos gestartet");
                // Re-armed only after ExecuteReactivate returns; an exception skips this line, and
                // the timer is not armed again until Start is called.
                reactivateTimer.Start(40000);
            }
            catch (Exception ex)
            {
                LogMfc.Debug("Fehler beim Start der automatischen Reaktivierung: " + ex.Message);
             } finally  { Monitor.Exit(adminLock); }
        }

        /// <summary>
        /// Queues one heartbeat through the function block and logs it only when Schema.Trace is
        /// set.
        /// </summary>
        private void OnHeartBeatTimer(object s)
        {
            MonitorExt.Enter2(adminLock, interfaceSchema, heartBeatLockReason/*Admin*/); try
            {
                Schema.FunctionBlock.ExecuteHeartBeat(CommandQueue);

                if (Schema.Trace) LogMfc.Debug("INFO: Ein Heartbeat für Interface '" + DetailName + "' wurde versendet.");

                // Re-armed with 1000 ms, so after the first 60 s delay a heartbeat is queued each
                // second; an exception skips the re-arm.
                heartBeatTimer.Start(1000);
            }
            catch (Exception ex)
            {
                LogMfc.Debug("Fehler beim Start der automatischen Reaktivierung: " + ex.Message);
             } finally  { Monitor.Exit(adminLock); }
        }

        /// <summary>
        /// Ausführen des Inputs-Polling und Aktualisieren der Schnittstelle für Kommunikation mit abspaltbaren Anlagen.
        /// </summary>
        /// <param name="argument"></param>
        /// <returns></returns>
        public ResultInfo ExecuteInputsComplex(object argument)
        {
            // The queue callback for TorvonixModbus. In one pass it flashes the green LED, packs
            // history data on every 61st call, runs the complex input poll, checks output ports,
            // re-queues itself if its start time is past, and logs an alive message every 61
            // calls.
            MonitorExt.Enter2(adminLock, interfaceSchema, inputsComplexLockReason/*Admin*/); try
            {
                LED.ActivateGreen();

                CommandQueue.LastCommandTime = DateTime.Now;
                // historyPackCountdown starts at 0, so the first pass packs, then resets it to 60;
                // the next 60 passes count it down to 0, so packing happens on every 61st call,
                // about once a minute at the 1000 ms repeat.
                if (historyPackCountdown < 1)
                {
                    Schema.FunctionBlock.PackHistoryDataOnline(CommandQueue, DateTime.Now.Ticks);

                    CommandQueue.LastCommandTime = DateTime.Now;
                    historyPackCountdown = 60;
                }
                else historyPackCountdown--;

                // LastCommandTime is refreshed after each step, so the stored time marks the last
                // finished step of the pass.
                InputPorts.ExecuteInputComplex(CommandQueue);

                CommandQueue.LastCommandTime = DateTime.Now;
                // See CheckAllOutputPortsAtOnce for which method is chosen.
                if (CheckAllOutputPortsAtOnce)
                    OutputPorts.CheckAllOutputPorts();
                else
                    OutputPorts.CheckNextOutputPort();

                CommandQueue.LastCommandTime = DateTime.Now;

                // When the command's StartTicks already lies in the past, it is queued again for
                // the current time; eleven such passes in a row log an error once, and the counter
                // then starts over. A pass that finds StartTicks in the future resets the counter.
                if (inputCommand.StartTicks < DateTime.Now.Ticks)
                {
                    commandQueue.EnqueueTicks(inputCommand, DateTime.Now.Ticks);
                    delayedEnqueueCount++;
                    if (delayedEnqueueCount > 10)
                    {
                        delayedEnqueueCount = 0;
                        LogMfc.Debug(DateTime.Now.ToString() + " [CI: " + DetailName + "] ERR: Der nachträgliche Enqueue-Aufruf des Polling-Kommandos verzögert sich unzulässig lange.");
                    }
                }
                else delayedEnqueueCount = 0;

                // The counter reaches 61 on every 61st pass, when it logs the alive message and
                // resets to 0.
                activeLogCount++;
                if (activeLogCount > 60)
                {
                    activeLogCount = 0;
                    LogMfc.Debug(DateTime.Now.ToString() + " [CI: " + DetailName + "] Die Kommunikations-Schnittstelle ist aktiv.");
                }
                CommandQueue.LastCommandTime = DateTime.Now;

                LED.DeactivateGreen();
            }
            catch (Exception ex) { MsgMfc.SendMessage(this, SystemMessageId.PollingError, ex); }
             finally  { Monitor.Exit(adminLock); }
            // Always returns OK; exceptions are reported through MsgMfc as PollingError, and the
            // steps after the failing one, including the LED deactivation, are skipped for that
            // pass.
            return ResultInfo.OK;
        }

        /// <summary>
        /// Ausführen des Inputs-Polling und Aktualisieren der Schnittstelle für Kommunikation mit einfachen Bussystemen.
        /// </summary>
        /// <param name="argument"></param>
        /// <returns></returns>
        public ResultInfo ExecuteInputsSimple(object argument)
        {
            // The 1000 ms or 60 000 ms callback for the types in CreateInputCommand's middle and
            // last groups; it only polls InputPorts, with no history, output or re-queue handling.
            MonitorExt.Enter2(adminLock, interfaceSchema, inputsSimpleLockReason/*Admin*/); try
            {
                InputPorts.ExecuteInputSimple(CommandQueue);
            }
            catch (Exception ex) { MsgMfc.SendMessage(this, SystemMessageId.PollingError, ex); } 
            finally { Monitor.Exit(adminLock); }
            return ResultInfo.OK;
        }

        /// <summary>
        /// Ausführen des Inputs-Polling und Aktualisieren der Schnittstelle für Kommunikation mit schnellen Bussystemen.
        /// </summary>
        /// <param name="argument"></param>
        /// <returns></returns>
        public ResultInfo ExecuteInputsFast(object argument)
        {
            // The 20 ms or 50 ms callback; it polls FastInputPorts only and reports errors the
            // same way as the other polls.
            MonitorExt.Enter2(adminLock, interfaceSchema, inputsFastLockReason/*Admin*/); try
            {
                FastInputPorts.ExecuteInputFast(CommandQueue);
            }
            catch (Exception ex) { MsgMfc.SendMessage(this, SystemMessageId.PollingError, ex); }
             finally  { Monitor.Exit(adminLock); }
            return ResultInfo.OK;
        }

        /// <summary>
        /// Version, mit der das Interface serialisiert wird
        /// </summary>
        private byte serializeVersion = 3;
        /// <summary>
        /// Maps the target file format to the record version: V312 and V32x give 1, V33x and V400
        /// give 2, V410 and anything else give 3.
        /// </summary>
        public void SetSerializeCompatiblity(SerializeVersion version)
        {
            switch (version)
            {
                case SerializeVersion.V312:
                case SerializeVersion.V32x:
                    serializeVersion = 1;
                    break;

                case SerializeVersion.V33x:
                case SerializeVersion.V400:
                    serializeVersion = 2;
                    break;

                case SerializeVersion.V410:
                    serializeVersion = 3;
                    break;

                default:
                    serializeVersion = 3;
                    break;
            }
        }

        /// <summary>
        /// Record layout: version byte, id, type as one byte, name, settings count, then key byte
        /// and value text for each entry, and from version 3 the active flag; the type enum must
        /// fit in a byte.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.Write(serializer.SerializeByte(serializeVersion));
            stream.Write(serializer.SerializeUshort(interfaceId));
            stream.Write(serializer.SerializeByte((byte)Type));
            stream.Write(serializer.SerializeString(Name));

            // The count is cast to ushort; keys are bytes, so there can be at most 256 entries.
            stream.Write(serializer.SerializeCount((ushort)Settings.Count));
            foreach (KeyValuePair<byte, object> entry in Settings)
            {
                stream.Write(serializer.SerializeByte(entry.Key));
                // Values are written as text and come back from DeSerialize as strings, so their
                // original type is not kept; null becomes an empty string.
                stream.Write(serializer.SerializeString(entry.Value == null ? string.Empty : entry.Value.ToString()));
            }

            // Version 1 and 2 records end here; DeSerialize reads the flag under the same
            // condition.
            if (serializeVersion > 2)
                stream.Write(serializer.SerializeBool(IsActive));
        }

        /// <summary>
        /// Must read fields in the order Serialize writes them. Requires a non-null Schema, because
        /// NextInterfaceId is read and raised.
        /// </summary>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // The record's own version decides what follows; the instance's serializeVersion is
            // not used for reading.
            byte version = (byte)stream.ReadByte();
            interfaceId = serializer.DeSerializeUshort(stream);
            // Goes through the Type setter, which builds the poll commands and may set a default
            // Name before the stored name is read.
            Type = (CommunicationInterfaceTypes)(byte)stream.ReadByte();
            // Set before the settings are read, so the queue and command names built here use the
            // settings dictionary as it was before this call.
            Name = serializer.DeSerializeString(stream);
            ushort settingCount = (ushort)serializer.DeSerializeCount(stream);
            // Replaces the dictionary; any earlier settings and the Settings reference held by
            // callers are dropped.
            settings = new Dictionary<byte, object>();
            for (int i = 0; i < settingCount; i++)
            {
                byte key = (byte)stream.ReadByte();
                string value = serializer.DeSerializeString(stream);
                // Dictionary.Add throws ArgumentException if a key occurs twice in the stream.
                Settings.Add(key, value);
            }
            //NextInterfaceId anpassen, wenn ein Schema nach dem Öffnen gespeichert wird und eine höhere ID als NextInterfaceId vorliegt
            if (interfaceId >= interfaceSchema.NextInterfaceId)
                interfaceSchema.NextInterfaceId = (ushort)(interfaceId + 1);

            // Version 2 and later records get default timeouts for missing entries; version 1
            // records keep their settings as stored.
            if (version > 1)
                SetDefaultTimeouts();

            // Records below version 3 leave IsActive as it was before the call, true for a new
            // instance.
            if (version > 2)
                IsActive = serializer.DeSerializeBool(stream);
        }

        /// <summary>
        /// Fills only missing ReceiveTimeout and SendTimeout entries, using the int.MinValue
        /// sentinel of GetIntSetting: 1000 ms for BacnetIP, 250 ms for the Modbus-style types and
        /// MBus; existing values are kept.
        /// </summary>
        private void SetDefaultTimeouts()
        {
            if (Type == CommunicationInterfaceTypes.BacnetIP)
            {
                if (GetIntSetting(InterfaceSettingIndex.ReceiveTimeout, int.MinValue) == int.MinValue)
                    AddOrUpdateSetting(InterfaceSettingIndex.ReceiveTimeout, 1000);
                if (GetIntSetting(InterfaceSettingIndex.SendTimeout, int.MinValue) == int.MinValue)
                    AddOrUpdateSetting(InterfaceSettingIndex.SendTimeout, 1000);
            }

            if (Type == CommunicationInterfaceTypes.Oblerio || Type == CommunicationInterfaceTypes.OblerioModbus ||
                Type == CommunicationInterfaceTypes.PhoenixModbus || Type == CommunicationInterfaceTypes.ModbusIP || Type == CommunicationInterfaceTypes.ModbusRTU || 
                Type == CommunicationInterfaceTypes.MBus)
            {
                if (GetIntSetting(InterfaceSettingIndex.ReceiveTimeout, int.MinValue) == int.MinValue)
                    AddOrUpdateSetting(InterfaceSettingIndex.ReceiveTimeout, 250);
                if (GetIntSetting(InterfaceSettingIndex.SendTimeout, int.MinValue) == int.MinValue)
                    AddOrUpdateSetting(InterfaceSettingIndex.SendTimeout, 250);
            }
        }

        /// <summary>
        /// Disposes the queue, all three port lists and both timers under adminLock.
        /// </summary>
        public void Dispose()
        {
            MonitorExt.Enter2(adminLock, interfaceSchema)/*Admin*/; try
            {
                if (commandQueue != null)
                    commandQueue.Dispose();
                FastInputPorts.Dispose();
                InputPorts.Dispose();
                OutputPorts.Dispose();

                if (reactivateTimer != null)
                    reactivateTimer.Dispose();
                if (heartBeatTimer != null)
                    heartBeatTimer.Dispose();
            }
            finally { Monitor.Exit(adminLock); }
        }

        /// <summary>
        /// Default for new instances and for records below version 3.
        /// </summary>
        private bool isActive = true;

        /// <summary>
        /// Passed as third argument to MonitorExt.Enter2 in the matching callback; the heartbeat
        /// and poll callbacks each use their own string.
        /// </summary>
        private string reactivateLockReason = "ExecuteReactivate";
        private string heartBeatLockReason = "ExecuteHearBeat";
        private string inputsComplexLockReason = "ExecuteInputsComplex";
        private string inputsSimpleLockReason = "ExecuteInputsSimple";
        private string inputsFastLockReason = "ExecuteInputsFast";
        /// <summary>
        /// Counts consecutive passes that found the poll command overdue; see ExecuteInputsComplex.
        /// </summary>
        private int delayedEnqueueCount;
        /// <summary>
        /// Counts complex poll passes between alive log messages.
        /// </summary>
        private int activeLogCount;
        /// <summary>
        /// Passes left until the next history pack; starts at 0 so the first pass packs.
        /// </summary>
        private int historyPackCountdown;
        /// <summary>
        /// Timer für regelmäßiges Aufwecken des IoBrokers
        /// </summary>
        private TimerMfc reactivateTimer;
        /// <summary>
        /// Timer für regelmäßiges Absenden von Heartbeat an GLT
        /// </summary>
        private TimerMfc heartBeatTimer;
    }
}
