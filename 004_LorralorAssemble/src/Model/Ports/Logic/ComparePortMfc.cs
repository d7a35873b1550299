/*
 * Implements a compare logic port that subtracts Value2 from Value1, publishes the difference on
 * Current, and drives the IsGT, IsEQ and IsLT outputs through a hysteresis band set by OnLimit and
 * OffLimit. The constructor creates the connectors and registers them in ConnectorList.
 * ConnectorValueChanged calls ComputeResult when an operand or a limit changes, and
 * OnFreigabeChanged overwrites the outputs with the Disabled reason when FreigabeEuI is false.
 * Each of these three methods holds LockObject for its whole body. Serialize and DeSerialize wrap
 * the base port data in a one-byte version prefix.
 */
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.DataBase;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public class ComparePortMfc : LogicPortBaseMfc, ISerializeMfc
    {
        #region Constants

        /// <summary>
        /// Written in front of the base data; DeSerialize rejects a stream whose first byte
        /// differs.
        /// </summary>
        private const byte SerializationVersion = 0x01;

        #endregion Constants

        #region Constructors

        public ComparePortMfc(FunctionBlockMfc fb, UInt16 iFBAddress)
            : base(fb, iFBAddress, PortTypes.Compare)
        {
            #region Outputs

            Current = new PortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.Number);
            Current.IsOutput = false;

            #endregion Outputs

            #region Inputs

            Value1 = new PortConnector(this, (byte)Connectors.Value1, true, false, PortConnectorValueTypes.Number);
            Value1.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean };
            Value1.IsImportantForLogic = true;

            Value2 = new PortConnector(this, (byte)Connectors.Value2, true, false, PortConnectorValueTypes.Number);
            Value2.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean };
            Value2.IsImportantForLogic = true;

            OnLimit = new PortConnector(this, (byte)Connectors.OnLimit, false, false, PortConnectorValueTypes.Number);
            OnLimit.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
            // With both limits at 0, a new port reports GT for a positive difference and LT for a
            // negative one. It reports EQ only when the difference is exactly zero.
            OnLimit.Value = (DoubleN)0.0;
            OnLimit.Send2Flash = true;

            OffLimit = new PortConnector(this, (byte)Connectors.OffLimit, false, false, PortConnectorValueTypes.Number);
            OffLimit.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
            OffLimit.Value = (DoubleN)0.0;
            OffLimit.Send2Flash = true;

            #endregion Inputs

            #region Outputs

            // ComputeResult uses each output's Min and Max as its two states, both when writing
            // and when comparing.
            IsGT = new PortConnector(this, (byte)Connectors.IsGT, false, true, PortConnectorValueTypes.Boolean);
            IsGT.CanChangeLimits = false;
            IsEQ = new PortConnector(this, (byte)Connectors.IsEQ, false, true, PortConnectorValueTypes.Boolean);
            IsEQ.CanChangeLimits = false;
            IsLT = new PortConnector(this, (byte)Connectors.IsLT, false, true, PortConnectorValueTypes.Boolean);
            IsLT.CanChangeLimits = false;

            #endregion Outputs

            #region Connectors

            ConnectorList.Add(Current);

            ConnectorList.Add(Value1);
            ConnectorList.Add(Value2);
            ConnectorList.Add(OnLimit);
            ConnectorList.Add(OffLimit);

            ConnectorList.Add(IsGT);
            ConnectorList.Add(IsEQ);
            ConnectorList.Add(IsLT);

            #endregion Connectors
        }

        #endregion Constructors

        #region Public Members

        #region Enums

        /// <summary>
        /// Byte ids passed to the PortConnector constructors above.
        /// </summary>
        public enum Connectors : byte
        {
            Current = 0x01,

            Value1 = 0x0B,

            Value2 = 0x0C,

            OnLimit = 0x0D,

            OffLimit = 0x0E,

            IsGT = 0x0F,

            IsEQ = 0x10,

            IsLT = 0x11,
        }

        #endregion Enums

        #region Fields

        public PortConnector Value1;
        public PortConnector Value2;
        public PortConnector OnLimit;
        public PortConnector OffLimit;
        public PortConnector IsGT;
        public PortConnector IsEQ;
        public PortConnector IsLT;

        #endregion Fields

        #region Destructors

        public override void Dispose()
        {
            // The connectors owned by this port are disposed before base.Dispose runs.
            DisposeConnector(ref Value1);
            DisposeConnector(ref Value2);
            DisposeConnector(ref OnLimit);
            DisposeConnector(ref OffLimit);

            DisposeConnector(ref IsGT);
            DisposeConnector(ref IsEQ);
            DisposeConnector(ref IsLT);

            base.Dispose();
        }

        #endregion Destructors

        #region Methods

        /// <summary>
        /// Runs base handling first, then recomputes under LockObject. ComputeResult takes the same
        /// lock again while it is held here.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);

                // A change on an output connector never triggers a recompute; only the two
                // operands and the two limits do.
                if (connector == Value1 || connector == Value2 || connector == OffLimit || connector == OnLimit)
                {
                    ComputeResult();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported through MsgMfc and not rethrown; the finally block still
                // releases the lock.
                MsgMfc.SendCVCException(connector, ex);
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        public override void OnFreigabeChanged()
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.OnFreigabeChanged();

                // Disabling overwrites the three boolean outputs only; Current keeps its last
                // value.
                if (!FreigabeEuI)
                {
                    IsGT.Value = (DoubleN)NullReasons.Disabled;
                    IsEQ.Value = (DoubleN)NullReasons.Disabled;
                    IsLT.Value = (DoubleN)NullReasons.Disabled;
                }
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        public override void ComputeResult()
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                // While disabled, nothing is written, so the outputs keep whatever they hold, such
                // as the Disabled reason.
                if (!FreigabeEuI)
                {
                    return;
                }

                // If either operand is missing, Current and all three outputs are set to
                // ErrValueNotValid and no comparison is made.
                if (Value1.Value.HasValue)
                {
                    if (!Value2.Value.HasValue)
                    {
                        //negative assignment
                        IsEQ.Value = (DoubleN)NullReasons.ErrValueNotValid;
                        IsLT.Value = (DoubleN)NullReasons.ErrValueNotValid;
                        IsGT.Value = (DoubleN)NullReasons.ErrValueNotValid;

                        //as we have a null value, then the output = null value
                        Current.Value = (DoubleN)NullReasons.ErrValueNotValid;

                        if (Trace)
                        {
                            MsgMfc.SendTraceMessage(this, "Value2 is null, so nothing to compare");
                        }
                    }
                    else
                    {
                        // The limits are tested against this signed difference, not against Value1
                        // itself. For example, 10 and 3 give 7.
                        double newValue = Value1.Value.Value - Value2.Value.Value;

                        Current.Value = (DoubleN)newValue;

                        // limit starts with no value and keeps none when the difference lies
                        // between the two limits.
                        DoubleN limit = (DoubleN)(DummyClass)null;
                        DoubleN offLimit = (DoubleN)0d;
                        DoubleN onLimit = (DoubleN)0d;

                        // A limit without a value counts as 0.
                        if (OnLimit.Value.HasValue)
                            onLimit = OnLimit.Value;
                        if (OffLimit.Value.HasValue)
                            offLimit = OffLimit.Value;

                        //on is higher than the off: then the onLimit is enabling by bigger than limit value
                        if (onLimit.Value >= offLimit.Value)
                        {
                            if (newValue > onLimit.Value)
                                limit = (DoubleN)IsGT.Max;

                            if (newValue < offLimit.Value)
                                limit = (DoubleN)IsGT.Min;
                        }
                        else
                        {
                            // Inverted band. With OnLimit 2 and OffLimit 5, a difference below 2
                            // selects IsGT.Max and a difference above 5 selects IsGT.Min. Values
                            // from 2 to 5 leave limit empty.
                            if (newValue < onLimit.Value)
                                limit = (DoubleN)IsGT.Max;

                            if (newValue > offLimit.Value)
                                limit = (DoubleN)IsGT.Min;
                        }

                        //if there is a limit: either smaller or bigger
                        if (limit.HasValue)
                        {
                            // Outside the band EQ is cleared, and IsLT always takes the opposite
                            // state of IsGT.
                            IsEQ.Value = (DoubleN)IsEQ.Min;
                            IsGT.Value = limit;
                            if (limit == (DoubleN)IsGT.Max)
                                IsLT.Value = (DoubleN)IsLT.Min;
                            else                                
                                IsLT.Value = (DoubleN)IsLT.Max;
                        }
                        else
                        {
                            // Inside the band EQ is set, and IsGT and IsLT keep their previous
                            // states. This is the hysteresis. With On 5 and Off 2, a difference
                            // that falls from 7 to 3 keeps GT at Max. GT drops to Min only when
                            // the difference goes below 2.
                            IsEQ.Value = (DoubleN)IsEQ.Max;

                            // An output with no value, for example after the invalid-input path,
                            // starts at Min instead of staying empty.
                            if (!IsGT.Value.HasValue)
                                IsGT.Value = (DoubleN)IsGT.Min;
                            if (!IsLT.Value.HasValue)
                                IsLT.Value = (DoubleN)IsLT.Min;
                        }

                        if(Trace)
                        {
                            // When EQ is set, a GT or LT state still held from before is reported
                            // first, so a held GT traces as "greater".
                            if(IsEQ.Value == (DoubleN)IsEQ.Max)
                            {
                                if(IsGT.Value == (DoubleN)IsGT.Max)
                                    MsgMfc.SendTraceMessage(this, "Value1 is greater than value2");
                                else if (IsLT.Value == (DoubleN)IsLT.Max)
                                    MsgMfc.SendTraceMessage(this, "Value1 is smaller than value2");
                                else
                                    MsgMfc.SendTraceMessage(this, "Value1 is in EQ area between value2");
                            }
                            else if (IsGT.Value == (DoubleN)IsGT.Max)
                                MsgMfc.SendTraceMessage(this, "Value1 is bigger than OnLimit");
                            else if (IsLT.Value == (DoubleN)IsLT.Max)
                                MsgMfc.SendTraceMessage(this, "Value1 is smaller than OffLimit");
                        }
                    }
                }
                else
                {
                    //as we have a null value, then the output = null value
                    IsEQ.Value = (DoubleN)NullReasons.ErrValueNotValid;
                    IsLT.Value = (DoubleN)NullReasons.ErrValueNotValid;
                    IsGT.Value = (DoubleN)NullReasons.ErrValueNotValid;

                    //as we have a null value, then the output = null value
                    Current.Value = (DoubleN)NullReasons.ErrValueNotValid;

                    if (Trace)
                    {
                        MsgMfc.SendTraceMessage(this, "Value1 is null, so nothing to compare");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported through MsgMfc and not rethrown; the lock is released in
                // finally.
                MsgMfc.SendCRException(this, ex);
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        #endregion Methods

        #region  ISerializeMfc Members

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // The version byte goes first so DeSerialize can check it before the base port reads
            // its data.
            stream.WriteByte(SerializationVersion);

            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // ReadByte returns -1 at end of stream, which casts to 255. An empty stream therefore
            // fails the check and throws.
            Byte version = (Byte)stream.ReadByte();
            if (version == SerializationVersion)
            {
                base.DeSerialize(serializer, stream);
            }
            else
            {
                throw new NotSupportedException("DeSerialization of CompareFB not possible." + version);
            }
        }

        #endregion  ISerializeMfc Members

        #endregion Public Members
    }
}
