/*
 * A charge-point port whose sixteen connectors feed a ChargePointPortData record, which the base
 * class gets through DataObject. When the schema starts, all Set* helpers refresh the record, its
 * type is set to Init, and it is sent with SendToServer when FreigabeEuI is set.
 * ConnectorValueChanged, under LockObject, updates the affected record fields and clears release
 * connectors while no charge is running. It also mirrors StartStop onto Current and picks the
 * record type. Once the schema is fully running and the first 16 changes have passed, it
 * dispatches through one of two base paths. After a stop it clears the transaction id, the card
 * and the release connectors.
 */
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Database;
using Lorralor.Assemble.Model.ParameterDatabase;
using Lorralor.Assemble.Model.Serializer;
using System;
using System.IO;

namespace Lorralor.Assemble.Model.Ports.Database
{
	public class ChargePointPortMfc : DatabasePortBaseMfc, ISerializeMfc
	{
		/// <summary>
		/// Byte ids 13 to 28 given to the PortConnectors in the constructor.
		/// </summary>
		public enum Connectors : byte
		{
			Name = 13,
			ConnectorId = 14,
			StartStop = 15,
			Meter = 16,
			CardNumber = 17,
			PriceInclTaxes = 18,
			UnitType = 19,
			AlarmMinutes = 20,
			DiscountAmount = 21,
			ChargeRelease = 22,
			CardCheckActive = 23,
			ChargeDuration = 24,
			ChargePrice = 25,
			ChargeWithPriority = 26,
			ChargeImmediately = 27,
			Status = 28,
		}
		#region Fields

		private PortConnector conName;
		private PortConnector conConnectorId;
		private PortConnector conStartStop;
		private PortConnector conMeter;
		private PortConnector conCardNumber;
		private PortConnector conPriceInclTaxes;
		private PortConnector conUnitType;
		private PortConnector conAlarmMinutes;
		private PortConnector conDiscountAmount;
		private PortConnector conChargeRelease;
		private PortConnector conCardCheckActive;
		private PortConnector conChargeDuration;
		private PortConnector conChargePrice;
		private PortConnector conChargeWithPriority;
		private PortConnector conChargeImmediately;
		private PortConnector conStatus;

		/// <summary>
		/// The record shared with the base class through DataObject and with callers through
		/// ChargePointData, and mutated by every Set* helper.
		/// </summary>
		private ChargePointPortData _ChargePointData = new ChargePointPortData();
		/// <summary>
		/// Decremented once per ConnectorValueChanged call until it reaches 0. Dispatch needs 0, so
		/// calls 1 to 16 are never forwarded and call 17 is the first one that can be.
		/// </summary>
		private int _DebugCount = 17;
		#endregion
		public ChargePointPortData ChargePointData { get { return _ChargePointData; } }
		protected override Lorralor.Assemble.Model.Serializer.ISerializeMfc DataObject { get { return _ChargePointData; } }

		protected override ConfigProperties ConfigProperty { get { return ConfigProperties.ChargePointData; } }


		#region Constructors

