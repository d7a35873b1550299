using System;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
	/// <summary>
	/// Switches as many stages (generators, pumps) on as Current asks for. STEPS takes them in their
	/// order; RUNTIME switches on the free stages with the least run time and off the running ones
	/// with the most, so the run times (RunTimes, hours) stay balanced.
	/// </summary>
	public class CascadePortMfc : VersionedLogicPortMfc, ITimedGetValue, ISerializeMfc, IDisposable
	{
		public enum Connectors : byte { Current = 1, Freigabe = 2, Stages = 32, RunTimes = 48 }

		public PortConnector[] Stages = new PortConnector[0];
		public PortConnector[] RunTimes = new PortConnector[0];

		private long lastTicks = DateTime.Now.Ticks;

		public CascadePortMfc(FunctionBlockMfc fb, ushort iFBAddress)
			: base(fb, iFBAddress, PortTypes.Cascade)
		{
			// Run times are added up once a minute.
			GetValueInterval = 60;
			Current = new PortConnector(this, 1, true, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0.0, 16.0));
			Current.IsImportantForLogic = true;
			ConnectorList.Add(Current);
			ConnectorCountChanged += onConnectorCountChanged;
			ConnectorCount = 2;
		}

		public override void Dispose()
		{
			ConnectorCountChanged -= onConnectorCountChanged;
			DisposeConnectors(Stages);
			DisposeConnectors(RunTimes);
			base.Dispose();
		}

		private void onConnectorCountChanged(object sender)
		{
			ManageMultiPortConnector(ref Stages, ref RunTimes, new CreateMultiPortConnector(CreateStage), new CreateMultiPortConnector(CreateRunTime));
		}

		private PortConnector CreateStage(int no)
		{
			PortConnector pc = new PortConnector(this, (byte)((byte)Connectors.Stages + no), false, true, PortConnectorValueTypes.Boolean);
			pc.CanChangeLimits = false;
			return pc;
		}

		private PortConnector CreateRunTime(int no)
		{
			PortConnector pc = new PortConnector(this, (byte)((byte)Connectors.RunTimes + no), false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 2, 0.0, 2147483647.0));
			pc.Value = (DoubleN)0.0;
			pc.Send2Flash = true;
			return pc;
		}

		private bool IsOn(int i)
		{
			return Stages[i].Value.HasValue && Stages[i].Value.Value > Stages[i].Min;
		}

		private double RunTime(int i)
		{
			return RunTimes[i].Value.HasValue ? RunTimes[i].Value.Value : 0.0;
		}

		/// <summary>
		/// Adds the time since the last call to the run time of every running stage.
		/// </summary>
		private void UpdateRunTimes()
		{
			long now = DateTime.Now.Ticks;
			double hours = new TimeSpan(now - lastTicks).TotalHours;
			lastTicks = now;
			for (int i = 0; i < Stages.Length; i++)
			{
				if (IsOn(i))
				{
					RunTimes[i].Value = (DoubleN)MathMfc.Round(RunTime(i) + hours, 6);
				}
			}
		}

		public override bool GetPortValue()
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				UpdateRunTimes();
				return true;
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
				if (FreigabeEuI)
				{
					ComputeResult();
					return;
				}
				UpdateRunTimes();
				for (int i = 0; i < Stages.Length; i++)
				{
					Stages[i].Value = Stages[i].Min;
				}
			}
			finally
			{
				Monitor.Exit(LockObject);
			}
		}

		public override void ConnectorValueChanged(PortConnector connector)
		{
			ConnectorValueChanged(connector, connector == Current);
		}

		protected override void Compute()
		{
			if (!Current.Value.HasValue)
			{
				return;
			}
			UpdateRunTimes();
			int wanted = (int)Math.Max(0.0, Math.Min(Stages.Length, Math.Round(Current.Value.Value)));
			if (ConfigType == (byte)CascadePortTypes.STEPS)
			{
				for (int i = 0; i < Stages.Length; i++)
				{
					Stages[i].Value = i < wanted ? Stages[i].Max : Stages[i].Min;
				}
			}
			else
			{
				int running = 0;
				for (int i = 0; i < Stages.Length; i++)
				{
					if (IsOn(i))
						running++;
					else if (!Stages[i].Value.HasValue)
						Stages[i].Value = Stages[i].Min;
				}
				for (; running < wanted; running++)
				{
					Stages[Select(false)].Value = Stages[0].Max;
				}
				for (; running > wanted; running--)
				{
					Stages[Select(true)].Value = Stages[0].Min;
				}
			}
			if (Trace)
			{
				MsgMfc.SendTraceMessage(this, "CascadePort stages on = " + wanted);
			}
		}

		/// <summary>
		/// Running stage with the most run time (on = true) or free stage with the least.
		/// </summary>
		private int Select(bool on)
		{
			int found = -1;
			for (int i = 0; i < Stages.Length; i++)
			{
				if (IsOn(i) == on && (found < 0 || (on ? RunTime(i) > RunTime(found) : RunTime(i) < RunTime(found))))
				{
					found = i;
				}
			}
			return found;
		}
	}
}
