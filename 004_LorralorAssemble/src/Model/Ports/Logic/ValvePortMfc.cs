/*
 * Drives a valve position on Ventil from a PID controller that compares the measured Current
 * against the setpoint SollTemp. Each Current change goes through ConnectorValueChanged to formel,
 * which checks enable state and parameters and then calls calculateValve; the time since the
 * previous Current sample becomes the PID sample time. Missing parameters, loss of FreigabeEuI, a
 * changed Current connection or a schema stop set the valve to DownPos and re-seed the PID there.
 * _current holds the upstream source of the connection into Current, and _currentTickCount holds
 * the time of the last sample; both must be set before the PID runs.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public class ValvePortMfc:LogicPortBaseMfc,ISerializeMfc
    {
        /// <summary>
        /// Connector IDs used in initializeValve; Current is created with the literal 1.
        /// </summary>
        public enum Connectors:byte
        {
            Current=1,
            Freigabe=2,
            ParaP=11,
            ParaI=12,
            ParaD=13,
            SollTemp=14,
            Ventil=15,
            MaxHub=16,
            DownPos=17,
            Toleranz=18,
            Waittime=19,
            Invers=20,
            Mindestdrehzahl=21,
        }

        public PortConnector ParaP;
        public PortConnector ParaI;
        public PortConnector ParaD;
        public PortConnector DownPos;
        public PortConnector MaxHub;
        public PortConnector SollTemp;
        public PortConnector Ventil;
        public PortConnector Toleranz;
        public PortConnector Waittime;
        public PortConnector Invers;
        public PortConnector Mindestdrehzahl;
        private string _name;
        /// <summary>
        /// DateTime.Now.Ticks of the last Current sample that had a value. 0 means no sample yet,
        /// which invalidParameter treats as not ready, so the next sample only records its time.
        /// </summary>
        private long _currentTickCount;
        /// <summary>
        /// Upstream source connector of the connection into Current, or null when there is none;
        /// calculateValve asks its Port for a timed interval.
        /// </summary>
        private PortConnector _current;
        /// <summary>
        /// True only while onStopping runs; it makes RunType false, so any formel call in that time
        /// skips calculating, including a same-thread call, since lock lets that thread re-enter.
        /// </summary>
        private bool _ignoreValueChanged;
        /// <summary>
        /// Controller whose rounded Output becomes Ventil; it is re-seeded through Initialize
        /// whenever the valve is forced to a position.
        /// </summary>
        private PID _pid;
        public ValvePortMfc(FunctionBlockMfc fb,ushort iFBAddress)
         :base(fb,iFBAddress,PortTypes.Valve)
        {
            initializeValve();
        }

        /// <summary>
        /// Creates the connectors with their defaults and limits, moves Current to the end of
        /// ConnectorList and builds the PID from the starting values.
        /// </summary>
        private void initializeValve()
        {
            // PID gains default to P 20, I 10 and D 0, each limited to 0..999.
            this.ParaP=new PortConnector(this,(byte)Connectors.ParaP,false,false,new PortConnectorValues(PortConnectorValueTypes.Number,(byte)1,0,999));
            this.ParaP.Value=20;
            this.ParaP.Send2Flash=true;
            this.ParaP.CanChangeLimits=false;
            this.ParaP.IsImportantForLogic=true;

            this.ParaI=new PortConnector(this,(byte)Connectors.ParaI,false,false,new PortConnectorValues(PortConnectorValueTypes.Number,(byte)1,0,999));
            this.ParaI.Value=10;
            this.ParaI.Send2Flash=true;
            this.ParaI.CanChangeLimits=false;
            this.ParaI.IsImportantForLogic=true;

            this.ParaD=new PortConnector(this,(byte)Connectors.ParaD,false,false,new PortConnectorValues(PortConnectorValueTypes.Number,(byte)1,0,999));
            this.ParaD.Value=0;
            this.ParaD.Send2Flash=true;
            this.ParaD.CanChangeLimits=false;
            this.ParaD.IsImportantForLogic=true;

            // DownPos, 0..100, is the position the valve is sent to whenever control stops or
            // restarts; it starts at its Min.
            this.DownPos=new PortConnector(this,(byte)Connectors.DownPos,false,false,new PortConnectorValues(PortConnectorValueTypes.Number,(byte)3,0,100));
            this.DownPos.Value=this.DownPos.Min;
            this.DownPos.Send2Flash=true;
            this.DownPos.CanChangeLimits=false;
            this.DownPos.IsImportantForLogic=true;

            // MaxHub, 1..100 with default 25, is handed to the PID as OutputHubMaximum on every
            // calculation.
            this.MaxHub=new PortConnector(this,(byte)Connectors.MaxHub,false,false,new PortConnectorValues(PortConnectorValueTypes.Number,(byte)0,1,100));
            this.MaxHub.Value=25;
            this.MaxHub.Send2Flash=true;
            this.MaxHub.CanChangeLimits=false;
            this.MaxHub.IsImportantForLogic=true;

            // A Mindestdrehzahl above 0 replaces Ventil.Min as the PID's lower output limit.
            this.Mindestdrehzahl=new PortConnector(this,(byte)Connectors.Mindestdrehzahl,false,false,new PortConnectorValues(PortConnectorValueTypes.Number,(byte)0,0,100));
            this.Mindestdrehzahl.Value=0;
            this.Mindestdrehzahl.Send2Flash=true;
            this.Mindestdrehzahl.CanChangeLimits=false;

            // Current is limited to -50..200 and allows one sink connection, whose source
            // current_SinkConnectionsChanged picks up.
            this.Current=new PortConnector(this,(byte)1,true,false,new PortConnectorValues(PortConnectorValueTypes.Number,(byte)1,-50,200));
            this.Current.AlternateValueTypes=new PortConnectorValueTypes[]{PortConnectorValueTypes.Number};
            this.Current.CanChangeLimits=true;
            this.Current.SignalUnchangedValues=true;
            this.Current.AllowManySinkConnections=false;
            this.Current.SinkConnectionListRequired=true;
            this.Current.IsImportantForLogic=true;

            this.CanChangeConfig=false;
            this.SollTemp=new PortConnector(this,(byte)Connectors.SollTemp,true,false,new PortConnectorValues(PortConnectorValueTypes.Number,(byte)1,-50,200));
            this.SollTemp.CanChangeLimits=true;
            this.SollTemp.IsImportantForLogic=true;

            // A Toleranz of 0 turns off the band check in calculateValve, so every sample is
            // controlled.
            this.Toleranz=new PortConnector(this,(byte)Connectors.Toleranz,false,false,new PortConnectorValues(PortConnectorValueTypes.Number,(byte)1,0,int.MaxValue));
            this.Toleranz.CanChangeLimits=true;
            this.Toleranz.Value=0;
            this.Toleranz.Send2Flash=true;
            this.Toleranz.IsImportantForLogic=true;

            // Ventil is the 0..100 output and has no initial value, which makes the first
            // calculateValve call place it at DownPos.
            this.Ventil=new PortConnector(this,(byte)Connectors.Ventil,false,true,new PortConnectorValues(PortConnectorValueTypes.Number,0,0,100));
            this.Ventil.CanChangeLimits=false;  
            this.Ventil.SendImmediately=true;          

            // An Invers above 0 switches the PID to reverse direction.
            this.Invers=new PortConnector(this,(byte)Connectors.Invers,false,false,new PortConnectorValues(PortConnectorValueTypes.Digital,0,0,100));
            this.Invers.Value=this.Invers.Min;
            this.Invers.Send2Flash=true;
            this.Invers.CanChangeLimits=false;

            // Removing and re-adding Current places it last in ConnectorList, after the connectors
            // added below.
            this.ConnectorList.Remove(this.Current);

            this.ConnectorList.Add(this.ParaP);
            this.ConnectorList.Add(this.ParaI);
            this.ConnectorList.Add(this.ParaD);
            this.ConnectorList.Add(this.MaxHub);
            this.ConnectorList.Add(this.Mindestdrehzahl);
            this.ConnectorList.Add(this.DownPos);
            this.ConnectorList.Add(this.SollTemp);
            this.ConnectorList.Add(this.Toleranz);
            this.ConnectorList.Add(this.Ventil);
            this.ConnectorList.Add(this.Invers);
            this.ConnectorList.Add(this.Current);

            this._name=this.GetType().Name+":"+this.FBAddress.ToString();
            initialize();
            // Missing starting values fall back to 0; the gains are read with .Value because their
            // defaults were set just above.
            double downpos=0;
            if(DownPos.Value.HasValue==true)
            {
                downpos=DownPos.Value.Value;
            }
            this._pid=new PID(Current.Value.GetValueOrDefault(0),downpos,SollTemp.Value.GetValueOrDefault(0),ParaP.Value.Value,ParaI.Value.Value,ParaD.Value.Value,PID.MovementDirection.Direct);
        }

        public override void SchemaStarted()
        {
            base.SchemaStarted();
        }

        /// <summary>
        /// Puts the valve at DownPos, re-seeds the PID there and clears the sample time, so the
        /// next run starts with an arming sample.
        /// </summary>
        public override void SchemaStopping()
        {
            base.SchemaStopping();
            if(this.DownPos.Value.HasValue==true)
            {
                this.Ventil.Value=this.DownPos.Value;
                this._pid.Initialize((double)this.DownPos.Value);
                if(Trace==true)
                {
                    MsgMfc.SendTraceMessage(this,"Current=null,Ventil.Value="+this.DownPos.Value.ToString()+"로 초기화함.");
                }
            }
            this._currentTickCount=0;
        }
        public override void Dispose()
        {
            DisposeConnector(ref this.ParaP);
            DisposeConnector(ref this.ParaI);
            DisposeConnector(ref this.ParaD);
            DisposeConnector(ref this.DownPos);
            DisposeConnector(ref this.MaxHub);
            DisposeConnector(ref this.SollTemp);
            DisposeConnector(ref this.Ventil);
            DisposeConnector(ref this.Toleranz);
            DisposeConnector(ref this.Waittime);
            DisposeConnector(ref this.Invers);
            DisposeConnector(ref this.Mindestdrehzahl);
            base.Dispose();
        }

        /// <summary>
        /// Re-seeds the PID at DownPos without moving Ventil, and clears the sample time so the
        /// next Current value only records its time.
        /// </summary>
        public override void ResetValues(bool complete)
        {
            base.ResetValues(complete);
            if(this.DownPos.Value.HasValue==true)
            {
                this._pid.Initialize((double)this.DownPos.Value);
            }
            this._currentTickCount=0;
        }

        /// <summary>
        /// Only a change of Current triggers a calculation; new parameter values take effect at the
        /// next Current change, and exceptions are reported through MsgMfc.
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
                        formel(connector);
                    }
                }
                catch(Exception ex)
                {
                    MsgMfc.SendCVCException(connector,ex);
                }
            }
        }

        public override void SinkConnectionListChanged(PortConnector connector)
        {
            base.SinkConnectionListChanged(connector);
            if(object.ReferenceEquals(connector,Current)==true)
            {
                current_SinkConnectionsChanged(connector);
            }
        }

        /// <summary>
        /// Losing FreigabeEuI sends the valve to DownPos; regaining it does nothing until the next
        /// Current change.
        /// </summary>
        public override void OnFreigabeChanged()
        {
            lock(LockObject)
            {
                if(this.FreigabeEuI==false)
                {
                    onStopping();
                }
            }
        }

        /// <summary>
        /// Any connection change first sends the valve to DownPos and clears the sample time. With
        /// no connection, the previous source stops signalling unchanged values and _current is
        /// cleared; with one connection, its source becomes _current.
        /// </summary>
        private void current_SinkConnectionsChanged(object p)
        {
            lock(LockObject)
            {
                onStopping();
                if(this.Current.SinkConnectionsCount<1)
                {
                    if(this._current!=null)
                    {
                        this._current.SignalUnchangedValues=false;
                        this._current=null;
                    }
                }
                else if(this.Current.SinkConnectionsCount==1)
                {
                    PortConnectionMfcList connections=this.Current.SinkConnectionList;
                    this._current=connections.Value(0).Source;
                    this._current.SignalUnchangedValues=true;
                    connections.Value(0).ModeProp.EmptyValue=null;
                }
            }
        }

        private bool RunType()
        {
            return (FreigabeEuI==true) && (this._ignoreValueChanged==false);
        }

        /// <summary>
        /// Calculates when RunType allows and all inputs are ready, otherwise sends the valve to
        /// DownPos; either way, the sample time is recorded afterwards. After a stop,
        /// _currentTickCount is 0, so the first Current value fails invalidParameter, onStopping
        /// runs and the time is stored; the second value passes, and calculateValve gets the time
        /// between the two samples.
        /// </summary>
        private void formel(object p=null)
        {
            lock(LockObject)
            {
                if(RunType()==true)
                {
                    if((invalidParameter()==false) && (this.Current.Value.HasValue==true))
                    {
                        if(Trace==true)
                        {
                            MsgMfc.SendTraceMessage(this,"ValvePortMfc.formel");
                        }
                        ResultInfo ri=calculateValve();
                        MsgMfc.SendResult(this,ri,this.Trace!=false,false);
                    }
                    else
                    {
                        onStopping();
                    }
                }
                // Recorded even when RunType is false, so elapsed time is measured from the latest
                // sample with a value; a Null Current sets 0 and re-arms.
                if(this.Current.Value.HasValue==true)
                {
                    this._currentTickCount=DateTime.Now.Ticks;
                }
                else
                {
                    this._currentTickCount=0;
                }
            }
        }

        private void initialize()
        {
        }

        /// <summary>
        /// True when any value calculateValve reads is missing, when no source is connected to
        /// Current, or when no earlier sample time exists.
        /// </summary>
        private bool invalidParameter()
        {
            return ((this.SollTemp.Value.HasValue==false) ||
            (this.ParaP.Value.HasValue==false) ||
            (this.ParaI.Value.HasValue==false) ||
            (this.ParaD.Value.HasValue==false) ||
            (this.MaxHub.Value.HasValue==false)||
            (this.DownPos.Value.HasValue==false) ||
            (this.Toleranz.Value.HasValue==false) ||
            (this._current==null) || (this._currentTickCount==0));
        }

        /// <summary>
        /// Takes one of three paths. With no Ventil value, the valve and PID start at DownPos. With
        /// Current outside SollTemp±Toleranz, or Toleranz 0, the PID computes a new position;
        /// inside the band, the PID is re-seeded at the present Ventil. With SollTemp 60 and
        /// Toleranz 2, Current 61 holds the valve, while 63 or 57 recompute it.
        /// </summary>
        private ResultInfo calculateValve()
        {
            if(this.Ventil.Value.HasValue==false)
            {
                //갱신전 초기화
                this._pid.Input=Current.Value.Value;
                this._pid.Initialize(DownPos.Value.Value);
                Ventil.Value=DownPos.Value.Value;
                if(Trace==true)
                {
                    MsgMfc.SendTraceMessage(this,"Current="+Current.Value.ToString()+",SollTemp="+SollTemp.Value.Value.ToString()+",Ventil.Value="+Ventil.Value.ToString());
                }
            }
            else if((Toleranz.Value.Value==0) ||
                (Current.Value.Value>SollTemp.Value.Value+Toleranz.Value.Value) ||
                (Current.Value.Value<SollTemp.Value.Value-Toleranz.Value.Value)
                )
            {
                // The sample time is the source port's own interval when it reads on a timer,
                // otherwise the time since the previous sample. Ticks are 100 ns, so integer
                // division by 10000 gives whole milliseconds and division by 1000d gives seconds:
                // 25,000,000 ticks give 2500 ms and then 2.5.
                double ct;
                if(this._current.Port.IsTimedGetValue()==true)
                {
                    ct=this._current.Port.GetValueInterval;
                }
                else
                {
                    ct=(DateTime.Now.Ticks-this._currentTickCount)/10000L/1000d;
                }
                if(Trace==true)
                {
                    MsgMfc.SendTraceMessage(this,string.Format("ValvePortMfc.chValveProp 제어 Min={0},Max={1},Period={2},P={3},I={4},D={5},Current={7},SollTemp={6},MaxHub={8}",this.Ventil.Min,this.Ventil.Max,ct,ParaP.Value.Value,ParaI.Value.Value,ParaD.Value.Value,SollTemp.Value.Value,Current.Value.Value,MaxHub.Value.Value));
                }

                if(Invers.Value.HasValueGT0==true)
                {
                    this._pid.Direction=PID.MovementDirection.Reverse;
                }
                else
                {
                    this._pid.Direction=PID.MovementDirection.Direct;
                }

                // With Mindestdrehzahl 20, the output is limited to 20..Ventil.Max (100); with 0
                // or Null, Ventil.Min is used as the lower limit.
                if(Mindestdrehzahl.Value.HasValueGT0==true)
                {
                    this._pid.SetOutputLimits(Mindestdrehzahl.Value.Value,this.Ventil.Max);
                }
                else
                {
                    this._pid.SetOutputLimits((double)(this.Ventil.Min),(double)this.Ventil.Max);
                }
                // The cast drops the fraction, so 2.5 becomes 2 and anything under 1 becomes 0.
                this._pid.SetSampleTime((int)ct);
                this._pid.SetTunings(ParaP.Value.Value,ParaI.Value.Value,ParaD.Value.Value);
                this._pid.Setpoint=SollTemp.Value.Value;
                this._pid.Input=Current.Value.Value;
                this._pid.OutputHubMaximum=MaxHub.Value.Value;
                // A NaN output is replaced with DownPos, or with 0, before Compute, so the
                // controller starts from a number.
                if(Double.IsNaN(this._pid.Output)==true)
                {
                    if(this.DownPos.Value.HasValue==true)
                    {
                        this._pid.Output=this.DownPos.Value.Value;
                    }
                    else
                    {
                        this._pid.Output=0;
                    }
                }
                this._pid.Compute(this.Trace);
                // Math.Round rounds halves to even by default: 42.5 gives 42, and 43.5 gives 44.
                Ventil.Value=(int)Math.Round(this._pid.Output);

                if(Trace==true)
                {
                    MsgMfc.SendTraceMessage(this,"ValvePortMfc.CalculateValve:Current="+Current.Value.ToString()+",SollTemp="+SollTemp.Value.Value.ToString()+",Ventil.Value="+Ventil.Value.ToString());
                }
            }
            else
            {
                if(Trace==true)
                {
                    MsgMfc.SendTraceMessage(this,"Current<(SollTemp-Toleranz),Ventil.Value="+Ventil.Value.ToString());
                }
                // Inside the band, the PID takes the current input and is re-seeded at the held
                // Ventil position.
                this._pid.Input=Current.Value.Value;
                this._pid.Initialize(Ventil.Value.Value);
            }
            return ResultInfo.OK;
        }

        /// <summary>
        /// Sends the valve to DownPos, re-seeds the PID and clears the sample time, but only while
        /// the schema runs and no mode change is in progress. _ignoreValueChanged is reset in
        /// finally, even if setting Ventil throws.
        /// </summary>
        private void onStopping()
        {
            this._ignoreValueChanged=true;
            try
            {
                if((FunctionBlock.Schema.IsRunning==true) && (FunctionBlock.IsModeChanging==false))
                {
                    if(this.DownPos.Value.HasValue==true)
                    {
                        this.Ventil.Value=this.DownPos.Value;
                        this._pid.Initialize((double)this.DownPos.Value);
                        if(Trace==true)
                        {
                            MsgMfc.SendTraceMessage(this,"Current=null,Ventil.Value="+this.DownPos.Value.ToString()+"로 초기화함.");
                        }
                    }
                    this._currentTickCount=0;
                }
            }
            finally
            {
                this._ignoreValueChanged=false;
            }
        }

        #region ISerializeMfc
        private byte _version=1;
        
        /// <summary>
        /// Writes the version byte, the LogicPortBaseMfc data and then a count of UInt16.MaxValue
        /// through the serializer.
        /// </summary>
        public void Serialize(SerializeMfc serializer,Stream stream)
        {
            stream.WriteByte(this._version);
            base.Serialize(serializer,stream);
            serializer.SerializeCount(stream,UInt16.MaxValue);
        }

        public void DeSerialize(SerializeMfc serializer,Stream stream)
        {
            // A truncated stream reads as 255 here and fails the version check.
            byte version=(byte)stream.ReadByte();
            if(version==this._version)
            {
                base.DeSerialize(serializer,stream);
                // Consumes the count written by Serialize so the read position matches what was
                // written; the count itself is not kept.
                serializer.DeSerializeCount(stream);
                initialize();
            }
            else
            {
                throw new NotSupportedException("Version conflict:"+version.ToString());
            }
        }
        #endregion
    }
}