		/// <summary>
		/// Erstellt einen C#-Abbild zu einem bestehenden DoSyConnector im DoSy-System 
		/// </summary>
		/// <param name="fb">Funktionsblock-Objekt, indem sich dieser Connector befindet</param>
		/// <param name="iFBAddress">Adresse des Funktionsblocks</param>
		public ChargePointPortMfc(FunctionBlockMfc fb, UInt16 iFBAddress) : base(fb, iFBAddress, PortTypes.ChargePoint)
		{
			SendEveryItem = true;
			// ConnectorValueChanged sets this to 100 or 0 from StartStop, or to a null reason when
			// StartStop has no value.
			Current = new PortConnector(this, (byte)Basiselement.Connectors.Current, false, true, new PortConnectorValues(PortConnectorValueTypes.DoubleGE0, (byte)0, 0, Int32.MaxValue));

			conName = new PortConnector(this, (byte)Connectors.Name, false, false, PortConnectorValueTypes.Alphanumeric);
			conName.Send2Flash = true;
			conName.IgnoreEmptyValues = true;

			conConnectorId = new PortConnector(this, (byte)Connectors.ConnectorId, false, false, new PortConnectorValues(PortConnectorValueTypes.DoubleGE0, (byte)0, 0, Int32.MaxValue));
			conConnectorId.Send2Flash = true;
			conConnectorId.CanChangeLimits = false;

			conStartStop = new PortConnector(this, (byte)Connectors.StartStop, true, false, PortConnectorValueTypes.Boolean);

			conMeter = new PortConnector(this, (byte)Connectors.Meter, true, false, new PortConnectorValues(PortConnectorValueTypes.DoubleGE0, (byte)0, 0, Int32.MaxValue));
			conMeter.CanChangeLimits = false;

			conCardNumber = new PortConnector(this, (byte)Connectors.CardNumber, true, false, PortConnectorValueTypes.Alphanumeric);
			conCardNumber.IgnoreEmptyValues = true;

			conPriceInclTaxes = new PortConnector(this, (byte)Connectors.PriceInclTaxes, false, true, new PortConnectorValues(PortConnectorValueTypes.DoubleGE0, (byte)3, 0, Int32.MaxValue));
			conPriceInclTaxes.Send2Flash = true;
			conPriceInclTaxes.CanChangeLimits = false;

			conUnitType = new PortConnector(this, (byte)Connectors.UnitType, false, true, new PortConnectorValues(PortConnectorValueTypes.DoubleGE0, (byte)0, 0, Int32.MaxValue));
			conUnitType.Send2Flash = true;
			conUnitType.CanChangeLimits = false;

			conDiscountAmount = new PortConnector(this, (byte)Connectors.DiscountAmount, false, true, new PortConnectorValues(PortConnectorValueTypes.DoubleGE0, (byte)3, 0, Int32.MaxValue));
			conDiscountAmount.Send2Flash = true;
			conDiscountAmount.CanChangeLimits = false;

			conAlarmMinutes = new PortConnector(this, (byte)Connectors.AlarmMinutes, false, true, new PortConnectorValues(PortConnectorValueTypes.DoubleGE0, (byte)0, 0, Int32.MaxValue));
			conAlarmMinutes.Send2Flash = true;
			conAlarmMinutes.CanChangeLimits = false;

			conChargeRelease = new PortConnector(this, (byte)Connectors.ChargeRelease, false, true, PortConnectorValueTypes.Boolean);
			conChargeRelease.Send2Flash = true;

			conCardCheckActive = new PortConnector(this, (byte)Connectors.CardCheckActive, false, false, PortConnectorValueTypes.Boolean);
			conCardCheckActive.Send2Flash = true;

			conChargeDuration = new PortConnector(this, (byte)Connectors.ChargeDuration, true, false, new PortConnectorValues(PortConnectorValueTypes.DoubleGE0, (byte)0, 0, Int32.MaxValue));
			conChargeDuration.CanChangeLimits = false;
			conChargePrice = new PortConnector(this, (byte)Connectors.ChargePrice, true, false, new PortConnectorValues(PortConnectorValueTypes.DoubleGE0, (byte)3, 0, Int32.MaxValue));
			conChargePrice.CanChangeLimits = false;
			conStatus = new PortConnector(this, (byte)Connectors.Status, true, false, new PortConnectorValues(PortConnectorValueTypes.DoubleGE0, (byte)0, 0, Int32.MaxValue));
			conStatus.CanChangeLimits = false;
			conChargeWithPriority = new PortConnector(this, (byte)Connectors.ChargeWithPriority, false, true, PortConnectorValueTypes.Boolean);
			conChargeWithPriority.Send2Flash = true;
			conChargeImmediately = new PortConnector(this, (byte)Connectors.ChargeImmediately, false, true, PortConnectorValueTypes.Boolean);
			conChargeImmediately.Send2Flash = true;
			ConnectorList.Add(conName);
			ConnectorList.Add(conConnectorId);
			ConnectorList.Add(conStartStop);
			ConnectorList.Add(conMeter);
			ConnectorList.Add(conChargePrice);
			ConnectorList.Add(conChargeDuration);
			ConnectorList.Add(conCardNumber);
			ConnectorList.Add(conPriceInclTaxes);
			ConnectorList.Add(conUnitType);
			ConnectorList.Add(conDiscountAmount);
			ConnectorList.Add(conAlarmMinutes);
			ConnectorList.Add(conChargeRelease);
			ConnectorList.Add(conChargeWithPriority);
			ConnectorList.Add(conChargeImmediately);
			ConnectorList.Add(conCardCheckActive);
			ConnectorList.Add(conStatus);


		}
		#endregion

		#region Base Methods

