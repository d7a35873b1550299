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
	/// Flow temperature from the outdoor temperature by a heating curve (ConfigType KURVE, the
	/// curve of HeatoutPortMfc), with overrule, frost protection, switch and eco cut-off; Status
	/// shows the HeatingPortStatus reached.
	/// </summary>
	public class HeatingPortMfc : VersionedLogicPortMfc, ISerializeMfc, IDisposable
	{
		public enum Connectors : byte
		{
			Current = 1,
			Freigabe,
			AussenAktuell = 11,
			RaumSoll,
			Neigung,
			Niveau,
			VorlaufMin,
			VorlaufMax,
			FrostSchwelle,
			EcoSchwelle,
			Overrule,
			Schalter,
			Status
		}

		public PortConnector AussenAktuell;
		public PortConnector RaumSoll;
		public PortConnector Neigung;
		public PortConnector Niveau;
		public PortConnector VorlaufMin;
		public PortConnector VorlaufMax;
		public PortConnector FrostSchwelle;
		public PortConnector EcoSchwelle;
		public PortConnector Overrule;
		public PortConnector Schalter;
		public PortConnector Status;

		public HeatingPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
			: base(fb, iFBAddress, PortTypes.Heating)
		{
			Current = new PortConnector(this, 1, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 1, -50.0, 200.0));
			AussenAktuell = new PortConnector(this, 11, true, false, new PortConnectorValues(PortConnectorValueTypes.Number, 1, -50.0, 200.0));
			AussenAktuell.IsImportantForLogic = true;
			RaumSoll = CreateParameter(12, 1, -50.0, 200.0, 20.0);
			Neigung = CreateParameter(13, 2, 0.01, 20.0, 1.0);
			Niveau = CreateParameter(14, 1, -20.0, 100.0, 0.0);
			VorlaufMin = CreateParameter(15, 1, 0.0, 200.0, 20.0);
			VorlaufMax = CreateParameter(16, 1, 0.0, 200.0, 50.0);
			FrostSchwelle = CreateParameter(17, 1, -50.0, 200.0, 4.0);
			EcoSchwelle = CreateParameter(18, 1, -50.0, 200.0, 16.0);
			Overrule = new PortConnector(this, 19, true, false, new PortConnectorValues(PortConnectorValueTypes.Number, 1, 0.0, 200.0));
			Schalter = new PortConnector(this, 20, true, false, PortConnectorValueTypes.Boolean);
			// Heating is on until the switch is set off.
			Schalter.Value = Schalter.Max;
			Schalter.CanChangeLimits = false;
			Status = new PortConnector(this, 21, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0.0, 5.0));
			Status.Value = (DoubleN)(double)HeatingPortStatus.Inaktiv;
			ConnectorList.Add(AussenAktuell);
			ConnectorList.Add(Schalter);
			ConnectorList.Add(Overrule);
			ConnectorList.Add(Current);
			ConnectorList.Add(Status);
			ConnectorList.Add(RaumSoll);
			ConnectorList.Add(Neigung);
			ConnectorList.Add(Niveau);
			ConnectorList.Add(VorlaufMin);
			ConnectorList.Add(VorlaufMax);
			ConnectorList.Add(FrostSchwelle);
			ConnectorList.Add(EcoSchwelle);
		}

		private PortConnector CreateParameter(byte conId, byte decimalPlaces, double min, double max, double value)
		{
			PortConnector pc = new PortConnector(this, conId, false, false, new PortConnectorValues(PortConnectorValueTypes.Number, decimalPlaces, min, max));
			pc.Value = (DoubleN)value;
			pc.Send2Flash = true;
			pc.IsImportantForLogic = true;
			return pc;
		}

		public override void Dispose()
		{
			DisposeConnector(ref AussenAktuell);
			DisposeConnector(ref RaumSoll);
			DisposeConnector(ref Neigung);
			DisposeConnector(ref Niveau);
			DisposeConnector(ref VorlaufMin);
			DisposeConnector(ref VorlaufMax);
			DisposeConnector(ref FrostSchwelle);
			DisposeConnector(ref EcoSchwelle);
			DisposeConnector(ref Overrule);
			DisposeConnector(ref Schalter);
			DisposeConnector(ref Status);
			base.Dispose();
		}

		public override void OnFreigabeChanged()
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				if (FreigabeEuI)
				{
					ComputeResult();
				}
				else
				{
					Current.Value = NullReasons.NoValue;
					SetStatus(HeatingPortStatus.Inaktiv);
				}
			}
			finally
			{
				Monitor.Exit(LockObject);
			}
		}

		public override void ConnectorValueChanged(PortConnector connector)
		{
			ConnectorValueChanged(connector, connector != Current && connector != Status);
		}

		private void SetStatus(HeatingPortStatus status)
		{
			Status.Value = (DoubleN)(double)status;
		}

		protected override void Compute()
		{
			if (ConfigType != (byte)HeatingPortTypes.KURVE || !AussenAktuell.Value.HasValue || !RaumSoll.Value.HasValue
				|| !Neigung.Value.HasValue || !Niveau.Value.HasValue || !VorlaufMin.Value.HasValue)
			{
				Current.Value = NullReasons.CalculationError;
				SetStatus(HeatingPortStatus.Inaktiv);
				return;
			}
			double outside = AussenAktuell.Value.Value;
			if (Overrule.Value.HasValueGT0)
			{
				Current.Value = (DoubleN)Limit(Overrule.Value.Value);
				SetStatus(HeatingPortStatus.Direkt);
			}
			else if (FrostSchwelle.Value.HasValue && outside < FrostSchwelle.Value.Value)
			{
				Current.Value = (DoubleN)ComputeFlowTemperature(outside);
				SetStatus(HeatingPortStatus.Frostschutz);
			}
			else if (!Schalter.Value.HasValue || Schalter.Value.Value <= Schalter.Min)
			{
				Current.Value = VorlaufMin.Value;
				SetStatus(HeatingPortStatus.Abgeschaltet);
			}
			else if (EcoSchwelle.Value.HasValue && outside > EcoSchwelle.Value.Value)
			{
				Current.Value = VorlaufMin.Value;
				SetStatus(HeatingPortStatus.EcoSchwelle);
			}
			else
			{
				Current.Value = (DoubleN)ComputeFlowTemperature(outside);
				SetStatus(HeatingPortStatus.Normalbetrieb);
			}
			if (Trace)
			{
				MsgMfc.SendTraceMessage(this, "Heating Current=" + Current.Value + "&Status=" + Status.Value + "&Aussen=" + AussenAktuell.Value);
			}
		}

		private double ComputeFlowTemperature(double outside)
		{
			double difference = Math.Max(0.0, RaumSoll.Value.Value - outside);
			double flow = Neigung.Value.Value * 1.8317984 * Math.Pow(difference, 0.8281902) + Niveau.Value.Value + RaumSoll.Value.Value;
			return MathMfc.Round(Limit(Math.Max(flow, VorlaufMin.Value.Value)), Current.DecimalPlaces);
		}

		private double Limit(double flow)
		{
			return VorlaufMax.Value.HasValueGT0 && flow > VorlaufMax.Value.Value ? VorlaufMax.Value.Value : flow;
		}
	}
}
