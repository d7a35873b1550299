using System;
using System.IO;
using System.Threading;
using System.Diagnostics;


using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Commands;
using Lorralor.Assemble.Model.Scripts;
using Lorralor.Assemble.Model.Communication.Linux;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Repository;
using Lorralor.Assemble.Model.Building;

using Lorralor.Assemble.Model.Schem;
using Lorralor.Assemble.Model.Import.FromVis4;

using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.BITBase;




namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// Repräsentiert die Konfiguration des LogicPorts als Liste von FilePortConfigs
    /// - je nach dem ob mit NetConfigCreator oder mit Telrerel gearbeitet wird
    /// </summary>
    [ SerializeClass()]
    public class FilePortConfig : ISerializableList
    {
        /// <summary>
        /// Hält die einzelnen FilePortConfigs
        /// </summary>
        [ SerializeProperty( SerializeProperty.SerializeType.All)]
        public FilePinHandle[] Items = new FilePinHandle[0];


        #region Methodes

        /// <summary>
        /// Erstellt eine Liste mit der Anzahl von FilePinHandles
        /// </summary>
        /// <param name="iCount">Anzahl der FilePinHandles</param>
        public void Create( int iCount)
        {
            // Replaces the whole array, so pin handles held from an earlier Create are dropped
            // without being released here. A count of zero leaves an empty array, which makes the
            // pin loops in FilePortMfc do nothing.
            Items = new FilePinHandle[ iCount];
            for( int i = 0; i < Items.Length; i++)
            {
                // Every slot gets its own default handle, so the later loops over Items can index
                // without null checks.
                Items[ i] = new FilePinHandle();
            }
        }


        #endregion Methodes

        #region ISerializable Members

        /// <summary>
        /// Die Items als Array.
        /// </summary>
        public Array Array
        {
            // Hands out the live Items array itself, so whoever uses Array reads or fills the same
            // handles this config holds.
            get{ return Items;}
        }

        #endregion ISerializable Members
    } // end - public class FilePortConfig



    /// <summary>
    /// Repräsentiert einen Port zum Kopplen mit der Linux Dateischnittstelle der CAPI-S5
    /// </summary>
    public class FilePortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable, ITimedGetValue
    {
        /// <summary>
        /// Bezeichnet die Connectoren und ihre Identity
        /// - wird von Telrerel verwendet.
        /// </summary>
        public enum Connectors : byte
        {
            ///<summary>Der Current-Connector</summary>
            Current = 1,
            ///<summary>Der Freigabe-Connector</summary>
            Freigabe = 2,
            ///<summary>Beginn der Multi-Connectoren</summary>
            MultiInputs = 32
        }
        ///<summary>Diesen Treiber benutzt dieser Port</summary>
        private  FileConnectionDriver  _driver = new FileConnectionDriver();

        ///<summary>Enthält die Konfiguration dieses Ports</summary>
        private  FilePortConfig  _portConfig;

        /// <summary>
        /// Liste der Input-/Output-Connectoren dieses FilePorts
        /// </summary>
        public PortConnector[] MultiInputs = new PortConnector[0];


        #region FilePort-Serializer-Version 1

        ///<summary>Serializer-Version des FilePort</summary>
        private byte _serializeVersion = (byte)0x01;

        #endregion

        /// <summary>
        /// Basiskonstruktor für die Ableitung.
        /// </summary>
        /// <param name="fb">übergeordneter FuntionBlock</param>
        /// <param name="iFBAddress">Blockinterne Adresse</param>
        public FilePortMfc( FunctionBlockMfc fb ,
                             ushort iFBAddress):
                             base( fb,
                                   iFBAddress,
                                   PortTypes.File)
        { // Constructor FilePortMfc
            // Init runs only after the base constructor, so base state such as ConnectorList and
            // LockObject already exists when Current is built.
            Init();
        } // end of Constructor FilePortMfc


        /// <summary>
        /// Basiskonstruktor für die Ableitung.
        /// </summary>
        /// <param name="fb">übergeordneter FuntionBlock</param>
        /// <param name="iFBAddress">Blockinterne Adresse</param>
        /// <param name="portType">PortTyp</param>
        public FilePortMfc( FunctionBlockMfc fb ,
                                     ushort iFBAddress,
                                     PortTypes portType):
                                     base( fb,
                                           iFBAddress,
                                           portType)
        { // Konstruktor FilePort
            Init();
        } // end of Konstruktor FilePortMfc



        /// <summary>
        /// Gibt oder setzt ein Flag ob Debug-Ausgaben machbar sind
        /// sowie überträgt den Wert auf den PortExtensionDriver
        /// </summary>
        public override bool Trace
        {
            get
            {
                return base.Trace;
            }
            set
            {
                base.Trace = value;
                // The driver keeps its own trace flag, so both must be set together or driver
                // output drifts from the port's setting.
                _driver.Trace = value;
            }
        } // end - sets or gets debug status



        #region Public-Methodes

        /// <summary>
        /// Ruft die letzte Konfiguration ab, die übertragen wurde.
        /// </summary>
        public FilePortConfig Config
        {
            get
            {
                return _portConfig;
            }
        }


        #endregion Public-Methodes

        #region Properties

        /// <summary>
        /// Basis-Initialisierung
        /// </summary>
        private void Init()
        {
            // Diese Eigenschaft wird in den TMF-Dateien nicht geändert,
            // da sie zusammen mit FilePortConfig einzeln übernommen wird
            // von hier aus deaktiviert sie Telrerel-Funktionalitäten
            CanChangeConfig = false;

            // Connectoren anlegen
            Current = new PortConnector( this,
                                         (byte)Connectors.Current, // ConnectionID
                                         false, //  Input
                                         true,  //  Output
                                         PortConnectorValueTypes.Boolean); // PortConnectorValueTypes
            // Current reports a computed state, so its limits stay fixed at Min and Max of the
            // Boolean type.
            Current.CanChangeLimits = false;
            // Dieser Wert wird nicht in conf.mdl gesichert
            Current.Value = Current.Min;
            // Combined with the Min start value, the connector starts off and is never written to
            // flash.
            Current.CanSend2Flash = false;

            // dem Port zuweisen
            ConnectorList.Add( Current);

            // wenn Connectoren hinzukommen/entfernt werden müssen...
            ConnectorCountChanged += new RssEventHandler( _innerConnectorCountChanged);

            // Initial keine Connectoren mehr vorhanden
            ConnectorCount = 0;
        } // end of Init


        /// <summary>
        /// Wenn der Port online geht.
        /// - da Multi...Port aus ConnectorCountChanged() erstellt wird,
        /// besteht die Gefahr, daß nach diesem Aufruf die Pins angefordert
        /// werden sollen, bevor die MultiInputs erstellt worden sind
        /// </summary>
        public override void OnInitializePort()
        {
            // The base runs first and the lock is taken only for the allocation, so base
            // initialization does not wait on a held LockObject.
            base.OnInitializePort();
            MonitorExt.Enter2( LockObject, this);
            try
            {
                // Does nothing while no config is loaded, so a port that comes online before
                // LoadConfig allocates no pins.
                AllocatePins();
            }
            finally
            {
                Monitor.Exit( LockObject);
            } // end - lock( LockObject)
        } // end - public override void OnInitializePort()


        /// <summary>
        /// Versucht die konfigurierten Pins zu allozieren...
        /// </summary>
        private void AllocatePins()
        {
            // Without a config there is nothing to allocate. This covers a port brought online or
            // re-enabled before any config arrived.
            if(   _portConfig == null)
            {
                return;
            }

            // Each handle is passed to the driver in config order. An exception from the driver
            // stops the loop and leaves the later pins unallocated.
            for( int i = 0; i < _portConfig.Items.Length; i++)
            {
                _driver.AllocatePin( _portConfig.Items[ i]);
            } // end - for all PinHandles
        } // end - private void AllocatePins()


        /// <summary>
        /// Wenn der Scheck gerade angehalten wird.
        /// - all die die allozierten Pins freigeben
        /// </summary>
        public override void SchemaStopping()
        {
            // Pins are released when the schema stops. They are allocated again only through
            // OnInitializePort or a Freigabe change back to true.
            ReleasePins();
        } // end - public override void SchemaStopping()


        /// <summary>
        /// Gibt die konfigurierten Pins wieder frei...
        /// </summary>
        private void ReleasePins()
        {
            // Same guard as AllocatePins, so stopping or disposing an unconfigured port is a
            // no-op.
            if(   _portConfig == null)
            {
                return;
            }

            for( int i = 0; i < _portConfig.Items.Length; i++)
            {
                // Every configured handle is released, whether or not its allocation succeeded
                // earlier.
                _driver.ReleasePin( _portConfig.Items[ i]);
            } // end - for all PinHandles
        } // end - private void ReleasePins()


        /// <summary>
        /// Wenn der Port offline geht...
        /// </summary>
        public override void Dispose()
        {
            // Unsubscribe first so the connector-count hook cannot rebuild MultiInputs while they
            // are being disposed.
            ConnectorCountChanged -= new RssEventHandler( _innerConnectorCountChanged);
            // MultiInputs are created by this class rather than the base, so they are disposed
            // here before base.Dispose handles the standard connectors.
            DisposeConnectors( MultiInputs);

            base.Dispose();

            // Releasing comes last, after the connectors are gone, so no value write can hit a pin
            // after it is freed.
            ReleasePins();
        } // end - public override void Dispose()


        /// <summary>
        /// Wird aufgerufen, wenn die Systemfreigabe geändert wurde
        /// - setzt die Ausgangswerte oder aktiviert sie
        /// </summary>
        public override void OnFreigabeChanged()
        {
            MonitorExt.Enter2( LockObject, this);
            try
            {
                // The base updates FreigabeEuI first; the branch below reads the new value.
                base.OnFreigabeChanged();
                if( FreigabeEuI)
                {
                    // nur neu allozieren wenn wieder freigegeben
                    AllocatePins();
                } // end - if( Freigabe)
                else
                {
                    // When the release is withdrawn, all pins are freed. ConnectorValueChanged and
                    // GetPortValue then return early because FreigabeEuI is false.
                    ReleasePins();
                } // end - else // if( Freigabe)
            }
            finally
            {
                Monitor.Exit( LockObject);
            } // end - lock
        } // end - public override void OnFreigabeChanged()


        /// <summary>
        /// Verwaltet, daß Output-Connectoren verändert wurden.
        /// </summary>
        /// <param name="connector">der veränderte PortConnector</param>
        public override void ConnectorValueChanged( PortConnector connector)
        {
            MonitorExt.Enter2( LockObject, this);
            try
            {
                // Changes are dropped while the port is not released or has no config; no value is
                // buffered for later.
                if( !FreigabeEuI || _portConfig == null)
                {
                    return;
                }
                // The base is notified only after the guard, so a blocked port does not pass value
                // changes on.
                base.ConnectorValueChanged( connector);

                // wenn von mir
                if(    connector.IsInput
                    && connector.ConID >= (int)Connectors.MultiInputs)
                {
                    // Connector IDs start at MultiInputs (32) plus the config index. For example,
                    // ConID 35 maps to Items[3].
                    int pinIndex = connector.ConID - (int)Connectors.MultiInputs;
                    // ... Konfigurationsdaten holen
                    try
                    {
                        // Only connectors with IsInput are written. By the direction mapping in
                        // _createMultiInputConnector, these are pins configured as Output,
                        // InputOutput or IOSync.
                        _driver.SetPortConnectorValue( connector,
                                                       _portConfig.Items[ pinIndex]);
                    }
                    catch( Exception ex)
                    {
                        // The inner catch reports the error and names the pin, then returns
                        // normally. A failing pin does not reach the outer catch.
                        MsgMfc.SendCVCException( connector, ex);
                        MsgMfc.SendTraceMessage( this, "File-Pin '" + 
                                               _portConfig.Items[ pinIndex].Name +
                                               "' *** ConnectorValueChanged Error - " + ex.Message);
                    } // end - catch
                } // end - if io-connector
            }
            catch( Exception ex)
            {
                // Reached for errors outside the pin write, such as an index outside Items when
                // config and connectors differ.
                MsgMfc.SendCVCException( connector, ex);
            } // end - catch
            finally
            {
                Monitor.Exit( LockObject);
            } // end - lock
        } // end - public override void ConnectorValueChanged( PortConnector connector)


        /// <summary>
        /// Wird bei Bedarf vom Scheck zyklisch aufgerufen
        /// (abhängig von GetValueInterval)
        /// - liest die Input-Werte und erzeugt entsprechende
        /// Connectorwerte
        /// </summary>
        /// <returns>false</returns>
        public override bool GetPortValue()
        {
            MonitorExt.Enter2( LockObject, this);
            try
            {
                // Returning false here leaves Current at its last value instead of resetting it.
                if(    !FreigabeEuI
                    || _portConfig == null)
                {
                   return false;
                }
                // setze Current auf den Wert der Ausgänge
                bool currentValue = true;
                // MultiInputs and Items share an index, so this assumes MultiInputs was built from
                // the current config.
                for( int i = 0; i < MultiInputs.Length; i++)
                {
                    PortConnector conn = MultiInputs[ i] as PortConnector;
                    // Only connectors with IsOutput are read. These are pins configured as Input,
                    // InputOutput or IOSync.
                    if( conn.IsOutput)
                    {
                        // ... Konfigurationsdaten holen
                        try
                        {
                            // Each read is combined into currentValue, so Current is on only if
                            // every readable pin was read. With no readable pins it stays true.
                            bool pinRead = _driver.GetPortConnectorValue( conn,
                                                        _portConfig.Items[ i]);
                            currentValue = currentValue && pinRead;
                            if( Trace)
                            {
                                MsgMfc.SendTraceMessage( this, "File-InputChannel '" + 
                                                       _portConfig.Items[ i].Name +
                                                       "' ; " + (pinRead ? "true" : "false"));
                            }
                        }
                        catch( Exception ex)
                        {
                            // A failed read forces false. A later successful pin in the loop
                            // cannot set it back to true.
                            currentValue = false;
                            MsgMfc.SendCRException( this, ex);
                            MsgMfc.SendTraceMessage( this, "File-Channel '" + 
                                                   _portConfig.Items[ i].Name +
                                                   "' *** GetPortValue Error - " + ex.Message);
                        } // end - catch
                    } // end - if io-connector
                } // end - for all multi-outputs

                // Maps the Boolean to the connector's own limits, since Current has fixed limits.
                Current.Value = currentValue ? Current.Max : Current.Min;

                // Always false: this port never asks for an extra call beyond the regular
                // GetValueInterval cycle.
                return false; // keine Reaktivierung nötig
            }
            catch( Exception ex)
            {
                if( Trace)
                {
                    MsgMfc.SendTraceMessage( this, "File-Port *** GetPortValue Error - " + ex.Message);
                }
                // On an unexpected error, Current is forced to off so a stale on-state is not left
                // standing.
                Current.Value = Current.Min;
                MsgMfc.SendCRException( this, ex);
                return false;
            } // end - catch
            finally
            {
                Monitor.Exit( LockObject);
            } // end - lock
        } // end - public override bool GetPortValue()


        /// <summary>
        /// Hook, der aufgerufen wird, wenn eine der von dieser Klasse benötigten ConnectorCounts
        /// verändert/angepasst werden muß.
        /// </summary>
        private void _innerConnectorCountChanged( object sender)
        {
            // Rebuilds MultiInputs to ConnectorCount entries, creating each new one through
            // _createMultiInputConnector with its config position.
            ManageMultiPortConnector( ref MultiInputs, _createMultiInputConnector);
        } // end - private void InnerConnectorCountChanged(object sender)


        /// <summary>
        /// Hook, der aufgerufen wird, wenn Inputs erstellt werden müssen.
        /// </summary>
        /// <param name="pos">Position des Pins in der Konfiguration</param>
        /// <returns>der erstellte PortConnector</returns>
        private PortConnector _createMultiInputConnector( int pos)
        {
            // Needs _portConfig to be set. ConnectorCount only becomes non-zero through
            // _pinConfigChanged, after a config has been assigned.
            FilePinHandle configData = _portConfig.Items[ pos];

            // col 1: zuerst die Input-Connectoren anlegen
            PortConnector multiInputConnector = new PortConnector(
                                           this,
                                           (byte)( (int)Connectors.MultiInputs + pos),
                                           // isInput, isOutput
                                           (   configData.Direction == PinDirection.Output
                                            || configData.Direction == PinDirection.InputOutput
                                            || configData.Direction == PinDirection.IOSync),
                                           (   configData.Direction == PinDirection.Input
                                            || configData.Direction == PinDirection.InputOutput
                                            || configData.Direction == PinDirection.IOSync),
                                           PortConnectorValueTypes.UShort // PortConnectorValueTypes
                                                    );
            // Limits come from the pin config, not from user edits.
            multiInputConnector.CanChangeLimits = false;
            // MultiConfig setzen
            if(   configData.MultiConfig == MultiPinConfig.GPIO
               || configData.MultiConfig == MultiPinConfig.Boolean)
            { // GPIO   // BOOLEAN
                // Boolean pins get the fixed range 0 to 100 with no decimals, matching Current's
                // Boolean range.
                multiInputConnector.SetValueTypeOrLimits( PortConnectorValueTypes.Boolean,
                    0, 100, 0,
                    true);
                // The only alternate type is the configured one, so the type cannot be switched
                // away from the config.
                multiInputConnector.AlternateValueTypes = new PortConnectorValueTypes[]{PortConnectorValueTypes.Boolean};
            }
            else if( configData.MultiConfig == MultiPinConfig.String)
            {
                // String pins use the fixed 0 to 200 limits with no decimals.
                multiInputConnector.SetValueTypeOrLimits( PortConnectorValueTypes.String,
                                                          0, 200, 0,
                                                          true);
                multiInputConnector.AlternateValueTypes = new PortConnectorValueTypes[]{PortConnectorValueTypes.String};
            }
            else
            {
                // Every other MultiConfig is treated as a number, with Min, Max and DecimalPlaces
                // taken from the handle. DecimalPlaces is cut to a byte.
                multiInputConnector.SetValueTypeOrLimits( PortConnectorValueTypes.Number,
                                                          (double)configData.Min,
                                                          (double)configData.Max,
                                                          (byte)configData.DecimalPlaces,
                                                          true);
                multiInputConnector.AlternateValueTypes = new PortConnectorValueTypes[]{PortConnectorValueTypes.Number};
            }
            return multiInputConnector;
        } // end - private PortConnector _createMultiInputConnector( int pos)


        /// <summary>
        /// Aufrufen wenn die Portconfig geändert wurde
        /// </summary>
        public void LoadFilePortConfig( FilePortConfig config)
        {
            // Pins already allocated under the old config are not released here. Swapping while
            // online leaves those handles with the driver.
            _portConfig = config;
            _pinConfigChanged();
        } // end - public void LoadFilePortConfig( FilePortConfig config)



        /// <summary>
        /// Laden der FilePortConfig aus einem Array
        /// </summary>
        public override void LoadConfig( byte[] pConfig)
        {
            // A fresh instance is used, so nothing from the previous config survives
            // deserialization.
            FilePortConfig config = new FilePortConfig();
            using( MemoryStream ms = new MemoryStream( pConfig))
            {
                // Runs before _portConfig is assigned, so a deserialization error leaves the
                // previous config in place.
                FunctionBlock.Serializer.DeSerialize( ms, config);
            } // end - using( MemoryStream ms)
            _portConfig = config;

            _pinConfigChanged();
        } // end - public override void LoadConfig( byte[] pConfig)


        /// <summary>
        /// Passt die entsprechenden Pin-Anzahl-Werte an...
        /// </summary>
        private void _pinConfigChanged()
        {
            // Throws if _portConfig is null. A count equal to the current one raises no event, so
            // the connectors are not rebuilt.
            ConnectorCount = (ushort)_portConfig.Items.Length;
        } // end - private void _pinConfigChanged()


        /// <summary>
        /// Aktualisiert die Connectorwerte gemäß der Pin-Konfiguration...
        /// </summary>
        public void UpdateConnectors()
        {
            // Same mapping as _createMultiInputConnector, except that String pins have no branch
            // here and get the Number limits instead.
            for( int i = 0; i < MultiInputs.Length; i++)
            {
                PortConnector conn = MultiInputs[ i] as PortConnector;
                // Assumes the config has at least as many items as MultiInputs; a shorter config
                // throws IndexOutOfRangeException.
                FilePinHandle configData = _portConfig.Items[ i];

                if(    configData.MultiConfig == MultiPinConfig.GPIO
                    || configData.MultiConfig == MultiPinConfig.Boolean)
                { // GPIO   // BOOLEAN
                    conn.SetValueTypeOrLimits( PortConnectorValueTypes.Boolean,
                        0, 100, 0,
                        true);
                    conn.AlternateValueTypes = new PortConnectorValueTypes[]{PortConnectorValueTypes.Boolean};
                }
                else
                {
                    conn.SetValueTypeOrLimits( PortConnectorValueTypes.Number,
                                               (double)configData.Min,
                                               (double)configData.Max,
                                               (byte)configData.DecimalPlaces,
                                               true);
                    conn.AlternateValueTypes = new PortConnectorValueTypes[]{PortConnectorValueTypes.Number};
                }
            } // end - for ( all multi-inputs)
        } // end - public void UpdateConnectors()


        /// <summary>
        /// Gibt die Anzahl der Connectoren ab...
        /// erhöht/verringert auch noch Tabellenzeilen.
        /// </summary>
        public override ushort ConnectorCount
        {
            get
            {
                return base.ConnectorCount;
            }
            set
            {
                // Compares with the backing field and signals only on a real change, so setting
                // the same count twice triggers no rebuild.
                if( value != _connectorCount)
                {
                    _connectorCount = value;
                    
                    // ... dann die Views anpassen
                    // auf alle Fälle mitteilen
                    SignalConnectorCountChanged();
                } // end - if( value != _connectorCount)
                // A setter cannot return a value; this return only ends the setter early.
                return; // keine Activierung nötig
            }
        } // end - public override ushort ConnectorCount


        /// <summary>
        /// Setzt die verschiedenen Serialize-Versionen bei Dateioperationen...
        /// </summary>
        public override void SetSerializeCompatiblity( SerializeVersion version)
        {
            // No FilePort-specific handling: the FilePortConfig block is written the same way for
            // every SerializeVersion.
            base.SetSerializeCompatiblity( version);
        } // end - public override void SetSerializeCompatiblity( SerializeVersion version)


        #endregion Properties






        #region ISerializeMfc Members

        /// <summary>
        /// Serialisieren der speziellen Daten...
        /// </summary>
        /// <param name="serializer">die SerializeMaschine</param>
        /// <param name="stream">der Ausgabe-Stream</param>
        /// <remarks>FilePortConfig, TMF done</remarks>
        public void Serialize( SerializeMfc serializer, Stream stream)
        { // Serialize
            // Order is version byte, then FilePortConfig, then base data. DeSerialize must read
            // back in exactly this order.
            stream.WriteByte( _serializeVersion);
            // Writes the config even when it is null; how the serializer handles null is decided
            // there.
            serializer.Serialize( stream, _portConfig);
            // The base data comes after the port's own data, the reverse of the usual base-first
            // order.
            base.Serialize( serializer, stream);
        } // Serialize

        /// <summary>
        /// Deserialisieren der speziellen Daten...
        /// </summary>
        /// <param name="serializer">die SerializeMaschine</param>
        /// <param name="stream">der Eingabe-Stream</param>
        public void DeSerialize( SerializeMfc serializer, Stream stream)
        { // DeSerialize
            // stammt primär aus PortExtensionBaseFB
            byte _goinVersion = (byte)stream.ReadByte();

            // Port von PortExtensionBaseFB
            if( _goinVersion == (byte)0x01)
            { //

                // Creates a new config object rather than filling the current one. Unlike
                // LoadConfig, it does not update ConnectorCount.
                _portConfig = new FilePortConfig();
                serializer.DeSerialize(stream, _portConfig);

                // Read last, mirroring Serialize.
                base.DeSerialize( serializer, stream);
            } // if serialize-V1
            else
            { // Fehler
                // Covers any version other than 1, including the -1 that ReadByte returns at end
                // of stream, which becomes 255 after the cast.
                throw new NotSupportedException( "Unbekannte Serializer-Kennung :" + _goinVersion.ToString()); 
            } // end else
        } // end - void DeSerialize( SerializeMfc serializer, Stream stream)

        #endregion
    } // end of Class FilePortMfc
}