		public override void OnInitializePort()
		{
			base.OnInitializePort();
		}
		public override void SchemaStarted()
		{
			base.SchemaStarted();
			// The record is refreshed from all connectors before being marked Init, so the first
			// send carries the current port values.
			InitializeData();
			//Für die DB Abfrage auf Initialisierung setzen
			_ChargePointData.DataType = ChargePointDataType.Init;
			if (FreigabeEuI) { SendToServer(); }

		}
		public override void ConnectorValueChanged(PortConnector connector)
		{
			lock (LockObject)
			{
				try
				{
					// Counts every call, including those made while the schema is starting or
					// loading.
					if (_DebugCount > 0) { _DebugCount--; }
					if (connector == Trigger)
					{
						//Initialisiere Datenobjekt von LM2 (Portwerte)
						InitializeData();
					}
					// Base.ConnectorValueChanged soll nur die Connectors behandeln, die die Anschluss-Datenbank betreffen 
					else if (connector == conName)
					{
						SetPortName();
					}
					else if (connector == conStatus)
					{
						SetPortStatus();
					}
					else if (connector == conConnectorId)
					{
						SetConnnectorId();
					}
					else if (connector == conCardCheckActive)
					{
						SetCardCheckState();
					}
					else if (connector == conStartStop)
					{
						SetTimeAndMeter();
						SetCardCheckState();
					}
					else if (connector == conCardNumber)
					{
						SetCardNumberAndCurrentRelease();
					}
					else if (connector == conChargeRelease || connector == conChargeWithPriority || connector == conChargeImmediately)
					{
						// A release, priority or immediate flag set while no charge is running is
						// pushed back to 0.
						if (!conStartStop.Value.HasValueGT0)
						{
							if (connector.Value.HasValueGT0) { connector.Value = 0; }
						}
					}
					// Current wird auf 100 für bessere Visualisierung im Web-Portal gesetzt
					if (connector != Current)
					{
						// Example: StartStop 1 sets Current to 100, StartStop 0 sets it to 0, and
						// a StartStop with no value sets the TECHNICAL null reason.
						if (conStartStop.Value.HasValue)
						{
							if (conStartStop.Value.HasValueGT0) { Current.Value = 100; }
							else { Current.Value = 0d; }
						}
						else
						{
							Current.Value = Common.NullReasons.TECHNICAL;
						}
					}
					//Defaultassignment: 
					_ChargePointData.DataType = ChargePointDataType.DataChange;

					//Datentyp für Datenbankupdate emittteln
					if (FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.IsRunning && !FunctionBlock.Schema.IsStarting && FunctionBlock.Schema.StartCompleted && !FunctionBlock.Schema.IsLoading)
					{
						// The record type is only chosen, and data only dispatched, while the
						// schema is running, fully started and not loading. Earlier changes only
						// update the record's fields.
						if (connector == conStartStop)
						{
							if (conStartStop.Value.HasValue)
							{
								if (conStartStop.Value.HasValueGT0)
								{
									// Each start gets a fresh transaction id, and its card number
									// is cleared so that only a card read during this charge is
									// used.
									_ChargePointData.DataType = ChargePointDataType.StartTransaction;
									//TransactionId muss nach Start der DB Operation wieder auf null gesetzt werden!!!
									_ChargePointData.TransactionId = Guid.NewGuid();
									_ChargePointData.CardNumber = string.Empty;
								}
								else
								{
									// The transaction id and card are cleared only after dispatch,
									// so this stop record still carries both.
									_ChargePointData.DataType = ChargePointDataType.StopTransaction;
								}
							}
						}
						else if (connector == conStatus)
						{
							// A status change is sent as its own record type.
							_ChargePointData.DataType = ChargePointDataType.StatusUpdate;
						}
						else if (connector == conCardNumber)
						{
							if (conCardNumber.Value.HasValue)
							{
								if (!string.IsNullOrWhiteSpace(conCardNumber.Value.ToString()))
								{
									if (conStartStop.Value.HasValueGT0)
									{
										// Only a non-blank card arriving while a charge is running
										// becomes a CardCheck. A blank card, or one outside a
										// charge, stays a DataChange.
										_ChargePointData.DataType = ChargePointDataType.CardCheck;
									}
								}
							}

						}
						if (Trace) { LogMfc.Debug("Connector [" + connector.ConID.ToString() + "] Dispatch ChargePoint Data to Database."); }
						// Nothing is forwarded to the base class until the counter has run down.
						if (_DebugCount == 0)
						{
							// The listed connectors, and a missing or blank card number, go
							// through DoPortBaseConnectorValueChanged. Every other connector goes
							// through base.ConnectorValueChanged, for example StartStop, Status,
							// Name, ConnectorId, ChargeImmediately and a non-blank card.
							if (connector == Current              //Basiselement - Default-Datenanschluss
												|| connector == conChargeDuration     //Berechnung der Ladedauer
												|| connector == conPriceInclTaxes
												|| connector == conDiscountAmount
												|| connector == conAlarmMinutes
												|| connector == conUnitType
												|| connector == conChargePrice        //Berechnung der Ladekosten
												|| connector == conMeter              //Zählerdaten
												|| connector == conCardCheckActive    //Kartenansteuerung
												|| connector == conChargeRelease      //Ladefreigabe zum Stromfluss
												|| connector == conChargeWithPriority //LP mit Priorität
												|| (connector == conCardNumber && (!conCardNumber.Value.HasValue || string.IsNullOrWhiteSpace(conCardNumber.Value.ToString())))
												)
							{
								DoPortBaseConnectorValueChanged(connector);
							}
							else
							{
								base.ConnectorValueChanged(connector);
							}
						}
						//TransactionId checken: 
						//Muss nach Base.ConnectorValueChanged geschehen
						//TransactionId muss auf Guid.Empty gesetzt werden, wenn der Ladevorgang gestoppt wird, um im DB.LP die Serialisierung zu verhindern
						if (_ChargePointData.DataType == ChargePointDataType.StopTransaction)
						{
							// Runs after dispatch, so the next records carry no transaction and no
							// card until a new start.
							_ChargePointData.TransactionId = Guid.Empty;
							_ChargePointData.CardNumber = string.Empty;
							//Alle Freigabeanschlüsse zurücksetzen 
							//Datenanschluss Transaktion auf null setzen
							//Serieller Datenfluss wird beim Empfänger abgefarngt
							conChargeRelease.Value = 0;
							conChargeImmediately.Value = 0;
							conChargeWithPriority.Value = 0;
							// Resets the card connector to the DEFAULT null reason rather than to
							// an empty string.
							conCardNumber.Value = Common.NullReasons.DEFAULT;
						}

					}
				}
				catch (System.Exception exc)
				{
					// Exceptions are reported for this connector instead of propagating.
					MsgMfc.SendCVCException(connector, exc);
				}
			}

		}
		/// <summary>
		/// Refreshes every record field from its connector. SchemaStarted and a Trigger change call
		/// it.
		/// </summary>
		private void InitializeData()
		{
			SetPortName();
			SetConnnectorId();
			SetTimeAndMeter();
			SetCardNumberAndCurrentRelease();
			SetCardCheckState();
			SetPortStatus();
		}
		private void SetPortName()
		{
			if (conName.Value.HasValue)
			{
				_ChargePointData.Name = conName.Value.ToString();
			}
			else
			{
				_ChargePointData.Name = string.Empty;
			}
		}
		private void SetCardCheckState()
		{
			if (conCardCheckActive.Value.HasValue)
			{
				// Any positive value counts as active, and 0 as inactive.
				_ChargePointData.CardCheckActive = conCardCheckActive.Value.HasValueGT0;
			}
			else
			{
				_ChargePointData.CardCheckActive = false;
			}
		}
		private void SetConnnectorId()
		{
			if (conConnectorId.Value.HasValue)
			{
				_ChargePointData.ConnectorId = (int)conConnectorId.Value.Value;
			}
			else
			{
				// Falls back to connector 1 when no id is set.
				_ChargePointData.ConnectorId = 1;
			}
		}
		private void SetPortStatus()
		{
			if (conStatus.Value.HasValue)
			{
				_ChargePointData.Status = (int)conStatus.Value.Value;
			}
			else
			{
				// Same -1 that the record's constructor uses for no status.
				_ChargePointData.Status = -1;
			}
		}
		/// <summary>
		/// A start stamps the UTC start time, records the starting meter and clears the stop data.
		/// A stop fills in the stop time, the stop meter and the price. A missing StartStop resets
		/// all times and meters.
		/// </summary>
		private void SetTimeAndMeter()
		{
			if (conStartStop.Value.HasValue)
			{
				if (conStartStop.Value.HasValueGT0)
				{
					//Ladevorgang wurde gestartet
					_ChargePointData.StartTime = DateTime.UtcNow;

					//Bei Neustart, Timestamps auf default setzen
					_ChargePointData.StopTime = DateTime.MinValue;

					if (conMeter.Value.HasValue)
					{
						// The cast drops any fraction, so 1234.9 becomes 1234.
						_ChargePointData.MeterStart = (Int64)conMeter.Value.Value;
					}
					else
					{
						_ChargePointData.MeterStart = 0;
					}
					//MeterStop wird erstmal verworfen. So ist gewährleistet, dass nur die Strommenge über ein AddStopValue gelandet ist
					_ChargePointData.MeterStop = 0;
				}
				else
				{
					//Ladevorgang wurde gestoppt
					if (conChargeDuration.Value.HasValueGT0)
					{
						// With a known start, for example 10:00:00 UTC and a duration of 3600, the
						// stop becomes 11:00:00. Without a start, the stop is now and the start is
						// now minus 3600 s.
						if (_ChargePointData.StartTime != DateTime.MinValue)
						{
							// und wenn der StartTimestamp oben geschrieben wurde, dann ist diese Zeitzuweisung (StartTime.AddSeconds()) unabhängig von der Stationszeit, weil nur die Sekundendifferenz über 
							// den Anschluss "ChargeDuration" übertragen wurde
							_ChargePointData.StopTime = _ChargePointData.StartTime.AddSeconds(conChargeDuration.Value.Value);
						}
						else
						{
							// Sonst Stoptime und Startime anders berechnen 
							_ChargePointData.StopTime = DateTime.UtcNow;

							// der Startimestamp stützt sich auf den aktuellen zeitschonenoffsetten Zeitstempel, der um die 
							//berechnete Sekundendiferenz in Abhängigkeit vom Stopptimestamp verschoben wird. 
							//Somit ist die Sekundendifferenz immer konsistent
							_ChargePointData.StartTime = _ChargePointData.StopTime.AddSeconds(-conChargeDuration.Value.Value);
						}
					}
					else
					{
						// Without a positive duration, the stop time is simply the current UTC
						// time.
						_ChargePointData.StopTime = DateTime.UtcNow;
					}

					if (conMeter.Value.HasValue)
					{
						// The cast drops any fraction, as it does for MeterStart.
						_ChargePointData.MeterStop = (Int64)conMeter.Value.Value;
					}
					else
					{
						_ChargePointData.MeterStop = 0;
					}
					//Übergebe den Summen-Preis
					if (conChargePrice.Value.HasValueGT0)
					{
						// Copied only when positive, otherwise it is 0.
						_ChargePointData.ChargePrice = conChargePrice.Value.Value;
					}
					else
					{
						_ChargePointData.ChargePrice = 0;
					}
				}
			}
			else
			{
				//Wenn StartStop nicht mehr gesetzt ist, warum auch immer, Timestamps auf Default setzen
				_ChargePointData.StartTime = DateTime.MinValue;
				// Both times go back to DateTime.MinValue, which the stop branch treats as an
				// unknown start.
				_ChargePointData.StopTime = DateTime.MinValue;
				_ChargePointData.MeterStart = 0;
				_ChargePointData.MeterStop = 0;
			}
		}
		private void SetCardNumberAndCurrentRelease()
		{
			if (conCardNumber.Value.HasValue)
			{
				_ChargePointData.CardNumber = conCardNumber.Value.ToString();
			}
			else
			{
				_ChargePointData.CardNumber = string.Empty;
			}
			// True only when ChargeRelease holds a positive value.
			_ChargePointData.CurrentChargeRelease = conChargeRelease.Value.HasValueGT0;
		}
		#endregion

