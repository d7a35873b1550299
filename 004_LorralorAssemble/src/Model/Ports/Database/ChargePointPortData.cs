/*
 * Record of one charge point's state: update kind, transaction id, name, connector number, status,
 * card, meter readings, start and stop times, prices and release flags. The constructor sets the
 * update kind to Init, both times to DateTime.MinValue, an empty transaction id and status -1.
 * Serialize always writes version 2, followed by every field in a fixed order. DeSerialize accepts
 * versions 1 and 2 with the same layout, and reads the trailing Status only for version 2.
 */
using Lorralor.Assemble.Model.Serializer;
using System;
using System.IO;

namespace Lorralor.Assemble.Model.Ports.Database
{
	public class ChargePointPortData : ISerializeMfc
	{
		#region Attributes

		/// <summary>
		/// Serialized as a single byte right after the version byte.
		/// </summary>
		private ChargePointDataType _DataType;
		public ChargePointDataType DataType { get { return _DataType; } set { _DataType = value; } }


		/// <summary>
		/// Stored as its string form, and parsed back with new Guid(string), which throws
		/// FormatException for text that is not a Guid.
		/// </summary>
		private Guid _TransactionId;
		public Guid TransactionId { get { return _TransactionId; } set { _TransactionId = value; } }

		private string _Name;
		public string Name { get { return _Name; } set { _Name = value; } }

		private int _ConnectorId;
		public int ConnectorId { get { return _ConnectorId; } set { _ConnectorId = value; } }

		/// <summary>
		/// The constructor overrides this initial 0 with -1, and version 1 data never replaces it.
		/// </summary>
		private int _Status = 0;
		public int Status { get { return _Status; } set { _Status = value; } }


		private string _CardNumber;
		public string CardNumber { get { return _CardNumber; } set { _CardNumber = value; } }

		private long _MeterStart = 0;
		public long MeterStart { get { return _MeterStart; } set { _MeterStart = value; } }

		private long _MeterStop = 0;
		public long MeterStop { get { return _MeterStop; } set { _MeterStop = value; } }

		/// <summary>
		/// Only the Ticks are stored, so after DeSerialize the DateTime.Kind is Unspecified, even
		/// for values set from DateTime.UtcNow.
		/// </summary>
		private DateTime _StartTime;
		public DateTime StartTime { get { return _StartTime; } set { _StartTime = value; } }

		private DateTime _StopTime;
		public DateTime StopTime { get { return _StopTime; } set { _StopTime = value; } }


		private bool _CardCheckActive = false;
		public bool CardCheckActive { get { return _CardCheckActive; } set { _CardCheckActive = value; } }

		private bool _CurrentChargeRelease = false;
		public bool CurrentChargeRelease { get { return _CurrentChargeRelease; } set { _CurrentChargeRelease = value; } }

		private double _ChargePrice = 0d;
		public double ChargePrice { get { return _ChargePrice; } set { _ChargePrice = value; } }

		private int _AlarmMinutes = 0;
		public int AlarmMinutes { get { return _AlarmMinutes; } set { _AlarmMinutes = value; } }

		private double _PriceInclTax = 0d;
		public double PriceInclTax { get { return _PriceInclTax; } set { _PriceInclTax = value; } }

		private ChargePointUnitTypes _UnitType = ChargePointUnitTypes.Undefined;
		public ChargePointUnitTypes UnitType { get { return _UnitType; } set { _UnitType = value; } }

		/// <summary>
		/// Version 2 adds Status as the last field, and version 1 data simply ends before it.
		/// </summary>
		private byte _Version = 2;

		#endregion

		#region Constructor

		public ChargePointPortData()
		{
			DataType = ChargePointDataType.Init;
			StartTime = DateTime.MinValue;
			StopTime = DateTime.MinValue;
			TransactionId = Guid.Empty;
			Status = -1;
		}
		#endregion

		#region ISerialize

		/// <summary>
		/// The field order here must match DeSerialize exactly, because nothing in the stream marks
		/// field boundaries.
		/// </summary>
		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(_Version);
			stream.Write(serializer.SerializeByte((byte)DataType));
			stream.Write(serializer.SerializeString(TransactionId.ToString()));
			stream.Write(serializer.SerializeString(Name));
			stream.Write(serializer.SerializeInt(ConnectorId));
			stream.Write(serializer.SerializeString(CardNumber));
			stream.Write(serializer.SerializeLong(MeterStart));
			stream.Write(serializer.SerializeLong(MeterStop));
			stream.Write(serializer.SerializeLong(StartTime.Ticks));
			stream.Write(serializer.SerializeLong(StopTime.Ticks));
			stream.Write(serializer.SerializeInt(AlarmMinutes));
			stream.Write(serializer.SerializeDouble(PriceInclTax));
			stream.Write(serializer.SerializeDouble(ChargePrice));
			stream.Write(serializer.SerializeByte((byte)UnitType));
			stream.Write(serializer.SerializeBool(CardCheckActive));
			stream.Write(serializer.SerializeBool(CurrentChargeRelease));
			stream.Write(serializer.SerializeInt(Status));
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			// At the end of the stream, -1 is cast to 255, which reaches the default branch and
			// throws.
			byte version = (byte)stream.ReadByte();
			switch (version)
			{
				case 1:
				case 2:
					DataType = (ChargePointDataType)stream.ReadByte();
					TransactionId = new Guid(serializer.DeSerializeString(stream));
					Name = serializer.DeSerializeString(stream);
					ConnectorId = serializer.DeSerializeInt(stream);
					CardNumber = serializer.DeSerializeString(stream);
					MeterStart = serializer.DeSerializeLong(stream);
					MeterStop = serializer.DeSerializeLong(stream);
					StartTime = new DateTime(serializer.DeSerializeLong(stream));
					StopTime = new DateTime(serializer.DeSerializeLong(stream));
					AlarmMinutes = serializer.DeSerializeInt(stream);
					PriceInclTax = serializer.DeSerializeDouble(stream);
					ChargePrice = serializer.DeSerializeDouble(stream);
					UnitType = (ChargePointUnitTypes)stream.ReadByte();
					CardCheckActive = serializer.DeSerializeBool(stream);
					CurrentChargeRelease = serializer.DeSerializeBool(stream);
					// For version 1, Status keeps whatever value it had before, which is -1 for a
					// freshly constructed object.
					if(version == 2)
                    {
						Status = serializer.DeSerializeInt(stream);
					}
					break;
				default:
					throw new NotSupportedException("Datenversion bei Serialisierung wird nicht unterstützt: " + version);
			}
		}
		#endregion
	}

}
