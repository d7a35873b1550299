/*
 * Models a PID controller port on a module or function block. The constructor creates parameter
 * connectors for the gains, sample frequency, process and output ranges and down position,
 * alongside the Current, Temperatur, Ventil and Stroemung connectors. A change to any parameter,
 * to the port mode or to the enable signal sends the port state to the module through the module's
 * communication port. No send happens while the schema is loading or while _isReading is set.
 * Serialization writes a version byte, then the base data, then the port mode byte.
 */
using System;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.OPCUA;
using System.IO;

namespace Lorralor.Assemble.Model.Ports.Torvonix
{
	public class PID010VPortMfc : BasicPortBaseMfc, ITimedGetValue, ISerializeMfc
	{
		#region Port Output Value

		/// <summary>
		/// Byte ids given to each PortConnector; the numbering has gaps, and Freigabe is not used
		/// to create a connector in this class.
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
			Ventil = 17,
			DownPos = 19,
			Frequence = 22,
			ProcessValueMin = 23,
			ProcessValueMax = 24,
			OutputMin = 25,
			OutputMax = 26,
			StartAtDownPosition = 27,
		}

		#endregion
		#region Port Input Connectors

		/// <summary>
		/// Created in InitConnectors and released in Dispose; Current comes from the base class.
		/// </summary>
		public PortConnector ParaP,
            ParaI,
            ParaD,
            Temperatur,
            Ventil,
            Stroemung,
            OutputMin,
            OutputMax,
            ProcessValueMin,
            ProcessValueMax,
            StartAtDownPosition,
            Frequence,
            DownPos;

        #endregion
		#region Port Connectors

		public CpuPIDPortModes PinPortMode;
		public bool PinFreigabe;
        #endregion

		#region Constructors and clean-up

		/// <summary>
		/// This constructor and the function-block constructor below default the port type to
		/// ANALOGINBASIC; the other two overloads take it from the caller.
		/// </summary>
		public PID010VPortMfc(AnyModulMfc parent, ushort iMAddress)
            : base(parent, iMAddress, PortTypes.ANALOGINBASIC)
        {
            InitConnectors(PortTypes.ANALOGINBASIC);
        }

