/*
 * Computes the Current output and the Pumpe on/off output from AussenAktuell and a set of
 * parameter connectors, using a power curve with offsets, limits, frost, eco and hysteresis rules;
 * a 0 to 5 code on Status records which rule decided. The constructor builds every connector with
 * its range and default and fills ConnectorList. A change on any connector other than Current or
 * Pumpe, or a Freigabe change while enabled, runs ComputeResult under LockObject. Status is
 * optional: it joins ConnectorList only for schema version 23 or higher, SetSerializeCompatiblity
 * removes or recreates it, and every use checks it for null. Serialization writes one version byte
 * ahead of the base data.
 */
using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Logic;
using Lorralor.Assemble.Model.Serializer;


namespace Lorralor.Assemble.Model.Ports.Logic
{
	public class HeatoutPortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable
	{
		/// <summary>
		/// Each member's value equals the id passed to the matching PortConnector in the
		/// constructor, for example AussenAktuell is 11 and Status is 29.
		/// </summary>
		public enum Connectors : byte
		{
			Current = 1,
			Freigabe,
			AussenAktuell = 11,
			EcoDiff = 14,
			VorlaufMin,
			Neigung = 16,
			RaumIst,
			Overrule,
			RaumFaktor,
			Niveau,
			FrostSchwelle,
			VorlaufAus,
			Pumpe,
			Schalter,
			EcoSchwelle,
			VorlaufLimit,
			RaumSoll,
			Hysterese,
			Status
		}

		public PortConnector AussenAktuell;

		public PortConnector VorlaufMin;

		public PortConnector EcoDiff;

		public PortConnector RaumIst;

		public PortConnector RaumFaktor;

		public PortConnector FrostSchwelle;

		public PortConnector Neigung;

		public PortConnector Overrule;

		public PortConnector Niveau;

		public PortConnector VorlaufAus;

		public PortConnector Pumpe;

		public PortConnector Schalter;

		public PortConnector EcoSchwelle;

		public PortConnector VorlaufLimit;

		public PortConnector RaumSoll;

		public PortConnector Hysterese;

		public PortConnector Status;

		/// <summary>
		/// Serialize writes this as the first byte and DeSerialize accepts only 1, so both must
		/// change together.
		/// </summary>
		private byte serializeVersion = 1;

