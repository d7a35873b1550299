using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    /// <summary>
    /// WMZ counter with many connectors for Logbuch,Flash saving, ...
    /// </summary>
    public class WmzPortMfc : ImpulsPortMfc, ITimedGetValue, ISerializeMfc
    {
        #region Publics_Connections

        /// <summary>
        /// Predefined connectors
        /// </summary>
        public enum Connectors : byte
        {
            /// <summary>
            /// Current
            /// </summary>
            Current = 1,

            /// <summary>
            /// Total
            /// </summary>
            Total = 11,

            /// <summary>
            /// DF current
            /// </summary>
            DFCurrent = 13,

            /// <summary>
            /// DF total
            /// </summary>
            DFTotal = 14,

            /// <summary>
            /// DF litter
            /// </summary>
            Liter = 15,

            /// <summary>
            /// Impuls count at start time
            /// </summary>
            TotStart = 16,

            /// <summary>
            /// Total value at start time
            /// </summary>
            DFTotStart = 17,
        }

        /// <summary>
        /// Gets or sets the df total.
        /// </summary>
        /// <value>The df total.</value>
        public PortConnector DFTotal;

        /// <summary>
        /// Gets or sets the df tot start.
        /// </summary>
        /// <value>The df tot start.</value>
        public PortConnector DFTotStart;

        /// <summary>
        /// Gets or sets the df current.
        /// </summary>
        /// <value>The df current.</value>
        public PortConnector DFCurrent;

        /// <summary>
        /// Gets or sets the liter.
        /// </summary>
        /// <value>The liter.</value>
        public PortConnector Liter;

        #endregion Publics_Connections

        #region Privates_Definitions

        private byte _currentSerializeVersion = 1;

        #endregion Privates_Definitions

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="WmzPortMfc"/> class.
        /// </summary>
        /// <param name="parent">The modul.</param>
        /// <param name="iMAddress">The modul unique identifier.</param>
        public WmzPortMfc(AnyModulMfc parent, ushort iMAddress) : base(parent, iMAddress, PortTypes.WMZPort) { ctor(); }

        /// <summary>
        /// Initializes a new instance of the <see cref="WmzPortMfc"/> class.
        /// </summary>
        /// <param name="fb">The function block.</param>
        /// <param name="iFBAddress">The function block unique identifier.</param>
        public WmzPortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.WMZPort) { ctor(); }

        /// <summary>
        /// ctor initialization
        /// Pin - Parameters
        /// </summary>
        private void ctor()
        {
            // The DF connectors hold values with 2 decimals, from 0 to 2,147,483,647
            // (int.MaxValue). They start hidden as outputs, and SetTypeProperties shows them only
            // for configuration type 7.
            DFCurrent = new PortConnector(this,
                (byte)Connectors.DFCurrent,
                false, // no input
                true, // is output
                new PortConnectorValues(PortConnectorValueTypes.Number, 2, 0, // nachkomma, min
                2.147483647e+09)); // max
            DFCurrent.IsOutput = false;
            DFCurrent.CanChangeLimits = false;
            DFTotal = new PortConnector(this,
                (byte)Connectors.DFTotal,
                false, // no input
                true, // is output
                new PortConnectorValues(PortConnectorValueTypes.Number, 2, 0, // nachkomma, min
                2.147483647e+09)); // max
            DFTotal.IsOutput = false;
            DFTotal.CanChangeLimits = false;
            // The totals and the start value are stored in flash so they survive a restart.
            // DFCurrent is not stored.
            DFTotal.Send2Flash = true;
            DFTotStart = new PortConnector(this,
                (byte)Connectors.DFTotStart,
                false, // no input
                true, // is output
                new PortConnectorValues(PortConnectorValueTypes.Number, 2, 0, // nachkomma, min
                2.147483647e+09)); // max
            DFTotStart.IsOutput = false;
            DFTotStart.CanChangeLimits = false;
            DFTotStart.Send2Flash = true;

            // Liter is neither an input nor an output. It is a setting that defaults to 1 and is
            // marked important for logic, and it is persisted to flash.
            Liter = new PortConnector(this,
                (byte)Connectors.Liter,
                false, // no input
                false, // is output
                new PortConnectorValues(PortConnectorValueTypes.Number, 1));
            Liter.CanChangeLimits = false;
            Liter.Value = 1;
            Liter.Send2Flash = true;
            Liter.IsImportantForLogic = true;

            ConnectorList.Add(DFCurrent);
            ConnectorList.Add(DFTotal);
            ConnectorList.Add(DFTotStart);
            ConnectorList.Add(Liter);
        }

        #endregion Constructors

        #region Methodes

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public override void Dispose()
        {
            // The derived connectors are disposed before the base class, which disposes the
            // connectors it owns.
            DisposeConnector(ref DFTotal);
            DisposeConnector(ref DFTotStart);
            DisposeConnector(ref DFCurrent);
            DisposeConnector(ref Liter);
            base.Dispose();
        }

        /// <summary>
        /// Resets the port values.
        /// If not complete and freigabe extern is set, the dynamic values are cleared.
        /// </summary>
        /// <param name="complete">if complete the base port values are reset</param>
        public override void ResetValues(bool complete)
        {
            if (complete) base.ResetValues(complete);
            else
            {
                if (Trace)
                    MsgMfc.SendMessage(this, SystemMessageId.ResetOutput);
                if (FreigabeExt)
                {
                    // Frg Ext dyn values must clear
                    for (int i = 0; i < ConnectorList.Count; i++)
                    {
                        PortConnectorEntry Row = ConnectorList.Get(i);
                        // Totals and start values are kept on a partial reset so counting
                        // continues. Only current and rate values are cleared to Overfill.
                        if (Row.Connector.IsDynamicValue && Row.Connector.ConID != (byte)Connectors.DFTotal && Row.Connector.ConID != (byte)Connectors.Total && Row.Connector.ConID != (byte)Connectors.DFTotStart && Row.Connector.ConID != (byte)Connectors.TotStart)
                            Row.Connector.Value = (DoubleN)NullReasons.Overfill;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the type properties
        /// </summary>
        protected override void SetTypeProperties()
        {
            // Configuration type 7 widens Current, Total and TotStart to 2 decimals up to
            // int.MaxValue, shows the DF outputs, turns off alarm and calibration, and adds the
            // reset connector. Any other type hides these outputs and uses the base behaviour.
            switch (ConfigType)
            {
                case 7:
                    Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0, 2.147483647e+09, 2, true);
                    Total.SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0, 2.147483647e+09, 2, true);
                    TotStart.SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0, 2.147483647e+09, 2, true);
                    Total.IsOutput = true;
                    DFTotal.IsOutput = true;
                    DFCurrent.IsOutput = true;
                    _alarmBase.Deactivate();
                    DisableKalibri();
                    ConnectorList.Add(Reset);
                    break;

                default:
                    Total.IsOutput = false;
                    DFTotal.IsOutput = false;
                    DFCurrent.IsOutput = false;
                    base.SetTypeProperties();
                    break;
            }
        }

        /// <summary>
        /// Will be called from connector, if the value was changed.
        /// </summary>
        /// <param name="connector">the changed connecor<see cref="PortConnector"/> </param>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            LockObject.Enter2(this); Modul.ConnectionObject.LockObject.Enter2(this);

            try
            {
                base.ConnectorValueChanged(connector);

                // Only Liter needs extra handling here. The base class has already processed every
                // connector.
                if (connector == Liter) ConnectorValueChanged_Liter(connector);
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException((PortConnector)connector, ex);
            }
            finally
            {
                Monitor.Exit(Modul.ConnectionObject.LockObject); Monitor.Exit(LockObject);
            }
        }

        private void ConnectorValueChanged_Liter(PortConnector c)
        {
            // Skipped while the schema is loading, so restoring a saved Liter value does not push
            // a port configuration.
            if (FunctionBlock.Schema.IsLoading) return;

            // Only the chemistry controller module gets a new port configuration when Liter
            // changes.
            if (Modul != null && Modul.ModulType == IOModuleTypes.Module21ControllerChem)
                SetPortConfig();
        }

        #region ISerializeMfc Members

        /// <summary>
        /// Serializes the specified serializer.
        /// </summary>
        /// <param name="serializer">The serializer.</param>
        /// <param name="stream">The stream.</param>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(_currentSerializeVersion);
            base.Serialize(serializer, stream);
        }

        /// <summary>
        /// Deserializes the specified serializer.
        /// </summary>
        /// <param name="serializer">The serializer.</param>
        /// <param name="stream">The stream.</param>
        /// <exception cref="NotSupportedException"></exception>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // End of stream reads as 255 and throws NotSupportedException.
            byte serialVersion = (byte)stream.ReadByte();
            switch (serialVersion)
            {
                case 1: base.DeSerialize(serializer, stream); break;

                default: throw new NotSupportedException("Unknown WMZPort serialize version:" + serialVersion);
            }
        }

        #endregion ISerializeMfc Members

        #endregion Methodes
    }
}
