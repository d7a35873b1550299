/*
 * A card-check port that copies its card-number and device-id connectors into a CardCheckPortData
 * object, which the base class gets through DataObject. A one-shot timer resets CardIsValid to 0
 * once ActiveDuration seconds have passed after a positive validity. ConnectorValueChanged and the
 * timer callback both lock LockObject, so the copied values and the validity reset do not
 * interleave. Every change then goes to the base class after the data object has been refreshed.
 * Serialize and DeSerialize wrap the base state in their own version byte.
 */
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using System;
using System.IO;
using System.Threading;

namespace Lorralor.Assemble.Model.Ports.Database
{
	/// <summary>Kartencheck Anschluss</summary>
	public class CardCheckPortMfc : DatabasePortBaseMfc, ISerializeMfc
	{

		/// <summary>
		/// Byte ids given to each PortConnector below, cast from these members.
		/// </summary>
		public enum Connectors : byte
		{
			ActiveDuration = 13,
			CardNumber = 14,
			CardIsValid = 15,
			DeviceId = 16,
		}

		/// <summary>
		/// Filled from the connectors on every non-Current change, so the base class always sees
		/// the latest card number and device id.
		/// </summary>
		private CardCheckPortData _CardCheckPortData = new CardCheckPortData();

		private PortConnector conActiveDuration;
		private PortConnector conCardNumber;
		private PortConnector conCardIsValid;
		private PortConnector conDeviceId;
		private Lorralor.Assemble.Model.Compatibility.TimerMfc TimerDuration;

		private byte _Version = 1;


		public CardCheckPortMfc(FunctionBlockMfc fb, UInt16 iFBAddress) : base(fb, iFBAddress, PortTypes.CardCheck)
		{
			Current = new PortConnector(this, (byte)Basiselement.Connectors.Current, false, true, PortConnectorValueTypes.Boolean);

			// The value is read as seconds and multiplied by 1000 for the timer, so 30 gives a
			// 30000 ms countdown, with at most 9000 allowed.
			conActiveDuration = new PortConnector(this, (byte)Connectors.ActiveDuration, false, false, new PortConnectorValues(PortConnectorValueTypes.DoubleGE0, (byte)2, 0, 9000));
			conActiveDuration.Send2Flash = true;
			conActiveDuration.CanChangeLimits = false;

			conCardNumber = new PortConnector(this, (byte)Connectors.CardNumber, true, false, PortConnectorValueTypes.Alphanumeric);
			conCardIsValid = new PortConnector(this, (byte)Connectors.CardIsValid, false, true, PortConnectorValueTypes.Boolean);
			// The lower limit -1 matches the fallback used when there is no value, and the upper
			// limit keeps the cast to Int16 in ConnectorValueChanged in range.
			conDeviceId = new PortConnector(this, (byte)Connectors.DeviceId, false, false, new PortConnectorValues(PortConnectorValueTypes.DoubleGE0, (byte)0, -1, Int16.MaxValue));


			// Due time for the constructor: 1 s unless a positive duration is set, and that
			// duration is truncated before scaling, so 2.5 gives 2000 ms. The period is
			// Timeout.Infinite, so each Start gives one shot.
			int i = 1;
			if (conActiveDuration.Value.HasValueGT0) { i = (int)(conActiveDuration.Value.Value); }
			TimerDuration = new Lorralor.Assemble.Model.Compatibility.TimerMfc(TimerDurationExpired, null, i * 1000, Timeout.Infinite);

			ConnectorList.Add(conActiveDuration);
			ConnectorList.Add(conCardNumber);
			ConnectorList.Add(conCardIsValid);
			ConnectorList.Add(conDeviceId);
		}

		protected override Lorralor.Assemble.Model.Serializer.ISerializeMfc DataObject { get { return _CardCheckPortData; } }
		protected override ConfigProperties ConfigProperty { get { return ConfigProperties.CardCheck; } }
		#region Base Methods


		public override void OnInitializePort()
		{
			base.OnInitializePort();
			// A card counts as invalid until a check sets CardIsValid positive.
			conCardIsValid.Value = 0; //Kartennummer ist ungültig bis zum Check
		}

