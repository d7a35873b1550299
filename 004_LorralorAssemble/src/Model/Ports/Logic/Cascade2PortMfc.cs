/*
 * Switches a variable number of boolean valve outputs on and off so that the measured Current
 * input stays near the setpoint held in connFreigabe, within the band set by connToleranz. A value
 * change on Current goes through freeShedule(object) and getResult, which classify the reading as
 * above or below the band. sourceCurrentChanged then updates each valve's minimum on/off locks and
 * on-time totals, switches at most one valve on and one off, and queues cmdNextAction for the
 * earliest pending lock expiry. When that action fires, Execute re-runs the valve pass with the
 * last classification. All evaluation runs under LockObject, and freigabe() switches every valve
 * off.
 */
using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Ports.Logic;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.ViewList;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Ports.Logic
{
	public partial class Cascade2PortMfc:LogicPortBaseMfc, ISerializeMfc, IDisposable
	{
		/// <summary>
		/// Connector indexes on the port; each valve i uses MultiVentils+i and its on-time total
		/// uses TotalOnTimes+i, e.g. pair 2 uses 34 and 50.
		/// </summary>
		public enum Connectors:
			byte{
				Current = 1,
				Freigabe = 2,

				SollTemp = 14,
				Toleranz = 18,
				TotalDiffMax = 20,
				OnTimeMin = 21,
				OffTimeMin = 23,
				Reset = 24,
				OverTimeMax = 26,
				BelowTimeMax = 27,

				MultiVentils = 32,
				TotalOnTimes = 48
			};


		// Object fields
		private PortConnector connFreigabe;
		/// <summary>
		/// Band half-width around the setpoint; defaults to 3.0, so a setpoint of 21.0 accepts
		/// readings from 18.0 to 24.0.
		/// </summary>
		private PortConnector connToleranz;
		/// <summary>
		/// Largest allowed gap in on-time hours between the first and last sorted candidates before
		/// they are swapped (ConfigType 0 only).
		/// </summary>
		private PortConnector connTotalDiffMax;
		/// <summary>
		/// Shared by all valves through Port3: seconds a valve must stay off before it may be
		/// switched on.
		/// </summary>
		private PortConnector connOffTimeMin;
		/// <summary>
		/// Shared by all valves through Port2: seconds a valve must stay on before it may be
		/// switched off.
		/// </summary>
		private PortConnector connOnTimeMin;
		/// <summary>
		/// Boolean input; reaching Max zeroes every valve's on-time total.
		/// </summary>
		private PortConnector connReset;
		/// <summary>
		/// Seconds a reading must stay below the band before another valve is switched on; defaults
		/// to 300.
		/// </summary>
		private PortConnector connOverTimeMax;
		/// <summary>
		/// Seconds a reading must stay above the band before a valve is switched off; defaults to
		/// 120.
		/// </summary>
		private PortConnector connBelowTimeMax;


		/// <summary>
		/// On-time total connectors, index-aligned with ConnData2_Cn; entry i becomes Port1 of
		/// valve i.
		/// </summary>
		private PortConnector[] ConnData1_Cn;
		/// <summary>
		/// Valve output connectors; every entry is a ValveConnector and is cast back to that type
		/// wherever it is used.
		/// </summary>
		private PortConnector[] ConnData2_Cn;




		private string sOldState;
		/// <summary>
		/// Setpoint minus reading, from the most recent getResult call.
		/// </summary>
		private double currentDiff;
		/// <summary>
		/// Set when the reading is below setpoint minus tolerance; this leads to a valve being
		/// switched on.
		/// </summary>
		private bool tmpOverTemp;
		/// <summary>
		/// Set when the reading is above setpoint plus tolerance; this leads to a valve being
		/// switched off.
		/// </summary>
		private bool tmpBelowTemp;
		/// <summary>
		/// Tick time of the last Current value, or 0 when no value is available or after a reset;
		/// evaluation requires it to be nonzero.
		/// </summary>
		private long lastTicksValue;
		private int OnOffCount;
		private int OnCount;
		private int OffCount;
		private int MultiVentCount;
		/// <summary>
		/// Start of the current below-band period, or MinValue when no timer is running.
		/// </summary>
		public DateTime OverTime;
		/// <summary>
		/// Start of the current above-band period, or MinValue when no timer is running.
		/// </summary>
		public DateTime BelowTime;
		/// <summary>
		/// Connector feeding Current through its single sink connection, or null; its port decides
		/// how getResult measures time deltas.
		/// </summary>
		private PortConnector sourceCurrent;
		/// <summary>
		/// Queued callback that runs Execute when the earliest valve lock is due.
		/// </summary>
		private TimedCommandItem cmdNextAction;
		/// <summary>
		/// True only while freigabe() runs, so isCascadeAktive reports false for any evaluation
		/// triggered meanwhile.
		/// </summary>
		private bool freigabeSetting = false;
		private double sollTempRounded;
		private byte serializeHeaderVersion = 1;


		/// <summary>
		/// The connector arrays start out empty rather than null, so the loops in initialize and
		/// the count handlers can run before any valves exist.
		/// </summary>
		public Cascade2PortMfc(FunctionBlockMfc fb,ushort iFBAddress):
				base(fb,iFBAddress,PortTypes.Cascade2)
			{
				ConnData2_Cn = new ValveConnector[0];
				ConnData1_Cn = new PortConnector[0];
				OverTime = DateTime.MinValue;
				BelowTime = DateTime.MinValue;
			initialize();
		}

		private void initialize()
		{
			// A configuration change re-runs the parameterised initialize overload, which resets
			// timers and re-evaluates.
			this.ConfigChanged += new RssEventHandler(this.initialize);
			this.Current = new PortConnector(this,(byte)Connectors.Current,true,false,new PortConnectorValues(PortConnectorValueTypes.Number,(byte)1,-50.0,200.0));
			this.Current.AlternateValueTypes = new PortConnectorValueTypes[]
			{ PortConnectorValueTypes.Number };
			this.Current.CanChangeLimits = true;
			this.Current.SignalUnchangedValues = true;
			this.Current.AllowManySinkConnections = false;
			this.Current.SinkConnectionListRequired = true;
			this.Current.IsImportantForLogic = true;
			CanChangeConfig = false;
			// connFreigabe is created with index SollTemp and its value is rounded and used as the
			// setpoint in getResult.
			this.connFreigabe = new PortConnector(this,(byte)Connectors.SollTemp,true,false,new PortConnectorValues(PortConnectorValueTypes.Number,(byte)1,-50.0,200.0));
			this.connFreigabe.CanChangeLimits = true;
			this.connFreigabe.IsImportantForLogic = true;
			this.connToleranz = new PortConnector(this,(byte)Connectors.Toleranz,false,false,new PortConnectorValues(PortConnectorValueTypes.Number,(byte)1,0.0,(double)Int32.MaxValue));
			this.connToleranz.CanChangeLimits = true;
			this.connToleranz.Value = 3.0;
			this.connToleranz.Send2Flash = true;
			this.connToleranz.IsImportantForLogic = true;
			this.connOnTimeMin = new PortConnector(this,(byte)Connectors.OnTimeMin,false,false,new PortConnectorValues(PortConnectorValueTypes.Number,(byte)3,1.0,(double)Int32.MaxValue));
			this.connOnTimeMin.Send2Flash = true;
			this.connOnTimeMin.AlternateValueTypes = new PortConnectorValueTypes[]
			{ PortConnectorValueTypes.Number };
			this.connOffTimeMin = new PortConnector(this,(byte)Connectors.OffTimeMin,false,false,new PortConnectorValues(PortConnectorValueTypes.Number,(byte)3,1.0,(double)Int32.MaxValue));
			this.connOffTimeMin.Send2Flash = true;
			this.connOffTimeMin.AlternateValueTypes = new PortConnectorValueTypes[]
			{ PortConnectorValueTypes.Number };
			this.connTotalDiffMax = new PortConnector(this,(byte)Connectors.TotalDiffMax,false,false,new PortConnectorValues(PortConnectorValueTypes.Number,(byte)6,1.0,(double)Int32.MaxValue));
			this.connTotalDiffMax.Send2Flash = true;
			this.connTotalDiffMax.AlternateValueTypes = new PortConnectorValueTypes[]
			{ PortConnectorValueTypes.Number };
			this.connOverTimeMax = new PortConnector(this,(byte)Connectors.OverTimeMax,false,false,new PortConnectorValues(PortConnectorValueTypes.Number,(byte)3,1.0,(double)Int32.MaxValue));
			this.connOverTimeMax.Send2Flash = true;
			this.connOverTimeMax.AlternateValueTypes = new PortConnectorValueTypes[]
			{ PortConnectorValueTypes.Number };
			this.connOverTimeMax.Value = 300.0;
			this.connBelowTimeMax = new PortConnector(this,(byte)Connectors.BelowTimeMax,false,false,new PortConnectorValues(PortConnectorValueTypes.Number,(byte)3,1.0,(double)Int32.MaxValue));
			this.connBelowTimeMax.Send2Flash = true;
			this.connBelowTimeMax.AlternateValueTypes = new PortConnectorValueTypes[]
			{ PortConnectorValueTypes.Number };
			this.connBelowTimeMax.Value = 120.0;
			// Reset starts at Min, so only a later change to Max clears the totals.
			this.connReset = new PortConnector(this,(byte)Connectors.Reset,false,false,PortConnectorValueTypes.Boolean);
			this.connReset.CanChangeLimits = false;
			this.connReset.Value = this.connReset.Min;
			// Execute is wrapped as the timed command; SheduleNextActionInSec places it in the
			// schema command queue.
			this.cmdNextAction = new TimedCommandItem(DateTime.Now,new DelegateTimedCommand(Execute),null);
			this.cmdNextAction.Name = "Cas_NextAction "+Name;
			this.ConnectorList.Add(this.connFreigabe);
			this.ConnectorList.Add(this.connToleranz);
			this.ConnectorList.Add(this.connOverTimeMax);
			this.ConnectorList.Add(this.connBelowTimeMax);
			this.ConnectorList.Add(this.connOnTimeMin);
			this.ConnectorList.Add(this.connOffTimeMin);
			this.ConnectorList.Add(this.connTotalDiffMax);
			this.ConnectorList.Add(this.connReset);
			this.ConnectorList.Add(this.Current);

			sOldState = DimDataConstsBase.DimStrCascadeState + FBAddress.ToString();

			// The handler is attached before ConnectorCount is assigned, so any count-change event
			// raised by these assignments reaches connectorCountInitialize(object), which builds
			// the valve/total pairs.
			connectorCountInitialize();
			ConnectorCountChanged += new RssEventHandler(connectorCountInitialize);
			ConnectorCount = 1;
			ConnectorCount = 2;
		}


		public override void SchemaStarted()
		{
			base.SchemaStarted();
			// Every valve restarts its minimum off time from now, and both band timers are
			// cleared.
			ResetTimesInternal();

			// With enable set, one valve pass runs at start-up instead of waiting for the first
			// Current value.
			if (FreigabeEuI)
			{
				sourceCurrentChanged(DateTime.Now);
			}
		}
		public override void SchemaStopping()
		{
			base.SchemaStopping();
			// A queued next action is cancelled before the valves are switched off, so it cannot
			// switch them on again.
			freeShedule();
			DateTime dt = DateTime.Now;

			// ModifyState adds each running valve's on-time to its total before switching it off.
			for (int i = 0;
			     i < ConnData2_Cn.Length;
			     i++)
			{
				ValveConnector pc = (ValveConnector)ConnData2_Cn[i];
				pc.ModifyState(dt);
			}

			this.lastTicksValue = 0;
			lastTicksValue = 0;
		}

		/// <summary>
		/// Handles ConfigChanged by resetting valve timing while keeping the setpoint value, then
		/// re-evaluates at once if the schema is running.
		/// </summary>
		private void initialize(object sender)
		{
			DoubleN oldValue1 = this.connFreigabe.Value;
			ResetValues(false);
			this.connFreigabe.Value = oldValue1;

			if (this.FunctionBlock.Schema.IsRunning)
			{
				Execute((object)null);
			}
		}

		/// <summary>
		/// Re-links Port1–3 of every valve; DeSerialize calls this because these plain fields are
		/// set only by connectorInitialize.
		/// </summary>
		private void connectorCountInitialize()
		{
			for (int i = 0;
			     i < ConnData2_Cn.Length;
			     i++)
			{
				ValveConnector pc = (ValveConnector)ConnData2_Cn[i];
				connectorInitialize(ConnData1_Cn[i],pc);
			}
		}

		/// <summary>
		/// ManageTimes reads the total from Port1 and the minimum times from Port2 and Port3, so a
		/// valve must be linked here before it is evaluated.
		/// </summary>
		private void connectorInitialize(PortConnector conn,ValveConnector pc)
		{
			pc.Port1 = conn;
			pc.Port2 = this.connOnTimeMin;
			pc.Port3 = this.connOffTimeMin;
		}

		/// <summary>
		/// The -= calls build new delegates for the same target and method, which matches and
		/// removes the handlers added in initialize.
		/// </summary>
		public override void Dispose()
		{
			this.ConfigChanged -= new RssEventHandler(this.initialize);
			this.ConnectorCountChanged -= new RssEventHandler(connectorCountInitialize);
			DisposeConnector(ref this.connFreigabe);
			DisposeConnector(ref this.connToleranz);
			DisposeConnector(ref this.connTotalDiffMax);
			DisposeConnector(ref this.connOnTimeMin);
			DisposeConnector(ref this.connOffTimeMin);
			DisposeConnector(ref this.connOverTimeMax);
			DisposeConnector(ref this.connBelowTimeMax);
			DisposeConnector(ref this.connReset);
			DisposeConnectors(this.ConnData2_Cn);
			DisposeConnectors(this.ConnData1_Cn);
			base.Dispose();
		}

		/// <summary>
		/// Grows or shrinks the two connector arrays to ConnectorCount through the two factories
		/// below; the second factory reads ConnData2_Cn[index], so it relies on the valve at that
		/// index already existing.
		/// </summary>
		private void connectorCountInitialize(object sender)
		{
			ManageMultiPortConnector(ref ConnData2_Cn,ref ConnData1_Cn,
				delegate(int index)
				{
					// Boolean output sent immediately, with one source connection allowed; its
					// 0/100 limits become the off (Min) and on (Max) values.
					ValveConnector pc = new ValveConnector(this,(byte)((int)Connectors.MultiVentils+index),
							false,true,
							new PortConnectorValues(PortConnectorValueTypes.Boolean,(byte)0,0.0,100.0));

					pc.AlternateValueTypes = new PortConnectorValueTypes[]
					{ PortConnectorValueTypes.Boolean };
					pc.SendImmediately = true;

					pc.AllowManySourceConnections = false;
					return pc;
				},
				delegate(int index)
				{
					// Running on-time in hours, three decimals, kept through Send2Flash; it is
					// linked to its valve as soon as it is created.
					PortConnector conn = new PortConnector(this,(byte)((int)Connectors.TotalOnTimes+index),false,true,
							new PortConnectorValues(PortConnectorValueTypes.Number,(byte)3,0.0,(double)Int32.MaxValue));
					conn.Send2Flash = true;
					connectorInitialize(conn,(ValveConnector)ConnData2_Cn[index]);
					return conn;
				});
		}

		/// <summary>
		/// A complete reset also clears every valve's on-time total; a partial reset only restarts
		/// the lock and band timers. Failures are reported through MsgMfc and not rethrown.
		/// </summary>
		public override void ResetValues(bool complete)
		{
			try
			{
				lastTicksValue = 0;

				if (complete)
				{
					base.ResetValues(complete);

					int i = 0;

					for (;
					     i < ConnData2_Cn.Length;
					     i++)
					{
						ValveConnector pc = (ValveConnector)ConnData2_Cn[i];
						pc.Port1.Value = 0.0;
					}
				}
				else
				{
					ResetTimesInternal();
				}
			}
			catch(Exception ex) {
				MsgMfc.SendExceptionMessage(this , "Dimmer reset failed",ex);
			}

		}

		/// <summary>
		/// Runs under LockObject. A reset to Max zeroes the totals, while a new Current value
		/// triggers a full evaluation. Exceptions are reported for the connector and swallowed.
		/// </summary>
		public override void ConnectorValueChanged(PortConnector connector)
		{
			MonitorExt.Enter2(this.LockObject , this);
			try
			{
				base.ConnectorValueChanged(connector);

				if (connector == connReset)
				{
					if (this.connReset.Value == this.connReset.Max)
					{
						for (int i = 0;i < ConnData2_Cn.Length; i++)
						{
							ValveConnector pc = (ValveConnector)ConnData2_Cn[i];
							// resetTime is the newest start point for ManageTimes, so on-time from
							// before the reset is not added to the zeroed total.
							pc.resetTime = DateTime.Now;
							pc.Port1.Value = 0.0;
						}
					}
				}
				else if (connector == Current )
				{
					freeShedule(connector);
				}
				return;
			}
			catch(Exception ex) {

				MsgMfc.SendCVCException(connector, ex);
				return;
			}
			finally
			{
				Monitor.Exit(this.LockObject);
			}
		}

		/// <summary>
		/// lastOffTime is set to now while lastOnTime is MinValue, so after a reset every valve
		/// waits OffTimeMin seconds before it can be switched on.
		/// </summary>
		private void ResetTimesInternal()
		{

			for (int i = 0;
			     i < ConnData2_Cn.Length;
			     i++)
			{
				ValveConnector pc = (ValveConnector)ConnData2_Cn[i];
				pc.lastOnTime = DateTime.MinValue;
				pc.lastOffTime = DateTime.Now;
				pc.resetTime = DateTime.MinValue;
			}
			OverTime = DateTime.MinValue;
			BelowTime = DateTime.MinValue;
		}

		/// <summary>
		/// A valve takes part only if the port on the sink side of its first connection reports
		/// FreigabeEuI; with no connection, or with any null link, it is left out.
		/// </summary>
		private bool isSinkFreigabeEuRealized(PortConnector connector)
		{
			if (connector.SourceConnectionList.Count < 1)
				return false;

			PortConnectionMfc conn = connector.SourceConnectionList.Value(0);
			if (conn == null || conn.Sink == null || conn.Sink.Port == null)
				return false;

			return conn.Sink.Port.FreigabeEuI;
		}

		/// <summary>
		/// Only a change of Current's connection list changes the remembered source.
		/// </summary>
		public override void SinkConnectionListChanged(PortConnector connector)
		{
			base.SinkConnectionListChanged(connector);

			if ( connector == Current )
			{
				determineSourceCurrent(connector);
			}
		}

		/// <summary>
		/// Reacts only when enable has dropped: every valve is switched off through freigabe() and
		/// then directly, since freigabe() does nothing while the schema is stopped or changing
		/// mode.
		/// </summary>
		public override void OnFreigabeChanged()
		{
			MonitorExt.Enter2(this.LockObject , this);
			try
			{
				if (FreigabeEuI)
				{
					return;
				}
				freigabe();
				for (int i = 0;
				     i < ConnData2_Cn.Length;
				     i++)
				{
					ValveConnector pc = (ValveConnector)ConnData2_Cn[i];
					pc.ModifyState(DateTime.Now);
				}
			}
			finally
			{
				Monitor.Exit(this.LockObject);
			}
		}

		/// <summary>
		/// Switches all valves off first, which also clears lastTicksValue, then records the single
		/// source feeding Current. With more than one connection the previous source is kept.
		/// </summary>
		private void determineSourceCurrent(object sender)
		{
			MonitorExt.Enter2(this.LockObject , this);
			try
			{
				freigabe();
				if (Current.SinkConnectionsCount < 1)
				{
					if (sourceCurrent != null)
					{
						sourceCurrent.SignalUnchangedValues = false;
						sourceCurrent = null;
					}
				}
				else if (Current.SinkConnectionsCount == 1)
				{
					PortConnectionMfcList conns = Current.SinkConnectionList;
					sourceCurrent = conns.Value(0).Source;
					sourceCurrent.SignalUnchangedValues = true;
					// The connection's empty value becomes a null DoubleN.
					conns.Value(0).ModeProp.EmptyValue = ((DoubleN)(DummyClass)null);
				}
			}
			finally
			{
				Monitor.Exit(this.LockObject);
			}
		}

		private bool isCascadeAktive()
		{
			return FreigabeEuI && !this.freigabeSetting;
		}

		/// <summary>
		/// Despite its name, the argument is an absolute tick time. An already queued action that
		/// is due earlier is kept, and one that is due later is cancelled and replaced.
		/// </summary>
		private void SheduleNextActionInSec(long seconds)
		{
			if (cmdNextAction.InQueue)
			{
				if (cmdNextAction.StartTicks > seconds)
				{
					FunctionBlock.Schema.CommandQueue.Cancel(cmdNextAction);
				}
				else
				{
					return;
				}
			}
			this.cmdNextAction.Trace = Trace;
			FunctionBlock.Schema.CommandQueue.EnqueueTicks(cmdNextAction,seconds);

			if (Trace)
			{
				MsgMfc.SendTraceMessage(this , "Dimmer next action on "+seconds.ToString());
			}
		}

		/// <summary>
		/// Cancels the queued next action without re-scheduling it.
		/// </summary>
		private void freeShedule()
		{
			if (cmdNextAction.InQueue)
			{
				FunctionBlock.Schema.CommandQueue.Cancel(cmdNextAction);

				if (Trace)
				{
					MsgMfc.SendTraceMessage(this , "Dimmer schedule released");
				}
			}
		}

		/// <summary>
		/// Evaluation path for a new Current value. getResult reclassifies the reading against the
		/// band, and lastTicksValue is set afterwards, so the first value after a reset
		/// (lastTicksValue 0) only records its time and control starts with the next value.
		/// </summary>
		private void freeShedule(object sender)
		{
			MonitorExt.Enter2(this.LockObject , this);
			try
			{
				if (isCascadeAktive())
				{
					// If the inputs are not usable, the valves are switched off instead.
					if ( isSinkActuatorsAviable() && this.Current.Value.HasValue )
					{
						if (Trace)
						{
							MsgMfc.SendTraceMessage(this , "Dimmer valid");
						}
						ResultInfo ri = getResult();

						MsgMfc.SendResult(this , ri,Trace,false);
					}
					else
					{
						freigabe();
					}
				}

				if (this.Current.Value.HasValue)
				{
					lastTicksValue = DateTime.Now.Ticks;
				}
				else
				{
					this.lastTicksValue = 0;
				}
			}
			finally
			{
				Monitor.Exit(this.LockObject);
			}
		}

		/// <summary>
		/// Requires a setpoint, a tolerance, a known source and an earlier Current value time.
		/// </summary>
		private bool isSinkActuatorsAviable()
		{
			DoubleN OnTempTol = this.connFreigabe.Value;
			DoubleN Tol = this.connToleranz.Value;
			if (OnTempTol.HasValue && Tol.HasValue && sourceCurrent != null && this.lastTicksValue != 0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Timed callback: re-runs the valve pass with the last above/below classification, then
		/// refreshes lastTicksValue like freeShedule(object). It always returns OK.
		/// </summary>
		private ResultInfo Execute(object sender)
		{
			MonitorExt.Enter2(this.LockObject , this);
			try
			{
				if (isCascadeAktive())
				{
					if ( isSinkActuatorsAviable() && this.Current.Value.HasValue )
					{
						if (Trace)
						{
							MsgMfc.SendTraceMessage(this , "Dimmer valid but timed action");
						}
						ResultInfo ri = sourceCurrentChanged(DateTime.Now);
						MsgMfc.SendResult(this , ri,Trace,false);
					}
					else
					{
						freigabe();
					}
				}

				if (this.Current.Value.HasValue)
				{
					lastTicksValue = DateTime.Now.Ticks;
				}
				else
				{
					lastTicksValue = 0;
				}
			}
			finally
			{
				Monitor.Exit(this.LockObject);
			}
			return ResultInfo.OK;
		}

		/// <summary>
		/// Rounds the setpoint to the connector's decimal places, classifies the reading against
		/// the tolerance band and then runs the valve pass.
		/// </summary>
		private ResultInfo getResult()
		{
			DateTime curTime = DateTime.Now;

			this.sollTempRounded = MathMfc.Round(this.connFreigabe.Value.Value,this.connFreigabe.DecimalPlaces);
			this.currentDiff = this.sollTempRounded - this.Current.Value.Value;
			double sec;
			// The time delta is shown only in the trace: the source's poll interval, or the time
			// since the last value, e.g. 25,000,000 ticks / 10000 = 2500 ms / 1000.0 = 2.5 s.
			if (sourceCurrent.Port.IsTimedGetValue())
			{
				sec = sourceCurrent.Port.GetValueInterval;
			}
			else
			{
				sec = ((curTime.Ticks)-lastTicksValue)/10000L / 1000.0;
			}
			if (Trace)
			{
				MsgMfc.SendTraceMessage(this , "Dimmer Time delta " + sec.ToString());
			}
			tmpOverTemp = false;
			this.tmpBelowTemp = false;

			// Example with setpoint 21.0 and tolerance 3.0: 25.0 sets tmpBelowTemp, 17.0 sets
			// tmpOverTemp, and 20.0 leaves both flags false.
			if (this.Current.Value.Value > this.sollTempRounded + this.connToleranz.Value.Value
			    ||
			    this.Current.Value.Value < this.sollTempRounded - this.connToleranz.Value.Value)
			{
				if (this.Current.Value.Value - this.sollTempRounded > 0.0)
				{
					this.tmpBelowTemp = true;
				}
				else
				{
					this.tmpOverTemp = true;
				}
			}
			else
			{
				if (Trace)
				{
					MsgMfc.SendTraceMessage(this , "Cascade2port not needed");
				}
			}

			return sourceCurrentChanged(curTime);
		}

		/// <summary>
		/// Updates each valve's timing, collects candidate valves into activeValves, switches at
		/// most one valve on and one off once a band timer has expired, rebalances on-time in
		/// ConfigType 0, and schedules the next evaluation. Candidates fill only the first
		/// OnOffCount slots of activeValves.
		/// </summary>
		private ResultInfo sourceCurrentChanged(DateTime curTime)
		{
			//Sets Ventil Values
			ValveConnector [] activeValves= new ValveConnector[ConnData2_Cn.Length];
			// OnCount counts valves that are on, OffCount counts off valves past their minimum off
			// time, and MultiVentCount counts on valves past their minimum on time.
			this.OnCount = 0;
			this.OffCount = 0;
			this.OnOffCount = 0;
			this.MultiVentCount = 0;

			for(int i=0;i < ConnData2_Cn.Length; i++)
			{
				ValveConnector valve = (ValveConnector)ConnData2_Cn[i];

				// Valves whose sink side is not enabled are left out, and one that could already
				// be switched off is switched off.
				if (isSinkFreigabeEuRealized(valve))
				{

					valve.ManageTimes(curTime);

					bool needCalc = true;

					if (valve.isOnTimeActive)
					{
						DoubleN ontemp = valve.Value;

						if (ontemp.HasValue)
						{
							OnCount++;

							if (valve.isOnLocked)
							{
								this.MultiVentCount++;
							}
						}
					}

					if (valve.isOffTimeActive)
					{
						if (valve.isOffLocked)
						{
							this.OffCount++;
						}
						else if (ConfigType == 0)
						{
							// In ConfigType 0, an off valve still within its minimum off time is
							// not a candidate; in other configurations it is.
							needCalc = false;
						}
					}

					if (needCalc)
					{
						int insertIndex = OnOffCount;

						// Insertion by isValveActive orders candidates as off-locked valves by
						// ascending hours first, then on valves still within their minimum time,
						// then on-locked valves by ascending hours.
						if (ConfigType == 0)
						{
							// ventile werden sortiert eingeführt (hoch bis runter).
							while ((insertIndex > 0) && isValveActive(valve,activeValves[insertIndex-1]))
							{
								activeValves[insertIndex] = activeValves[insertIndex-1];
								insertIndex--;
							}
						}
						activeValves[insertIndex] = valve;
						OnOffCount++;
					}
				}
				else
				{
					if (valve.isOnLocked)
					{
						valve.ModifyState(DateTime.Now);
					}
				}
			}

			// With no candidates, no valve is switched and no next action is scheduled.
			if (OnOffCount > 0)
			{
				bool overTemp = false;
				bool belowTemp = false;

				if (this.tmpOverTemp)
				{
					DoubleN overTime = this.connOverTimeMax.Value;

					// The below-band timer runs only while a valve is on; with no limit or no
					// valve on, overTemp is true at once. Example: OverTimeMax 300 with a start at
					// 10:00 gives 301 s > 300 at 10:05:01.
					if (overTime.HasValue && OnCount > 0)
					{
						if (this.OverTime == DateTime.MinValue)
						{
							this.OverTime = curTime;
						}
						else
						{
							double iTimespan = TimeSpanExt.GetTotalSeconds(curTime.Subtract(this.OverTime));
							overTime = this.connOverTimeMax.Value;
							overTemp = iTimespan > overTime.Value;
						}
					}
					else
					{
						overTemp = true;
					}
					this.BelowTime = DateTime.MinValue;
				}
				else if (this.tmpBelowTemp && OnCount > 0)
				{
					// The same timer logic as the below-band case, only entered when at least one
					// valve is on.
					DoubleN belowTime = this.connBelowTimeMax.Value;

					if (belowTime.HasValue)
					{
						if (this.BelowTime == DateTime.MinValue)
						{
							this.BelowTime = curTime;
						}
						else
						{
							double iTimespan = TimeSpanExt.GetTotalSeconds(curTime.Subtract(this.BelowTime));
							belowTime = this.connBelowTimeMax.Value;
							belowTemp = iTimespan > belowTime.Value;
						}
					}
					else
					{
						belowTemp = true;
					}
					this.OverTime = DateTime.MinValue;
				}
				else
				{
					this.BelowTime = DateTime.MinValue;
					this.OverTime = DateTime.MinValue;
				}
				// Switches one valve on. ConfigType 0 takes slot 0, the least-used off-locked
				// valve. ConfigType 1 takes the first off-locked candidate in connector order.
				if (this.OffCount > 0 & overTemp)
				{
					int activeTime = 0;

					if (ConfigType == 1)
					{
						activeTime = OnCount;
						// suche das erste ventil das gesperrt ist.
						for (int t=0;t < activeValves.Length ; t++ )
						{
							if (activeValves[t] != null)
							{
								if (activeValves[t].isOffLocked)
								{
									activeTime = t;
									break;
								}
							}
						}
					}

					ValveConnector pC = activeValves[activeTime];

					// ModifyOffTime clears isOffLocked, so the rebalancing below will not act on
					// this valve again in the same pass.
					if (pC.isOffLocked)
					{
						pC.ModifyOffTime(curTime);
						this.OverTime = DateTime.MinValue;
						this.OnCount++;
					}

					if (Trace)
					{
						MsgMfc.SendTraceMessage(this , "Dimmer Activate index "+activeTime.ToString());
					}
				}

				// Switches one valve off. ConfigType 0 takes the last slot, the most-used
				// on-locked valve; ConfigType 1 takes slot OnCount-1.
				if (this.MultiVentCount > 0 & belowTemp)
				{
					int inactiveTime = OnOffCount - 1;

					if (ConfigType == 1)
					{
						inactiveTime = OnCount-1;
					}

					ValveConnector pC = activeValves[inactiveTime];
					if (pC.isOnLocked)
					{
						pC.ModifyState(curTime);
						this.BelowTime = DateTime.MinValue;
						this.OnCount--;
					}

					if (Trace)
					{
						MsgMfc.SendTraceMessage(this , "Dimmer Deactivate index "+inactiveTime.ToString());
					}
				}

				if (Trace)
				{
					MsgMfc.SendTraceMessage(this , "Dimmer On "+OnCount.ToString()+" "+this.tmpOverTemp.ToString()+" "+this.tmpBelowTemp.ToString());
				}
				System.Nullable<long> l;
				l = null;

				// nextCalcTime is a tick offset from curTime, so the smallest one is the earliest
				// lock change among the candidates.
				for (int i = 0;
				     i < OnOffCount;
				     i++)
				{
					ValveConnector pc = activeValves[i];
					if (pc.nextCalcTime != null)
					{
						if( (l == null)
						    ||
						    (l.Value > pc.nextCalcTime.Value))
						{
							l = pc.nextCalcTime;
						}
					}
				}
				if (l != null)
				{
					SheduleNextActionInSec(l.Value + curTime.Ticks);
				}
			}

			// Rebalancing: biggerValue holds the last candidate's hours and smallerValue the
			// first's. With TotalDiffMax 6, hours of 17 against 10 exceed 10+6, so the first valve
			// is switched on and the last switched off.
			if (ConfigType == 0 && OnOffCount > 1)
			{
				ValveConnector bigger = activeValves[0];
				ValveConnector smaller = activeValves[OnOffCount-1];

				if ( bigger.isOffLocked && smaller.isOnLocked)
				{
					if (this.connTotalDiffMax.Value.HasValueGT0)
					{
						double biggerValue = smaller.Port1.Value.HasValueGT0 ? smaller.Port1.Value.Value : 0.0;
						double smallerValue = bigger.Port1.Value.HasValueGT0 ? bigger.Port1.Value.Value : 0.0;

						if (biggerValue > smallerValue + this.connTotalDiffMax.Value.Value)
						{
							bigger.ModifyOffTime(curTime);
							smaller.ModifyState(curTime);
						}
					}
				}
			}
			return ResultInfo.OK;
		}

		/// <summary>
		/// Returns true when newValve should be placed ahead of oldValve in the ConfigType 0
		/// ordering.
		/// </summary>
		private bool isValveActive(ValveConnector newValve,ValveConnector oldValve)
		{
			if (newValve.isOffLocked)
			{
				if (!oldValve.isOffLocked)
				{
					return true;
				}
				return (oldValve.Port1.Value > newValve.Port1.Value);
			}

			if (oldValve.isOnLocked)
			{
				if (!newValve.isOnLocked)
				{
					return true;
				}
				return (oldValve.Port1.Value > newValve.Port1.Value);
			}
			return false;
		}

		/// <summary>
		/// Switches every valve off while freigabeSetting blocks nested evaluation. The finally
		/// block clears the flag even if a switch throws.
		/// </summary>
		private void freigabe()
		{

			this.freigabeSetting = true;
			try
			{
				if (FunctionBlock.Schema.IsRunning && !FunctionBlock.IsModeChanging)
				{
					DateTime cur = DateTime.Now;
					for (int i = 0;
					     i < ConnData2_Cn.Length;
					     i++)
					{
						ValveConnector pc = (ValveConnector)ConnData2_Cn[i];

						pc.ModifyState(cur);
					}
					// The next Current value then only records its time again before control
					// resumes.
					this.lastTicksValue = 0;
				}
			}
			finally
			{
				this.freigabeSetting = false;
			}
		}

		/// <summary>
		/// Writes one version byte ahead of the base data; DeSerialize accepts only version 1.
		/// </summary>
		public void Serialize(SerializeMfc serializer,Stream stream)
		{
			stream.WriteByte(this.serializeHeaderVersion);
			base.Serialize(serializer,stream);
		}

		public void DeSerialize(SerializeMfc serializer,Stream stream)
		{
			// ReadByte returns -1 at end of stream, which the cast turns into 255, so an empty
			// stream ends in the NotSupportedException.
			byte version = (byte)stream.ReadByte();
			if(version == 1)
			{
				base.DeSerialize(serializer,stream);
				connectorCountInitialize();

				return;
			}
			throw new NotSupportedException("Version " + version.ToString() + " not Compatible!");
		}

		// Internal Classes
		private sealed partial class ValveConnector:PortConnector
		{
			//Fields
			public PortConnector Port1;

			/// <summary>
			/// Links set by connectorInitialize: Port1 is the valve's running on-time total in
			/// hours, Port2 the shared OnTimeMin connector and Port3 the shared OffTimeMin
			/// connector, both read in seconds.
			/// </summary>
			public PortConnector Port2;

			public PortConnector Port3;

			public DoubleN valueIn;

			/// <summary>
			/// isOnTimeActive/isOffTimeActive mirror whether the valve was on at the last
			/// ManageTimes or switch call.
			/// </summary>
			public bool isOnTimeActive;

			public bool isOffTimeActive;

			/// <summary>
			/// Off past OffTimeMin, so it may be switched on.
			/// </summary>
			public bool isOffLocked;

			/// <summary>
			/// On past OnTimeMin, so it may be switched off.
			/// </summary>
			public bool isOnLocked;

			/// <summary>
			/// Ticks until the pending lock is reached, or null once it is reached.
			/// </summary>
			public Nullable<long> nextCalcTime;

			public int tmpK;

			private int calcIndex;

			/// <summary>
			/// Start of the current on period; MinValue means the minimum on time counts as already
			/// elapsed.
			/// </summary>
			public DateTime lastOnTime = DateTime.MinValue;

			/// <summary>
			/// Start of the current off period, from which OffTimeMin is counted.
			/// </summary>
			public DateTime lastOffTime = DateTime.MinValue;

			/// <summary>
			/// Time of the last totals reset; on-time before it is not added to Port1.
			/// </summary>
			public DateTime resetTime = DateTime.MinValue;

			//Constructor
			public ValveConnector(PortBaseMfc parent,byte index,
				bool output,
				bool isConfig,
				PortConnectorValues pcv):
					base(parent,index,
						output,
						isConfig,
						pcv)
			{
			}

			/// <summary>
			/// End of the span last added to Port1, so repeated ManageTimes calls do not count the
			/// same time twice.
			/// </summary>
			private DateTime lastCalcTime = DateTime.MinValue;

			/// <summary>
			/// On means a value other than Min; a missing value counts as off.
			/// </summary>
			private bool IsOn
			{
				get { return this.Value.HasValue && this.Value.Value != this.Min; }
			}

			/// <summary>
			/// Adds the on time since the last call to the running total (Port1, hours) and sets
			/// the lock flags: on-locked once the valve has been on for OnTimeMin (Port2, s),
			/// off-locked once it has been off for OffTimeMin (Port3, s). nextCalcTime is the tick
			/// offset until the pending lock is reached.
			/// </summary>
			public void ManageTimes(DateTime cur)
			{
				bool on = this.IsOn;
				this.isOnTimeActive = on;
				this.isOffTimeActive = !on;
				long left;
				if (on)
				{
					DateTime from = this.lastCalcTime;
					// Counting starts at the latest of the last calculation, the switch-on and the
					// reset. Example: on from 10:00 and evaluated at 10:30 adds 0.5 hours.
					if (this.lastOnTime > from) from = this.lastOnTime;
					if (this.resetTime > from) from = this.resetTime;
					if (from != DateTime.MinValue && cur > from)
					{
						double total = this.Port1.Value.HasValue ? this.Port1.Value.Value : 0.0;
						this.Port1.Value = total + (cur - from).TotalHours;
					}
					// Example: switched on at 10:00 with OnTimeMin 600 s and evaluated at 10:04
					// leaves 360 s in ticks, so the valve is not yet on-locked.
					left = this.lastOnTime.Ticks + GetSeconds(this.Port2) * TimeSpan.TicksPerSecond - cur.Ticks;
					this.isOnLocked = left <= 0;
					this.isOffLocked = false;
				}
				else
				{
					left = this.lastOffTime.Ticks + GetSeconds(this.Port3) * TimeSpan.TicksPerSecond - cur.Ticks;
					this.isOffLocked = left <= 0;
					this.isOnLocked = false;
				}
				this.lastCalcTime = cur;
				this.nextCalcTime = left > 0 ? (long?)left : null;
			}

			/// <summary>
			/// A missing connector or empty value gives 0 s; fractional seconds are truncated by
			/// the cast.
			/// </summary>
			private static long GetSeconds(PortConnector time)
			{
				return time != null && time.Value.HasValue ? (long)time.Value.Value : 0L;
			}

			/// <summary>
			/// Switches the valve on.
			/// </summary>
			public void ModifyOffTime(DateTime cur)
			{
				// Restarting lastOnTime and lastCalcTime starts both the minimum on time and the
				// on-time count from cur.
				this.lastOnTime = cur;
				this.lastCalcTime = cur;
				this.isOnTimeActive = true;
				this.isOffTimeActive = false;
				this.isOffLocked = false;
				this.Value = this.Max;
			}

			/// <summary>
			/// Switches the valve off; the on time until now is added first.
			/// </summary>
			public void ModifyState(DateTime cur)
			{
				// Only a valve that is on gets its on-time added and lastOffTime restarted, so
				// repeated calls on an off valve leave its minimum off time running.
				if (this.IsOn)
				{
					this.ManageTimes(cur);
					this.lastOffTime = cur;
				}
				this.isOnTimeActive = false;
				this.isOffTimeActive = true;
				this.isOnLocked = false;
				this.Value = this.Min;
			}

			/// <summary>
			/// Only the links are cleared here; the connectors they point to are disposed by the
			/// owning port.
			/// </summary>
			public override void Dispose()
			{
				this.Port1 = null;
				this.Port2 = null;
				this.Port3 = null;
				base.Dispose();
			}
		}

	}
}
