/*
 * Combines the numeric last values of the connections in Value1's sink connection list into the
 * single Current output. ConfigType picks the method: 0 for maximum, 1 for minimum, 2 for average
 * and 3 for sum. ComputeResult runs again when Value1's value changes, when its sink connection
 * list changes and when the configuration changes, each time under LockObject, and it does nothing
 * while FreigabeEuI is false. When the schema version is above 10, or serialize compatibility is
 * anything but V100, V110 or V120, a Diff output also reports how far the new result moved from
 * the previous Current. Serialization writes one code byte before the base data, and
 * deserialization rejects any other code.
 */
using System;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public class MinMaxPortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable
    {
        /// <summary>
        /// Input whose sink connections supply the values that ComputeResult combines.
        /// </summary>
        public PortConnector Value1;
        /// <summary>
        /// Optional output holding the change of the result, rounded to three decimals. It stays
        /// null for schema version 10 or lower and after an older serialize compatibility removes
        /// it, and ComputeResult then skips it.
        /// </summary>
        public PortConnector Diff;

        /// <summary>
        /// Format code that Serialize writes ahead of the base data and that DeSerialize requires;
        /// any other byte makes DeSerialize throw.
        /// </summary>
        private byte mSerialCode = 1;

        public MinMaxPortMfc(FunctionBlockMfc fb, ushort iFBAddress) :
            base(fb, iFBAddress, PortTypes.MinMax)
        {
            Current = new PortConnector(this, (byte)Connectors.Current
                , false, true, PortConnectorValueTypes.Number);
            Current.CanChangeLimits = false;
            ConfigChanged += new RssEventHandler(MinMaxPortMfc_ConfigChanged);
            Value1 = new PortConnector(this, (byte)Connectors.Value1,
                true, false, PortConnectorValueTypes.Number);
            Value1.CanChangeLimits = true;
            Value1.AlternateValueTypes = new PortConnectorValueTypes[] {
                            PortConnectorValueTypes.Number };
            Value1.SignalUnchangedValues = true;
            Value1.SinkConnectionListRequired = true;
            Value1.IsImportantForLogic = true;
            // Value1 type changes go to the one-argument overload, which copies Value1's type and
            // limits to Current. The parameterless overload of the same name creates Diff instead.
            Value1.ValueTypeChanged += new RssEventHandler(MinMaxPortMfc_ValueTypeChanged);
            // Diff exists only for schema versions above 10. The same test guards adding it to
            // ConnectorList, so no null entry is added.
            if (FunctionBlock.Schema.VersionNumber > 10)
            {
                MinMaxPortMfc_ValueTypeChanged();
            }
            ConnectorList.Add(Current);
            ConnectorList.Add(Value1);
            if (FunctionBlock.Schema.VersionNumber > 10)
            {
                ConnectorList.Add(Diff);
            }
        }
        /// <summary>
        /// Builds a fresh Diff output with fixed limits each time it runs, replacing any earlier
        /// instance. The later callers run it only while Diff is null and then add it to
        /// ConnectorList themselves.
        /// </summary>
        private void MinMaxPortMfc_ValueTypeChanged()
        {
            Diff = new PortConnector(this, (byte)Connectors.Diff
                , false, true, PortConnectorValueTypes.Number);
            Diff.AlternateValueTypes = new PortConnectorValueTypes[] {
                            PortConnectorValueTypes.Number };
            Diff.CanChangeLimits = false;
        }
        void MinMaxPortMfc_ValueTypeChanged(object part1)
        {
            Current.SetValueTypeAndLimitsLike(Value1, false);
        }
        public enum Connectors : byte
        {
            Current = 1,
            Value1 = 11,
            Diff = 12
        }
        public override void Dispose()
        {
            // Removing a newly built delegate works because delegates to the same method on the
            // same instance compare equal.
            ConfigChanged -= new RssEventHandler(MinMaxPortMfc_ConfigChanged);
            DisposeConnector(ref Diff);
            DisposeConnector(ref Value1);
            base.Dispose();
        }
        /// <summary>
        /// Runs the base handling first, then recomputes only for changes on Value1. Exceptions are
        /// reported through MsgMfc.SendCVCException instead of reaching the caller, and the lock is
        /// released in every case.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);
                if (connector == Value1)
                {
                    ComputeResult();
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(connector, ex);
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }
        /// <summary>
        /// After base handling, a change in what is connected to Value1 recomputes the result,
        /// since the set of combined values has changed.
        /// </summary>
        public override void SinkConnectionListChanged(PortConnector connector)
        {
            base.SinkConnectionListChanged(connector);
            if (connector == Value1)
            {
                MinMaxPortMfc_SinkConnectionListChanged(connector);
            }
        }
        void MinMaxPortMfc_SinkConnectionListChanged(object part1)
        {
            ComputeResult();
        }
        void MinMaxPortMfc_TimeoutMillisecondsChanged(object part1)
        {
            ComputeResult();
        }
        void MinMaxPortMfc_ConfigChanged(object part1)
        {
            ComputeResult();
        }
        public override void ComputeResult()
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                // Nothing is computed, and Current keeps its value, while FreigabeEuI is false or
                // Value1 has no sink connections.
                if (!FreigabeEuI) return;
                if (Value1.SinkConnectionsCount < 1) return;
                // Starts as a valueless NotComputable result, so if no connection has a last
                // value, Current receives this null state.
                DoubleN comp = (DoubleN)NullReasons.NotComputable;
                PortConnectionMfcList links = Value1.SinkConnectionList;
                int connCount;
                int sumCount;
                switch (ConfigType)
                {
                    case 0: //max
                        connCount = links.Count;
                        for (int i1 = 0; i1 < connCount; i1++)
                        {
                            // Connections without ModeProp or without a last value are skipped in
                            // every mode. For max with last values 3, null and 7, comp becomes 3
                            // and then 7.
                            PortConnectionValues cp = links.Value(i1).ModeProp;
                            if (cp != null && cp.LastValue.HasValue)
                            {
                                if (!comp.HasValue
                                        || comp.Value < cp.LastValue.Value)
                                {
                                    comp = (DoubleN)cp.LastValue.Value;
                                }
                            }
                        }
                        break;
                    case 1: //min
                        connCount = links.Count;
                        for (int i1 = 0; i1 < connCount; i1++)
                        {
                            PortConnectionValues cp = links.Value(i1).ModeProp;
                            if (cp != null && cp.LastValue.HasValue)
                            {
                                if (!comp.HasValue
                                        || comp.Value > cp.LastValue.Value)
                                {
                                    comp = (DoubleN)cp.LastValue.Value;
                                }
                            }
                        }
                        break;
                    // Only connections with values are counted. For example, 2, 4 and a valueless
                    // connection give a sum of 6 and a sumCount of 2, so the result is 3. With no
                    // values the division is skipped and comp stays null.
                    case 2: //average
                        sumCount = 0;
                        connCount = links.Count;
                        for (int i = 0; i < connCount; i++)
                        {
                            PortConnectionValues cp = links.Value(i).ModeProp;
                            if (cp != null && cp.LastValue.HasValue)
                            {
                                if (comp.HasValue)
                                {
                                    comp += (DoubleN)cp.LastValue.Value;
                                }
                                else
                                {
                                    comp = (DoubleN)cp.LastValue.Value;
                                }
                                sumCount++;
                            }
                        }
                        if (sumCount > 0)
                        {
                            comp /= (DoubleN)(double)sumCount;
                        }
                        break;
                    case 3: //sum
                        connCount = links.Count;
                        for (int i = 0; i < connCount; i++)
                        {
                            PortConnectionValues cp = links.Value(i).ModeProp;
                            if (cp != null && cp.LastValue.HasValue)
                            {
                                if (comp.HasValue)
                                {
                                    comp += (DoubleN)cp.LastValue.Value;
                                }
                                else
                                {
                                    comp = (DoubleN)cp.LastValue.Value;
                                }
                            }
                        }
                        break;
                    // A ConfigType outside 0 to 3 leaves both Current and Diff unchanged.
                    default:
                        return;
                }
                // Current still holds its previous value here, so Diff is the new result minus the
                // old one. With old 10 and new 12.5, (10 - 12.5) * -1 gives 2.5, which is then
                // rounded to three decimals. Diff is not written when Current had no previous
                // value.
                if (Diff != null)
                {
                    if (Current.Value.HasValue)
                    {
                        Diff.Value = (DoubleN)MathMfc.Round((double)(((DoubleN)Current.Value.Value
                                - comp) * (DoubleN)(-1d)), 3);
                    }
                }
                Current.Value = comp;
                // The trace lists only the last values greater than the result, or all values when
                // the result is null, each followed by a comma and a space.
                if (Trace)
                {
                    string info = string.Empty;
                    connCount = links.Count;
                    for (int ci = 0; ci < connCount; ci++)
                    {
                        PortConnectionValues cp = links.Value(ci).ModeProp;
                        if (cp != null && cp.LastValue.HasValue)
                        {
                            if (!comp.HasValue
                                    || comp.Value < cp.LastValue.Value)
                            {
                                info += cp.LastValue.Value.ToString() + ", ";
                            }
                        }
                    }
                    // Cuts only the final character, the trailing space, so the list still ends
                    // with a comma.
                    if (info.Length > 0)
                    {
                        info = info.Substring(0, info.Length - 1);
                    }
                    MsgMfc.SendTraceMessage(this, "Value: "
                            + Current.Value.ToString() + " computed from " + info + ".");
                }
            }
            catch (Exception compEx)
            {
                MsgMfc.SendCRException(this, compEx);
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }
        /// <summary>
        /// V100, V110 and V120 drop Diff through RemoveNewFeatureConnector. V400 and every other
        /// version rebuild Diff only when it is null and append it to ConnectorList, leaving an
        /// existing Diff alone.
        /// </summary>
        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);
            if (version == SerializeVersion.V120
                    || version == SerializeVersion.V110
                    || version == SerializeVersion.V100)
            {
                RemoveNewFeatureConnector(ref Diff);
            }
            else if (version == SerializeVersion.V400)
            {
                if (Diff == null)
                {
                    MinMaxPortMfc_ValueTypeChanged();
                    ConnectorList.Add(Diff);
                }
            }
            else //can use new
            {
                if (Diff == null)
                {
                    MinMaxPortMfc_ValueTypeChanged();
                    ConnectorList.Add(Diff);
                }
            }
        }
        public void Serialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            stream.WriteByte(mSerialCode);

            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            // ReadByte returns -1 at the end of the stream, which casts to 255 and so also fails
            // the code check.
            byte serialCode = (byte)stream.ReadByte();
            if (serialCode == mSerialCode)
            {
                base.DeSerialize(serializer, stream);
            }
            else
            {
                throw new NotSupportedException("SerialCode: " + serialCode.ToString());
            }
        }
    }
}
