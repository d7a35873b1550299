/*
 * Passes one of several inputs through to Current, chosen by paired Boolean select connectors: the
 * input at the lowest index whose select is above zero wins. Select connectors get ConIDs from 32
 * up and inputs from 48 up, by index, and ConnectorValueChanged routes each change by these
 * ranges. lListNr holds the selected index and lPortNr that input's ConID; both are int.MaxValue
 * when no select is active. Changing ConnectorCount rebuilds both arrays and searches again from
 * index 0. All value handling runs under LockObject and only while the port is enabled.
 */
using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public class EmselPortMfc : LogicPortBaseMfc, ISerializeMfc
    {
        /// <summary>
        /// MultiSelect and MultiInputs are base ConIDs: the pair at index i uses 32 + i and 48 + i.
        /// Select IDs stay below the input range only for up to 16 pairs.
        /// </summary>
        public enum Connectors : byte
        {
            Current = 1,
            MultiSelect = 32,
            MultiInputs = 48
        }

        /// <summary>
        /// Index of the selected pair. int.MaxValue means none, so any select that turns active
        /// wins the comparison in OnSelectChanged.
        /// </summary>
        private int lListNr = int.MaxValue;

        /// <summary>
        /// ConID of the selected input; ConnectorValueChanged compares incoming input ConIDs
        /// against it.
        /// </summary>
        private int lPortNr = int.MaxValue;

        /// <summary>
        /// SelectFirstActive reads these by index as the select flags.
        /// </summary>
        private PortConnector[] lPorts = new PortConnector[0];

        /// <summary>
        /// The input connectors, whose ConIDs and values feed Current.
        /// </summary>
        private PortConnector[] lConnectors = new PortConnector[0];

        private byte serializerVersion = 1;

        public EmselPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Emsel)
        {
            Current = new PortConnector(this, 1, isInput: false, isOutput: true, PortConnectorValueTypes.Number);
            if (FunctionBlock.Schema.VersionNumber > 10)
            {
                // String is allowed only on schemas above version 10, in line with
                // SetSerializeCompatiblity.
                Current.AlternateValueTypes = new PortConnectorValueTypes[3]
                {
                    PortConnectorValueTypes.Number,
                    PortConnectorValueTypes.Boolean,
                    PortConnectorValueTypes.String
                };
            }
            else
            {
                Current.AlternateValueTypes = new PortConnectorValueTypes[2]
                {
                    PortConnectorValueTypes.Number,
                    PortConnectorValueTypes.Boolean
                };
            }
            Current.SinkConnectionListRequired = true;
            Current.IsImportantForLogic = true;
            ConnectorList.Add(Current);
            // Subscribed before ConnectorCount is set, so a change event raised by that assignment
            // reaches the handler and builds the arrays.
            ConnectorCountChanged += OnConnectorCountChanged;
            ConnectorCount = 2;
        }

        public override void Dispose()
        {
            ConnectorCountChanged -= OnConnectorCountChanged;
            DisposeConnectors(lConnectors);
            DisposeConnectors(lPorts);
            base.Dispose();
        }

        private void OnConnectorCountChanged(object sender)
        {
            // After the rebuild the old selection may point past the end of the arrays, so the
            // search restarts from index 0.
            ManageMultiPortConnector(ref lConnectors, ref lPorts, CreateInputConnector, CreateSelectConnector);
            SelectFirstActive(0);
        }

        private PortConnector CreateSelectConnector(int index)
        {
            return new PortConnector(this, (byte)(32 + index), isInput: false, isOutput: false, PortConnectorValueTypes.Boolean)
            {
                IsImportantForLogic = true
            };
        }

        private PortConnector CreateInputConnector(int index)
        {
            PortConnector portConnector = new PortConnector(this, (byte)(48 + index), isInput: true, isOutput: false, PortConnectorValueTypes.Number);
            if (FunctionBlock.Schema.VersionNumber > 10)
            {
                portConnector.AlternateValueTypes = new PortConnectorValueTypes[3]
                {
                    PortConnectorValueTypes.Number,
                    PortConnectorValueTypes.Boolean,
                    PortConnectorValueTypes.String
                };
            }
            else
            {
                portConnector.AlternateValueTypes = new PortConnectorValueTypes[2]
                {
                    PortConnectorValueTypes.Number,
                    PortConnectorValueTypes.Boolean
                };
            }
            return portConnector;
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);
                if (!base.FreigabeEuI)
                {
                    return;
                }
                // An input change reaches Current only when it comes from the selected input.
                // Unselected inputs are ignored until their select wins.
                if (connector.ConID >= 48)
                {
                    if (connector.ConID == lPortNr)
                    {
                        Current.Value = connector.Value;
                    }
                }
                else if (connector.ConID >= 32)
                {
                    OnSelectChanged(connector);
                }
            }
            catch (Exception exc)
            {
                MsgMfc.SendCVCException(connector, exc);
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// While the port was disabled, select changes were ignored, so enabling searches again
        /// from index 0.
        /// </summary>
        public override void OnFreigabeChanged()
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                if (base.FreigabeEuI)
                {
                    SelectFirstActive(0);
                }
                else
                {
                    Current.Value = NullReasons.FreigabeN;
                }
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// Lower indexes have priority. Example: with pair 2 selected, select 0 turning true
        /// switches to pair 0, while select 5 turning true changes nothing. When the selected
        /// pair's select turns false, the search starts just after it, since an active lower select
        /// would already have been chosen.
        /// </summary>
        private void OnSelectChanged(PortConnector connector)
        {
            int num = connector.ConID - 32;
            bool hasValueGT = connector.Value.HasValueGT0;
            if (hasValueGT && num < lListNr)
            {
                SelectInput(num);
            }
            else if (!hasValueGT && num == lListNr)
            {
                num++;
                SelectFirstActive(num);
            }
        }

        /// <summary>
        /// Chooses the first index at or after the start whose select is above zero. If there is
        /// none, both markers reset to int.MaxValue and Current reports NoInput. The loop is
        /// bounded by lConnectors but reads lPorts, so both arrays are expected to have the same
        /// length.
        /// </summary>
        private void SelectFirstActive(int index)
        {
            while (index < lConnectors.Length)
            {
                PortConnector portConnector = lPorts[index];
                if (portConnector != null && portConnector.Value != null && portConnector.Value.HasValueGT0)
                {
                    SelectInput(index);
                }
                else
                {
                    index++;
                    continue;
                }
                return;
            }
            lListNr = int.MaxValue;
            lPortNr = int.MaxValue;
            Current.Value = NullReasons.NoInput;
        }

        /// <summary>
        /// Stores the index and the input's ConID, then copies the input's present value, so
        /// Current changes at once rather than on that input's next change.
        /// </summary>
        private void SelectInput(int index)
        {
            lListNr = index;
            lPortNr = lConnectors[lListNr].ConID;
            Current.Value = lConnectors[lListNr].Value;
            if (base.Trace)
            {
                MsgMfc.SendTraceMessage(this, "Emsel - Current = " + Current.Value + ", MultiPort = " + (lListNr + 1) + ", Port No. = " + lConnectors.Length + " Connectors");
            }
        }

        /// <summary>
        /// V200 and V300 narrow Current and every input to Number and Boolean, and switch any
        /// String-typed one to Number. V400 and every other version allow String again.
        /// </summary>
        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);
            switch (version)
            {
                case SerializeVersion.V400:
                    {
                        Current.AlternateValueTypes = new PortConnectorValueTypes[3]
                        {
                            PortConnectorValueTypes.Number,
                            PortConnectorValueTypes.Boolean,
                            PortConnectorValueTypes.String
                        };
                        for (int j = 0; j < lConnectors.Length; j++)
                        {
                            if (lConnectors[j] != null)
                            {
                                lConnectors[j].AlternateValueTypes = new PortConnectorValueTypes[3]
                                {
                                    PortConnectorValueTypes.Number,
                                    PortConnectorValueTypes.Boolean,
                                    PortConnectorValueTypes.String
                                };
                            }
                        }
                        break;
                    }
                case SerializeVersion.V200:
                case SerializeVersion.V300:
                    {
                        Current.AlternateValueTypes = new PortConnectorValueTypes[2]
                        {
                            PortConnectorValueTypes.Number,
                            PortConnectorValueTypes.Boolean
                        };
                        if (Current.ValueType == PortConnectorValueTypes.String)
                        {
                            Current.SetValueTypeAndInitialLimits(PortConnectorValueTypes.Number, true);
                        }
                        for (int i = 0; i < lConnectors.Length; i++)
                        {
                            if (lConnectors[i] != null)
                            {
                                lConnectors[i].AlternateValueTypes = new PortConnectorValueTypes[2]
                                {
                                    PortConnectorValueTypes.Number,
                                    PortConnectorValueTypes.Boolean
                                };
                                if (lConnectors[i].ValueType == PortConnectorValueTypes.String)
                                {
                                    lConnectors[i].SetValueTypeAndInitialLimits(PortConnectorValueTypes.Number, true);
                                }
                            }
                        }
                        break;
                    }
                default:
                    {
                        Current.AlternateValueTypes = new PortConnectorValueTypes[3]
                        {
                            PortConnectorValueTypes.Number,
                            PortConnectorValueTypes.Boolean,
                            PortConnectorValueTypes.String
                        };
                        for (int k = 0; k < lConnectors.Length; k++)
                        {
                            if (lConnectors[k] != null)
                            {
                                lConnectors[k].AlternateValueTypes = new PortConnectorValueTypes[3]
                                {
                                    PortConnectorValueTypes.Number,
                                    PortConnectorValueTypes.Boolean,
                                    PortConnectorValueTypes.String
                                };
                            }
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// A version byte comes before the base data; DeSerialize accepts only version 1.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(serializerVersion);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // At the end of the stream ReadByte returns -1, which becomes 255 as a byte and leads
            // to the NotSupportedException.
            byte b = (byte)stream.ReadByte();
            if (b == 1)
            {
                base.DeSerialize(serializer, stream);
                return;
            }
            throw new NotSupportedException("Unrecognized Serializer Version Code: " + b);
        }
    }
}
