using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Communication.Torvonix;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Logic;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Connect
{
    /// <summary>
    /// Wurzel eines geladenen Schemas: Einstellungen, Schnittstellen, Module, Funktionsblockbaum
    /// und die Verbindungen, in dieser Reihenfolge serialisiert.
    /// </summary>
    public class SchemaMfc : ISerializeMfc, IDisposable
    {
        #region Variablen

        /// <summary>
        /// Format byte of the schema stream; 5 to 7 are read (Framework drops a 0/1 before it).
        /// </summary>
        private const byte _serializeVersion = 7;

        /// <summary>
        /// Highest schema number the ports know (they test VersionNumber up to > 24).
        /// </summary>
        private const int CurrentVersionNumber = 25;

        public static string FirmwareVersion = string.Empty;

        private readonly PortBaseMfcList _timedPorts = new PortBaseMfcList();
        private readonly TimedCommandItem _timedPortsCommand;
        private readonly Dictionary<Guid, object> _instances = new Dictionary<Guid, object>();
        private bool _modulesInitialized;

        public event RssEventHandler InterfacesLoaded;
        public event RssEventHandler BeforeChangeTime;
        public event RssEventHandler AfterChangeTime;

        #endregion

        #region Konstruktor

        public SchemaMfc(IPortFactoryMfc portFactory)
        {
            PortFactory = portFactory;
            Serializer = new SerializeMfc(true);
            Interfaces = new CommunicationInterfaceList(this);
            ModulesMfc = new AnyModulMfcList(this);
            NetSendClients = new NetSndClientList(this);
            CommandQueue = new TimedCommandQueue(this, "Schema");
            Packs = new SchemaPacks(this);
            FlashConfigPack = new ConfigPack();
            _timedPortsCommand = new TimedCommandItem(1000, 1000, ExecuteTimedPorts, null);
            _timedPortsCommand.Name = "TimedPorts";
        }

        #endregion

        #region Eigenschaften

        public static string ConfigDirName
        {
            get { return FlashMfc.ConfigDirectoryName; }
        }

        public IPortFactoryMfc PortFactory { get; private set; }
        public SerializeMfc Serializer { get; private set; }
        public FunctionBlockMfc FunctionBlock { get; set; }
        public CommunicationInterfaceList Interfaces { get; private set; }
        public List<IComPortMfc> ComPorts { get; } = new List<IComPortMfc>();
        public AnyModulMfcList ModulesMfc { get; private set; }
        public NetSndClientList NetSendClients { get; private set; }
        public PortBaseMfcList NetRcvPorts { get; } = new PortBaseMfcList();
        public BusSlaveRcvPortMfcList BusSlaveRcvPorts { get; } = new BusSlaveRcvPortMfcList();
        public TimedCommandQueue CommandQueue { get; private set; }
        public SchemaPacks Packs { get; private set; }
        public ConfigPack FlashConfigPack { get; private set; }
        public SchemaConfiguration Configuration { get; set; } = new SchemaConfiguration();
        public NetworkConfiguration LocalNetworkConfig { get; set; }
        public ModbusSlaveBase ModbusSlave { get; private set; }
        public Communication.Bacnet.BacnetServer BacnetServer { get; } = new Communication.Bacnet.BacnetServer();

        public bool IsLoading { get; private set; }
        public bool IsRunning { get; private set; }
        public bool IsStarting { get; private set; }
        public bool StartCompleted { get; private set; }
        public bool ResettingValues { get; private set; }
        public bool LoadConfigurationFromFlash { get; set; }
        public bool SaveFlashConfigPack { get; set; }

        public string ControlSystemGuid { get; set; } = string.Empty;
        public int VersionNumber { get; set; } = CurrentVersionNumber;
        public int LoadedVersionNumber { get; private set; }
        public ushort NextInterfaceId { get; set; } = 1;
        public bool RuntimeActivated { get; set; }
        public bool HasEnoughPoints { get; set; } = true;
        public byte[] Points { get; set; } = new byte[0];
        public bool Trace { get; set; }
        public bool TraceComPort { get; set; }
        public bool TraceQueues { get; set; }
        public bool IgnoreLogging { get; set; }

        public bool IsOnline { get; set; }
        public string ClientHostname { get; set; } = string.Empty;
        public ushort ClientPort { get; set; }
        public uint ClientRequestInterval { get; set; } = 60;
        public bool ActivateNtp { get; set; }
        public bool SendVisual2Offline { get; set; }
        public bool SendVisual2Online { get; set; }
        public bool SendMessage2Offline { get; set; }
        public bool SendMessage2Online { get; set; }
        public bool SendPortMessage2Offline { get; set; }
        public bool SendHistory2Online { get; set; }
        public bool SendFullVisualizationPack { get; set; }
        public bool HasRemoteData { get; set; }
        public bool HasImportantLiveData { get; set; }
        public uint MessageRepeatInterval { get; set; } = 3600;

        public ushort ErrorLimit { get; set; } = 3;
        public uint ReactivateInterval { get; set; } = 60;

        public bool HasSlavePorts { get; set; }
        public bool ModbusSlaveManualRTS { get; set; }
        public ulong ModbusSlaveAddress { get; set; } = 1;
        public uint BusSlaveBaudRate { get; set; } = 9600;
        public string BusSlaveComPort { get; set; } = string.Empty;

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string OwmAppId { get; set; } = string.Empty;
        public TimeZoneInfo SchemaTimeZone { get; set; } = TimeZoneInfo.Local;
        public uint BacnetDeviceId { get; set; }
        public uint BacnetNetworkId { get; set; }

        #endregion

        #region Start / Stop

        /// <summary>
        /// Resets the outputs, starts the logic processor, the command queue, the ports, the
        /// interfaces' polling, with slave ports the Modbus slave, and the BACnet server.
        /// </summary>
        public void Start()
        {
            IsStarting = true;
            StartCompleted = false;
            try
            {
                Packs.SetControlSystemGuid(ControlSystemGuid);
                ResettingValues = true;
                try
                {
                    FunctionBlock.ResetValues(false);
                }
                finally
                {
                    ResettingValues = false;
                }
                // The framework starts the processor once; after a soft stop it is started again here.
                if (Processor.LogicProcessor != null)
                {
                    Processor.LogicProcessor.ReStart();
                }
                CommandQueue.Start();
                CommandQueue.EnqueueWithDelay(_timedPortsCommand);
                if (!_modulesInitialized)
                {
                    InitializeIndexComPorts();
                }
                // The ports' SchemaStarted asks IsRunning (TimerBaseMfc.InitInput, FlipFlopPortMfc,
                // MixingPort2Mfc), as SchemaStopping still sees it set in Stop.
                IsRunning = true;
                FunctionBlock.SchemaStarted();
                FunctionBlock.InitializePorts();
                FunctionBlock.TriggerConnectorChanged();
                for (int i = 0; i < Interfaces.Count; i++)
                {
                    if (Interfaces.Values[i].IsActive)
                    {
                        Interfaces.Values[i].Start();
                    }
                }
                if (HasSlavePorts)
                {
                    StartModbusSlave();
                }
                BacnetServer.Start(this);
                SendFullVisualizationPack = true;
            }
            finally
            {
                IsStarting = false;
            }
            StartCompleted = true;
        }

        public void Stop()
        {
            StartCompleted = false;
            if (FunctionBlock != null)
            {
                FunctionBlock.SchemaStopping();
            }
            IsRunning = false;
            for (int i = 0; i < Interfaces.Count; i++)
            {
                Interfaces.Values[i].Stop();
            }
            CommandQueue.Stop();
            if (ModbusSlave != null)
            {
                ModbusSlave.Stop();
            }
            BacnetServer.Stop();
        }

        private ResultInfo ExecuteTimedPorts(object argument)
        {
            _timedPorts.ExecuteInputSimple(CommandQueue);
            return ResultInfo.OK;
        }

        /// <summary>
        /// Serial (RTU) slave on BusSlaveComPort, Modbus TCP on port 502 when none is set.
        /// </summary>
        public void StartModbusSlave()
        {
            if (ModbusSlave != null)
            {
                ModbusSlave.Stop();
                ModbusSlave.Dispose();
                ModbusSlave = null;
            }
            if (!HasSlavePorts)
            {
                return;
            }
            try
            {
                if (string.IsNullOrEmpty(BusSlaveComPort))
                {
                    ModbusSlave = new ModbusSlaveTCP((int)ModbusSlaveAddress, 502);
                }
                else
                {
                    ModbusSlave = new ModbusSlaveRTU((int)ModbusSlaveAddress, BusSlaveComPort, (int)BusSlaveBaudRate, 8, Parity.None, StopBits.One, 0) { ManualRTS = ModbusSlaveManualRTS };
                }
                ModbusSlave.Start(this);
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(this, "StartModbusSlave", ex);
            }
        }

        #endregion

        #region ComPorts / Module

        /// <summary>
        /// Rebuilds the ports of the active interfaces; each is initialized before it connects.
        /// </summary>
        public void InitializeAndConnectComPorts()
        {
            foreach (IComPortMfc old in ComPorts)
            {
                if (old is IDisposable)
                {
                    ((IDisposable)old).Dispose();
                }
            }
            ComPorts.Clear();
            _modulesInitialized = false;
            for (int i = 0; i < Interfaces.Count; i++)
            {
                CommunicationInterface ci = Interfaces.Values[i];
                if (!ci.IsActive)
                {
                    continue;
                }
                try
                {
                    IComPortMfc comPort = ci.ToComPort();
                    if (comPort == null)
                    {
                        continue;
                    }
                    comPort.Initialize(this);
                    MsgMfc.SendResult(this, comPort.Connect());
                    comPort.Trace = TraceComPort;
                    ComPorts.Add(comPort);
                }
                catch (Exception ex)
                {
                    MsgMfc.SendExceptionMessage(this, "InitializeAndConnectComPorts " + ci.DetailName, ex);
                }
            }
        }

        /// <summary>
        /// Hands every active module to the port of its interface.
        /// </summary>
        public void InitializeIndexComPorts()
        {
            for (int i = 0; i < ModulesMfc.Count; i++)
            {
                AnyModulMfc modul = ModulesMfc.Values[i];
                if (modul == null || !modul.IsActive || (modul.ConnectionObject != null && !modul.ConnectionObject.IsActive))
                {
                    continue;
                }
                try
                {
                    modul.Initialize();
                }
                catch (Exception ex)
                {
                    MsgMfc.SendExceptionMessage(this, "InitializeIndexComPorts " + modul.ID.ToString(), ex);
                }
            }
            _modulesInitialized = true;
        }

        /// <summary>
        /// Disconnects but keeps the ports, so the framework's check can reconnect them.
        /// </summary>
        public void DisconnectComPorts()
        {
            for (int i = 0; i < ComPorts.Count; i++)
            {
                try
                {
                    ComPorts[i].Disconnect();
                }
                catch (Exception ex)
                {
                    LogMfc.DebugExc("DisconnectComPorts", ex);
                }
            }
        }

        public void HandleBertCommunication()
        {
            LEDReder.SetState(LEDBERT.Schema, true);
            LEDReder.SetState(LEDBERT.IsOnline, IsOnline);
        }

        public AnyModulMfc FindModul(ulong address)
        {
            return ModulesMfc.FindAddress(address);
        }

        /// <summary>
        /// Keeps the type and settings a port found on the module in the configuration saved to flash.
        /// </summary>
        public void SetModuleType(AnyModulMfc modul)
        {
            UpdateConfiguration();
            FlashConfigPack.Enqueue(new ConfigItem(0, ConfigProperties.SchemaConfiguration, Serializer.Serialize(Configuration), ControlSystemGuid, ushort.MaxValue));
            SaveFlashConfigPack = true;
        }

        #endregion

        #region Ports

        /// <summary>
        /// Registers a port where it is served: module ports with their interface's polling (the
        /// fast list where the interface polls only that),
        /// polled logic ports with the schema queue, NetRcv and bus slave ports by name/register.
        /// </summary>
        public void AddPort(PortBaseMfc port)
        {
            BasicPortBaseMfc basicPort = port as BasicPortBaseMfc;
            if (basicPort != null)
            {
                if (basicPort.Modul == null || basicPort.Modul.ConnectionObject == null)
                {
                    return;
                }
                CommunicationInterface ci = basicPort.Modul.ConnectionObject;
                if (port is ITimedGetValue)
                {
                    (ci.PollsFastOnly ? ci.FastInputPorts : ci.InputPorts).AddInput(port);
                }
                if (port is IOutputPort)
                {
                    ci.OutputPorts.AddPort(port);
                }
                return;
            }
            if (port is ITimedGetValue)
            {
                _timedPorts.AddInput(port);
            }
            if (port is NetRcvPortMfc)
            {
                NetRcvPorts.AddPort(port);
            }
            if (port is BusSlaveRcvPortMfc)
            {
                BusSlaveRcvPorts.Add((BusSlaveRcvPortMfc)port);
            }
        }

        public void RemovePort(PortBaseMfc port)
        {
            BasicPortBaseMfc basicPort = port as BasicPortBaseMfc;
            if (basicPort != null && basicPort.Modul != null && basicPort.Modul.ConnectionObject != null)
            {
                basicPort.Modul.ConnectionObject.InputPorts.Remove(port);
                basicPort.Modul.ConnectionObject.OutputPorts.Remove(port);
                basicPort.Modul.ConnectionObject.FastInputPorts.Remove(port);
            }
            _timedPorts.Remove(port);
            NetRcvPorts.Remove(port);
            if (port is BusSlaveRcvPortMfc)
            {
                BusSlaveRcvPorts.Remove((BusSlaveRcvPortMfc)port);
            }
        }

        /// <summary>
        /// Plugin object: an instance of the loaded type whose Guid matches, made once.
        /// </summary>
        public object GetInstance(Guid instanceGuid)
        {
            lock (_instances)
            {
                object instance;
                if (_instances.TryGetValue(instanceGuid, out instance))
                {
                    return instance;
                }
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        foreach (Type type in assembly.GetTypes())
                        {
                            if (type.GUID == instanceGuid && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
                            {
                                instance = Activator.CreateInstance(type);
                                break;
                            }
                        }
                    }
                    catch (ReflectionTypeLoadException)
                    {
                    }
                    if (instance != null)
                    {
                        break;
                    }
                }
                _instances[instanceGuid] = instance;
                return instance;
            }
        }

        private PortConnector FindConnector(string fbGuid, ushort fbAddress, byte conId)
        {
            FunctionBlockMfc fb = FunctionBlock.FindFBGuid(fbGuid);
            return fb == null ? null : fb.FindPortConnector(fbAddress, conId);
        }

        #endregion

        #region Zeit

        public void ChangeTime(DateTime dateTime)
        {
            if (BeforeChangeTime != null)
            {
                BeforeChangeTime(this);
            }
            SetOsTime(dateTime);
            if (AfterChangeTime != null)
            {
                AfterChangeTime(this);
            }
        }

        /// <summary>
        /// Sets the clock of the operating system.
        /// </summary>
        public static void SetOsTime(DateTime date)
        {
            if (date.Kind == DateTimeKind.Utc)
            {
                date = date.ToLocalTime();
            }
            try
            {
                using (Process process = Process.Start("date", "-s \"" + date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\""))
                {
                    process.WaitForExit(10000);
                }
                LogMfc.Debug("SetOsTime " + date.ToString());
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc("SetOsTime", ex);
            }
        }

        #endregion

        #region Konfiguration

        /// <summary>
        /// Applies a config pack from a client or the cloud. Items addressed to ControlSystemGuid
        /// are schema settings, the others go to a block (address 65535), a port (connector 255)
        /// or a connector. Returns true when something the flash keeps was changed.
        /// </summary>
        public bool LoadConfigPack(ConfigPack configPack, ref bool trace, ref bool restart, ref byte[] schema, ref byte[] xcell, ref bool reboot, ref bool activateModbusSlave)
        {
            bool save = false;
            for (int i = 0; i < configPack.Count; i++)
            {
                ConfigItem item = configPack.Peek(i);
                try
                {
                    if (item.FBGuid == ControlSystemGuid)
                    {
                        save |= LoadSchemaItem(item, ref trace, ref restart, ref schema, ref xcell, ref reboot, ref activateModbusSlave);
                    }
                    else
                    {
                        save |= LoadFBItem(item, false, false, item.GetTimeTicks(configPack.StartTicks));
                    }
                }
                catch (Exception ex)
                {
                    MsgMfc.SendExceptionMessage(this, "LoadConfigPack " + item.Property.ToString(), ex);
                }
            }
            return save;
        }

        /// <summary>
        /// Applies the pack read from flash; port configurations are skipped with ignorePortConfigs.
        /// </summary>
        public void LoadFlashConfigPack(ConfigPack pack, bool ignorePortConfigs)
        {
            bool trace = false, restart = false, reboot = false, slave = false;
            byte[] schema = null, xcell = null;
            for (int i = 0; i < pack.Count; i++)
            {
                ConfigItem item = pack.Peek(i);
                try
                {
                    if (item.FBGuid == ControlSystemGuid)
                    {
                        LoadSchemaItem(item, ref trace, ref restart, ref schema, ref xcell, ref reboot, ref slave);
                    }
                    else if (!LoadFBItem(item, true, ignorePortConfigs, item.GetTimeTicks(pack.StartTicks)))
                    {
                        continue;
                    }
                    FlashConfigPack.Enqueue(new ConfigItem(item), item.GetTimeTicks(pack.StartTicks));
                }
                catch (Exception ex)
                {
                    MsgMfc.SendExceptionMessage(this, "LoadFlashConfigPack " + item.Property.ToString(), ex);
                }
            }
        }

        private T Value<T>(ConfigItem item)
        {
            return (T)Serializer.DeSerialize(item.Value, typeof(T));
        }

        private bool LoadSchemaItem(ConfigItem item, ref bool trace, ref bool restart, ref byte[] schema, ref byte[] xcell, ref bool reboot, ref bool activateModbusSlave)
        {
            switch (item.Property)
            {
                case ConfigProperties.ClientHostname:
                    ClientHostname = Value<string>(item) ?? string.Empty;
                    break;
                case ConfigProperties.ClientPort:
                    ClientPort = Value<ushort>(item);
                    break;
                case ConfigProperties.ClientRequestInterval:
                    ClientRequestInterval = Value<uint>(item);
                    break;
                case ConfigProperties.ErrorLimit:
                    ErrorLimit = Value<ushort>(item);
                    break;
                case ConfigProperties.ReactivateInterval:
                    ReactivateInterval = Value<uint>(item);
                    break;
                case ConfigProperties.ActivateNtp:
                    ActivateNtp = Value<bool>(item);
                    break;
                case ConfigProperties.SendHistory2Online:
                    SendHistory2Online = Value<bool>(item);
                    break;
                case ConfigProperties.SendMessage2Offline:
                    SendMessage2Offline = Value<bool>(item);
                    break;
                case ConfigProperties.SendMessage2Online:
                    SendMessage2Online = Value<bool>(item);
                    break;
                case ConfigProperties.SendVisual2Online:
                    SendVisual2Online = Value<bool>(item);
                    break;
                case ConfigProperties.Trace:
                    Trace = Value<bool>(item);
                    break;
                case ConfigProperties.TraceComPort:
                    TraceComPort = Value<bool>(item);
                    foreach (IComPortMfc comPort in ComPorts)
                    {
                        comPort.Trace = TraceComPort;
                    }
                    break;
                case ConfigProperties.TraceQueues:
                    TraceQueues = Value<bool>(item);
                    CommandQueue.Trace = TraceQueues;
                    break;
                case ConfigProperties.BusSlaveComPort:
                    BusSlaveComPort = Value<string>(item) ?? string.Empty;
                    activateModbusSlave = true;
                    break;
                case ConfigProperties.BusSlaveAddress:
                    ModbusSlaveAddress = Value<ulong>(item);
                    activateModbusSlave = true;
                    break;
                case ConfigProperties.BusSlaveBaudRate:
                    BusSlaveBaudRate = Value<uint>(item);
                    activateModbusSlave = true;
                    break;
                case ConfigProperties.Latitude:
                    Latitude = Value<double>(item);
                    break;
                case ConfigProperties.Longitude:
                    Longitude = Value<double>(item);
                    break;
                case ConfigProperties.TimeZone:
                    SchemaTimeZone = TimeZoneInfo.FindSystemTimeZoneById(Value<string>(item));
                    break;
                case ConfigProperties.SchemaConfiguration:
                    SchemaConfiguration configuration = new SchemaConfiguration();
                    Serializer.DeSerialize(item.Value, configuration);
                    Configuration = configuration;
                    ApplyConfiguration();
                    break;
                // Actions, not settings: nothing of them is kept in flash.
                case ConfigProperties.TraceNetwork:
                    trace = Value<bool>(item);
                    return false;
                case ConfigProperties.Time:
                    ChangeTime(Value<DateTime>(item));
                    return false;
                case ConfigProperties.SchemaMF:
                    schema = item.Value;
                    return false;
                case ConfigProperties.SchemaRSS:
                    xcell = item.Value;
                    return false;
                case ConfigProperties.Visualization:
                    MsgMfc.SendResult(this, ModulIO.SaveVisualization(item.Value));
                    return false;
                case ConfigProperties.Firmware:
                    MsgMfc.SendResult(this, ModulIO.SaveFirmware(item.Value));
                    restart = true;
                    return false;
                case ConfigProperties.Restart:
                    restart = true;
                    reboot = true;
                    return false;
                case ConfigProperties.KeepConfig:
                    GlobalsMfc.KeepConfig = true;
                    return false;
                case ConfigProperties.RemoteRequest:
                    SendFullVisualizationPack = true;
                    return false;
                default:
                    MsgMfc.SendMessage(this, SystemMessageId.ConfigPackLoaderInvalidProperty, item.Property.ToString());
                    return false;
            }
            FlashConfigPack.Enqueue(new ConfigItem(item));
            return true;
        }

        private bool LoadFBItem(ConfigItem item, bool fromFlash, bool ignorePortConfigs, long ticks)
        {
            FunctionBlockMfc fb = FunctionBlock.FindFBGuid(item.FBGuid);
            if (fb == null)
            {
                MsgMfc.SendMessage(this, SystemMessageId.ConfigPackLoaderFBNotFound, item.FBGuid);
                return false;
            }
            if (item.FBAddress == ushort.MaxValue)
            {
                switch (item.Property)
                {
                    case ConfigProperties.FreigabeExt:
                        fb.FreigabeExt = Value<bool>(item);
                        break;
                    case ConfigProperties.Modus:
                        fb.Modus = Value<byte>(item);
                        break;
                    case ConfigProperties.Trace:
                        fb.Trace = Value<bool>(item);
                        return false;
                    default:
                        MsgMfc.SendMessage(this, SystemMessageId.ConfigPackLoaderInvalidProperty, item.Property.ToString());
                        return false;
                }
                return KeepForFlash(item, fromFlash);
            }
            PortBaseMfc port = fb.FindFBAddress(item.FBAddress);
            if (port == null)
            {
                MsgMfc.SendMessage(this, SystemMessageId.ConfigPackLoaderPortNotFound, fb.Name, item.FBAddress.ToString());
                return false;
            }
            if (item.ConnectorID == byte.MaxValue)
            {
                switch (item.Property)
                {
                    case ConfigProperties.FreigabeExt:
                        port.FreigabeExt = Value<bool>(item);
                        break;
                    case ConfigProperties.ConfigType:
                        port.ConfigType = Value<byte>(item);
                        break;
                    case ConfigProperties.Modus:
                        port.SetCurrentPortMode(Value<byte>(item));
                        break;
                    case ConfigProperties.GetValueInterval:
                        port.GetValueInterval = Value<uint>(item);
                        break;
                    case ConfigProperties.PortConfig:
                    case ConfigProperties.NetSndConfig:
                        if (ignorePortConfigs)
                        {
                            return false;
                        }
                        port.LoadConfig(item.Value);
                        break;
                    case ConfigProperties.Trace:
                        port.Trace = Value<bool>(item);
                        return false;
                    default:
                        MsgMfc.SendMessage(this, SystemMessageId.ConfigPackLoaderInvalidProperty, item.Property.ToString());
                        return false;
                }
                return KeepForFlash(item, fromFlash);
            }
            PortConnector connector = port.FindConnector(item.ConnectorID);
            if (connector == null)
            {
                MsgMfc.SendMessage(this, SystemMessageId.ConfigPackLoaderConnectorNotFound, port.Name, item.ConnectorID.ToString());
                return false;
            }
            switch (item.Property)
            {
                case ConfigProperties.Value:
                    DoubleN value = Value<DoubleN>(item);
                    if (!fromFlash)
                    {
                        connector.Value = value;
                    }
                    else if (item.Modus == fb.Modus)
                    {
                        connector.SetValueFromFlash(value, ticks);
                    }
                    else if (item.Modus < connector.GetModusCount)
                    {
                        PortConnectorValues modeValues = connector.GetModusValue(item.Modus);
                        modeValues.Value = value;
                        modeValues.IsModeActive = true;
                    }
                    return fromFlash;
                case ConfigProperties.GetHistoryInterval1:
                    connector.SetHistoryIntervalFromFlash(Value<uint>(item));
                    break;
                case ConfigProperties.Send2Flash:
                    connector.Send2Flash = Value<bool>(item);
                    break;
                default:
                    MsgMfc.SendMessage(this, SystemMessageId.ConfigPackLoaderInvalidProperty, item.Property.ToString());
                    return false;
            }
            return KeepForFlash(item, fromFlash);
        }

        /// <summary>
        /// An applied setting is kept for flash unless it came from there.
        /// </summary>
        private bool KeepForFlash(ConfigItem item, bool fromFlash)
        {
            if (!fromFlash)
            {
                FlashConfigPack.Enqueue(new ConfigItem(item));
            }
            return true;
        }

        /// <summary>
        /// Schema settings and all flash values, for a client that asks for the configuration.
        /// </summary>
        public void GetAllFlashData(ConfigPack pack)
        {
            FunctionBlock.GetAllFlashData(pack);
            AddSchemaConfigItem(pack, ConfigProperties.ClientHostname, Serializer.SerializeString(ClientHostname));
            AddSchemaConfigItem(pack, ConfigProperties.ClientPort, Serializer.SerializeUshort(ClientPort));
            AddSchemaConfigItem(pack, ConfigProperties.ClientRequestInterval, Serializer.SerializeUint(ClientRequestInterval));
            AddSchemaConfigItem(pack, ConfigProperties.ErrorLimit, Serializer.SerializeUshort(ErrorLimit));
            AddSchemaConfigItem(pack, ConfigProperties.ReactivateInterval, Serializer.SerializeUint(ReactivateInterval));
            AddSchemaConfigItem(pack, ConfigProperties.ActivateNtp, Serializer.SerializeBool(ActivateNtp));
            AddSchemaConfigItem(pack, ConfigProperties.SendHistory2Online, Serializer.SerializeBool(SendHistory2Online));
            AddSchemaConfigItem(pack, ConfigProperties.SendMessage2Online, Serializer.SerializeBool(SendMessage2Online));
            AddSchemaConfigItem(pack, ConfigProperties.SendVisual2Online, Serializer.SerializeBool(SendVisual2Online));
            AddSchemaConfigItem(pack, ConfigProperties.BusSlaveComPort, Serializer.SerializeString(BusSlaveComPort));
            AddSchemaConfigItem(pack, ConfigProperties.BusSlaveAddress, Serializer.SerializeUlong(ModbusSlaveAddress));
            AddSchemaConfigItem(pack, ConfigProperties.BusSlaveBaudRate, Serializer.SerializeUint(BusSlaveBaudRate));
            UpdateConfiguration();
            pack.SchemaConfiguration = Configuration;
        }

        private void AddSchemaConfigItem(ConfigPack pack, ConfigProperties property, byte[] value)
        {
            pack.Enqueue(new ConfigItem(0, property, value, ControlSystemGuid, ushort.MaxValue));
        }

        public void PackFlashData()
        {
            FunctionBlock.PackFlashData();
            UpdateConfiguration();
            FlashConfigPack.SchemaConfiguration = Configuration;
        }

        /// <summary>
        /// Copies the interfaces and modules as they are now into Configuration.
        /// </summary>
        private void UpdateConfiguration()
        {
            Configuration.Interfaces.Clear();
            for (int i = 0; i < Interfaces.Count; i++)
            {
                CommunicationInterface ci = Interfaces.Values[i];
                InterfaceConfiguration iC = new InterfaceConfiguration { ID = ci.ID, IsActive = ci.IsActive, Name = ci.Name };
                foreach (KeyValuePair<byte, object> setting in ci.Settings)
                {
                    iC.Settings[setting.Key] = setting.Value;
                }
                for (int j = 0; j < ModulesMfc.Count; j++)
                {
                    AnyModulMfc modul = ModulesMfc.Values[j];
                    if (modul.ConnectionObject != null && modul.ConnectionObject.ID == ci.ID)
                    {
                        ModulConfiguration mC = new ModulConfiguration { ID = modul.ID, IsActive = modul.IsActive, ModulType = modul.ModulType, Address = modul.Address };
                        foreach (KeyValuePair<byte, object> setting in modul.ExtraList)
                        {
                            mC.Settings[setting.Key] = setting.Value;
                        }
                        iC.Modules.Add(mC);
                    }
                }
                Configuration.Interfaces.Add(iC);
            }
        }

        /// <summary>
        /// Puts the kept interface and module settings back and links the virtual connections.
        /// </summary>
        private void ApplyConfiguration()
        {
            foreach (InterfaceConfiguration iC in Configuration.Interfaces)
            {
                CommunicationInterface ci = Interfaces.FindID(iC.ID);
                if (ci == null)
                {
                    continue;
                }
                ci.IsActive = iC.IsActive;
                foreach (KeyValuePair<byte, object> setting in iC.Settings)
                {
                    ci.Settings[setting.Key] = setting.Value;
                }
                foreach (ModulConfiguration mC in iC.Modules)
                {
                    AnyModulMfc modul = ModulesMfc.FindAddress(mC.ID);
                    if (modul == null)
                    {
                        continue;
                    }
                    modul.IsActive = mC.IsActive;
                    foreach (KeyValuePair<byte, object> setting in mC.Settings)
                    {
                        modul.ExtraList[setting.Key] = setting.Value;
                    }
                }
            }
            for (int i = 0; i < Configuration.VirtualConnections.Count; i++)
            {
                VirtualPortConnectionListItem v = Configuration.VirtualConnections.Values[i];
                PortConnector source = FindConnector(v.SourceFBGuid, v.SourceFBAddress, v.SourceConId);
                PortConnector sink = FindConnector(v.SinkFBGuid, v.SinkFBAddress, v.SinkConId);
                if (source != null && sink != null && !source.VirtualSourceConnections.Contains(sink))
                {
                    source.VirtualSourceConnections.Add(sink);
                }
            }
        }

        #endregion

        #region Visualisierung / Nachrichten / History

        private void AddSchemaDataItems(DataPack pack, SerializeMfc serializer)
        {
            pack.Enqueue(new DataItem(ConfigProperties.ErrorLimit, serializer.SerializeUshort(ErrorLimit), ControlSystemGuid));
            pack.Enqueue(new DataItem(ConfigProperties.TraceComPort, serializer.SerializeBool(TraceComPort), ControlSystemGuid));
            pack.Enqueue(new DataItem(ConfigProperties.TraceQueues, serializer.SerializeBool(TraceQueues), ControlSystemGuid));
            pack.Enqueue(new DataItem(ConfigProperties.Trace, serializer.SerializeBool(Trace), ControlSystemGuid));
            pack.Enqueue(new DataItem(ConfigProperties.ClientRequestInterval, serializer.SerializeUint(ClientRequestInterval), ControlSystemGuid));
            pack.Enqueue(new DataItem(ConfigProperties.ActivateNtp, serializer.SerializeBool(ActivateNtp), ControlSystemGuid));
            pack.Enqueue(new DataItem(ConfigProperties.ClientHostname, serializer.SerializeString(ClientHostname), ControlSystemGuid));
            // From schema number 16 on the clients expect UTC.
            pack.Enqueue(new DataItem(ConfigProperties.Time, serializer.SerializeDateTime(VersionNumber >= 16 ? DateTime.UtcNow : DateTime.Now), ControlSystemGuid));
            pack.Enqueue(new DataItem(ConfigProperties.BusSlaveAddress, serializer.SerializeUlong(ModbusSlaveAddress), ControlSystemGuid));
            pack.Enqueue(new DataItem(ConfigProperties.BusSlaveBaudRate, serializer.SerializeUint(BusSlaveBaudRate), ControlSystemGuid));
            pack.Enqueue(new DataItem(ConfigProperties.BusSlaveComPort, serializer.SerializeString(BusSlaveComPort), ControlSystemGuid));
        }

        /// <summary>
        /// Full snapshot for a local client: schema settings, then every block; with trace the
        /// expert items (trace flags, intervals) follow.
        /// </summary>
        public bool SendVisualizationDataOffline(IProcessDataClient dataClient, bool trace, SerializeMfc serializer, string remoteAddress, bool appOnly)
        {
            DataPack pack = new DataPack(false, 100, ControlSystemGuid, FunctionBlock.Guid);
            AddSchemaDataItems(pack, serializer);
            bool result = FunctionBlock.SendVisualizationDataOfflineNormal(dataClient, serializer, remoteAddress, pack, appOnly);
            if (result && trace && !appOnly)
            {
                result = FunctionBlock.SendVisualizationDataOfflineExpert(dataClient, serializer, remoteAddress, pack);
            }
            if (result)
            {
                result = pack.SendToDataClient(MessageType.VisualizationData, serializer, dataClient, remoteAddress, null);
            }
            return result;
        }

        public bool SendVisualizationDataOnline(IProcessDataClient dataClient, bool trace, SerializeMfc serializer, string remoteAddress)
        {
            DataPack pack = new DataPack(false, 20, ControlSystemGuid, FunctionBlock.Guid);
            AddSchemaDataItems(pack, serializer);
            if (!pack.SendToDataClient(MessageType.VisualizationData, serializer, dataClient, remoteAddress, null))
            {
                return false;
            }
            return FunctionBlock.SendVisualizationDataOnline(dataClient, serializer, remoteAddress);
        }

        public void PackHistoryDataOnline()
        {
            FunctionBlock.PackAllHistoryDataOnline();
        }

        public void SendExceptionMessage(string text, Exception exception)
        {
            MsgMfc.SendExceptionMessage(this, text, exception);
        }

        #endregion

        #region ISerializeMfc

        /// <summary>
        /// Order: format byte, schema number, settings, interfaces, modules, function block tree,
        /// the connections of every block (tree order), configuration.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(_serializeVersion);
            serializer.SerializeCount(stream, (uint)VersionNumber);
            stream.Write(serializer.SerializeString(ControlSystemGuid));
            stream.Write(serializer.SerializeBool(IsOnline));
            stream.Write(serializer.SerializeString(ClientHostname));
            stream.Write(serializer.SerializeUshort(ClientPort));
            stream.Write(serializer.SerializeUint(ClientRequestInterval));
            stream.Write(serializer.SerializeBool(SendHistory2Online));
            stream.Write(serializer.SerializeBool(SendMessage2Online));
            stream.Write(serializer.SerializeBool(SendVisual2Online));
            stream.Write(serializer.SerializeUint(MessageRepeatInterval));
            stream.Write(serializer.SerializeUshort(ErrorLimit));
            stream.Write(serializer.SerializeUint(ReactivateInterval));
            stream.Write(serializer.SerializeBool(ActivateNtp));
            stream.Write(serializer.SerializeString(BusSlaveComPort));
            stream.Write(serializer.SerializeUlong(ModbusSlaveAddress));
            stream.Write(serializer.SerializeUint(BusSlaveBaudRate));
            if (_serializeVersion > 5)
            {
                stream.Write(serializer.SerializeDouble(Latitude));
                stream.Write(serializer.SerializeDouble(Longitude));
                stream.Write(serializer.SerializeString(OwmAppId));
                stream.Write(serializer.SerializeString(SchemaTimeZone.Id));
            }
            if (_serializeVersion > 6)
            {
                stream.Write(serializer.SerializeUint(BacnetDeviceId));
                stream.Write(serializer.SerializeUint(BacnetNetworkId));
                stream.Write(serializer.SerializeByteArray(Points));
            }
            serializer.Serialize(stream, Interfaces);
            serializer.Serialize(stream, ModulesMfc);
            serializer.Serialize(stream, FunctionBlock);
            SerializeConnections(serializer, stream, FunctionBlock);
            UpdateConfiguration();
            serializer.Serialize(stream, Configuration);
        }

        private void SerializeConnections(SerializeMfc serializer, Stream stream, FunctionBlockMfc fb)
        {
            fb.SerializePortConnections(serializer, stream);
            for (int i = 0; i < fb.FunctionBlockList.Count; i++)
            {
                SerializeConnections(serializer, stream, fb.FunctionBlockList.Values[i]);
            }
        }

        /// <summary>
        /// Runs with IsLoading set; InterfacesLoaded follows once everything is read.
        /// </summary>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte version = (byte)stream.ReadByte();
            if (version < 5 || version > 7)
            {
                throw new NotSupportedException("SchemaMfc.DeSerialize unknown version " + version.ToString());
            }
            IsLoading = true;
            try
            {
                VersionNumber = (int)serializer.DeSerializeCount(stream);
                LoadedVersionNumber = VersionNumber;
                ControlSystemGuid = serializer.DeSerializeString(stream) ?? string.Empty;
                FunctionBlock.Packs.SetControlSystemGuid(ControlSystemGuid);
                Packs.SetControlSystemGuid(ControlSystemGuid);
                FlashConfigPack.ControlSystemGuid = ControlSystemGuid;
                IsOnline = serializer.DeSerializeBool(stream);
                ClientHostname = serializer.DeSerializeString(stream) ?? string.Empty;
                ClientPort = serializer.DeSerializeUshort(stream);
                ClientRequestInterval = serializer.DeSerializeUint(stream);
                SendHistory2Online = serializer.DeSerializeBool(stream);
                SendMessage2Online = serializer.DeSerializeBool(stream);
                SendVisual2Online = serializer.DeSerializeBool(stream);
                MessageRepeatInterval = serializer.DeSerializeUint(stream);
                ErrorLimit = serializer.DeSerializeUshort(stream);
                ReactivateInterval = serializer.DeSerializeUint(stream);
                ActivateNtp = serializer.DeSerializeBool(stream);
                BusSlaveComPort = serializer.DeSerializeString(stream) ?? string.Empty;
                ModbusSlaveAddress = serializer.DeSerializeULong(stream);
                BusSlaveBaudRate = serializer.DeSerializeUint(stream);
                if (version > 5)
                {
                    Latitude = serializer.DeSerializeDouble(stream);
                    Longitude = serializer.DeSerializeDouble(stream);
                    OwmAppId = serializer.DeSerializeString(stream) ?? string.Empty;
                    string timeZone = serializer.DeSerializeString(stream);
                    try
                    {
                        SchemaTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
                    }
                    catch (Exception)
                    {
                        SchemaTimeZone = TimeZoneInfo.Local;
                    }
                }
                if (version > 6)
                {
                    BacnetDeviceId = serializer.DeSerializeUint(stream);
                    BacnetNetworkId = serializer.DeSerializeUint(stream);
                    Points = serializer.DeSerializeByteArray(stream) ?? new byte[0];
                }
                serializer.DeSerialize(stream, Interfaces);
                serializer.DeSerialize(stream, ModulesMfc);
                serializer.DeSerialize(stream, FunctionBlock);
                DeserializeConnections(serializer, stream, FunctionBlock);
                SchemaConfiguration configuration = new SchemaConfiguration();
                serializer.DeSerialize(stream, configuration);
                if (!LoadConfigurationFromFlash || Configuration == null)
                {
                    Configuration = configuration;
                }
                ApplyConfiguration();
            }
            finally
            {
                IsLoading = false;
            }
            if (InterfacesLoaded != null)
            {
                InterfacesLoaded(this);
            }
        }

        private void DeserializeConnections(SerializeMfc serializer, Stream stream, FunctionBlockMfc fb)
        {
            fb.DeserializePortConnections(serializer, stream);
            for (int i = 0; i < fb.FunctionBlockList.Count; i++)
            {
                DeserializeConnections(serializer, stream, fb.FunctionBlockList.Values[i]);
            }
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            Stop();
            foreach (IComPortMfc comPort in ComPorts)
            {
                if (comPort is IDisposable)
                {
                    ((IDisposable)comPort).Dispose();
                }
            }
            ComPorts.Clear();
            if (ModbusSlave != null)
            {
                ModbusSlave.Dispose();
                ModbusSlave = null;
            }
            if (FunctionBlock != null)
            {
                FunctionBlock.Dispose();
            }
            for (int i = 0; i < Interfaces.Count; i++)
            {
                Interfaces.Values[i].Dispose();
            }
            Interfaces.Dispose();
            ModulesMfc.Dispose();
            NetSendClients.Dispose();
            BusSlaveRcvPorts.Clear();
            CommandQueue.Dispose();
            Packs.Dispose();
        }

        #endregion
    }
}
