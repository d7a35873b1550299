/*
 * Models a PID controller port. It creates the P, I, D, Temperatur, Current, Stroemung and Phase
 * connectors, plus Mindestdrehzahl for the plain CpuPID type only, and pushes the port's state to
 * the device through the module's ComPort. Parameter changes, a withdrawn release and port mode
 * changes all end in ComputeResult. ComputeResult does nothing while the schema loads and
 * otherwise calls SetPortValue. Serialization adds a version byte and the current port mode around
 * the base data, and falls back to a default mode for version 1 records.
 */
using System;
using System.IO;
using System.Threading;

using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication;

namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    /// <summary>
    /// Verwaltet einen PID-Regler-Eingang
    /// </summary>
    /// <remarks>
    /// Wird für folgende Ports benutzt >>>
    /// <br></br> CPU-PID-01A
    /// <br></br> CPU-PID-x0AC(raw+PS+S112)
    /// <br></br> CPU-PID-x0DC(raw+PS+S112)
    /// <br></br> CPU-PID-010V-TFS-1T
    /// <br></br> CPU-PID-010V(raw)
    /// <br></br> CPU-PID-230V(raw)
    /// </remarks>
    public class CpuPIDPortMfc : BasicPortBaseMfc, ITimedGetValue, ISerializeMfc
    {
        #region <<  ENUMERATIONS  >>
        /// <summary>
        /// Connector IDs passed as bytes to PortConnector. Freigabe (2) has an ID here but no
        /// connector is created for it in this class.
        /// </summary>
        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
            ParaP = 11,
            ParaI = 12,
            ParaD = 13,
            Temperatur = 14,
            Stroemung = 15,
            Phase = 16,
            Mindestdrehzahl = 20
        }
        #endregion

        #region <<  FIELDS AND PROPERTIES  >>
        public PortConnector ParaP;
        public PortConnector ParaI;
        public PortConnector ParaD;
        public PortConnector Temperatur;
        public PortConnector Stroemung;
        public PortConnector Phase;
        public PortConnector Mindestdrehzahl;
        public CpuPIDPortModes PinPortMode;
        public bool PinFreigabe;
        /// <summary>
        /// Format version of this class's record. Version 2 adds the trailing port mode byte that
        /// version 1 records lack.
        /// </summary>
        private byte cDataVersion = 2;
        #endregion

        #region <<  CONSTRUCTOR  >>
        public CpuPIDPortMfc(AnyModulMfc parent, ushort iMAddress)
            : base(parent, iMAddress, PortTypes.CpuPID)
        {
            Init(PortTypes.CpuPID);
        }

        public CpuPIDPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.CpuPID)
        {
            Init(PortTypes.CpuPID);
        }

        /// <summary>
        /// Lets subclasses pass their own port type. Init uses that type to decide whether
        /// Mindestdrehzahl is created.
        /// </summary>
        public CpuPIDPortMfc(AnyModulMfc parent, ushort iMAddress, PortTypes portType)
            : base(parent, iMAddress, portType)
        {
            Init(portType);
        }

        public CpuPIDPortMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
            : base(fb, iFBAddress, portType)
        {
            Init(portType);
        }
        #endregion

        #region <<  METHODS  >>
        /// <summary>
        /// Typed view of the base mode byte. Setting it goes through SetCurrentPortMode.
        /// </summary>
        public CpuPIDPortModes CurrentPortMode
        {
            get { return (CpuPIDPortModes)GetCurrentPortMode(); }
            set { SetCurrentPortMode((byte)value); }
        }

        public override void
            SetCurrentPortMode(byte bMode)
        {
            base.SetCurrentPortMode(bMode);
        }

        /// <summary>
        /// Called from every constructor, so the connectors exist and are in ConnectorList before a
        /// subclass constructor body adds its own.
        /// </summary>
        void Init(PortTypes portType)
        {
            AssignFreigabe2Current = false;

            //Erzeugnung der anderen Konnektoren
            ParaP = new PortConnector(this, (byte)Connectors.ParaP, false, false, new PortConnectorValues(PortConnectorValueTypes.Humidity, 0, -250, 250));
            ParaP.Value = 4; //Test: > 0
            ParaP.Send2Flash = true;
            ParaP.CanChangeLimits = false;
            ParaP.IsImportantForLogic = true;
            ParaI = new PortConnector(this, (byte)Connectors.ParaI, false, false, new PortConnectorValues(PortConnectorValueTypes.Humidity, 0, 1, 250));
            ParaI.Value = 6; //Test: > 0
            ParaI.Send2Flash = true;
            ParaI.CanChangeLimits = false;
            ParaI.IsImportantForLogic = true;
            ParaD = new PortConnector(this, (byte)Connectors.ParaD, false, false, new PortConnectorValues(PortConnectorValueTypes.Humidity, 0, 1, 250));
            ParaD.Value = 1; //Test: > 0
            ParaD.Send2Flash = true;
            ParaD.CanChangeLimits = false;
            ParaD.IsImportantForLogic = true;

            if (portType == PortTypes.CpuPID)
            {
                Mindestdrehzahl = new PortConnector(this, (byte)Connectors.Mindestdrehzahl, false, false, new PortConnectorValues(PortConnectorValueTypes.Humidity, 0, 0, 100));
                Mindestdrehzahl.Value = 0;
                Mindestdrehzahl.Send2Flash = true;
                Mindestdrehzahl.CanChangeLimits = false;
            }
            ConfigType = (byte)PortConfigTypes.ConfigTypePort;

            Current = new PortConnector(this, (byte)Connectors.Current, false, true, new PortConnectorValues(PortConnectorValueTypes.Humidity, 1, -50, 200));
            Current.CanChangeLimits = false;
            CanChangeConfig = true;
            // Temperatur is the only connector here created with the first flag true. It starts at
            // 50 and, like the parameters, is marked important for logic. Stroemung is the only
            // one using the SignalStrength value type.
            Temperatur = new PortConnector(this, (byte)Connectors.Temperatur, true, false, new PortConnectorValues(PortConnectorValueTypes.Humidity, 0, 0, 200));
            Temperatur.Value = 50; //Test: > 0
            Temperatur.CanChangeLimits = false;
            Temperatur.IsImportantForLogic = true;
            Stroemung = new PortConnector(this, (byte)Connectors.Stroemung, false, true, new PortConnectorValues(PortConnectorValueTypes.SignalStrength, 0, 0, 100));
            Phase = new PortConnector(this, (byte)Connectors.Phase, false, true, new PortConnectorValues(PortConnectorValueTypes.Humidity, 0, 0, 100));
            Phase.CanChangeLimits = false;

            // List order is Current first, then the parameters, then the measured values, with
            // Mindestdrehzahl last when present. Subclass connectors follow after these.
            ConnectorList.Add(Current);
            ConnectorList.Add(ParaP);
            ConnectorList.Add(ParaI);
            ConnectorList.Add(ParaD);
            ConnectorList.Add(Temperatur);
            ConnectorList.Add(Stroemung);
            ConnectorList.Add(Phase);
            if (portType == PortTypes.CpuPID) ConnectorList.Add(Mindestdrehzahl);

            // A mode change recomputes the port and resends its value through ComputeResult.
            CurrentPortModeChanged += new RssEventHandler(OnCurrentPortModeChanged);
        }

        public override void Dispose()
        {
            DisposeConnector(ref ParaP);
            DisposeConnector(ref ParaI);
            DisposeConnector(ref ParaD);
            DisposeConnector(ref Temperatur);
            DisposeConnector(ref Stroemung);
            DisposeConnector(ref Phase);
            DisposeConnector(ref Mindestdrehzahl);
            base.Dispose();
        }

        //PortConnector sender wurde aur uns angeedrt
        //Weiterleiten des Wertes an das Hausautomatisierungssystem
        public override void ConnectorValueChanged(PortConnector connector)
        {
            // Takes the port lock before the module connection lock and releases them in reverse
            // order in finally. Exceptions are reported per connector instead of being thrown to
            // the caller.
            MonitorExt.Enter2(LockObject, this);
            MonitorExt.Enter2(Modul.ConnectionObject.LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);

                // Only the parameters, Temperatur and Mindestdrehzahl trigger a recomputation.
                // Changes to Current, Stroemung and Phase stop after the base handler.
                if (connector == ParaP || connector == ParaI || connector == ParaD || connector == Temperatur || connector == Mindestdrehzahl) Para_ValueChanged(connector);
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(connector, ex);
            }
            finally
            {
                Monitor.Exit(Modul.ConnectionObject.LockObject);
                Monitor.Exit(LockObject);
            }
        }

        public override void OnFreigabeChanged()
        {
            // Holds only the port lock, not the module connection lock. A failure is reported and
            // the lock is still released.
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.OnFreigabeChanged();

                //Es soll die Geschwindigkeit auf 0 gesetzt werden
                if (!FreigabeEuI) ComputeResult();
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(this, "OnFreigabeChanged", ex);
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        void OnCurrentPortModeChanged(object sender)
        {
            ComputeResult();
        }

        /// <summary>
        /// Parameter change path shared with subclasses. The sender is not used, because every
        /// parameter leads to the same full recomputation.
        /// </summary>
        protected void Para_ValueChanged(object sender)
        {
            ComputeResult();
        }

        public override void ComputeResult()
        {
            // While the schema is loading, nothing is sent or traced, so connector values and the
            // mode restored during loading do not each cause a device write.
            if (FunctionBlock.Schema.IsLoading) return;

            SetPortValue();

            // The trace is written after the send and lists Current, Temperatur, Stroemung and the
            // internal release value.
            if (Trace) MsgMfc.SendTraceMessage(this, "C=" + Current.Value.ToString() + " T=" + Temperatur.Value.ToString() + " S=" + Stroemung.Value.ToString() + " F=" + FreigabeIntern.Value.ToString() + " -> ");
        }

        public override bool SetPortValue()
        {
            try
            {
                // While _isReading is set, no value is sent and false is returned. False is also
                // returned after an exception, which is reported instead of thrown.
                if (!_isReading)
                {
                    ResultInfo ri = Modul.ComPort.SetPortValue(this);
                    // CheckResult handles the returned ResultInfo, and its CanContinue flag
                    // becomes the method's result.
                    CheckResult(ri);

                    return ri.CanContinue;
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCRException(this, ex);
            }

            return false;
        }

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(cDataVersion);
            base.Serialize(serializer, stream);
            // The mode byte follows the base data, so DeSerialize must read it in the same
            // position after the base record.
            stream.WriteByte((byte)CurrentPortMode);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte bVersion = (byte)stream.ReadByte();
            switch (bVersion)
            {
                // Version 1 records carry no mode byte, so the mode is set to Stroemung instead of
                // being read from the stream.
                case 1:
                    base.DeSerialize(serializer, stream);
                    CurrentPortMode = CpuPIDPortModes.Stroemung;
                    break;
                case 2:
                    base.DeSerialize(serializer, stream);
                    CurrentPortMode = (CpuPIDPortModes)(byte)stream.ReadByte();
                    break;
                // Any other version throws, including 255, which comes from a -1 end-of-stream
                // read.
                default:
                    throw new NotSupportedException("Serialize: DataVersion: " + bVersion.ToString());
            }
        }
        #endregion
    }
}
