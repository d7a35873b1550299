/*
 * Routes the value of one of a variable number of input connectors to the Current output, chosen
 * by the 1-based selector connector. The inputs live in MultiInput with ConIDs starting at 32.
 * Changing ConnectorCount raises ConnectorCountChanged, and checkConnectorCount then rebuilds the
 * inputs and limits the selector to 0..ConnectorCount. selected_ID holds the ConID of the chosen
 * input, or 0 when the selector is 0 or empty, in which case each input change is passed through.
 * On initialization, links attached to Current's sink list are moved onto the inputs, and the
 * serialize compatibility settings decide whether String values are allowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Ports.Logic;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Compatibility;
#pragma warning disable 1591
namespace Lorralor.Assemble.Model.Ports.Logic {
    /// <summary>
    /// Management-Porttype für den Switch
    /// </summary>
    #region public class SwitchPortMfc : LogicPortBaseMfc, ISerializeMfc
    public class SwitchPortMfc : LogicPortBaseMfc, ISerializeMfc {

        #region Connectors
        
        /// <summary>
        /// checkSelector and ConnectorValueChanged assume that MultiInput[i] carries ConID 32 + i,
        /// so four inputs have the IDs 32 to 35.
        /// </summary>
        public enum Connectors : byte {
            Current = 1,
            Selector = 11,
            MultiInputs = 32
        }
        #endregion

        #region field
        
        private PortConnector selector;
        
        /// <summary>
        /// ConID of the input passed to Current, 32 + (selector - 1), or 0 when no input is chosen;
        /// e.g. selector 3 gives 34.
        /// </summary>
        private int selected_ID;
        
        /// <summary>
        /// Starts empty; checkConnectorCount passes it by ref to ManageMultiPortConnector together
        /// with createConnectorForSwitch.
        /// </summary>
        private PortConnector[] MultiInput = new PortConnector[0];
        
        #endregion
        
        #region New
        
        /// <summary>
        /// String becomes an allowed type for Current only from schema version 11 on.
        /// SinkConnectionListRequired is set so that OnInitializePort can read
        /// Current.SinkConnectionList.
        /// </summary>
        public SwitchPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Switch) {
            Current = new PortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.Number);
            if(FunctionBlock.Schema.VersionNumber > 10) {
                Current.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean, PortConnectorValueTypes.String };
            } else {
                Current.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean };
            }
            Current.SinkConnectionListRequired = true;

            selector = new PortConnector(this, (byte)Connectors.Selector, false, false, PortConnectorValueTypes.Number);
            selector.CanChangeLimits = false;
            selector.IsImportantForLogic = true;

            ConnectorList.Add(Current);
            ConnectorList.Add(selector);

            // The handler is attached before ConnectorCount is set, so a count-change signal
            // raised by setting 2 reaches checkConnectorCount and creates the inputs.
            ConnectorCountChanged += new RssEventHandler(checkConnectorCount);
            ConnectorCount = 2;
        }

        #endregion

        #region public override void Dispose()
        
        public override void Dispose() {
            // Detached first, so no count-change signal reaches checkConnectorCount while the
            // connectors are being disposed.
            ConnectorCountChanged -= checkConnectorCount;
            DisposeConnector(ref selector);
            DisposeConnectors(MultiInput);
            base.Dispose();
        }
        #endregion
        
        #region public override void OnInitializePort()
        
        /// <summary>
        /// With no sink links, Current is marked as not being an input. Otherwise ConnectorCount is
        /// set to the number of links, e.g. 3 gives inputs 32 to 34, and each pass moves link 0
        /// onto the next MultiInput entry. The loop ends only because ChangeSink takes the link out
        /// of pl, and MultiInput must hold at least cnt entries by then.
        /// </summary>
        public override void OnInitializePort() {
            base.OnInitializePort();
            PortConnectionMfcList pl = Current.SinkConnectionList;
            if(pl==null || pl.Count<1) {
                Current.IsInput = false;
                return;
            }
            int i,cnt = pl.Count;
            ConnectorCount = (ushort)cnt;
            i=0;
            while(pl.Count>0) {
                pl.Value(0).ChangeSink(this.MultiInput[i]);
                i++;
            }
        }
        #endregion
        
        #region public override ushort ConnectorCount
        
        /// <summary>
        /// Below schema version 11 the base setter handles the value; from 11 on, the field is set
        /// and the change signaled only when the value differs, so setting the same count raises
        /// nothing.
        /// </summary>
        public override ushort ConnectorCount {
            get { 
                return base.ConnectorCount;
            }
            set {
                if(FunctionBlock.Schema.VersionNumber<11) {
                    base.ConnectorCount = value;
                } else {
                    if(value != this._connectorCount) {
                        this._connectorCount = value;
                        SignalConnectorCountChanged();
                    }
                }
            }
        }
        #endregion

        #region private void checkConnectorCount(object o)
        
        /// <summary>
        /// Runs on each ConnectorCountChanged. It rebuilds the inputs, sets the selector limits to
        /// 0..ConnectorCount and lowers a selector above the new maximum; e.g. going from 5 to 3
        /// with selector 5 leaves the selector at 3.
        /// </summary>
        private void checkConnectorCount(object o) {
            ManageMultiPortConnector(ref MultiInput, createConnectorForSwitch);
            selector.SetValueTypeOrLimits(selector.ValueType, 0, ConnectorCount, 0, true);
            if(selector.Value>selector.Max) {
                selector.Value= selector.Max;
            }
        }
        #endregion
        
        #region private PortConnector createConnectorForSwitch(int ConId)
        
        /// <summary>
        /// ConID is 32 + ConId, stored as a byte; the String type is offered only from schema
        /// version 11, the same as for Current.
        /// </summary>
        private PortConnector createConnectorForSwitch(int ConId) {
            PortConnector newMI= new PortConnector(this, (byte)((byte)Connectors.MultiInputs + ConId), true, false, PortConnectorValueTypes.Number);
            if(FunctionBlock.Schema.VersionNumber > 10) {
                newMI.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean, PortConnectorValueTypes.String };
            } else {
                newMI.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean };
            }
            return newMI;
        }
        #endregion
        
        #region public override void ConnectorValueChanged(PortConnector connector)
        
        /// <summary>
        /// Ignored while the port is disabled or the selector has no value. A selector change goes
        /// to checkSelector. An input change is copied to Current when it comes from the selected
        /// input, or from any input when selected_ID is 0, so in that case the last changed input
        /// wins. Exceptions are reported through SendCVCException.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector) {
            MonitorExt.Enter2(LockObject, this);
            try {
                base.ConnectorValueChanged(connector);
                if(!FreigabeEuI) {
                    return;
                }
                if(!selector.Value.HasValue) {
                    return;
                }
                if(connector == selector) {
                    checkSelector(connector);
                } else if(connector.ConID >= (byte)Connectors.MultiInputs) {
                    if(selected_ID == 0) {
                        Current.Value = connector.Value;                       // Dummy, wenn kein Konnetor ausgewählt ist.
                    } else {
                        if(connector.ConID == selected_ID) {
                            Current.Value = connector.Value;
                        }
                    }
                    if(Trace) {
                        int tmpSelectedID = -1;
                        if(selector.Value.HasValue) {
                            tmpSelectedID = (int)selector.Value.Value - 1;
                        }
                        MsgMfc.SendTraceMessage(this, "Selector=" + Current.Value.ToString() + " => Value=" + (tmpSelectedID + 1).ToString() + " OF " + MultiInput.Length.ToString() + "Conns." );
                    }
                }
            } catch(Exception ex) {
                MsgMfc.SendCVCException(connector, ex);
            } finally {
                Monitor.Exit(LockObject);
            }
        }
        #endregion
        
        #region public override void OnFreigabeChanged()
        
        /// <summary>
        /// On enable, re-applies the selector so that Current takes the chosen input's value; on
        /// disable, Current becomes InactiveOutput.
        /// </summary>
        public override void OnFreigabeChanged()
        {
            MonitorExt.Enter2(LockObject, this);
            try {
                if(FreigabeEuI) {
                    checkSelector(this);
                } else {
                    Current.Value = NullReasons.InactiveOutput;
                }
            } finally {
                Monitor.Exit(LockObject);
            }
        }
        #endregion
        
        #region private void checkSelector(object o)
        
        /// <summary>
        /// The parameter is not used. Selector values are 1-based and truncated, so 3 or 3.9 select
        /// MultiInput[2] and set selected_ID to 34. An empty selector or 0 gives index -1 and
        /// selected_ID 0 without touching Current. Values past ConnectorCount or below 0 return
        /// with both selected_ID and Current unchanged.
        /// </summary>
        private void checkSelector(object o) {
            int tmpSelectedID = -1;
            if(selector.Value.HasValue) {
                tmpSelectedID= (int)selector.Value.Value - 1;
            }
            if(tmpSelectedID<0 || tmpSelectedID >= ConnectorCount) {
                if(tmpSelectedID==-1) {
                    selected_ID= 0;
                    return;
                } else {             // nicht da ist es vorbei. Wert entspricht nicht vorhanden Selektoreingängen
                    return;
                }
            } else {
                selected_ID = 32 + tmpSelectedID;
                Current.Value = MultiInput[tmpSelectedID].Value;
                if(Trace) {
                    MsgMfc.SendTraceMessage(this, "Selector=" + Current.Value.ToString() + " => Value=" + (tmpSelectedID + 1).ToString() + " OF " + MultiInput.Length.ToString() + "Conns." );
                }
            }
        }
        #endregion
        
        #region public override void SetSerializeCompatiblity(SerializeVersion version)
        
        /// <summary>
        /// For V320 and older: at most 16 inputs, only Number and Boolean, and any connector
        /// currently typed String is switched to Number with initial limits. V400 and every newer
        /// version allow String again on Current and on all inputs.
        /// </summary>
        public override void SetSerializeCompatiblity(SerializeVersion version) {
            base.SetSerializeCompatiblity(version);
            //   SerializeVersion.V320 => so beliebt es einst in dieses Schema zu serialisieren
            if(version <= SerializeVersion.V320) {
                if(this.ConnectorCount > 16) {
                    this.ConnectorCount = 16;
                }
                this.Current.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean };
                if(Current.ValueType == PortConnectorValueTypes.String) {
                    Current.SetValueTypeAndInitialLimits(PortConnectorValueTypes.Number, true);
                }
                for(int i=0; i < MultiInput.Length; i++) {
                    if(MultiInput[i] != null) {
                        MultiInput[i].AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean };
                        if(MultiInput[i].ValueType == PortConnectorValueTypes.String) {
                            MultiInput[i].SetValueTypeAndInitialLimits(PortConnectorValueTypes.Number, true);
                        }
                    }
                }
                return;
            }
            switch(version) {
                case SerializeVersion.V400:
                {
                    this.Current.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean, PortConnectorValueTypes.String };
                    for(int i=0; i < MultiInput.Length; i++) {
                        if(MultiInput[i] != null) {
                            MultiInput[i].AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean, PortConnectorValueTypes.String };
                        }
                    }
                    break;
                }
                default: {
                    this.Current.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean, PortConnectorValueTypes.String };
                    for(int i=0; i < MultiInput.Length; i++) {
                        if(MultiInput[i] != null) {
                            MultiInput[i].AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean, PortConnectorValueTypes.String };
                        }
                    }
                    break;
                }
            }
        }
        #endregion

        #region ISerializeMfc Members

        /// <summary>
        /// Written ahead of the base data; DeSerialize rejects any other value, including the 255
        /// produced by ReadByte at the end of the stream.
        /// </summary>
        private byte Version = (byte)1;

        /// <summary>
        /// Serialisieren des Switch-Port
        /// </summary>
        /// <param name="serializer"></param>
        /// <param name="stream"></param>
        public void Serialize(SerializeMfc serializer, Stream stream) {
            stream.WriteByte(Version);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream) {
            byte v = (byte)stream.ReadByte();

            if(v == Version) {
                base.DeSerialize(serializer, stream);
            } else {
                throw new NotSupportedException("SwitchPortMfc Version=" + v.ToString());
            }
        }

        #endregion
    }
    #endregion
}
#pragma warning restore 1591
