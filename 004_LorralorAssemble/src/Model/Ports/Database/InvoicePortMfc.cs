/*
 * Builds an invoice record from connector values and sends it through the base database port when
 * the trigger fires. The description, unit name, unit price, quantity and card number connectors
 * each update one field of InvoicePortData as soon as they change. Current always shows unit price
 * times quantity. A send happens only when FreigabeEuI is set, the Active connector is above 0 and
 * the changed connector is Trigger. In that case every field is refreshed before SendToServer
 * runs.
 */
using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Ports.Database
{
	/// <summary>
	/// Serialize writes a version byte, three strings, an int and a double, with the card number
	/// last. DeSerialize reads them back in that order and accepts only version 1.
	/// </summary>
	public class InvoicePortData : ISerializeMfc
	{
		private string _Description;

		private string _UnitName;

		private int _Quantity;

		private double _UnitPriceInclTax;

		private string _CardNumber;

		private byte ver = 1;

		public string Description
		{
			get
			{
				return _Description;
			}
			set
			{
				_Description = value;
			}
		}

		public string UnitName
		{
			get
			{
				return _UnitName;
			}
			set
			{
				_UnitName = value;
			}
		}

		public int Quantity
		{
			get
			{
				return _Quantity;
			}
			set
			{
				_Quantity = value;
			}
		}

		public double UnitPriceInclTax
		{
			get
			{
				return _UnitPriceInclTax;
			}
			set
			{
				_UnitPriceInclTax = value;
			}
		}

		public string CardNumber
		{
			get
			{
				return _CardNumber;
			}
			set
			{
				_CardNumber = value;
			}
		}

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(ver);
			stream.Write(serializer.SerializeString(Description));
			stream.Write(serializer.SerializeString(UnitName));
			stream.Write(serializer.SerializeInt(Quantity));
			stream.Write(serializer.SerializeDouble(UnitPriceInclTax));
			stream.Write(serializer.SerializeString(CardNumber));
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			byte iVer = (byte)stream.ReadByte();
			if (iVer == 1)
			{
				Description = serializer.DeSerializeString(stream);
				UnitName = serializer.DeSerializeString(stream);
				Quantity = serializer.DeSerializeInt(stream);
				UnitPriceInclTax = serializer.DeSerializeDouble(stream);
				CardNumber = serializer.DeSerializeString(stream);
			}
			else
			{
				throw new NotSupportedException("Port version: " + iVer);
			}
		}
	}
	/// <summary>
	/// The port's own stream is just a version byte in front of the base class data.
	/// </summary>
	public class InvoicePortMfc : DatabasePortBaseMfc, ISerializeMfc, IDisposable
	{
		public enum Connectors : byte
		{
			Description = 13,
			UnitName = 14,
			Quantity = 15,
			UnitPriceInclTax = 16,
			Active = 17,
			CardNumber = 18
		}

		private InvoicePortData _DataObject = new InvoicePortData();

		private PortConnector mPcDescript;

		private PortConnector mPcUnitName;

		private PortConnector mPcQuantity;

		private PortConnector mPcUnitPriceInclTax;

		private PortConnector mPcActive;

		private PortConnector mPcCardNumber;

		private byte ver = 1;

		protected override ISerializeMfc DataObject => _DataObject;

		protected override ConfigProperties ConfigProperty => ConfigProperties.InvoiceData;

		public InvoicePortMfc(FunctionBlockMfc fb, ushort iFBAddress)
			: base(fb, iFBAddress, PortTypes.Invoice)
		{
			// Current and the unit price allow values from 0 to Int32.MaxValue, so a negative
			// total is outside the declared range.
			Current = new PortConnector(this, 1, false, true, new PortConnectorValues(PortConnectorValueTypes.Integer, 3, 0.0, 2147483647.0));
			// Active, description, unit name, unit price and card number all have both flags set
			// to false. All of them except the card number have Send2Flash enabled.
			mPcActive = new PortConnector(this, 17, false, false, PortConnectorValueTypes.Boolean);
			mPcActive.Send2Flash = true;
			mPcDescript = new PortConnector(this, 13, false, false, PortConnectorValueTypes.String);
			mPcDescript.Send2Flash = true;
			mPcUnitName = new PortConnector(this, 14, false, false, PortConnectorValueTypes.String);
			mPcUnitName.Send2Flash = true;
			mPcUnitPriceInclTax = new PortConnector(this, 16, false, false, new PortConnectorValues(PortConnectorValueTypes.Integer, 3, 0.0, 2147483647.0));
			mPcUnitPriceInclTax.Send2Flash = true;
			// Quantity is an integer with 0 as its third argument, and CanChangeLimits is turned
			// off so its limits stay fixed.
			mPcQuantity = new PortConnector(this, 15, true, false, new PortConnectorValues(PortConnectorValueTypes.Integer, 0, 0.0, 2147483647.0));
			mPcQuantity.CanChangeLimits = false;
			mPcCardNumber = new PortConnector(this, 18, false, false, PortConnectorValueTypes.String);
			ConnectorList.Add(mPcDescript);
			ConnectorList.Add(mPcUnitName);
			ConnectorList.Add(mPcUnitPriceInclTax);
			ConnectorList.Add(mPcQuantity);
			ConnectorList.Add(mPcActive);
			ConnectorList.Add(mPcCardNumber);
		}

		public override void OnInitializePort()
		{
			base.OnInitializePort();
			// Active starts at 0, so nothing is sent until Active is set to a value above 0.
			mPcActive.Value = (DoubleN)0.0;
		}

		public override void ConnectorValueChanged(PortConnector connector)
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				// Only the field that belongs to the changed connector is copied. The other fields
				// keep their last copied values until setAll runs.
				if (connector == mPcDescript)
				{
					setDescript();
				}
				else if (connector == mPcUnitName)
				{
					setUnitName();
				}
				else if (connector == mPcUnitPriceInclTax)
				{
					setUnitPriceInclTax();
				}
				else if (connector == mPcQuantity)
				{
					setQuantity();
				}
				else if (connector == mPcCardNumber)
				{
					setCardNumber();
				}
				if (connector != Current)
				{
					if (mPcUnitPriceInclTax.Value.HasValue && mPcQuantity.Value.HasValue)
					{
						// For example, a unit price of 2.5 and a quantity of 4 give a Current
						// value of 10. If either value is missing, Current is set to InvalidInput.
						Current.Value = (DoubleN)(mPcUnitPriceInclTax.Value.Value * mPcQuantity.Value.Value);
					}
					else
					{
						Current.Value = (DoubleN)NullReasons.InvalidInput;
					}
				}
				// The base processing runs before the send check, and the send check reads
				// FreigabeEuI and Trigger.
				DoPortBaseConnectorValueChanged(connector);
				if (FreigabeEuI && mPcActive.Value.HasValueGT0 && connector == Trigger)
				{
					// setAll runs right before SendToServer, so the record sent matches the
					// current connector values.
					setAll();
					SendToServer();
				}
			}
			catch (Exception e)
			{
				MsgMfc.SendCVCException(connector, e);
			}
			finally
			{
				Monitor.Exit(LockObject);
			}
		}

		private void setAll()
		{
			setDescript();
			setUnitName();
			setUnitPriceInclTax();
			setQuantity();
			setCardNumber();
		}

		private void setCardNumber()
		{
			if (mPcCardNumber.Value.HasValue)
			{
				// String connectors are copied using the value's ToString, and a missing value
				// becomes an empty string.
				_DataObject.CardNumber = mPcCardNumber.Value.ToString();
			}
			else
			{
				_DataObject.CardNumber = string.Empty;
			}
		}

		private void setQuantity()
		{
			if (mPcQuantity.Value.HasValue)
			{
				// The cast to int truncates, so 3.9 becomes 3. A missing quantity becomes 0.
				_DataObject.Quantity = (int)mPcQuantity.Value.Value;
			}
			else
			{
				_DataObject.Quantity = 0;
			}
		}

		private void setUnitPriceInclTax()
		{
			if (mPcUnitPriceInclTax.Value.HasValue)
			{
				_DataObject.UnitPriceInclTax = mPcUnitPriceInclTax.Value.Value;
			}
			else
			{
				_DataObject.UnitPriceInclTax = 0.0;
			}
		}

		private void setUnitName()
		{
			if (mPcUnitName.Value.HasValue)
			{
				_DataObject.UnitName = mPcUnitName.Value.ToString();
			}
			else
			{
				_DataObject.UnitName = string.Empty;
			}
		}

		private void setDescript()
		{
			if (mPcDescript.Value.HasValue)
			{
				_DataObject.Description = mPcDescript.Value.ToString();
			}
			else
			{
				_DataObject.Description = string.Empty;
			}
		}

		public override void Dispose()
		{
			DisposeConnector(ref mPcActive);
			DisposeConnector(ref mPcDescript);
			DisposeConnector(ref mPcUnitName);
			DisposeConnector(ref mPcUnitPriceInclTax);
			DisposeConnector(ref mPcQuantity);
			DisposeConnector(ref mPcCardNumber);
			base.Dispose();
		}

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			// Writes the version byte and then the base class data. DeSerialize accepts only
			// version 1 and throws on any other byte.
			stream.WriteByte(ver);
			base.Serialize(serializer, stream);
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			byte iVer = (byte)stream.ReadByte();
			if (iVer == 1)
			{
				base.DeSerialize(serializer, stream);
				return;
			}
			throw new NotSupportedException("Port version: " + iVer);
		}
	}
}