        public HeatoutPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
			: base(fb, iFBAddress, Ports.PortTypes.Heatout)
		{
            // A configuration change resets the Status connector in place. Other code checks Status for
            // null, since it is removed for old serialize versions.
            ConfigChanged += ResetStatusConnector;
			Current = new PortConnector(this, 1, false, true, new PortConnectorValues(PortConnectorValueTypes.Volume, 1, -50.0, 200.0));
			Current.CanChangeLimits = false;
			// This connector and the four others that ComputeResult treats as required
			// (VorlaufMin, Niveau, Neigung, RaumSoll) are marked IsImportantForLogic.
			AussenAktuell = new PortConnector(this, 11, true, false, new PortConnectorValues(PortConnectorValueTypes.Volume, 1, -50.0, 200.0));
			AussenAktuell.AlternateValueTypes = new PortConnectorValueTypes[1] { PortConnectorValueTypes.Number };
			AussenAktuell.IsImportantForLogic = true;
			VorlaufMin = new PortConnector(this, 15, false, false, new PortConnectorValues(PortConnectorValueTypes.Volume, 1, 0.0, 200.0));
			VorlaufMin.Value = (DoubleN)20.0;
			VorlaufMin.Send2Flash = true;
			VorlaufMin.AlternateValueTypes = new PortConnectorValueTypes[1] { PortConnectorValueTypes.Number };
			VorlaufMin.IsImportantForLogic = true;
			RaumSoll = new PortConnector(this, 27, false, false, new PortConnectorValues(PortConnectorValueTypes.Volume, 1, 0.0, 200.0));
			RaumSoll.Send2Flash = true;
			RaumSoll.AlternateValueTypes = new PortConnectorValueTypes[1] { PortConnectorValueTypes.Number };
			RaumSoll.Value = (DoubleN)20.0;
			RaumSoll.IsImportantForLogic = true;
			RaumIst = new PortConnector(this, 17, true, false, new PortConnectorValues(PortConnectorValueTypes.Volume, 1, -50.0, 200.0));
			RaumIst.AlternateValueTypes = new PortConnectorValueTypes[1] { PortConnectorValueTypes.Number };
			RaumFaktor = new PortConnector(this, 19, false, false, new PortConnectorValues(PortConnectorValueTypes.Volume, 3, 0.0, 2147483647.0));
			RaumFaktor.Send2Flash = true;
			FrostSchwelle = new PortConnector(this, 21, false, false, new PortConnectorValues(PortConnectorValueTypes.Volume, 1, -50.0, 200.0));
			FrostSchwelle.Send2Flash = true;
			FrostSchwelle.AlternateValueTypes = new PortConnectorValueTypes[1] { PortConnectorValueTypes.Number };
			FrostSchwelle.Value = (DoubleN)4.0;
			Neigung = new PortConnector(this, 16, false, false, new PortConnectorValues(PortConnectorValueTypes.Volume, 2, 0.01, 20.0));
			Neigung.Value = (DoubleN)1.0;
			Neigung.Send2Flash = true;
			Neigung.AlternateValueTypes = new PortConnectorValueTypes[1] { PortConnectorValueTypes.Number };
			Neigung.IsImportantForLogic = true;
			VorlaufLimit = new PortConnector(this, 26, false, false, new PortConnectorValues(PortConnectorValueTypes.Volume, 1, 0.0, 200.0));
			VorlaufLimit.Send2Flash = true;
			VorlaufLimit.AlternateValueTypes = new PortConnectorValueTypes[1] { PortConnectorValueTypes.Number };
			VorlaufLimit.Value = (DoubleN)50.0;
			Overrule = new PortConnector(this, 18, true, false, new PortConnectorValues(PortConnectorValueTypes.Volume, 1, 0.0, 200.0));
			Overrule.AlternateValueTypes = new PortConnectorValueTypes[1] { PortConnectorValueTypes.Number };
			Niveau = new PortConnector(this, 20, false, false, new PortConnectorValues(PortConnectorValueTypes.Volume, 1, -20.0, 100.0));
			Niveau.Value = (DoubleN)0.0;
			Niveau.Send2Flash = true;
			Niveau.AlternateValueTypes = new PortConnectorValueTypes[1] { PortConnectorValueTypes.Number };
			Niveau.IsImportantForLogic = true;
			EcoSchwelle = new PortConnector(this, 25, false, false, new PortConnectorValues(PortConnectorValueTypes.Volume, 1, -50.0, 200.0));
			EcoSchwelle.AlternateValueTypes = new PortConnectorValueTypes[1] { PortConnectorValueTypes.Number };
			EcoSchwelle.Send2Flash = true;
			EcoSchwelle.Value = (DoubleN)16.0;
			EcoDiff = new PortConnector(this, 14, false, false, new PortConnectorValues(PortConnectorValueTypes.Volume, 1, -50.0, 200.0));
			EcoDiff.AlternateValueTypes = new PortConnectorValueTypes[1] { PortConnectorValueTypes.Number };
			EcoDiff.Send2Flash = true;
			VorlaufAus = new PortConnector(this, 22, false, false, new PortConnectorValues(PortConnectorValueTypes.Volume, 1, -50.0, 200.0));
			VorlaufAus.Send2Flash = true;
			VorlaufAus.AlternateValueTypes = new PortConnectorValueTypes[1] { PortConnectorValueTypes.Number };
			VorlaufAus.Value = (DoubleN)0.0;
			Pumpe = new PortConnector(this, 23, false, true, PortConnectorValueTypes.Logic);
			Pumpe.CanChangeLimits = false;
			Schalter = new PortConnector(this, 24, true, false, PortConnectorValueTypes.Logic);
			// Schalter starts at Max, which lets the non-frost path heat until an input sets it
			// otherwise.
			Schalter.Value = Schalter.Max;
			Schalter.CanChangeLimits = false;
			Hysterese = new PortConnector(this, 28, false, false, new PortConnectorValues(PortConnectorValueTypes.Volume, 1, 0.0, 200.0));
			Hysterese.AlternateValueTypes = new PortConnectorValueTypes[1] { PortConnectorValueTypes.Number };
			Hysterese.Value = (DoubleN)0.5;
			Hysterese.Send2Flash = true;
			CreateStatusConnector();
			ConnectorList.Add(AussenAktuell);
			ConnectorList.Add(Schalter);
			ConnectorList.Add(Overrule);
			ConnectorList.Add(RaumIst);
			ConnectorList.Add(Current);
			ConnectorList.Add(Pumpe);
			// For older schemas Status is still created but left out of ConnectorList, so it
			// exists without being listed.
			if (FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.VersionNumber >= 23)
			{
				ConnectorList.Add(Status);
			}
			ConnectorList.Add(VorlaufAus);
			ConnectorList.Add(VorlaufMin);
			ConnectorList.Add(VorlaufLimit);
			ConnectorList.Add(Niveau);
			ConnectorList.Add(Neigung);
			ConnectorList.Add(RaumSoll);
			ConnectorList.Add(RaumFaktor);
			ConnectorList.Add(FrostSchwelle);
			ConnectorList.Add(EcoSchwelle);
			ConnectorList.Add(EcoDiff);
			ConnectorList.Add(Hysterese);
		}

