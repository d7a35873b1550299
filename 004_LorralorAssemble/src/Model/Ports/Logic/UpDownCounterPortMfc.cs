/*
 * Keeps a running total on the Summary connector that moves by CountValue each time the Current
 * input changes while FreigabeEuI is true. The total starts from StartValue, and a step that would
 * pass StopValue is dropped. ConnectorValueChanged routes each input change under LockObject:
 * Current goes to CalculateValue, a changed StartValue restarts the total, and Reset pulls the
 * total back to StartValue once per count. SchemaStarted and SchemaStopping clear the remembered
 * previous Current value, so the first Current value after either only arms the counter.
 * Serialization writes a version byte ahead of the data written by LogicPortBaseMfc.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public class UpDownCounterPortMfc:LogicPortBaseMfc,ISerializeMfc
    {
        /// <summary>
        /// Connector IDs; the constructor passes the same numbers as literals, and ResetValues
        /// compares ConID against Summary so that a partial reset keeps the total.
        /// </summary>
        public enum Connectors:byte
        {
            Current=1,
            Freigabe=2,
            CountValue=11,
            Summary=14,
            StartValue=16,
            StopValue=17,
            Reset=19,
        }

        public PortConnector CountValue;
        public PortConnector Summary;
        public PortConnector StartValue;
        public PortConnector Reset;
        public PortConnector StopValue;

        /// <summary>
        /// Set after Reset reaches Max, and cleared only when CalculateValue counts a step. A
        /// second reset pulse with no count in between therefore does nothing.
        /// </summary>
        private bool ResetDone=false;
        /// <summary>
        /// Current value seen on the previous CalculateValue call; while it is Null, the next
        /// Current value is only recorded, not counted.
        /// </summary>
        private DoubleN PreviousConnectorValue=DoubleN.Null;
        /// <summary>
        /// StartValue remembered so that a real change of StartValue can be told apart from its
        /// first value; see the StartValue branch in ConnectorValueChanged.
        /// </summary>
        private DoubleN LastStartValue=DoubleN.Null;

        public UpDownCounterPortMfc(FunctionBlockMfc fb,ushort iFBAddress)
            :base(fb,iFBAddress,PortTypes.UpDownCounter)
        {
            this.Current=new PortConnector(this,1,true,false,new PortConnectorValues(PortConnectorValueTypes.Number,int.MinValue,int.MaxValue));
            this.Current.Value=0;
            this.Current.CanChangeLimits=false;
            this.Current.IsImportantForLogic=true;

            // Summary holds the running total and gets no initial value here, so SchemaStarted or
            // the first count seeds it from StartValue.
            this.Summary=new PortConnector(this,14,false,true,new PortConnectorValues(PortConnectorValueTypes.Number,3,int.MinValue,int.MaxValue));
            this.Summary.CanChangeLimits=false;
            this.Summary.Send2Flash=true;

            // StartValue's range starts at 0, unlike CountValue and StopValue below, which span
            // the full int range.
            this.StartValue=new PortConnector(this,16,false,false,new PortConnectorValues(PortConnectorValueTypes.Number,3,0,int.MaxValue));
            this.StartValue.CanChangeLimits=false;
            this.StartValue.Value=0;
            this.StartValue.Send2Flash=true;
            this.StartValue.IsImportantForLogic=true;

            // CountValue is the step added per change of Current; the default 1 counts up, and a
            // negative value counts down.
            this.CountValue=new PortConnector(this,11,false,false,new PortConnectorValues(PortConnectorValueTypes.Number,3,int.MinValue,int.MaxValue));
            this.CountValue.AlternateValueTypes=new PortConnectorValueTypes[]{PortConnectorValueTypes.Number};
            this.CountValue.Value=1;
            this.CountValue.Send2Flash=true;
            this.CountValue.IsImportantForLogic=true;

            // Reset is digital and starts at its Min; reaching Max triggers the reset in
            // ConnectorValueChanged.
            this.Reset=new PortConnector(this,19,false,false,PortConnectorValueTypes.Digital);
            this.Reset.CanChangeLimits=false;
            this.Reset.Value=this.Reset.Min;

            this.StopValue=new PortConnector(this,17,false,false,new PortConnectorValues(PortConnectorValueTypes.Number,3,int.MinValue,int.MaxValue));
            this.StopValue.CanChangeLimits=false;
            // StopValue starts as Null, which lets CalculateValue count without a limit.
            this.StopValue.Value=DoubleN.Null;
            this.StopValue.Send2Flash=true;

            this.ConnectorList.Add(this.StartValue);
            this.ConnectorList.Add(this.StopValue);
            this.ConnectorList.Add(this.CountValue);
            this.ConnectorList.Add(this.Current);
            this.ConnectorList.Add(this.Summary);
            this.ConnectorList.Add(this.Reset);
        }

        /// <summary>
        /// Forgets the previous Current value so the first change only arms counting, and records
        /// StartValue for change detection. A missing total is seeded from StartValue, while an
        /// existing total is kept.
        /// </summary>
        public override void SchemaStarted()
        {
            base.SchemaStarted();
            this.PreviousConnectorValue=DoubleN.Null;
            this.LastStartValue=this.StartValue.Value;
            if((Summary.Value.HasValue==false) && (StartValue.Value.HasValue==true))
            {
                Summary.Value=StartValue.Value;
            }
        }

        /// <summary>
        /// Clears the previous Current value so a value left from this run cannot produce a count
        /// on the first change of the next run.
        /// </summary>
        public override void SchemaStopping()
        {
            base.SchemaStopping();
            this.PreviousConnectorValue=DoubleN.Null;
        }
        public override void Dispose()
        {
            DisposeConnector(ref this.CountValue);
            DisposeConnector(ref this.Summary);
            DisposeConnector(ref this.StartValue);
            DisposeConnector(ref this.Reset);
            base.Dispose();
        }

        /// <summary>
        /// A complete reset also returns the total to StartValue; a partial reset keeps the total.
        /// </summary>
        public override void ResetValues(bool complete)
        {
            if(complete==true)
            {
                base.ResetValues(complete);
                ResetSummaryValue();
            }
            else
            {
                if(this.Trace==true)
                {
                    MsgMfc.SendMessage(this,SystemMessageId.ResetOutput);
                }

                // With FreigabeExt set, every dynamic-value connector except Summary is cleared,
                // and the previous Current and StartValue are forgotten. The next Current value
                // then only arms counting, and the next StartValue is only remembered.
                if(this.FreigabeExt==true)
                {
                    this.PreviousConnectorValue=DoubleN.Null;
                    this.LastStartValue=DoubleN.Null;

                    for(int i=0;i<this.ConnectorList.Count;i++)
                    {
                        PortConnectorEntry pce=this.ConnectorList.Get(i);
                        if(pce.Connector.IsDynamicValue==true)
                        {
                            if(pce.Connector.ConID!=(byte)Connectors.Summary)
                            {
                                pce.Connector.Value=DoubleN.Null;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the total back to StartValue, or to Null when StartValue has no value; with Null,
        /// the next count seeds the total from StartValue again.
        /// </summary>
        private void ResetSummaryValue()
        {
            if(Trace==true)
            {
                MsgMfc.SendTraceMessage(this,"ResetSummaryValue");
            }
            if(this.StartValue.Value.HasValue==true)
            {
                this.Summary.Value=this.StartValue.Value;
            }
            else
            {
                this.Summary.Value=DoubleN.Null;
            }
        }

        /// <summary>
        /// Takes the lock and does nothing else, without calling the base handler; the enable state
        /// is read as FreigabeEuI inside CalculateValue instead.
        /// </summary>
        public override void OnFreigabeChanged()
        {
            lock(LockObject)
            {
            }
        }

        /// <summary>
        /// Serializes input handling under LockObject, with base processing first. Any exception is
        /// reported through MsgMfc and not thrown to the caller.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            lock(LockObject)
            {
                try
                {
                    base.ConnectorValueChanged(connector);
                    if(object.ReferenceEquals(connector,Current)==true)
                    {
                        CalculateValue(connector);
                    }
                    else if(object.ReferenceEquals(connector,StartValue)==true)
                    {
                        // Summary is reset only when both the new and the remembered StartValue
                        // exist and differ. With LastStartValue 0 and a new StartValue 5, Summary
                        // becomes 5; after LastStartValue was cleared to Null, a new value is only
                        // remembered.
                        if((this.StartValue.Value.HasValue==true) && (this.LastStartValue.HasValue==true) && (this.StartValue.Value.Value!=this.LastStartValue.Value))
                        {
                            LastStartValue=this.StartValue.Value.Value;
                            this.Summary.Value=this.StartValue.Value;
                        }
                        else
                        {
                            this.LastStartValue=this.StartValue.Value;
                        }
                    }
                    else if(object.ReferenceEquals(connector,Reset)==true)
                    {
                        // Fires on a Reset value equal to Max, once per count; ResetDone is not
                        // cleared when Reset drops back, only by the next count in CalculateValue.
                        if((ResetDone==false) && (connector.Value==connector.Max))
                        {
                            ResetSummaryValue();
                            ResetDone=true;
                        }
                    }
                }
                catch(Exception ex)
                {
                    MsgMfc.SendCVCException(connector,ex);
                }
            }
        }

        /// <summary>
        /// Counts one step when Current has a value that differs from the previous one, FreigabeEuI
        /// is true, and CountValue and StartValue have values. With StartValue 0, CountValue 1 and
        /// StopValue 3, the total goes to 1, 2 and 3, and stays at 3 because 4 is above StopValue.
        /// With StartValue 10, CountValue -2 and StopValue 0, it falls to 8, 6, 4, 2, 0 and stays.
        /// With StopValue set and CountValue 0, neither branch applies.
        /// </summary>
        private void CalculateValue(object c)
        {
            if(Trace==true)
            {
                MsgMfc.SendTraceMessage(this,"CalculateValue:Current="+Current.Value.ToString()+",PreviousValue="+PreviousConnectorValue.ToString()+",CountValue="+this.CountValue.Value.ToString()+",StartValue="+this.StartValue.Value.ToString()+",Summary="+this.Summary.Value.ToString());
            }
            if(Current.Value.HasValue==true)
            {
                if(PreviousConnectorValue.HasValue==true)
                {
                    if((Current.Value.Value!=PreviousConnectorValue.Value) && (this.FreigabeEuI==true))
                    {
                        if(CountValue.Value.HasValue==true)
                        {
                            if(StartValue.Value.HasValue==true)
                            {
                                // A count re-arms Reset handling, even when the step itself is
                                // then dropped at StopValue.
                                ResetDone=false;
                                if(Summary.Value.HasValue==false)
                                {
                                    Summary.Value=StartValue.Value;
                                }

                                double sum=Summary.Value.Value+CountValue.Value.Value;
                                // A NaN sum leaves the total as it was.
                                if(double.IsNaN(sum)==false)
                                {
                                    if(StopValue.Value.HasValue==true)
                                    {
                                        if(CountValue.Value.Value>0)
                                        {
                                            if(sum<=StopValue.Value.Value)
                                            {
                                                Summary.Value=sum;
                                            }
                                        }
                                        if(CountValue.Value.Value<0)
                                        {
                                            if(sum>=StopValue.Value.Value)
                                            {
                                                Summary.Value=sum;
                                            }
                                        }

                                    }
                                    else
                                    {
                                        Summary.Value=sum;
                                    }
                                }
                                if(Trace==true)
                                {
                                    MsgMfc.SendTraceMessage(this,"calc-Summary.Value="+Summary.Value.ToString()+":sum="+sum.ToString());
                                }
                            }
                        }
                    }
                }
            }
            // Updated on every call, including calls that do not count, so a step needs a change
            // against the latest seen value. A Null Current stores Null, and the next value only
            // arms again.
            PreviousConnectorValue=Current.Value;
        }

        #region ISerializeMfc
        /// <summary>
        /// Version of this class's own prefix byte; DeSerialize accepts only this value.
        /// </summary>
        private byte _version=1;
        
        /// <summary>
        /// Writes this class's version byte, then calls LogicPortBaseMfc.Serialize, which adds its
        /// own version byte before the PortBaseMfc data.
        /// </summary>
        public void Serialize(SerializeMfc serializer,Stream stream)
        {
            stream.WriteByte(_version);
            base.Serialize(serializer,stream);
        }

        public void DeSerialize(SerializeMfc serializer,Stream stream)
        {
            // ReadByte returns -1 at end of stream, and the cast turns that into 255, so a
            // truncated stream also ends in the version exception.
            byte version=(byte)stream.ReadByte();
            if(version==_version)
            {
                base.DeSerialize(serializer,stream);
            }
            else
            {
                throw new NotSupportedException("Version conflict:"+version.ToString());
            }
        }
        #endregion
    }
}