        public PID010VPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.ANALOGINBASIC)
        {
            InitConnectors(PortTypes.ANALOGINBASIC);
        }
        public PID010VPortMfc(AnyModulMfc parent, ushort iMAddress, PortTypes portType)
            : base(parent, iMAddress, portType)
        {
            InitConnectors(portType);
        }

        public PID010VPortMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
            : base(fb, iFBAddress, portType)
        {
            InitConnectors(portType);
        }

        /// <summary>
        /// Casts the base class's byte mode to and from CpuPIDPortModes, so any byte value passes
        /// through without a range check.
        /// </summary>
        public CpuPIDPortModes CurrentPortMode
		{
			get
			{
				return (CpuPIDPortModes)GetCurrentPortMode();
			}
			set
			{
				SetCurrentPortMode((byte)value);
			}
		}

		/// <summary>
		/// Only delegates to the base; recomputation after a mode change comes from the
		/// CurrentPortModeChanged subscription made in InitConnectors.
		/// </summary>
		public override void SetCurrentPortMode(byte bMode)
		{
			base.SetCurrentPortMode(bMode);
        }

		private void InitConnectors(PortTypes c)
		{
            AssignFreigabe2Current = false;
			// The parameter connectors below are created with both flags false, their limits
			// locked, and Send2Flash set; StartAtDownPosition is digital with limits 0–100 and
			// starts at 100.
			StartAtDownPosition = new PortConnector(this, (byte)Connectors.StartAtDownPosition, false, false, new PortConnectorValues(PortConnectorValueTypes.DIGITAL, 0, 0, 100)); StartAtDownPosition.Value = 100; StartAtDownPosition.Send2Flash = true; StartAtDownPosition.CanChangeLimits = false;
			Ventil = new PortConnector(this, (byte)Connectors.Ventil, false, true, new PortConnectorValues(PortConnectorValueTypes.DOUBLE, 2, 0, 100)); Ventil.CanChangeLimits = false;
			ParaP = new PortConnector(this, (byte)Connectors.ParaP, false, false, new PortConnectorValues(PortConnectorValueTypes.DOUBLE, 2, -300, 300)); ParaP.Value = 1; ParaP.Send2Flash = true; ParaP.CanChangeLimits = false; ParaP.IsImportantForLogic = true;
			ParaI = new PortConnector(this, (byte)Connectors.ParaI, false, false, new PortConnectorValues(PortConnectorValueTypes.DOUBLE, 2, -300, 300)); ParaI.Value = (Double)0.05; ParaI.Send2Flash = true; ParaI.CanChangeLimits = false; ParaI.IsImportantForLogic = true;
			ParaD = new PortConnector(this, (byte)Connectors.ParaD, false, false, new PortConnectorValues(PortConnectorValueTypes.DOUBLE, 2, -300, 300)); ParaD.Value = 0; ParaD.Send2Flash = true; ParaD.CanChangeLimits = false; ParaD.IsImportantForLogic = true;
			// The sample frequency is limited to 0.001–5 and starts at 0.5.
			Frequence = new PortConnector(this, (byte)Connectors.Frequence, false, false, new PortConnectorValues(PortConnectorValueTypes.DOUBLE, 3, 0.001, 5)); Frequence.Value = (Double)0.5; Frequence.Send2Flash = true; Frequence.CanChangeLimits = false; Frequence.IsImportantForLogic = true;
            OutputMin = new PortConnector(this, (byte)Connectors.OutputMin, false, false, new PortConnectorValues(PortConnectorValueTypes.DOUBLE, 0, 0, 100)); OutputMin.Value = 0; OutputMin.Send2Flash = true; OutputMin.CanChangeLimits = false;
            OutputMax = new PortConnector(this, (byte)Connectors.OutputMax, false, false, new PortConnectorValues(PortConnectorValueTypes.DOUBLE, 0, 0, 100)); OutputMax.Value = 100; OutputMax.Send2Flash = true; OutputMax.CanChangeLimits = false;
			// The process range defaults to the full -50 to 200 span, which is also the range used
			// for Current and Temperatur.
			ProcessValueMin = new PortConnector(this, (byte)Connectors.ProcessValueMin, false, false, new PortConnectorValues(PortConnectorValueTypes.DOUBLE, 1, -50, 200)); ProcessValueMin.Value = -50; ProcessValueMin.Send2Flash = true; ProcessValueMin.CanChangeLimits = false;
			ProcessValueMax = new PortConnector(this, (byte)Connectors.ProcessValueMax, false, false, new PortConnectorValues(PortConnectorValueTypes.DOUBLE, 1, -50, 200)); ProcessValueMax.Value = 200; ProcessValueMax.Send2Flash = true; ProcessValueMax.CanChangeLimits = false;
			DownPos = new PortConnector(this, (byte)Connectors.DownPos, false, false, new PortConnectorValues(PortConnectorValueTypes.DOUBLE, 0, 0, 100)); DownPos.Value = 0; DownPos.Send2Flash = true; DownPos.CanChangeLimits = false; DownPos.IsImportantForLogic = true;
			Current = new PortConnector(this, (byte)Connectors.Current, false, true, new PortConnectorValues(PortConnectorValueTypes.DOUBLE, 1, -50, 200)); Current.CanChangeLimits = false;

			ConfigType = 1; CanChangeConfig = true;
			// Temperatur is the only connector here created with the first flag true; it starts at
			// 50.
			Temperatur = new PortConnector(this, (byte)Connectors.Temperatur, true, false, new PortConnectorValues(PortConnectorValueTypes.DOUBLE, 1, -50, 200)); Temperatur.Value = 50; Temperatur.CanChangeLimits = false; Temperatur.IsImportantForLogic = true;
			Stroemung = new PortConnector(this, (byte)Connectors.Stroemung, false, true, new PortConnectorValues(PortConnectorValueTypes.DIGITAL, 0, 0, 100));

			// The list receives all parameters first, then the inputs and outputs.
			ConnectorList.Add(Frequence);
			ConnectorList.Add(ParaP);
			ConnectorList.Add(ParaI);
			ConnectorList.Add(ParaD);
			ConnectorList.Add(ProcessValueMin);
			ConnectorList.Add(ProcessValueMax);
			ConnectorList.Add(OutputMin);
			ConnectorList.Add(OutputMax);
			ConnectorList.Add(DownPos);
			ConnectorList.Add(StartAtDownPosition);
			ConnectorList.Add(Temperatur);
			ConnectorList.Add(Current);
			ConnectorList.Add(Ventil);
			ConnectorList.Add(Stroemung);

            // A mode change triggers a fresh send through ComputeResult.
            CurrentPortModeChanged += PinPortModeChanged;

        }
        /// <summary>
        /// DisposeConnector takes each field by reference before the base class cleans up.
        /// </summary>
        public override void Dispose()
        {
			DisposeConnector(ref Ventil);
			DisposeConnector(ref ParaP);
			DisposeConnector(ref ParaI);
			DisposeConnector(ref ParaD);
			DisposeConnector(ref Temperatur);
			DisposeConnector(ref Stroemung);
			DisposeConnector(ref DownPos);
			DisposeConnector(ref StartAtDownPosition);
			DisposeConnector(ref OutputMin);
			DisposeConnector(ref OutputMax);
			DisposeConnector(ref ProcessValueMin);
			DisposeConnector(ref ProcessValueMax);
			DisposeConnector(ref Frequence);
			base.Dispose();
        }

        #endregion

        #region Methods and Events

        /// <summary>
        /// This procedure will be called after a property of a connector has been changed.
        /// </summary>
        /// <param name="connector">The connector which property has been changed</param>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            // Takes the port lock before the connection lock and releases them in reverse order in
            // finally; code that takes the two locks in the opposite order could deadlock against
            // this.
            MonitorExt.Enter2(LockObject, this);
            MonitorExt.Enter2(Modul.ConnectionObject.LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);

                // Only parameter connectors and Temperatur trigger a send; changes to Current,
                // Ventil or Stroemung go only to the base handler.
                if (connector == ParaP || connector == ParaI || connector == ParaD || connector == Temperatur || connector == OutputMin || connector == OutputMax || connector == ProcessValueMin || connector == ProcessValueMax || connector == DownPos || connector == StartAtDownPosition || connector == Frequence)
                    Para_ValueChanged(connector);
            }
            catch (Exception ex)
            {
                // Exceptions are reported through MsgMfc and are not rethrown, so the caller
                // continues.
                MsgMfc.SendCVCException(connector, ex);
            }
            finally
            {
                Monitor.Exit(Modul.ConnectionObject.LockObject);
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// This procedure will be called after the Signal Freigabe has been changed
        /// </summary>
        public override void OnFreigabeChanged()
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.OnFreigabeChanged();
                // A send happens here only when FreigabeEuI is false; when it is true, only the
                // base handler runs.
                if (!FreigabeEuI)
                    ComputeResult();
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(this, "error in ", ex);
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        private void PinPortModeChanged(object sender)
        {
            ComputeResult();
        }

        protected void Para_ValueChanged(object sender)
        {
            ComputeResult();
        }

        public override void ComputeResult()
        {
            // The early return while loading stops each deserialized value from sending its own
            // update.
            if (FunctionBlock.Schema.IsLoading)
                return;
            SetPortValue();
            // With Trace on, each computation logs Current, Temperatur, Stroemung and the internal
            // enable value.
            if (Trace)
                MsgMfc.SendTraceMessage(this, "Current=" + Current.Value.ToString() + ", Temperatur=" + Temperatur.Value.ToString() + ", Stroemung=" + Stroemung.Value.ToString() + ", Freigabe=" + FreigabeIntern.Value.ToString());
        }

        public override bool SetPortValue()
        {
            try
            {
                // Returns false without sending while reading; otherwise CheckResult processes the
                // module's answer and CanContinue becomes the result. Any exception is reported
                // and also yields false.
                if (!_isReading)
                {
                    ResultInfo result = Modul.ComPort.SetPortValue(this);
                    CheckResult(result);
                    return result.CanContinue;
                }
                return false;
            }
            catch (System.Exception ex)
            {
                MsgMfc.SendCRException(this, ex);
                return false;
            }
        }

        #endregion

        #region Serialize - Deserialize

        private byte _serializeBaseVersion = 1;

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // Stream layout: version byte, base data, one byte of CurrentPortMode. DeSerialize
            // reads in the same order.
            stream.WriteByte(_serializeBaseVersion);
            base.Serialize(serializer, stream);
            stream.WriteByte((byte)CurrentPortMode);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // At end of stream ReadByte returns -1, which becomes 255 after the cast and fails the
            // version check.
            byte bVer = (byte)stream.ReadByte();
            if (bVer != 1)
            {
                throw new System.NotSupportedException("error in " + bVer.ToString());
            }
            else
            {
                base.DeSerialize(serializer, stream);
                // The mode goes through the CurrentPortMode setter; any mode-change recomputation
                // this causes returns early while the schema is loading.
                CurrentPortMode = (CpuPIDPortModes)(byte)stream.ReadByte();
            }
        }
        #endregion

    }
}
