using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
	/// <summary>
	/// Linear heating curve: the flow temperature Current runs on a straight line from VorlaufMax
	/// at AussenMin to VorlaufMin at AussenMax and stays at the end values outside that range.
	/// </summary>
	public class HeatlinPortMfc : VersionedLogicPortMfc, ISerializeMfc, IDisposable
	{
		public enum Connectors : byte
		{
			Current = 1,
			Freigabe,
			AussenAktuell = 11,
			AussenMin,
			AussenMax,
			VorlaufMin,
			VorlaufMax
		}

		public PortConnector AussenAktuell;
		public PortConnector AussenMin;
		public PortConnector AussenMax;
		public PortConnector VorlaufMin;
		public PortConnector VorlaufMax;

		public HeatlinPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
			: base(fb, iFBAddress, PortTypes.Heatlin)
		{
			Current = new PortConnector(this, 1, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 1, -50.0, 200.0));
			AussenAktuell = new PortConnector(this, 11, true, false, new PortConnectorValues(PortConnectorValueTypes.Number, 1, -50.0, 200.0));
			AussenAktuell.IsImportantForLogic = true;
			AussenMin = CreateParameter(12, -15.0);
			AussenMax = CreateParameter(13, 20.0);
			VorlaufMin = CreateParameter(14, 20.0);
			VorlaufMax = CreateParameter(15, 70.0);
			ConnectorList.Add(AussenAktuell);
			ConnectorList.Add(Current);
			ConnectorList.Add(AussenMin);
			ConnectorList.Add(AussenMax);
			ConnectorList.Add(VorlaufMin);
			ConnectorList.Add(VorlaufMax);
		}

		private PortConnector CreateParameter(byte conId, double value)
		{
			PortConnector pc = new PortConnector(this, conId, false, false, new PortConnectorValues(PortConnectorValueTypes.Number, 1, -50.0, 200.0));
			pc.Value = (DoubleN)value;
			pc.Send2Flash = true;
			pc.IsImportantForLogic = true;
			return pc;
		}

		public override void Dispose()
		{
			DisposeConnector(ref AussenAktuell);
			DisposeConnector(ref AussenMin);
			DisposeConnector(ref AussenMax);
			DisposeConnector(ref VorlaufMin);
			DisposeConnector(ref VorlaufMax);
			base.Dispose();
		}

		public override void ConnectorValueChanged(PortConnector connector)
		{
			ConnectorValueChanged(connector, connector != Current);
		}

		protected override void Compute()
		{
			if (!AussenAktuell.Value.HasValue || !AussenMin.Value.HasValue || !AussenMax.Value.HasValue
				|| !VorlaufMin.Value.HasValue || !VorlaufMax.Value.HasValue || AussenMin.Value.Value == AussenMax.Value.Value)
			{
				Current.Value = NullReasons.CalculationError;
				return;
			}
			double outside = Math.Min(Math.Max(AussenAktuell.Value.Value, Math.Min(AussenMin.Value.Value, AussenMax.Value.Value)),
				Math.Max(AussenMin.Value.Value, AussenMax.Value.Value));
			Current.Value = (DoubleN)MathMfc.ConvertLinear(outside, AussenMin.Value.Value, AussenMax.Value.Value,
				VorlaufMax.Value.Value, VorlaufMin.Value.Value, Current.DecimalPlaces);
			if (Trace)
			{
				MsgMfc.SendTraceMessage(this, "Heatlin Current=" + Current.Value + "&Aussen=" + AussenAktuell.Value);
			}
		}
	}
}