        public override void Dispose()
		{
			ConfigChanged -= ResetStatusConnector;
			DisposeConnector(ref AussenAktuell);
			DisposeConnector(ref VorlaufMin);
			DisposeConnector(ref EcoDiff);
			DisposeConnector(ref RaumIst);
			DisposeConnector(ref RaumFaktor);
			DisposeConnector(ref FrostSchwelle);
			DisposeConnector(ref Neigung);
			DisposeConnector(ref Overrule);
			DisposeConnector(ref Niveau);
			DisposeConnector(ref VorlaufAus);
			DisposeConnector(ref Pumpe);
			DisposeConnector(ref Schalter);
			DisposeConnector(ref EcoSchwelle);
			DisposeConnector(ref VorlaufLimit);
			DisposeConnector(ref RaumSoll);
			DisposeConnector(ref Hysterese);
			// Status can be null after SetSerializeCompatiblity removed it.
			if (Status != null)
			{
				DisposeConnector(ref Status);
			}
			base.Dispose();
		}

		public override void ResetValues(bool complete)
		{
			base.ResetValues(complete);
			// Pumpe is cleared to NoValue rather than Min, and Status returns to code 0.
			Pumpe.Value = NullReasons.NoValue;
			if (Status != null)
			{
				Status.Value = (DoubleN)0.0;
			}
		}

        private void CreateStatusConnector(object sender = null)
		{
			// Status is a 0 to 5 code: 0 off or invalid, 1 Overrule, 2 frost with Schalter off, 3
			// Schalter off, 4 eco cutoff, 5 heating with Schalter on.
			Status = new PortConnector(this, 29, false, true, new PortConnectorValues(PortConnectorValueTypes.Volume, 1, 0.0, 5.0));
			Status.Value = (DoubleN)0.0;
		}

        private void ResetStatusConnector(object sender)
		{
			if (Status != null)
			{
				Status.Value = (DoubleN)0.0;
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
				}
				else
				{
					// Pumpe is assigned only when it differs, so an unchanged Min is not written
					// again.
					if (Pumpe.Value != Pumpe.Min)
					{
						Pumpe.Value = Pumpe.Min;
					}
					Current.Value = NullReasons.NoValue;
					if (Status != null)
					{
						Status.Value = (DoubleN)0.0;
					}
				}
			}
			finally
			{
				Monitor.Exit(LockObject);
			}
		}

