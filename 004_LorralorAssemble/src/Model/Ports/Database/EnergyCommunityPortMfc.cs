/*
 * Connects an energy community port's eight integer connectors to a serializable data record that
 * the base database port exposes through DataObject. EnergyCommunityPortData keeps the
 * communication type and five 64-bit values, and writes them behind a version byte. In
 * EnergyCommunityPortMfc, a config change first checks whether the switch is allowed, then
 * reshapes the connector list and the input or output direction for the new type. Each connector
 * value change runs under LockObject: it mirrors ConsumptionDelivery onto Current, copies the
 * connector values into the record, and then hands over to the base class.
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
	/// Holds the values the port reports. Serialize writes the version byte, the type as a single
	/// byte, then five longs, and DeSerialize must read them back in exactly that order, so any new
	/// field has to go at the end under a new version number.
	/// </summary>
	public class EnergyCommunityPortData : ISerializeMfc
	{
		private EnergyCommunityPortTypes _CommunicationType;

		private long _ConsumptionDelivery;

		private long _TotalConsumption;

		private long _TotalDelivery;

		private long _FreeConsumptionCapacity;

		private long _ConsumptionSetpoint;

		/// <summary>
		/// This byte is written first, and DeSerialize accepts only the value 1.
		/// </summary>
		private byte ver = 1;

		public EnergyCommunityPortTypes CommunicationType
		{
			get
			{
				return _CommunicationType;
			}
			set
			{
				_CommunicationType = value;
			}
		}

		public long ConsumptionDelivery
		{
			get
			{
				return _ConsumptionDelivery;
			}
			set
			{
				_ConsumptionDelivery = value;
			}
		}

		public long TotalConsumption
		{
			get
			{
				return _TotalConsumption;
			}
			set
			{
				_TotalConsumption = value;
			}
		}

		public long TotalDelivery
		{
			get
			{
				return _TotalDelivery;
			}
			set
			{
				_TotalDelivery = value;
			}
		}

		public long FreeConsumptionCapacity
		{
			get
			{
				return _FreeConsumptionCapacity;
			}
			set
			{
				_FreeConsumptionCapacity = value;
			}
		}

		public long ConsumptionSetpoint
		{
			get
			{
				return _ConsumptionSetpoint;
			}
			set
			{
				_ConsumptionSetpoint = value;
			}
		}

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(ver);
			stream.WriteByte((byte)CommunicationType);
			stream.Write(serializer.SerializeLong(ConsumptionDelivery));
			stream.Write(serializer.SerializeLong(TotalConsumption));
			stream.Write(serializer.SerializeLong(TotalDelivery));
			stream.Write(serializer.SerializeLong(FreeConsumptionCapacity));
			stream.Write(serializer.SerializeLong(ConsumptionSetpoint));
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			// At end of stream ReadByte returns -1, which the cast turns into 255; that fails the
			// version check and throws NotSupportedException.
			byte iVer = (byte)stream.ReadByte();
			if (iVer == 1)
			{
				CommunicationType = (EnergyCommunityPortTypes)(byte)stream.ReadByte();
				ConsumptionDelivery = serializer.DeSerializeLong(stream);
				TotalConsumption = serializer.DeSerializeLong(stream);
				TotalDelivery = serializer.DeSerializeLong(stream);
				FreeConsumptionCapacity = serializer.DeSerializeLong(stream);
				ConsumptionSetpoint = serializer.DeSerializeLong(stream);
			}
			else
			{
				throw new NotSupportedException("Port version: " + iVer);
			}
		}
	}
	/// <summary>
	/// The port's own stream carries only a version byte in front of the base class data.
	/// Connectors 14, 16 and 18 are created and disposed, but no value from them is read here.
	/// </summary>
	public class EnergyCommunityPortMfc : DatabasePortBaseMfc, ISerializeMfc, IDisposable
	{
		/// <summary>
		/// These numbers are the same ones passed to the PortConnector constructors below and in
		/// mEC_ConfigChanged.
		/// </summary>
		public enum Connectors : byte
		{
			ConsumptionDelivery = 13,
			ConsumptionDeliveryCommunity = 14,
			TotalConsumption = 15,
			TotalConsumptionCommunity = 16,
			TotalDelivery = 17,
			TotalDeliveryCommunity = 18,
			FreeConsumptionCapacity = 19,
			ConsumptionSetpoint = 20
		}

		private EnergyCommunityPortData _DataObject = new EnergyCommunityPortData();

		private PortConnector mPcConsDelivery;

		private PortConnector mPcConsDeliveryCom;

		private PortConnector mPcTotalCons;

		private PortConnector mPcTotalConsCom;

		private PortConnector mPcTotalDelivery;

		private PortConnector mPcTotalDeliveryCom;

		private PortConnector mPcFreeConsCapacity;

		private PortConnector mPcConsSetpoint;

		/// <summary>
		/// The last config type that was accepted. The handler uses it to roll back a rejected
		/// change. It starts at 0.
		/// </summary>
		private byte _LastConfigType;

		private byte ver = 1;

		protected override ISerializeMfc DataObject => _DataObject;

		protected override ConfigProperties ConfigProperty => ConfigProperties.EnergyCommunityData;

		public EnergyCommunityPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
			: base(fb, iFBAddress, PortTypes.EnergyCommunity)
		{
			// The config type is set before the handler is subscribed, so mEC_ConfigChanged does
			// not react to this first value of 0.
			ConfigType = _LastConfigType;
			ConfigChanged += mEC_ConfigChanged;
			CanChangeConfig = true;
			// Current and every other connector on this port share the Int32 range -2147483648 to
			// 2147483647.
			Current = new PortConnector(this, 1, false, true, new PortConnectorValues(PortConnectorValueTypes.Integer, 3, -2147483648.0, 2147483647.0));
			// The flag pair (true, false) here, and (false, true) on the odd-numbered community
			// connectors, follows the same pattern that mEC_ConfigChanged later sets through
			// IsInput and IsOutput.
			mPcConsDelivery = new PortConnector(this, 13, true, false, new PortConnectorValues(PortConnectorValueTypes.Integer, 3, -2147483648.0, 2147483647.0));
			mPcConsDeliveryCom = new PortConnector(this, 14, false, true, new PortConnectorValues(PortConnectorValueTypes.Integer, 3, -2147483648.0, 2147483647.0));
			mPcTotalCons = new PortConnector(this, 15, true, false, new PortConnectorValues(PortConnectorValueTypes.Integer, 3, -2147483648.0, 2147483647.0));
			mPcTotalConsCom = new PortConnector(this, 16, false, true, new PortConnectorValues(PortConnectorValueTypes.Integer, 3, -2147483648.0, 2147483647.0));
			mPcTotalDelivery = new PortConnector(this, 17, true, false, new PortConnectorValues(PortConnectorValueTypes.Integer, 3, -2147483648.0, 2147483647.0));
			mPcTotalDeliveryCom = new PortConnector(this, 18, false, true, new PortConnectorValues(PortConnectorValueTypes.Integer, 3, -2147483648.0, 2147483647.0));
			mPcFreeConsCapacity = new PortConnector(this, 19, true, false, new PortConnectorValues(PortConnectorValueTypes.Integer, 3, -2147483648.0, 2147483647.0));
			// This connector uses number 20, matching Connectors.ConsumptionSetpoint.
			mPcConsSetpoint = new PortConnector(this, 20, false, true, new PortConnectorValues(PortConnectorValueTypes.Integer, 3, -2147483648.0, 2147483647.0));
			ConnectorList.Add(mPcConsDelivery);
			ConnectorList.Add(mPcConsDeliveryCom);
			ConnectorList.Add(mPcTotalCons);
			ConnectorList.Add(mPcTotalConsCom);
			ConnectorList.Add(mPcTotalDelivery);
			ConnectorList.Add(mPcTotalDeliveryCom);
			ConnectorList.Add(mPcFreeConsCapacity);
			ConnectorList.Add(mPcConsSetpoint);
		}

		/// <summary>
		/// Runs after ConfigType has changed. It either restores the previous type and returns, or
		/// stores the new type and rebuilds the connectors to match it.
		/// </summary>
		private void mEC_ConfigChanged(object sender)
		{
			// A change to or from type 0 is refused while any of the five value connectors is
			// connected. The checks on the optional connectors use null-conditionals because other
			// types remove those connectors.
			if (_LastConfigType == 0 || ConfigType == 0)
			{
				if (mPcConsDelivery != null && mPcConsDelivery.IsConnected)
				{
					ConfigType = _LastConfigType;
					return;
				}
				if (mPcTotalCons.IsConnected || mPcTotalDelivery.IsConnected || (mPcFreeConsCapacity?.IsConnected ?? false) || (mPcConsSetpoint?.IsConnected ?? false))
				{
					ConfigType = _LastConfigType;
					return;
				}
			}
			else if (ConfigType == 99 && mPcConsDelivery != null && mPcConsDelivery.IsConnected)
			{
				// Switching to type 99 is also refused while ConsumptionDelivery is connected.
				ConfigType = _LastConfigType;
				return;
			}
			// The new type is stored only after all the guards have passed, so a refused change
			// leaves the previous accepted type in place.
			_LastConfigType = ConfigType;
			switch ((EnergyCommunityPortTypes)ConfigType)
			{
			// Disabled brings back any connector that another type removed, then turns the three
			// main value connectors into inputs.
			case EnergyCommunityPortTypes.Disabled:
				if (mPcConsDelivery == null)
				{
					mPcConsDelivery = new PortConnector(this, 13, true, false, new PortConnectorValues(PortConnectorValueTypes.Integer, 3, -2147483648.0, 2147483647.0));
					ConnectorList.Add(mPcConsDelivery);
				}
				if (mPcFreeConsCapacity == null)
				{
					mPcFreeConsCapacity = new PortConnector(this, 19, true, false, new PortConnectorValues(PortConnectorValueTypes.Integer, 3, -2147483648.0, 2147483647.0));
					ConnectorList.Add(mPcFreeConsCapacity);
				}
				if (mPcConsSetpoint == null)
				{
					mPcConsSetpoint = new PortConnector(this, 20, false, true, new PortConnectorValues(PortConnectorValueTypes.Integer, 3, -2147483648.0, 2147483647.0));
					ConnectorList.Add(mPcConsSetpoint);
				}
				mPcConsDelivery.IsInput = true;
				mPcConsDelivery.IsOutput = false;
				mPcTotalCons.IsInput = true;
				mPcTotalCons.IsOutput = false;
				mPcTotalDelivery.IsInput = true;
				mPcTotalDelivery.IsOutput = false;
				break;
			// All three communication types drop the two optional connectors, keep or recreate
			// ConsumptionDelivery, and make the three main value connectors outputs.
			case EnergyCommunityPortTypes.ReceiveOnly:
			case EnergyCommunityPortTypes.SendOnly:
			case EnergyCommunityPortTypes.SendAndReceive:
				if (mPcFreeConsCapacity != null)
				{
					ConnectorList.Remove(mPcFreeConsCapacity);
					mPcFreeConsCapacity = null;
				}
				if (mPcConsSetpoint != null)
				{
					ConnectorList.Remove(mPcConsSetpoint);
					mPcConsSetpoint = null;
				}
				if (mPcConsDelivery == null)
				{
					mPcConsDelivery = new PortConnector(this, 13, false, true, new PortConnectorValues(PortConnectorValueTypes.Integer, 3, -2147483648.0, 2147483647.0));
					ConnectorList.Add(mPcConsDelivery);
				}
				mPcConsDelivery.IsInput = false;
				mPcConsDelivery.IsOutput = true;
				mPcTotalCons.IsInput = false;
				mPcTotalCons.IsOutput = true;
				mPcTotalDelivery.IsInput = false;
				mPcTotalDelivery.IsOutput = true;
				break;
			// Manual removes all three optional connectors, so ConsumptionDelivery is also null
			// after this. Only TotalConsumption and TotalDelivery remain, both as outputs.
			case EnergyCommunityPortTypes.Manual:
				if (mPcConsDelivery != null)
				{
					ConnectorList.Remove(mPcConsDelivery);
					mPcConsDelivery = null;
				}
				if (mPcFreeConsCapacity != null)
				{
					ConnectorList.Remove(mPcFreeConsCapacity);
					mPcFreeConsCapacity = null;
				}
				if (mPcConsSetpoint != null)
				{
					ConnectorList.Remove(mPcConsSetpoint);
					mPcConsSetpoint = null;
				}
				mPcTotalCons.IsInput = false;
				mPcTotalCons.IsOutput = true;
				mPcTotalDelivery.IsInput = false;
				mPcTotalDelivery.IsOutput = true;
				break;
			}
		}

		public override void OnInitializePort()
		{
			base.OnInitializePort();
		}

		/// <summary>
		/// Holds LockObject for the whole update, so connector values, Current and the data record
		/// are read and written as one consistent set.
		/// </summary>
		public override void ConnectorValueChanged(PortConnector connector)
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				// When Current itself raised the change, Current is not written again.
				if (connector != Current)
				{
					if (mPcConsDelivery != null && mPcConsDelivery.Value.HasValue)
					{
						// Current follows ConsumptionDelivery. When that connector is missing or
						// has no value, Current is set to NoValue.
						Current.Value = (DoubleN)mPcConsDelivery.Value.Value;
					}
					else
					{
						Current.Value = (DoubleN)NullReasons.NoValue;
					}
				}
				_DataObject.CommunicationType = (EnergyCommunityPortTypes)ConfigType;
				// A missing connector or an empty value is stored as 0. The cast to long truncates
				// toward zero, so a value of 12.7 becomes 12 and -3.9 becomes -3.
				_DataObject.ConsumptionDelivery = (mPcConsDelivery != null && mPcConsDelivery.Value.HasValue) ? (long)mPcConsDelivery.Value.Value : 0;
				_DataObject.TotalConsumption = mPcTotalCons.Value.HasValue ? (long)mPcTotalCons.Value.Value : 0;
				_DataObject.TotalDelivery = mPcTotalDelivery.Value.HasValue ? (long)mPcTotalDelivery.Value.Value : 0;
				_DataObject.FreeConsumptionCapacity = (mPcFreeConsCapacity != null && mPcFreeConsCapacity.Value.HasValue) ? (long)mPcFreeConsCapacity.Value.Value : 0;
				// The base call comes after the record is filled, so it sees the current values.
				base.ConnectorValueChanged(connector);
			}
			catch (Exception e)
			{
				// The exception is passed to SendCVCException and not rethrown, and the finally
				// block still releases the lock.
				MsgMfc.SendCVCException(connector, e);
			}
			finally
			{
				Monitor.Exit(LockObject);
			}
		}

		public override void Dispose()
		{
			// The handler is unsubscribed first, so no config change can recreate connectors while
			// they are being disposed.
			ConfigChanged -= mEC_ConfigChanged;
			DisposeConnector(ref mPcConsDelivery);
			DisposeConnector(ref mPcConsDeliveryCom);
			DisposeConnector(ref mPcTotalCons);
			DisposeConnector(ref mPcTotalConsCom);
			DisposeConnector(ref mPcTotalDelivery);
			DisposeConnector(ref mPcTotalDeliveryCom);
			DisposeConnector(ref mPcFreeConsCapacity);
			DisposeConnector(ref mPcConsSetpoint);
			base.Dispose();
		}

		/// <summary>
		/// Writes this port's version byte and then the base class data. DeSerialize reads them in
		/// the same order.
		/// </summary>
		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(ver);
			base.Serialize(serializer, stream);
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			// Only version 1 is accepted. Any other byte, including 255 at end of stream, throws
			// before the base class data is read.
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
