using System;
using Lorralor.Assemble.Model.Torvonix;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Serializer;
using System.IO;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    /// <summary>
    /// Administrationsklasse für ein Custom Sensor Input Port Serie Torvonix 400
    /// </summary>
    public class TemperaturePortCustomMfc : 
        TemperaturePortMfc, 
        ISerializeMfc,
        IModbusPortConfig
    {
        private ModbusPortConfig _modbusConfig = new ModbusPortConfig();
        /// <summary>
        /// Konfiguration der modularisierten Modbus Slave Einstellungen
        /// </summary>
        public ModbusPortConfig ModbusConfig
        {
            get { return this._modbusConfig; }
        }

        /// <summary>
        /// Liste für die Custom-Output. Die Summe der Secundären Ausgabe Values muss der gemessenen Temperatur entsprechen
        /// </summary>
        public ScaleValueList ScaleList = new ScaleValueList();
        // 9. Serialisierungs-Version
        private byte ExportVersion = 1;

        #region .. Construction ..

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="parent">Liegt der Port auf einem Modul (sonst null).</param>
        /// <param name="iMAddress">Beim Ctor auf einem Modul, gibt die lfndNr innerhalb
        /// des Moduls an.</param>
        /// <param name="portType">Port-Type TEMPERATUR</param>
        public TemperaturePortCustomMfc(Modules.AnyModulMfc parent, ushort iMAddress, PortTypes portType)
            : base(parent, iMAddress, portType)
        {
            Init();
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="parent">Liegt der Port auf einem Modul (sonst null).</param>
        /// <param name="iMAddress">Beim Ctor auf einem Modul, gibt die lfndNr innerhalb
        /// des Moduls an.</param>
        public TemperaturePortCustomMfc(Modules.AnyModulMfc parent, ushort iMAddress)
            : this(parent, iMAddress, PortTypes.EA_TEMPERATURE_CUSTOM)
        {

        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="fb">Liegt der Port auf einem FB (sonst null).</param>
        /// <param name="iFBAddress">Beim Ctor auf einem FB, gibt die lfdne Nr
        /// der Portadr im Baustein an.</param>
        public TemperaturePortCustomMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : this(fb, iFBAddress, PortTypes.EA_TEMPERATURE_CUSTOM)
        {
        }

        /// <summary>
        /// Ctor Fb Input Port
        /// </summary>
        public TemperaturePortCustomMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
            : base(fb, iFBAddress, portType)
        {
            Init();
        }

        private void Init()
        {
            //1. Type Custom
            ConfigType = (byte)TemperaturePortType.Custom;

            //----Connectors anlegen----
            this.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, -50, 200, 1, true);
            // Unlike the plain temperature port, the custom sensor lets the user change the
            // limits.
            this.Current.CanChangeLimits = true;
            // EnableKalibri adds the connector without checking, so Kalibri can appear twice in
            // ConnectorList if it is already listed.
            EnableKalibri();
            DisableInterrupt();
        }
        protected override void SetTypeProperties()
        {
            // Override: the older types keep whatever limits they already have, so a custom port
            // switched to them is not reconfigured.
            TemperaturePortType newType = (TemperaturePortType)ConfigType;
            switch (newType)
            {
                #region .. Bereits etablierte Config-Typen ..
                case TemperaturePortType.KTY10:
                case TemperaturePortType.PT1000:
                case TemperaturePortType.Strahlung:
                case TemperaturePortType.Stroemung:
                    //Die ursprünglichen ConfigTypen ohne Limit-Einstellung nicht geändert werden
                    break;
                #endregion
                #region .. Neue Config-Typen ..
                case TemperaturePortType.Widerstand:
                    this.Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
                    this.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, -50, 200, 1, true);
                    this.Current.CanChangeLimits = true;
                    // Unlike the base class, this path has no null check on _alarmBase, so it must
                    // not run before the base constructor has created it.
                    _alarmBase.Activate(this.Current.ValueType);
                    EnableKalibri();
                    DisableInterrupt();
                    break;
                default:
                    break;
                #endregion
            }//end switch
        }

        #endregion

        #region .. Methods ..
        /// <summary>
        /// Serialisiert alles
        /// </summary>
        /// <param name="serializer">Serializer</param>
        /// <param name="stream">Stream zum Speichern</param>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(ExportVersion);

            // The scale list is written before the base data, and DeSerialize must read in the
            // same order.
            serializer.Serialize(stream, ScaleList);

            base.Serialize(serializer, stream);
        }

        /// <summary>
        /// DeSerialisiert alles
        /// </summary>
        /// <param name="serializer">Serializer</param>
        /// <param name="stream">Stream zum Lesen</param>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // Only version 1 exists; the scale list is filled in place before the base state is
            // read.
            byte version = (byte)stream.ReadByte();
            // Version 1
            if (version == 1)
            {
                // ScaleValueList
                serializer.DeSerialize(stream, ScaleList);
                base.DeSerialize(serializer, stream);
            }
            // DeSerialize-Version nicht unterstützt
            else
            {
                throw new NotSupportedException("Unknown ExportVersion: " + version.ToString());
            }
        }
        #endregion
    }
}