        public override void ConnectorValueChanged(PortConnector connector)
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				// ComputeResult enters LockObject again while this method holds it. Exceptions are
				// reported through MsgMfc and not rethrown.
				base.ConnectorValueChanged(connector);
				// ComputeResult writes Current and Pumpe, so skipping them keeps a result write
				// from starting another computation through this path.
				if (connector != Current && connector != Pumpe)
				{
					RecomputeAfterChange(connector);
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

        private void RecomputeAfterChange(object connector)
		{
			ComputeResult();
		}

		public override void ComputeResult()
        {
            MonitorExt.Enter2(LockObject, this);
			try
			{
				// While Freigabe is off the outputs keep what OnFreigabeChanged set; the finally
				// block still releases the lock on this and every other return.
				if (!FreigabeEuI)
				{
					return;
				}
				// All five values are required by ComputeFlowTemperature or the off branch; a
				// missing one sets Current to CalculationError and leaves Pumpe unchanged.
				if (!AussenAktuell.Value.HasValue || !VorlaufMin.Value.HasValue || !Niveau.Value.HasValue || !Neigung.Value.HasValue || !RaumSoll.Value.HasValue)
				{
					Current.Value = NullReasons.CalculationError;
					if (Status != null)
					{
						Status.Value = (DoubleN)0.0;
					}
					if (Trace)
					{
                        MsgMfc.SendTraceMessage(this, "Heatout AussenAktuell.Value not valid");
					}
					return;
				}
				// A positive Overrule bypasses frost, Schalter and eco: Overrule 60 with
				// VorlaufLimit 50 gives Current 50; Overrule 40 gives 40. Pumpe is set to Max
				// either way.
				if (Overrule.Value.HasValueGT0)
				{
					if (VorlaufLimit.Value.HasValueGT0 && Overrule.Value.Value > VorlaufLimit.Value.Value)
					{
						Current.Value = VorlaufLimit.Value;
					}
					else
					{
						Current.Value = Overrule.Value;
					}
					Pumpe.Value = Pumpe.Max;
					if (Status != null)
					{
						Status.Value = (DoubleN)1.0;
					}
					if (Trace)
					{
                        MsgMfc.SendTraceMessage(this, "Heatout Current=" + Current.Value + "&Pumpe=" + Pumpe.Value + "&Aussen=" + AussenAktuell.Value + "&Schalter=" + Schalter.Value + "&Overrule=" + Overrule.Value);
					}
					return;
				}
				// ecoLimit is the larger of RaumSoll minus EcoDiff and EcoSchwelle: RaumSoll 20,
				// EcoDiff 5, EcoSchwelle 16 gives 16; with EcoDiff 3 it gives 17. With no EcoDiff
				// it is EcoSchwelle alone; with neither it stays NoValue and no eco cutoff
				// applies.
				DoubleN ecoLimit = NullReasons.NoValue;
				if (RaumSoll.Value.HasValue && EcoDiff.Value.HasValue)
				{
					ecoLimit = (DoubleN)(RaumSoll.Value.Value - EcoDiff.Value.Value);
					if (EcoSchwelle.Value.HasValue && EcoSchwelle.Value.Value > ecoLimit.Value)
					{
						ecoLimit = (DoubleN)EcoSchwelle.Value.Value;
					}
				}
				else if (EcoSchwelle.Value.HasValue)
				{
					ecoLimit = (DoubleN)EcoSchwelle.Value.Value;
				}
				double outside = AussenAktuell.Value.Value;
				// Whenever Pumpe is not at Min, the outside value is lowered by Hysterese, which
				// shifts both the frost and eco tests: Aussen 16.3, ecoLimit 16, Hysterese 0.5
				// gives 15.8 and heating continues, while with Pumpe at Min the same reading stays
				// off.
				if (Pumpe.Value != Pumpe.Min && Hysterese.Value.HasValueGT0)
				{
					outside -= Hysterese.Value.Value;
				}
				bool frost = FrostSchwelle.Value.HasValue && outside < FrostSchwelle.Value.Value;
				// Frost forces heating whatever Schalter says; code 2 marks that Schalter is off
				// or missing.
				if (frost && (!Schalter.Value.HasValue || Schalter.Value.Value <= Schalter.Min) && Status != null)
				{
					Status.Value = (DoubleN)2.0;
				}
				bool heating = frost;
				if (!heating)
				{
					heating = Schalter.Value.HasValue && Schalter.Value.Value > Schalter.Min;
					if (!heating && Status != null)
					{
						Status.Value = (DoubleN)3.0;
					}
					// The eco cutoff is only checked when not in frost and Schalter is on, giving
					// code 4.
					if (heating && ecoLimit.HasValue && outside > ecoLimit.Value)
					{
						heating = false;
						if (Status != null)
						{
							Status.Value = (DoubleN)4.0;
						}
					}
				}
				if (!heating)
				{
					Pumpe.Value = Pumpe.Min;
					// When not heating, Current falls back to VorlaufAus, or to VorlaufMin when
					// VorlaufAus has no value.
					if (VorlaufAus.Value.HasValue)
					{
						Current.Value = (DoubleN)VorlaufAus.Value.Value;
					}
					else
					{
						Current.Value = (DoubleN)VorlaufMin.Value.Value;
					}
					if (Trace)
					{
                        MsgMfc.SendTraceMessage(this, "Heatout Current=" + Current.Value + "&Pumpe=" + Pumpe.Value + "&Aussen=" + AussenAktuell.Value + "&Schalter=" + Schalter.Value + "&Overrule=" + Overrule.Value);
					}
					return;
				}
				if (Schalter.Value.HasValue && Schalter.Value.Value > Schalter.Min && Status != null)
				{
					Status.Value = (DoubleN)5.0;
				}
				// ComputeFlowTemperature also sets Pumpe to Max as a side effect.
				Current.Value = (DoubleN)ComputeFlowTemperature(frost);
				if (Trace)
				{
                    MsgMfc.SendTraceMessage(this, "Heatout Current=" + Current.Value + "&Pumpe=" + Pumpe.Value + "&Aussen=" + AussenAktuell.Value + "&Schalter=" + Schalter.Value + "&Overrule=" + Overrule.Value);
				}
			}
			catch (Exception ex)
			{
                // Exceptions are reported through MsgMfc; Current and Status may already hold
                // values from this run.
                MsgMfc.SendCRException(this, ex);
            }
			finally
			{
				Monitor.Exit(LockObject);
			}
		}

		private double ComputeFlowTemperature(bool frost)
		{
			// The setpoint is FrostSchwelle plus a positive Hysterese only in frost with Schalter
			// present and exactly at Min, for example 4 plus 0.5 gives 4.5; in every other case it
			// is RaumSoll.
			double setpoint = ((!(frost && FrostSchwelle.Value.HasValue && Schalter.Value.HasValue && Schalter.Value.Value == Schalter.Min)) ? RaumSoll.Value.Value : (FrostSchwelle.Value.Value + (Hysterese.Value.HasValueGT0 ? Hysterese.Value.Value : 0.0)));
			double difference = setpoint - AussenAktuell.Value.Value;
			// Clamping to zero keeps Math.Pow from getting a negative base, which with this
			// fractional exponent returns NaN; an outside value above the setpoint adds nothing
			// from the curve.
			if (difference < 0.0)
			{
				difference = 0.0;
			}
			// Worked case: setpoint 20, Aussen 0, Neigung 1, Niveau 0 gives 20 to the power
			// 0.8281902, about 11.95, times 1.8317984, about 21.9, plus 20, so flow is about 41.9.
			double flow = Neigung.Value.Value * 1.8317984 * Math.Pow(difference, 0.8281902) + Niveau.Value.Value + setpoint;
			// The room correction needs a positive RaumFaktor and a RaumIst value: setpoint 20,
			// RaumIst 19, RaumFaktor 2 adds 2.
			if (RaumFaktor.Value.HasValueGT0 && RaumIst.Value.HasValue)
			{
				flow += (setpoint - RaumIst.Value.Value) * RaumFaktor.Value.Value;
			}
			// Only the in-range result is rounded to Current's decimal places; both limits are
			// returned as stored. Pumpe is Max in every branch.
			if (VorlaufLimit.Value.HasValueGT0 && flow > VorlaufLimit.Value.Value)
			{
				flow = VorlaufLimit.Value.Value;
				Pumpe.Value = Pumpe.Max;
			}
			else if (flow < VorlaufMin.Value.Value)
			{
				Pumpe.Value = Pumpe.Max;
				// VorlaufMin is used unless it exceeds a positive VorlaufLimit: with VorlaufMin 20
				// and limit 50 a flow of 15 becomes 20; with VorlaufMin 60 and limit 50 it becomes
				// 50.
				flow = ((!VorlaufLimit.Value.HasValueGT0 || !(VorlaufMin.Value.Value > VorlaufLimit.Value.Value)) ? VorlaufMin.Value.Value : VorlaufLimit.Value.Value);
			}
			else
			{
				Pumpe.Value = Pumpe.Max;
				flow = MathMfc.Round(flow, Current.DecimalPlaces);
			}
			return flow;
		}

		public override void SetSerializeCompatiblity(SerializeVersion version)
		{
			base.SetSerializeCompatiblity(version);
			// V008 and older have no Status connector, so it is removed and the method returns.
			if (version <= SerializeVersion.V008)
			{
				RemoveNewFeatureConnector(ref Status);
				return;
			}
			// For any version above V008 a missing Status is recreated and appended at the end of
			// ConnectorList. A Status that exists but was left out of the list for an older schema
			// is not added here.
			switch (version)
			{
			case SerializeVersion.V510:
				if (Status == null)
				{
					CreateStatusConnector();
					ConnectorList.Add(Status);
				}
				break;
			default:
				if (Status == null)
				{
					CreateStatusConnector();
					ConnectorList.Add(Status);
				}
				break;
			}
		}

        public void Serialize(SerializeMfc serializer, Stream stream)
		{
			// The version byte comes before the base data, and DeSerialize reads it back in the
			// same order.
			stream.WriteByte(serializeVersion);
			base.Serialize(serializer, stream);
		}

        public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			// ReadByte returns -1 at the end of the stream, which the byte cast turns into 255, so
			// an empty stream is also rejected with NotSupportedException.
			byte b = (byte)stream.ReadByte();
			if (b != 1)
			{
				throw new NotSupportedException("HeatoutPortMfc.DeSerialize.UnsupportedVersion-" + b);
			}
			base.DeSerialize(serializer, stream);
		}
	}
}