		public override void SchemaStarted()
		{
			base.SchemaStarted();
			// The timer runs only with a positive duration and FreigabeEuI. Here the value is
			// scaled before the cast, so 2.5 gives 2500 ms.
			if (conActiveDuration.Value.HasValueGT0 && FreigabeEuI)
			{
				TimerDuration.Start((int)(conActiveDuration.Value.Value * 1000));
			}
		}
		public override void SchemaStopping()
		{
			base.SchemaStopping();
			// Stopping here keeps the callback from clearing CardIsValid after the schema has
			// stopped.
			TimerDuration.Stop();
		}

		public override void ConnectorValueChanged(PortConnector connector)
		{
			lock (LockObject)
			{
				try
				{
					// A change of Current skips the data refresh and goes straight to the base
					// class.
					if (connector != Current)
					{
						//Diese Zuweisung muss immer aktualisiert werden, auch wenn der Value nicht im ersten Array drin steht 
						//ansonsten erfolgt die Validierung mit einem falschen Kartenwert
						if (conCardNumber.Value.HasValue)
						{
							_CardCheckPortData.CardNumber = conCardNumber.Value.ToString();
						}
						else
						{
							_CardCheckPortData.CardNumber = string.Empty;
						}
						if(conDeviceId.Value.HasValue)
                        {
							_CardCheckPortData.DeviceId = (Int16)conDeviceId.Value.Value;
						}
                        else
                        {
							_CardCheckPortData.DeviceId = -1;
                        }
						// A new positive validity, or a changed duration while the card is still
						// valid, restarts the countdown from its full length.
						if (connector == conCardIsValid || connector == conActiveDuration)
						{
							if (conCardIsValid.Value.HasValueGT0)
							{
								TimerDurationExpired();
							}
						}
						if (Trace) { LogMfc.Debug("Trace CPCP [" + _CardCheckPortData.CardNumber + "], Device [" + _CardCheckPortData.DeviceId); }
					}
					// Called after the refresh so the base class works with the current card and
					// device values.
					base.ConnectorValueChanged(connector);
				}
				catch (System.Exception ex)
				{
					// Any exception is reported for this connector instead of propagating, and the
					// lock is released on leaving the block.
					MsgMfc.SendCVCException(connector, ex);
				}

			}

		}

		/// <summary>
		/// Restart helper: it always stops the timer first, then starts it again only when the
		/// duration is positive and FreigabeEuI is set, otherwise it leaves it stopped. It takes no
		/// lock itself, because ConnectorValueChanged calls it while already holding LockObject.
		/// </summary>
		internal void TimerDurationExpired()
		{
			try
			{
				TimerDuration.Stop();
				if (conActiveDuration.Value.HasValueGT0 && FreigabeEuI)
				{
					TimerDuration.Start((int)(conActiveDuration.Value.Value * 1000));
				}
			}
			catch (System.Exception ex)
			{
				MsgMfc.SendCVCException(Current, ex);
			}
		}
		/// <summary>
		/// Timer callback: it takes the same lock as ConnectorValueChanged, clears validity only
		/// while the timer conditions still hold, and then stops the timer.
		/// </summary>
		private void TimerDurationExpired(object state)
		{
			lock (LockObject)
			{
				if (conActiveDuration.Value.HasValueGT0 && FreigabeEuI)
				{
					conCardIsValid.Value = 0; ;
				}
				//Timer-Dienst wird gestoppt, damit Timer wieder von neuem starten kann
				TimerDuration.Stop();
			}
		}

		public override void Dispose()
		{
			// The timer is stopped before being disposed, and the connectors are released before
			// base.Dispose runs.
			TimerDuration.Stop();
			TimerDuration.Dispose();
			DisposeConnector(ref conActiveDuration);
			DisposeConnector(ref conCardNumber);
			DisposeConnector(ref conCardIsValid);
			DisposeConnector(ref conDeviceId);
			base.Dispose();
		}
		#endregion

		#region ISerialize

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			// This version byte comes before the base state, so DeSerialize must read it first.
			stream.WriteByte(_Version);
			base.Serialize(serializer, stream);
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			// At the end of the stream, -1 is cast to 255, which falls to the default branch and
			// throws.
			byte version = (byte)stream.ReadByte();
			switch (version)
			{
				case 1:
					base.DeSerialize(serializer, stream);
					break;
				default:
					throw new NotSupportedException("Datenversion bei Serialisierung wird nicht unterstützt: " + version);
			}
		}
		#endregion
	}
}
