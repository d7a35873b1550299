using System;
using System.IO;
using System.Threading;


using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Commands;
using Lorralor.Assemble.Model.Scripts;
using Lorralor.Assemble.Model.Communication.Linux;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Repository;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Building;

using Lorralor.Assemble.Model.Schem;
using Lorralor.Assemble.Model.Import.FromVis4;

using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.BITBase;
using Lorralor.Assemble.Model.Ports.Extensions.KNX;




namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// Repräsentiert einen Basisport...
    /// </summary>
    public class KNXInPortMfc : KNXBasePortMfc , IAlarmBaseMfc, ISerializeMfc, IDisposable
    {
        /// <summary>
        /// Bezeichnet die Connectoren und ihre Identity.
        /// </summary>
        public enum Connectors : byte
        {
            ///<summary>Der Current-Connector</summary>
            Current = 1,
            ///<summary>Der Freigabe-Connector</summary>
            Freigabe = 2
        } // end of enum Connectors
        /// <summary>
        /// Basecase für die AlarmFunktionalität.
        /// </summary>
        protected AlarmBaseMfc _alarmBase;

        #region KNXInPort-Serializer-Version

        ///<summary>Serializer-Version des KNXInPort</summary>
        byte _serializeVersion = (byte)0x01;

        #endregion

        /// <summary>
        /// Basiskonstruktor für die Ableitung.
        /// </summary>
        /// <param name="parent">der Knoten, der diesen Port hält</param>
        /// <param name="iMAddress">Modulinterne Adresse des Moduls des Ports</param>
        /// <remarks>XXX, TMF done</remarks>
        public KNXInPortMfc( AnyModulMfc parent, ushort iMAddress) :
                          base( parent,
                                iMAddress,
                                PortTypes.KNXInPort)
        { // Konstruktor KNXPort
            // Init subscribes to ConfigChanged and creates _alarmBase, which Dispose and the
            // schema hooks expect to be non-null.
            Init();
        } // end of KNXPort Konstruktor



        /// <summary>
        /// Basiskonstruktor für die Ableitung.
        /// </summary>
        /// <param name="fb">der FunctionBlock, der diesen Port hält</param>
        /// <param name="iFBAddress">FunctionBlock-interne Adresse des Moduls des Ports</param>
        /// <remarks>XXX, TMF done</remarks>
        public KNXInPortMfc( FunctionBlockMfc fb, ushort iFBAddress) :
                          base( fb,
                                iFBAddress,
                                PortTypes.KNXInPort)
        { // Konstruktor KNXPort
            Init();
        } // end of KNXPort Konstruktor





        #region Proeprties

        #region IAlarmBase Liste

        /// <summary>
        /// Liefert ein Object vom Typ _alarmBase
        /// </summary>
        public object GetAlarmBase()
        {
            // Returned as object to satisfy the interface. After Dispose this is null.
            return _alarmBase;
        } // end - public object GetAlarmBase()

        #endregion // IAlarmBase Liste


        #endregion Properties

        #region Ctor /Dtor


        /// <summary>
        /// Basis-Initialisierung: legt den Current-Connector und die Alarmbasis an.
        /// </summary>
        void Init()
        {
            // Starts as Boolean 0 to 100 until the config handler sets the type for the datapoint.
            Current = new PortConnector(
                        this,
                        (byte)Connectors.Current,
                        false, //  Input
                        true,  //  Output
                        new PortConnectorValues( PortConnectorValueTypes.Boolean,
                                                 0,
                                                 0,
                                                 100) );
            // Writes into the existing AlternateValueTypes array instead of replacing it, so it
            // relies on PortConnector providing at least one slot.
            Current.AlternateValueTypes[0] = PortConnectorValueTypes.Boolean;
            Current.CanChangeLimits = false;
            // Unlike the FilePort, this Current value is written to flash.
            Current.Send2Flash      = true;
            ConnectorList.Add( Current);

            CanChangeConfig = true;
            // Set before ConfigChanged is subscribed, so this starting value does not run
            // InConfigChanged during Init.
            ConfigType      = 1;
            // The alarm logic watches Current, so Current must exist first.
            _alarmBase = new AlarmBaseMfc( Current);
            ConfigChanged += new RssEventHandler( _confgChanged);
        } // end - private void Init()



        /// <summary>
        /// Wird beim starten des Schemas als noio aufgerufen.
        /// </summary>
        /// <remarks>XXX, TMF done</remarks>
        public override void SchemaStarted()
        {
            base.SchemaStarted();
            // The alarm starts after the base, so port state is ready when it activates.
            _alarmBase.SchemaStarted();
        } // end - public override void SchemaStarted()



        /// <summary> 
        ///  Aufruf bei Beendigung des Schemas.
        /// Basis-Aufruf ist zur vollständigen Kapselung erforderlich
        /// </summary>
        /// <remarks>XXX, TMF done</remarks>
        public override void SchemaStopping()
        {
            base.SchemaStopping();
            // The alarm stops after the base, the reverse of the start order.
            _alarmBase.SchemaStopping();
        } // end - public override void SchemaStopping()



        /// <summary>
        /// Wird aufgerufen um das Schema vom Port zu entkoppeln
        /// </summary>
        /// <remarks>KNXInPort, TMF done</remarks>
        public override void Dispose()
        { // Dispose
            // Unsubscribe before disposing the alarm, because _confgChanged calls
            // _alarmBase.Activate and would fail once it is null.
            ConfigChanged -= new RssEventHandler( _confgChanged);
            _alarmBase.Dispose();
            // Nulling it is what the null check in ConnectorValueChanged relies on after disposal.
            _alarmBase = null;

            base.Dispose();
        } // end of Dispose()

        #endregion Ctor /Dtor


        #region Hooks für das Basis-Modul

        /// <summary>
        /// Wird aufgerufen, wenn die Systemfreigabe geändert wurde
        /// </summary>
        /// <remarks>KNXInPort, TMF done</remarks>
        public override void OnFreigabeChanged()
        { // OnFreigabeChanged
            MonitorExt.Enter2( LockObject, this);
            try
            {
                base.OnFreigabeChanged();
                // Runs under the port lock, after the base has updated the release state.
                _alarmBase.OnFreigabeChanged();
            }
            finally
            {
                Monitor.Exit( LockObject);
            } // end - lock
        } // end of OnFreigabeChanged()

        #endregion Hooks für das Basis-Modul

        #region private Methodes

        /// <summary>
        /// Hook, der aufgerufen wird, wenn die Config geändert wurde.
        /// </summary>
        /// <param name="sender">der Auslöser</param>
        private void _confgChanged( object sender)
        {
            InConfigChanged();
        }



        /// <summary>
        /// Bestätigt die geänderte Config
        /// </summary>
        private void InConfigChanged()
        { // InConfigChanged
            // Sets Current's type, range and decimals from the datapoint type. A ConfigType not
            // listed below leaves type and alarm unchanged.
            switch( (DataPointTypes)ConfigType)
            { // switch( (DataPointTypes)ConfigType)
                case DataPointTypes.DPT1:
                    Current.AlternateValueTypes[0] = PortConnectorValueTypes.Boolean;
                    // A 1-bit switch value, using the same Boolean 0 to 100 range as the initial
                    // Current.
                    Current.SetValueTypeOrLimits( PortConnectorValueTypes.Boolean, 0, 100, 0, true);
                    _alarmBase.Activate( Current.ValueType);
                    break;
                case DataPointTypes.DPT5:
                    Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
                    // An unsigned 8-bit value: 0 to 255.
                    Current.SetValueTypeOrLimits( PortConnectorValueTypes.Number, 0, 255, 0, true);
                    _alarmBase.Activate( Current.ValueType);
                    break;
                case DataPointTypes.DPT6:
                    Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
                    // A signed 8-bit value: -128 to 127.
                    Current.SetValueTypeOrLimits( PortConnectorValueTypes.Number, -128, 127, 0, true);
                    _alarmBase.Activate( Current.ValueType);
                    break;
                case DataPointTypes.DPT7:
                    Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
                    // An unsigned 16-bit value: 0 to 65535.
                    Current.SetValueTypeOrLimits( PortConnectorValueTypes.Number, 0, 65535, 0, true);
                    _alarmBase.Activate( Current.ValueType);
                    break;
                case DataPointTypes.DPT8:
                    Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
                    // A signed 16-bit value: -32768 to 32767.
                    Current.SetValueTypeOrLimits( PortConnectorValueTypes.Number, -32768, 32767, 0, true);
                    _alarmBase.Activate( Current.ValueType);
                    break;
                case DataPointTypes.DPT9:
                    Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
                    // The KNX 2-byte float: an 11-bit mantissa times 0.01 times 2 to the exponent
                    // (0 to 15). Maximum is 2047 × 0.01 × 32768 = 670760.96; minimum is -2048 ×
                    // 0.01 × 32768 = -671088.64.
                    Current.SetValueTypeOrLimits( PortConnectorValueTypes.Number, -671088.64, 670760.96, 3, true);
                    _alarmBase.Activate( Current.ValueType);
                    break;
                case DataPointTypes.DPT12:
                    Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
                    // An unsigned 32-bit value: 0 to 4294967295.
                    Current.SetValueTypeOrLimits( PortConnectorValueTypes.Number, 0, 4294967295, 0, true);
                    _alarmBase.Activate( Current.ValueType);
                    break;
                case DataPointTypes.DPT13:
                    Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
                    // A signed 32-bit value: -2147483648 to 2147483647.
                    Current.SetValueTypeOrLimits( PortConnectorValueTypes.Number, -2147483648, 2147483647, 0, true);
                    _alarmBase.Activate( Current.ValueType);
                    break;
                case DataPointTypes.DPT14:
                    Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
                    // The limits are the Int64 range as doubles, with three decimals, used as an
                    // open range.
                    Current.SetValueTypeOrLimits( PortConnectorValueTypes.Number, -9223372036854775808, 9223372036854775807, 3, true);
                    _alarmBase.Activate( Current.ValueType);
                    break;
                case DataPointTypes.DPT16:
                    Current.AlternateValueTypes[0] = PortConnectorValueTypes.String;
                    // A text value of up to 14 characters.
                    Current.SetValueTypeOrLimits( PortConnectorValueTypes.String, 0, 14, 0, true);
                    // The alarm is switched off for text values, since it is only activated for
                    // Boolean and Number types.
                    _alarmBase.Deactivate();
                    break;
            } // end - switch( (DataPointTypes)ConfigType)

            // Set after every config change, even for unknown types.
            Current.Send2Flash = true;
        } // end - private void InConfigChanged()


        /// <summary>
        /// Gibt Benachrichtigung über Veränderung eines Connectors...
        /// </summary>
        /// <param name="connector">die geänderte Connector-Instanz</param>
        /// <remarks>KNXInPort, TMF done</remarks>
        public override void ConnectorValueChanged( PortConnector connector)
        {
            MonitorExt.Enter2( LockObject, this);
            // Always take the port lock and then the connection lock. Taking them in the other
            // order elsewhere can deadlock.
            MonitorExt.Enter2( Modul != null ? (object)Modul.ConnectionObject.LockObject : LockObject, this);
            try
            {
                base.ConnectorValueChanged( connector);


                // Skipped once Dispose has cleared the alarm, since a value change can still
                // arrive later.
                if( _alarmBase != null)
                {
                    _alarmBase.ConnectorValueChanged( connector);
                } // end - if( _alarmBase != null)
            }
            catch( Exception ex)
            {
                MsgMfc.SendCVCException( connector, ex);
            } // end - catch
            finally
            {
                // Locks are released in the reverse order they were taken.
                Monitor.Exit( Modul != null ? (object)Modul.ConnectionObject.LockObject : LockObject);
                Monitor.Exit( LockObject);
            } // end - lock
        } // end - public override void ConnectorValueChanged( PortConnector connector)


        #endregion private Methodes


        #region ISerializeMfc Members

        /// <summary>
        /// Serialisieren der speziellen Daten...
        /// </summary>
        /// <param name="serializer">die SerializeMaschine</param>
        /// <param name="stream">der Ausgabe-Stream</param>
        public void Serialize( SerializeMfc serializer, Stream stream)
        { // Serialize
            // Only the version byte belongs to this port; everything else is written by the base.
            stream.WriteByte(_serializeVersion);
            base.Serialize( serializer, stream);
        } // Serialize

        /// <summary>
        /// Deserialisieren der speziellen Daten...
        /// </summary>
        /// <param name="serializer">die SerializeMaschine</param>
        /// <param name="stream">der Eingabe-Stream</param>
        public void DeSerialize( SerializeMfc serializer, Stream stream)
        { // DeSerialize
            byte _goinVersion = (byte)stream.ReadByte();

            if( _goinVersion == (byte)0x01)
            { //
                // No port-specific fields follow the version, so the base reads directly after it.
                base.DeSerialize( serializer, stream);
            } // if serialize-V1
            else
            { // Fehler
                // Rejects any other version, including the 255 that end of stream produces.
                throw new NotSupportedException( "Unbekannte Serializer-Kennung :" + _goinVersion.ToString()); 
            } // end else
        } // end - void DeSerialize( SerializeMfc serializer, Stream stream)

        #endregion
    } // end of Class KNXPort
}