		#region Dispose
		/// <summary>Bereinigt eine Instanz dieser Klasse</summary>
		public override void Dispose()
		{
			// All sixteen connectors are released before base.Dispose runs.
			DisposeConnector(ref conName);
			DisposeConnector(ref conConnectorId);
			DisposeConnector(ref conStartStop);
			DisposeConnector(ref conMeter);
			DisposeConnector(ref conCardNumber);
			DisposeConnector(ref conPriceInclTaxes);
			DisposeConnector(ref conUnitType);
			DisposeConnector(ref conAlarmMinutes);
			DisposeConnector(ref conChargeRelease);
			DisposeConnector(ref conDiscountAmount);
			DisposeConnector(ref conCardCheckActive);
			DisposeConnector(ref conChargeDuration);
			DisposeConnector(ref conChargePrice);
			DisposeConnector(ref conStatus);
			DisposeConnector(ref conChargeWithPriority);
			DisposeConnector(ref conChargeImmediately);
			base.Dispose();

		}
		#endregion

		#region ISerialize
		/// <summary>
		/// Written by Serialize before the base state, and checked first by DeSerialize.
		/// </summary>
		private byte _Version = 1;

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(_Version);
			base.Serialize(serializer, stream);
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			// At the end of the stream, -1 is cast to 255, which reaches the default branch and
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
