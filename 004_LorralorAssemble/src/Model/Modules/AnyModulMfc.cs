/*
 * Holds one hardware module of a schema: its address, type, firmware, interface reference, ports,
 * option dictionaries and a versioned binary form. Ports live in PortListMfc and are registered
 * with the owning SchemaMfc; assigning ConnectionObject unregisters them before the swap and
 * re-registers them after it. Serialize writes a leading version byte chosen by
 * SetSerializeCompatiblity and appends sections only for higher versions. DeSerialize reads that
 * byte, rebuilds or looks up the module's interface in the schema, and records the format so
 * SetCompatibilitySettings can later fill the fields that older formats lacked. ID combines the
 * address, the interface ID and sometimes a port into one number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lorralor.Assemble.Model;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Modules
{
    public class AnyModulMfc : IDisposable, ISerializeMfc
    {
        #region Private Fields
        /// <summary>
        /// Newest format, written by default and the highest version DeSerialize accepts. The
        /// Serialize sections above version 5 and DeSerialize case 6 must change together with it.
        /// </summary>
        private const byte _CurrentDataVersion = 6;
        /// <summary>
        /// New modules start active. Only formats 5 and 6 carry this flag, so modules read from
        /// older formats stay true.
        /// </summary>
        private bool _IsActive = true;
        /// <summary>
        /// Keyed by setting type. After deserialization every value is a string, while ID may
        /// insert a ushort, so readers convert rather than cast.
        /// </summary>
        private Dictionary<CustomSettingsType, object> _Settings = new Dictionary<CustomSettingsType, object>();
        private Dictionary<byte, object> _ExtraList = new Dictionary<byte, object>(); // Zusatzoptionen welche bei besonderen/neuen Modulen serialisiert werden

        [Obsolete("Nicht mehr für neue Settings verwenden! Nur mehr aus Kompatibilitätsgründen vorhanden!")]
        public string Custom1 = string.Empty;
        [Obsolete("Nicht mehr für neue Settings verwenden! Nur mehr aus Kompatibilitätsgründen vorhanden!")]
        public string Custom2 = string.Empty;

        private HWSeries _HWSeries;
        private ModulSettings _Options;
        private int _PinCount;

        /// <summary>
        /// Ports owned by this module. The ConnectionObject setter and RemovePort keep the schema's
        /// port registrations in step with this list.
        /// </summary>
        public Lorralor.Assemble.Model.Ports.PortBaseMfcList PortListMfc = new Lorralor.Assemble.Model.Ports.PortBaseMfcList();

        private ulong _Address = 0UL;
        private CommunicationInterface _ComInterfaceIs = null;
        /// <summary>
        /// Version byte that Serialize writes, and which decides the sections it emits. It holds
        /// the current format until SetSerializeCompatiblity lowers it.
        /// </summary>
        private byte _SerializeVersionToUse = _CurrentDataVersion;
        public ushort ModulType = 0;
        public ushort FirmwareID = 0;
        public object Parameter = null;
        public int CommID;
        private IComPortMfc _ComPort = null;
        private SchemaMfc _Schema = null;
        /// <summary>
        /// Format byte of the last DeSerialize call, or 0 if there was none.
        /// SetCompatibilitySettings treats anything below 6, including 0, as lacking pin count,
        /// hardware series, options and settings.
        /// </summary>
        private byte _DeserializeVersion = 0;
        #endregion

        #region Construction
        public AnyModulMfc(SchemaMfc schema)
        {
            this._Schema = schema;
            // Assigned through the field rather than the property, so no ports are registered with
            // the schema here and ConnectionObject is never null before deserialization.
            this._ComInterfaceIs = new CommunicationInterface(_Schema);
        }

        #endregion

        #region Public Methods
        public bool IsActive
        {
            get { return this._IsActive; }
            set { this._IsActive = value; }
        }

        /// <summary>
        /// Erweiterte Einstellungsmöglichkeiten für das Modul: nicht direkt an der Datenbank abzulegende Infos
        /// </summary>
        public Dictionary<CustomSettingsType, object> Settings
        {
            get { return _Settings; }
        }
        /// <summary>
        /// Erweiterte Einstellungsmöglichkeiten für das Modul: nicht direkt an der Datenbank abzulegende Infos
        /// </summary>
        public Dictionary<byte, object> ExtraList
        {
            get { return _ExtraList; }
        }

        /// <summary>
        /// Die verwendete Hardware Technologie
        /// </summary>
        public HWSeries HWSerie
        {
            get { return _HWSeries; }
            set { _HWSeries = value; }
        }

        /// <summary>
        /// Weiter Einstellungen für das Modul
        /// </summary>
        public ModulSettings Options
        {
            get { return _Options; }
            set { _Options = value; }
        }

        /// <summary>
        /// Anzahl Pins/IOs
        /// </summary>
        public int PinCount
        {
            get { return _PinCount; }
            set { _PinCount = value; }
        }

        /// <summary>
        /// ID des Moduls...Kennlichkeit auf der Schnittstelle
        /// </summary>
        public ulong ID
        {
            // Three rules are checked in order. Type 1 yields a fixed constant. Type 98, and
            // Oblerio750 modules with Custom1 set, join decimal digits. Everything else uses
            // arithmetic.
            get
            {

                if (ModulType == 1)
                {
                    return 6553565535UL;
                }
                if (ModulType == 98)
                {

                    int port = 47808;
                    {
                        // Getter side effect: if no IP_Port setting exists, one is added from
                        // Custom1 as a string or as the ushort 47808. The Settings dictionary can
                        // therefore grow just by reading ID.
                        if (!Settings.ContainsKey(CustomSettingsType.IP_Port))
                        {
                            if (!string.IsNullOrEmpty(Custom1))
                            {
                                Settings.Add(CustomSettingsType.IP_Port, Custom1);
                            }
                            else Settings.Add(CustomSettingsType.IP_Port, (ushort)47808);
                        }
                        // Convert.ToUInt16 accepts both the string and the ushort form. A Custom1
                        // that is not a number from 0 to 65535 makes this throw.
                        port = Convert.ToUInt16(Settings[CustomSettingsType.IP_Port]);
                    }
                    // Decimal digits are joined, not added: Address 12, port 47808 and interface
                    // ID 3 give "12478083" and so 12478083. A result beyond the ulong range makes
                    // ToUInt64 throw.
                    return Convert.ToUInt64(string.Format("{0}{1}{2}", Address, port, ConnectionObject.ID));
                }



                if (HWSerie == HWSeries.Oblerio750)
                {
                    if (!string.IsNullOrEmpty(Custom1))
                    {
                        // Custom1 is inserted verbatim between the address and the interface ID,
                        // so it must consist only of digits for the parse to succeed.
                        return Convert.ToUInt64(string.Format("{0}{1}{2}", Address, Custom1, ConnectionObject.ID));
                    }

                }
                // Example: Address 5 with interface ID 3 gives 5 * 100000 + 3 = 500003.
                return Address * 100000 + ConnectionObject.ID;
            }
        }

        /// <summary>
        /// Modul-Adresse auf dem Richtgerät
        /// </summary>
        public ulong Address
        {
            get { return this._Address; }
            set { this._Address = value; }
        }

        /// <summary>
        /// Die verwendete Schnittstelle (z.B somfy, kNX ip)
        /// </summary>
        public CommunicationInterface ConnectionObject
        {
            get { return _ComInterfaceIs; }
            set
            {
                // Every non-null port is removed from the schema before the swap and added again
                // after it. Even reassigning the same interface re-registers the ports, and with
                // no ports both calls do nothing.
                removeEventHandlers();
                this._ComInterfaceIs = value;
                addEventHandlers();
            }
        }

        /// <summary>
        /// Registers each non-null port with the owning schema through SchemaMfc.AddPort; it does
        /// not touch any events.
        /// </summary>
        private void addEventHandlers()
        {
            for (int i = 0; i < this.PortListMfc.Count; i++)
            {
                PortBaseMfc pi = PortListMfc.Values[i];
                if (pi != null)
                {
                    Schema.AddPort(pi);
                }
            }
        }
        /// <summary>
        /// Counterpart of addEventHandlers: unregisters each non-null port from the owning schema.
        /// </summary>
        private void removeEventHandlers()
        {
            for (int i = 0; i < this.PortListMfc.Count; i++)
            {
                PortBaseMfc pi = PortListMfc.Values[i];
                if (pi != null)
                {
                    Schema.RemovePort(pi);
                }
            }
        }

        /// <summary>
        /// Die verwendete Schnittstelle (z.B somfy, kNX ip)
        /// </summary>
        public IComPortMfc ComPort
        {
            get { return this._ComPort; }
            set { this._ComPort = value; }
        }

        /// <summary>
        /// Gibt das Schema zurück, zu doem das Modul gehört
        /// </summary>
        public SchemaMfc Schema
        {
            get { return _Schema; }
        }

        public void AddPort(PortBaseMfc port)
        {
            // ushort.MaxValue marks a port without a module address. Such a port gets the value
            // PortListMfc.GetNextMAddress returns before it is added, while ports that already
            // carry an address keep it.
            if (port.MAddress == ushort.MaxValue)
            {
                port.MAddress = this.GetNextMAddress();
            }
            PortListMfc.AddM(port);
        }

        public void RemovePort(PortBaseMfc port)
        {
            // The schema registration is dropped first, then the port leaves the list. With no
            // schema, only the list changes.
            if (this.Schema != null)
            {
                this.Schema.RemovePort(port);
            }
            PortListMfc.Remove(port);
        }

        public PortBaseMfc FindMAddress(int iMAddress)
        {
            return PortListMfc.FindMAddress(iMAddress);
        }

        public bool HasPortAssigned(PortBaseMfc port)
        {
            for (int i = 0; i < this.PortListMfc.Count; i++)
            {
                // Compares by reference, so an equal but distinct port object does not count as
                // assigned.
                if (object.ReferenceEquals(this.PortListMfc.Values[i], port))
                {
                    return true;
                }
            }
            return false;
        }

        public virtual void Clear()
        {
            this.PortListMfc.Clear();
        }

        public ushort GetNextMAddress()
        {
            return this.PortListMfc.GetNextMAddress();
        }
        /// <summary>
        /// Parameterblock des Moduls für die Steuerung als Hex-Text (zwei Zeichen je Byte): Byte n ist der Wert von ExtraList[n], fehlende Bytes sind 0.
        /// </summary>
        public string GetControllerIniString(bool trace)
        {
            System.Text.StringBuilder ini = new System.Text.StringBuilder();
            // The byte count is the highest key plus one, so gaps become "00": ExtraList {0:"5",
            // 2:"255"} gives three bytes and the text "0500FF". An empty list gives an empty
            // string.
            int count = ExtraList.Count == 0 ? 0 : ExtraList.Keys.Max() + 1;
            for (int i = 0; i < count; i++)
            {
                object value;
                // Values are strings after deserialization, so Convert.ToByte parses them. A
                // non-numeric value, or one outside 0 to 255, throws.
                ini.Append(ExtraList.TryGetValue((byte)i, out value) ? Convert.ToByte(value).ToString("X2") : "00");
            }
            if (trace)
            {
                MsgMfc.SendTraceMessage(this, "ControllerIni " + Address + ": " + ini);
            }
            return ini.ToString();
        }
        public void Initialize()
        {
            // The current ComPort is kept only if its connect info name contains "AnyModul".
            // Otherwise it is replaced by the schema's com port whose connect info ID equals the
            // interface ID, before the module is handed to it.
            if (ComPort == null || ComPort.ConnectInfo == null || !(ComPort.ConnectInfo.Name.Contains("AnyModul")))
            {
                ComPort = Schema.ComPorts.Find(c => c.ConnectInfo.ID == this.ConnectionObject.ID);
            }
            ComPort.InitializeModul(this);
        }
        public void UnInitialize()
        {
            if (ComPort == null || ComPort.ConnectInfo == null || !(ComPort.ConnectInfo.Name.Contains("AnyModul")))
            {
                // Same lookup as in Initialize, done before the module is handed to the port for
                // uninitialization.
                ComPort = Schema.ComPorts.Find(c => c.ConnectInfo.ID == this.ConnectionObject.ID);
            }
            ComPort.UnInitializeModul(this);
        }
        #endregion

        public virtual void Dispose()
        {
            // Disposes the port list and drops the schema and com port references. The stream-only
            // Serialize and DeSerialize overloads use the schema's serializer, so they must run
            // before this.
            this.PortListMfc.Dispose();
            _Schema = null;
            _ComPort = null;
        }

        public void Serialize(Stream stream)
        {
            // Uses the owning schema's serializer, so the schema must be set.
            this.Serialize(_Schema.Serializer, stream);
        }
        public void DeSerialize(Stream stream)
        {
            this.DeSerialize(_Schema.Serializer, stream);
        }
        public void SetSerializeCompatiblity(SerializeVersion version)
        {
            // Maps a target product version to the format byte to write: V312 gives 2, V32x gives
            // 3, V33x and V400 give 4, V410 to V502 give 5, V510 gives 6, and anything else gives
            // the current format. It takes effect only if called before Serialize.
            switch (version)
            {
                case SerializeVersion.V312:
                    this._SerializeVersionToUse = 2;
                    break;
                case SerializeVersion.V32x:
                    this._SerializeVersionToUse = 3;
                    break;
                case SerializeVersion.V33x:
                case SerializeVersion.V400:
                    this._SerializeVersionToUse = 4;
                    break;
                case SerializeVersion.V410:
                case SerializeVersion.V420:
                case SerializeVersion.V500:
                case SerializeVersion.V501:
                case SerializeVersion.V502:
                    this._SerializeVersionToUse = 5;
                    break;
                case SerializeVersion.V510:
                    this._SerializeVersionToUse = 6;
                    break;
                default:
                    this._SerializeVersionToUse = _CurrentDataVersion;
                    break;
            }
        }
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // Every later section depends on this byte. DeSerialize reads it first and picks its
            // case from it.
            stream.WriteByte(_SerializeVersionToUse);

            // Formats below 3 store the address as a 16-bit count, so higher bits are cut: address
            // 70000 is written as 4464.
            if (this._SerializeVersionToUse < 3)
            {
                ushort iAdress = (ushort)Address;
                serializer.SerializeCount(stream, iAdress);
            }
            else
            {
                stream.Write(serializer.SerializeUlong(this.Address));
            }


            serializer.SerializeCount(stream, ModulType);

            serializer.SerializeCount(stream, FirmwareID);

            // Format 2 stores the interface as one legacy string instead of an ID: "FTS" for
            // Torvonix, "M-BUS" for MBus and the IP setting for KNXIP. Any other type, or an
            // exception while reading the interface, leaves an empty string.
            if (this._SerializeVersionToUse == 2)
            {
                string sComDataOld = string.Empty;
                try
                {
                    if (ConnectionObject.Type == CommunicationInterfaceTypes.Torvonix)
                    {
                        sComDataOld = "FTS";
                    }
                    else if (ConnectionObject.Type == CommunicationInterfaceTypes.MBus)
                    {
                        sComDataOld = "M-BUS";
                    }
                    else if (ConnectionObject.Type == CommunicationInterfaceTypes.KNXIP)
                    {
                        sComDataOld = ConnectionObject.GetStringSetting(InterfaceSettingIndex.IP);
                    }


                }
                catch (Exception)
                {

                }
                stream.Write(serializer.SerializeString(sComDataOld));
            }
            else if (this._SerializeVersionToUse > 2)
            {
                // Formats 3 and up write Custom1, Custom2 and the interface ID in the order
                // DeSerializeV3 reads them.
                stream.Write(serializer.SerializeString(Custom1));
                stream.Write(serializer.SerializeString(Custom2));
                serializer.SerializeCount(stream, ConnectionObject.ID);
            }

            if (this._SerializeVersionToUse > 3)
            {
                // Each entry is written as a key byte and a value text, with null written as an
                // empty string. Reading back therefore yields strings, not the original value
                // types.
                stream.Write(serializer.SerializeCount((ushort)ExtraList.Count));
                foreach (var item in ExtraList)
                {
                    stream.Write(serializer.SerializeByte(item.Key));
                    stream.Write(serializer.SerializeString((item.Value == null ? string.Empty : item.Value.ToString())));
                }
            }
            // Format 5 adds the active flag. Format 6 then adds pin count, hardware series,
            // options and the settings dictionary, matching DeSerialize cases 5 and 6.
            if (this._SerializeVersionToUse > 4)
            {
                stream.Write(serializer.SerializeBool(IsActive));
            }
            if (this._SerializeVersionToUse > 5)
            {
                stream.Write(serializer.SerializeInt(PinCount));
                stream.Write(serializer.SerializeUshort((ushort)HWSerie));
                stream.Write(serializer.SerializeUlong((ulong)Options));
                stream.Write(serializer.SerializeCount((ushort)Settings.Count));
                foreach (var item in Settings)
                {
                    stream.Write(serializer.SerializeByte((byte)item.Key));
                    stream.Write(serializer.SerializeString((item.Value == null ? string.Empty : item.Value.ToString())));
                }
            }
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {

            byte version = (byte)stream.ReadByte();
            // The format byte is kept so SetCompatibilitySettings knows which fields this stream
            // could not supply.
            this._DeserializeVersion = version;
            switch (version)
            {
                case 1:
                    // Formats 1 and 2 hold the address as a 16-bit count, so the value read back
                    // is at most 65535.
                    this.Address = (ushort)serializer.DeSerializeCount(stream);
                    this.ModulType = (ushort)serializer.DeSerializeCount(stream);

                    this.FirmwareID = (ushort)serializer.DeSerializeCount(stream);
                    // Format 1 has no interface reference. Type 1 gets a standalone interface with
                    // ID 65535, and every other module is attached to the schema's Torvonix
                    // interface, which is created with COM "0" if absent.
                    if (ModulType == 1)
                    {
                        this.ConnectionObject = new CommunicationInterface(this._Schema);
                        this.ConnectionObject.ID = 65535;
                    }
                    else
                    {
                        CommunicationInterface comTorvonix = this.Schema.Interfaces.FindType(CommunicationInterfaceTypes.Torvonix);
                        if (comTorvonix == null)
                        {
                            comTorvonix = new CommunicationInterface(this._Schema);
                            comTorvonix.Type = CommunicationInterfaceTypes.Torvonix;
                            comTorvonix.AddOrUpdateSetting(InterfaceSettingIndex.COM, "0");
                            this.Schema.Interfaces.Add(comTorvonix);
                        }
                        this.ConnectionObject = comTorvonix;
                    }
                    break;
                case 2:
                    this.Address = (ushort)serializer.DeSerializeCount(stream);
                    this.ModulType = (ushort)serializer.DeSerializeCount(stream);
                    this.FirmwareID = (ushort)serializer.DeSerializeCount(stream);
                    // Legacy interface string, used only to pick or create an interface of the
                    // matching type. If the schema already has an interface of that type, it is
                    // reused and the settings in the string are ignored.
                    string comPortOld = serializer.DeSerializeString(stream);
                    if (ModulType == 1)
                    {
                        this.ConnectionObject = new CommunicationInterface(this._Schema);
                        this.ConnectionObject.ID = 65535;
                    }
                    else if (string.IsNullOrEmpty(comPortOld) || comPortOld == "FTS" || comPortOld == "M-BUS")
                    {
                        // Type 91 with an empty, FTS or M-BUS string goes to the schema's MBus
                        // interface, created with COM "MBUS-NET" if absent. All other types go to
                        // the Torvonix interface, as in format 1.
                        if (ModulType == 91)
                        {
                            CommunicationInterface comMBUSNet = this.Schema.Interfaces.FindType(CommunicationInterfaceTypes.MBus);
                            if (comMBUSNet == null)
                            {
                                comMBUSNet = new CommunicationInterface(this._Schema);
                                comMBUSNet.Type = CommunicationInterfaceTypes.MBus;
                                comMBUSNet.AddOrUpdateSetting(InterfaceSettingIndex.COM, "MBUS-NET");
                                this.Schema.Interfaces.Add(comMBUSNet);
                            }
                            this.ConnectionObject = comMBUSNet;
                        }
                        else
                        {
                            CommunicationInterface comTorvonix = this.Schema.Interfaces.FindType(CommunicationInterfaceTypes.Torvonix);
                            if (comTorvonix == null)
                            {
                                comTorvonix = new CommunicationInterface(this._Schema);
                                comTorvonix.Type = CommunicationInterfaceTypes.Torvonix;
                                comTorvonix.AddOrUpdateSetting(InterfaceSettingIndex.COM, "0");
                                this.Schema.Interfaces.Add(comTorvonix);
                            }
                            this.ConnectionObject = comTorvonix;
                        }
                    }
                    else if (comPortOld.Contains(":"))
                    {
                        // The colon test runs before the ESP3 and KNXIP tests, so any string
                        // containing a colon is taken as Modbus RTU.
                        CommunicationInterface comModRTU = this.Schema.Interfaces.FindType(CommunicationInterfaceTypes.ModbusRTU);
                        if (comModRTU == null)
                        {
                            comModRTU = new CommunicationInterface(this._Schema);
                            comModRTU.Type = CommunicationInterfaceTypes.ModbusRTU;
                            // The text before the first colon becomes the COM setting and the rest
                            // becomes the baud rate: "COM3:19200" gives "COM3" and "19200".
                            int iPos = comPortOld.IndexOf(":"); //Com3:150000
                            comModRTU.AddOrUpdateSetting(InterfaceSettingIndex.COM, comPortOld.Substring(0, iPos));
                            comModRTU.AddOrUpdateSetting(InterfaceSettingIndex.BaudRate, comPortOld.Substring(iPos + 1));
                            this.Schema.Interfaces.Add(comModRTU);
                        }
                        this.ConnectionObject = comModRTU;
                    }
                    else if (comPortOld.Contains("ESP3"))
                    {
                        CommunicationInterface comEnocean = this.Schema.Interfaces.FindType(CommunicationInterfaceTypes.EnoceanESP3);
                        if (comEnocean == null)
                        {
                            comEnocean = new CommunicationInterface(this._Schema);
                            comEnocean.Type = CommunicationInterfaceTypes.EnoceanESP3;
                            // The whole legacy string becomes the COM setting of the new EnOcean
                            // interface.
                            comEnocean.AddOrUpdateSetting(InterfaceSettingIndex.COM, comPortOld);
                            this.Schema.Interfaces.Add(comEnocean);
                        }
                        this.ConnectionObject = comEnocean;
                    }
                    else if (comPortOld.Contains("KNXIP"))
                    {
                        CommunicationInterface comKNXIP = this.Schema.Interfaces.FindType(CommunicationInterfaceTypes.KNXIP);
                        if (comKNXIP == null)
                        {

                            comKNXIP = new CommunicationInterface(this._Schema);
                            comKNXIP.Type = CommunicationInterfaceTypes.KNXIP;
                            // The whole legacy string becomes the IP setting of the new KNX IP
                            // interface.
                            comKNXIP.AddOrUpdateSetting(InterfaceSettingIndex.IP, comPortOld);
                            this.Schema.Interfaces.Add(comKNXIP);
                        }
                        this.ConnectionObject = comKNXIP;
                    }
                    // A string that matches none of the tests leaves ConnectionObject unchanged,
                    // which after construction is the module's own fresh interface.
                    break;
                case 3:
                    DeSerializeV3(serializer, stream);
                    break;
                case 4:
                    DeSerializeV3(serializer, stream);
                    ushort iCount = (ushort)serializer.DeSerializeCount(stream);
                    // Format 4 adds the ExtraList after the format-3 fields. The list is replaced,
                    // not merged, and a repeated key keeps its last value.
                    this._ExtraList = new Dictionary<byte, object>();
                    for (int i = 0; i < iCount; i++)
                    {
                        byte key = (byte)stream.ReadByte();
                        string val = serializer.DeSerializeString(stream);
                        if (!this.ExtraList.ContainsKey(key))
                        {
                            this.ExtraList.Add(key, val);
                        }
                        else
                        {
                            this.ExtraList[key] = val;
                        }
                    }
                    break;
                case 5:
                    DeSerializeV3(serializer, stream);
                    iCount = (ushort)serializer.DeSerializeCount(stream);
                    this._ExtraList = new Dictionary<byte, object>();
                    for (int i = 0; i < iCount; i++)
                    {
                        byte key = (byte)stream.ReadByte();
                        string val = serializer.DeSerializeString(stream);
                        if (!this.ExtraList.ContainsKey(key))
                        {
                            this.ExtraList.Add(key, val);
                        }
                        else
                        {
                            this.ExtraList[key] = val;
                        }
                    }
                    // Format 5 appends only the active flag to the format-4 layout.
                    this.IsActive = serializer.DeSerializeBool(stream);
                    break;
                case 6:
                    {
                        // Format 6 extends format 5 with pin count, hardware series, options and
                        // settings, read in the order Serialize writes them.
                        DeSerializeV3(serializer, stream);
                        iCount = (ushort)serializer.DeSerializeCount(stream);
                        this._ExtraList = new Dictionary<byte, object>();
                        for (int i = 0; i < iCount; i++)
                        {
                            byte key = (byte)stream.ReadByte();
                            string val = serializer.DeSerializeString(stream);
                            if (!this.ExtraList.ContainsKey(key))
                            {
                                this.ExtraList.Add(key, val);
                            }
                            else
                            {
                                this.ExtraList[key] = val;
                            }
                        }
                        this.IsActive = serializer.DeSerializeBool(stream);
                        this.PinCount = serializer.DeSerializeInt(stream);
                        this.HWSerie = (HWSeries)serializer.DeSerializeUshort(stream);
                        this.Options = (ModulSettings)serializer.DeSerializeULong(stream);
                        ushort iCountS = (ushort)serializer.DeSerializeCount(stream);
                        // Settings are replaced as a whole. A repeated key keeps its last value,
                        // and every value is a string.
                        this._Settings = new Dictionary<CustomSettingsType, object>();
                        for (int i = 0; i < iCountS; i++)
                        {
                            CustomSettingsType key = (CustomSettingsType)(byte)stream.ReadByte();
                            string val = serializer.DeSerializeString(stream);
                            if (!this.Settings.ContainsKey(key))
                            {
                                this.Settings.Add(key, val);
                            }
                            else
                            {
                                this.Settings[key] = val;
                            }
                        }
                        break;
                    }
                default:
                    // An unknown format byte throws after only the version has been read, so every
                    // field except the recorded version stays unchanged.
                    throw new NotSupportedException("Unbekanntes Datenformat von AnyModul: " + version);
            }
        }

        public void SetCompatibilitySettings(AnyModulMfc modul)
        {
            // Only modules read from a format below 6, or never deserialized, take pin count,
            // hardware series, options and settings from the given module. Modules read from
            // format 6 keep their own values.
            if (this._DeserializeVersion < 6)
            {
                this.PinCount = modul.PinCount;
                this.HWSerie = modul.HWSerie;
                this.Options = modul.Options;
                foreach (var item in modul.Settings)
                {
                    // Dictionary.Add throws if a key is already present. This therefore expects
                    // Settings to hold none of the copied keys, although reading ID beforehand can
                    // add IP_Port.
                    Settings.Add(item.Key, item.Value);
                }
            }
        }
        private void DeSerializeV3(SerializeMfc serializer, Stream stream)
        {
            this.Address = serializer.DeSerializeULong(stream);
            this.ModulType = (ushort)serializer.DeSerializeCount(stream);
            FirmwareID = (ushort)serializer.DeSerializeCount(stream);
            this.Custom1 = serializer.DeSerializeString(stream);
            this.Custom2 = serializer.DeSerializeString(stream);
            // The interface ID is always read to keep the stream position, but it is used only for
            // types other than 1. Type 1 gets a standalone interface with ID 65535.
            ushort iID = (ushort)serializer.DeSerializeCount(stream);
            if (ModulType == 1)
            {
                this.ConnectionObject = new CommunicationInterface(this._Schema);
                this.ConnectionObject.ID = 65535;
            }
            else
            {
                // Looks the interface up among those already in the schema, so the schema's
                // interfaces must be loaded before its modules.
                this.ConnectionObject = this.Schema.Interfaces.FindID(iID);
            }
        }

        private bool fComPort_Compare(IComPortMfc c)
        {
            // Same match as the lambdas in Initialize and UnInitialize: a com port belongs to this
            // module when its connect info ID equals the interface ID.
            return c.ConnectInfo.ID == ConnectionObject.ID;
        }

        private bool fComPort_Compare2(IComPortMfc c)
        {

            // Same condition as fComPort_Compare.
            return c.ConnectInfo.ID == ConnectionObject.ID;
        }
    }
}
