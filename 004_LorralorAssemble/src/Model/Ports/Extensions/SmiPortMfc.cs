/*
 * Models a port (stepper motor by default) that owns a fixed set of command, setpoint and feedback
 * connectors and forwards input changes to the owning module's communication port. Init builds
 * every connector through small factory helpers and registers each in ConnectorList.
 * ConnectorValueChanged decides which input changes to send, hands them to
 * SetPortValue(connector), and SetSignalConnectorZero then clears the other command inputs so that
 * one command stays raised. Two private flags record the active move direction between calls.
 * Serialize and DeSerialize write and read a version byte, the Modbus settings and the base state,
 * in that order.
 */
#region Using Directives

using System;
using System.Runtime.Versioning;
using System.IO;
using System.Diagnostics;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Serializer;

#endregion

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public class SmiPortMfc: BasicPortBaseMfc, ISerializeMfc, IDisposable, ITimedGetValue
    {
        /// <summary>
        /// Each value becomes the byte ConID of its connector. Numbers 3 to 10 are not assigned, so
        /// values cannot be turned into list indexes.
        /// </summary>
        public enum Connectors : byte
        {
            Current                            =   1,
            Freigabe                           =   2,
            InMoveUp                           =  11,
            InMoveDown                         =  12,
            PSteps2Move                        =  13,
            InStepUp                           =  14,
            InStepDown                         =  15,
            InPosition                         =  16,
            InRotation                         =  17,
            ToPosition1                        =  18,
            ToPosition2                        =  19,
            IOPosition1                        =  20,
            IOPosition2                        =  21,
            OutPosition                        =  22,
            OutRotation                        =  23,
            OutZyklus                          =  24,
            OutStatus                          =  25
        }

        public  PortConnector  InMoveUp;
        public  PortConnector  InMoveDown;
        public  PortConnector  InStepUp;
        public  PortConnector  InStepDown;
        public  PortConnector  PSteps2Move;
        public  PortConnector  InPosition;
        public  PortConnector  InRotation;
        public  PortConnector  ToPosition1;
        public  PortConnector  ToPosition2;
        public  PortConnector  IOPosition1;
        public  PortConnector  IOPosition2;
        public  PortConnector  OutPosition;
        public  PortConnector  OutRotation;
        public  PortConnector  OutZyklus;
        public  PortConnector  OutStatus;

        /// <summary>
        /// The move latches are set when their input rises above zero, which also clears the
        /// opposite latch, and cleared when it drops. They let ConnectorValueChanged forward a drop
        /// to zero only for the direction that is currently active.
        /// </summary>
        private bool           _inMoveUpCmd;
        private bool           _inMoveDownCmd;
        /// <summary>
        /// Serialized ahead of the base state. The ModbusConfig property hands out this instance,
        /// so callers change it in place rather than replace it.
        /// </summary>
        private ModbusPortConfig _modbusConfig = new ModbusPortConfig();
        /// <summary>
        /// Written as the first byte of the stream; DeSerialize accepts only the value 1.
        /// </summary>
        private byte _iSerialVersion = 1;

        public SmiPortMfc(AnyModulMfc parent, ushort iMAddress, PortTypes portType) : base(parent, iMAddress, portType)
        {
            Init();
        }

        public SmiPortMfc(AnyModulMfc parent, ushort iMAddress) : base(parent, iMAddress, PortTypes.StepperMotor)
        {
            Init();
        }

        public SmiPortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.StepperMotor)
        {
            Init();
        }

        public SmiPortMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType) : base(fb, iFBAddress, portType)
        {
            Init();
        }

        public ModbusPortConfig ModbusConfig
        {
            get
            {
                return _modbusConfig;
            }
        }

        /// <summary>
        /// All four constructors run this after the base constructor, so every connector field is
        /// set before any handler can use it. Limits are fixed per connector, for example
        /// PSteps2Move 1..255 with 0 decimals, OutStatus -5..7, position and rotation 0..100 with 2
        /// decimals, and OutZyklus 0..65535.
        /// </summary>
        private void Init()
        {
            GetValueInterval = 0;
            CanChangeConfig = true;
            Current = NewOutput((byte)Connectors.Current);
            PSteps2Move = NewInput((byte)Connectors.PSteps2Move, 1, 255, 0);
            InMoveUp = NewSignalInput((byte)Connectors.InMoveUp);
            InMoveDown = NewSignalInput((byte)Connectors.InMoveDown);
            InStepUp = NewSignalInput((byte)Connectors.InStepUp);
            InStepDown = NewSignalInput((byte)Connectors.InStepDown);
            ToPosition1 = NewSignalInput((byte)Connectors.ToPosition1);
            ToPosition2 = NewSignalInput((byte)Connectors.ToPosition2);
            IOPosition1 = NewSignalInput((byte)Connectors.IOPosition1, 0, 100, 2);
            IOPosition2 = NewSignalInput((byte)Connectors.IOPosition2, 0, 100, 2);
            InPosition = NewSignalOutput((byte)Connectors.InPosition, 0, 100, 2);
            InRotation = NewSignalOutput((byte)Connectors.InRotation, 0, 100, 2);
            OutPosition = NewOutput((byte)Connectors.OutPosition, 0, 100, 2);
            OutRotation = NewOutput((byte)Connectors.OutRotation, 0, 100, 2);
            OutZyklus = NewOutput((byte)Connectors.OutZyklus, 0, 65535, 0);
            OutStatus = NewOutput((byte)Connectors.OutStatus, -5, 7, 0);
        }

        public override void SchemaStopping()
        {
            base.SchemaStopping();
        }

        public override void ResetValues(bool full)
        {
            base.ResetValues(full);
        }

        /// <summary>
        /// Signal-typed connector starting at 0.0 with fixed limits. Adding it to ConnectorList is
        /// what makes it part of the port.
        /// </summary>
        private PortConnector NewOutput(byte c)
        {
            PortConnector pc = new PortConnector(this, c, false, true, PortConnectorValueTypes.Signal);
            pc.CanChangeLimits = false;
            pc.Value = 0.0;
            ConnectorList.Add(pc);
            return pc;
        }

        private PortConnector NewSignalInput(byte c)
        {
            PortConnector pc = new PortConnector(this, c, true, false, PortConnectorValueTypes.Signal);
            pc.CanChangeLimits = false;
            pc.Value = 0.0;
            pc.CanSend2Flash = false;
            ConnectorList.Add(pc);
            return pc;
        }

        /// <summary>
        /// Created as Analog and then switched to Number with the given range. Unlike the signal
        /// helpers, no starting value is assigned here.
        /// </summary>
        private PortConnector NewOutput(byte c, double l_min, double l_max, byte l_decimals)
        {
            PortConnector pc = new PortConnector(this, c, false, true, PortConnectorValueTypes.Analog);
            pc.SetValueTypeOrLimits(PortConnectorValueTypes.Number, l_min, l_max, l_decimals, true);
            pc.CanChangeLimits = false;
            ConnectorList.Add(pc);
            return pc;
        }

        private PortConnector NewSignalInput(byte c, double l_min, double l_max, byte l_decimals)
        {
            PortConnector pc = new PortConnector(this, c, true, true, PortConnectorValueTypes.Analog);
            pc.SetValueTypeOrLimits(PortConnectorValueTypes.Number, l_min, l_max, l_decimals, true);
            pc.CanChangeLimits = false;
            pc.CanSend2Flash = false;
            ConnectorList.Add(pc);
            return pc;
        }

        /// <summary>
        /// Takes the same constructor flags as the one-argument NewSignalInput, but with a Number
        /// type and limits instead of Signal.
        /// </summary>
        private PortConnector NewSignalOutput(byte c, double l_min, double l_max, byte l_decimals)
        {
            PortConnector pc = new PortConnector(this, c, true, false, PortConnectorValueTypes.Analog);
            pc.SetValueTypeOrLimits(PortConnectorValueTypes.Number, l_min, l_max, l_decimals, true);
            pc.CanChangeLimits = false;
            pc.CanSend2Flash = false;
            ConnectorList.Add(pc);
            return pc;
        }

        /// <summary>
        /// Both constructor flags are false, which sets it apart from the other helpers.
        /// PSteps2Move is the only connector built this way.
        /// </summary>
        private PortConnector NewInput(byte c, double l_min, double l_max, byte l_decimals)
        {
            PortConnector pc = new PortConnector(this, c, false, false, PortConnectorValueTypes.Analog);
            pc.SetValueTypeOrLimits(PortConnectorValueTypes.Number, l_min, l_max, l_decimals, true);
            pc.CanChangeLimits = false;
            ConnectorList.Add(pc);
            return pc;
        }

        /// <summary>
        /// Each field is passed by ref to DisposeConnector before the base class is disposed.
        /// </summary>
        public override void Dispose()
        {
            DisposeConnector(ref InMoveUp);
            DisposeConnector(ref InMoveDown);
            DisposeConnector(ref PSteps2Move);
            DisposeConnector(ref InStepUp);
            DisposeConnector(ref InStepDown);
            DisposeConnector(ref InPosition);
            DisposeConnector(ref InRotation);
            DisposeConnector(ref ToPosition1);
            DisposeConnector(ref ToPosition2);
            DisposeConnector(ref IOPosition1);
            DisposeConnector(ref IOPosition2);
            DisposeConnector(ref OutPosition);
            DisposeConnector(ref OutRotation);
            DisposeConnector(ref OutZyklus);
            DisposeConnector(ref OutStatus);
            base.Dispose();
        }

        /// <summary>
        /// Runs after the base handling. When FreigabeEuI is false, every command input and Current
        /// that is above zero goes back to its Min. This goes through the Value setter, not
        /// ChangeValueWithoutSignal as in SetSignalConnectorZero.
        /// </summary>
        public override void OnFreigabeChanged()
        {
            base.OnFreigabeChanged();
            if (!FreigabeEuI)
            {
                if (InMoveUp.Value.HasValueGT0)
                {
                    InMoveUp.Value = InMoveUp.Min;
                }
                if (InMoveDown.Value.HasValueGT0)
                {
                    InMoveDown.Value = InMoveDown.Min;
                }
                if (InStepUp.Value.HasValueGT0)
                {
                    InStepUp.Value = InStepUp.Min;
                }
                if (InStepDown.Value.HasValueGT0)
                {
                    InStepDown.Value = InStepDown.Min;
                }
                if (ToPosition1.Value.HasValueGT0)
                {
                    ToPosition1.Value = ToPosition1.Min;
                }
                if (ToPosition2.Value.HasValueGT0)
                {
                    ToPosition2.Value = ToPosition2.Min;
                }
                if (Current.Value.HasValueGT0)
                {
                    Current.Value = Current.Min;
                }
                // Feedback outputs get a null reason instead of 0, so they read as having no data
                // rather than a real zero position or status.
                OutPosition.Value = NullReasons.MissingValue;
                OutRotation.Value = NullReasons.MissingValue;
                OutStatus.Value = NullReasons.MissingValue;
                OutZyklus.Value = NullReasons.MissingValue;
            }
        }

        /// <summary>
        /// Any exception, including one from the com port send, is reported through
        /// MsgMfc.SendCVCException and does not reach the caller.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            try
            {
                if (Trace)
                {
                    LogMfc.Debug("ConnectorValueChanged: con " + connector.ConID.ToString());
                }
                base.ConnectorValueChanged(connector);
                if (connector.IsInput)
                {
                    // A change is forwarded when the value is above zero, for every input other
                    // than the two move inputs, or for a move input at zero whose latch is still
                    // set. Example: InMoveUp goes to 1 (sent, up latch set), then InMoveDown goes
                    // to 1 (sent, InMoveUp zeroed, latches swap). A later 0 on InMoveUp is not
                    // sent because its latch is false.
                    if (connector.Value.HasValueGT0 || ((connector != InMoveUp && connector != InMoveDown) || (connector == InMoveDown && _inMoveDownCmd) || (connector == InMoveUp && _inMoveUpCmd)))
                    {
                        SetPortValue(connector);
                    }
                    // The latches change only after the send decision, so the zero that ends the
                    // active move is still forwarded.
                    if (connector == InMoveDown)
                    {
                        if (connector.Value.HasValueGT0)
                        {
                            _inMoveDownCmd = true;
                            _inMoveUpCmd = false;
                        }
                        else
                        {
                            _inMoveDownCmd = false;
                        }
                    }
                    else if (connector == InMoveUp)
                    {
                        if (connector.Value.HasValueGT0)
                        {
                            _inMoveUpCmd = true;
                            _inMoveDownCmd = false;
                        }
                        else
                        {
                            _inMoveUpCmd = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(connector, ex);
            }
        }

        /// <summary>
        /// Returns false when FreigabeErr is false, or when there is no module or com port.
        /// Otherwise the result is the CanContinue of the com port read.
        /// </summary>
        public override bool GetPortValue()
        {
            if (Trace)
            {
                LogMfc.Debug("GetPortValue");
            }
            if (!FreigabeErr)
            {
                return false;
            }
            return Modul != null && Modul.ComPort != null && Modul.ComPort.GetPortValue((BasicPortBaseMfc)this).CanContinue;
        }

        /// <summary>
        /// Sends nothing and always reports success; values are written per connector through the
        /// overload below.
        /// </summary>
        public override bool SetPortValue()
        {
            if (Trace)
            {
                LogMfc.Debug("SetPortValue");
            }
            return true;
        }

        /// <summary>
        /// Returns false early when FreigabeErr is false. Otherwise it sends through the module's
        /// com port and then clears the competing command inputs.
        /// </summary>
        public bool SetPortValue(PortConnector connector)
        {
            if (Trace)
            {
                LogMfc.Debug("SetPortValue: con " + connector.ConID.ToString() + ", Value " + connector.Value.ToString());
            }
            if (!FreigabeErr)
            {
                return false;
            }
            bool ok = false;
            if (Modul != null && Modul.ComPort != null)
            {
                IComPortMfc comPort = Modul.ComPort;
                // A connector that is not an input, or has no value, counts as success without a
                // send.
                if (connector.IsInput && connector.Value.HasValue)
                {
                    ok = comPort.SetPortValue(this, connector).CanContinue;
                }
                else
                {
                    ok = true;
                }
            }
            // Runs even when the send failed or no com port exists, so a nonzero command always
            // clears the others.
            if (connector.Value.HasValueGT0)
            {
                SetSignalConnectorZero(connector);
            }
            return ok;
        }

        /// <summary>
        /// Every command input except c that is above zero is set to its Min through
        /// ChangeValueWithoutSignal, stamped with c's LastModifiedTicks. Example: with c = InStepUp
        /// and ToPosition1 = 1, ToPosition1 becomes its Min while InStepUp keeps its value.
        /// </summary>
        private void SetSignalConnectorZero(PortConnector c)
        {
            if (c != InMoveUp)
            {
                if (InMoveUp.Value.HasValueGT0)
                {
                    InMoveUp.ChangeValueWithoutSignal(InMoveUp.Min, c.LastModifiedTicks);
                }
            }
            if (c != InMoveDown)
            {
                if (InMoveDown.Value.HasValueGT0)
                {
                    InMoveDown.ChangeValueWithoutSignal(InMoveDown.Min, c.LastModifiedTicks);
                }
            }
            if (c != InStepUp)
            {
                if (InStepUp.Value.HasValueGT0)
                {
                    InStepUp.ChangeValueWithoutSignal(InStepUp.Min, c.LastModifiedTicks);
                }
            }
            if (c != InStepDown)
            {
                if (InStepDown.Value.HasValueGT0)
                {
                    InStepDown.ChangeValueWithoutSignal(InStepDown.Min, c.LastModifiedTicks);
                }
            }
            if (c != ToPosition1)
            {
                if (ToPosition1.Value.HasValueGT0)
                {
                    ToPosition1.ChangeValueWithoutSignal(ToPosition1.Min, c.LastModifiedTicks);
                }
            }
            if (c != ToPosition2)
            {
                if (ToPosition2.Value.HasValueGT0)
                {
                    ToPosition2.ChangeValueWithoutSignal(ToPosition2.Min, c.LastModifiedTicks);
                }
            }
        }

        /// <summary>
        /// DeSerialize reads in this exact order, so the three writes must not be reordered.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(_iSerialVersion);
            serializer.Serialize(stream, _modbusConfig);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // ReadByte returns -1 at the end of the stream, and the cast turns that into 255. An
            // empty stream therefore ends in NotSupportedException.
            byte iversion = (byte)stream.ReadByte();
            if (iversion == 1)
            {
                serializer.DeSerialize(stream, _modbusConfig);
                base.DeSerialize(serializer, stream);
            }
            else
            {
                // The message includes the version number that was read.
                throw new NotSupportedException("Falsche oder nicht unterstützte Serialversion: " + iversion.ToString());
            }
        }
    }
}
