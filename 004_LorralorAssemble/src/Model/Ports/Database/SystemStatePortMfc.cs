/*
 * Combines seven boolean inputs into a single status code from 0 to 7, stores it in
 * SystemStatePortData, and shows it on Current. Every change to a connector other than Current
 * recomputes the code under LockObject and then hands over to the base class. The data record
 * serializes just that code behind a version byte.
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
	/// Holds one int behind version byte 1. DeSerialize throws NotSupportedException for any other
	/// version.
	/// </summary>
	public class SystemStatePortData : ISerializeMfc
	{
		private int _CustomStatus;

		private byte ver = 1;

		public int CustomStatus
		{
			get
			{
				return _CustomStatus;
			}
			set
			{
				_CustomStatus = value;
			}
		}

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(ver);
			stream.Write(serializer.SerializeInt(CustomStatus));
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			byte iVer = (byte)stream.ReadByte();
			if (iVer == 1)
			{
				CustomStatus = serializer.DeSerializeInt(stream);
			}
			else
			{
				throw new NotSupportedException("Port version: " + iVer);
			}
		}
	}
	/// <summary>
	/// The port's own stream is a version byte followed by the base class data.
	/// </summary>
	public class SystemStatePortMfc : DatabasePortBaseMfc, ISerializeMfc, IDisposable
	{
		public enum Connectors : byte
		{
			Maintenance = 13,
			Warning = 14,
			Error = 15,
			User1 = 16,
			User2 = 17,
			User3 = 18,
			User4 = 19
		}

		private SystemStatePortData _DataObject = new SystemStatePortData();

		private PortConnector mPcMaintenance;

		private PortConnector mPcWarning;

		private PortConnector mPcError;

		private PortConnector mPcUser1;

		private PortConnector mPcUser2;

		private PortConnector mPcUser3;

		private PortConnector mPcUser4;

		private byte ver = 1;

		protected override ISerializeMfc DataObject => _DataObject;

		protected override ConfigProperties ConfigProperty => ConfigProperties.SystemStateData;

		public SystemStatePortMfc(FunctionBlockMfc fb, ushort iFBAddress)
			: base(fb, iFBAddress, PortTypes.SystemState)
		{
			// The range 0 to 7 on Current covers exactly the status codes that
			// ConnectorValueChanged can produce.
			Current = new PortConnector(this, 1, false, true, new PortConnectorValues(PortConnectorValueTypes.Integer, 0, 0.0, 7.0));
			mPcMaintenance = new PortConnector(this, 13, true, false, PortConnectorValueTypes.Boolean);
			mPcWarning = new PortConnector(this, 14, true, false, PortConnectorValueTypes.Boolean);
			mPcError = new PortConnector(this, 15, true, false, PortConnectorValueTypes.Boolean);
			mPcUser1 = new PortConnector(this, 16, true, false, PortConnectorValueTypes.Boolean);
			mPcUser2 = new PortConnector(this, 17, true, false, PortConnectorValueTypes.Boolean);
			mPcUser3 = new PortConnector(this, 18, true, false, PortConnectorValueTypes.Boolean);
			mPcUser4 = new PortConnector(this, 19, true, false, PortConnectorValueTypes.Boolean);
			ConnectorList.Add(mPcMaintenance);
			ConnectorList.Add(mPcWarning);
			ConnectorList.Add(mPcError);
			ConnectorList.Add(mPcUser1);
			ConnectorList.Add(mPcUser2);
			ConnectorList.Add(mPcUser3);
			ConnectorList.Add(mPcUser4);
		}

		public override void OnInitializePort()
		{
			base.OnInitializePort();
			// All seven inputs start at 0, so the first status computed is 0.
			mPcMaintenance.Value = (DoubleN)0.0;
			mPcWarning.Value = (DoubleN)0.0;
			mPcError.Value = (DoubleN)0.0;
			mPcUser1.Value = (DoubleN)0.0;
			mPcUser2.Value = (DoubleN)0.0;
			mPcUser3.Value = (DoubleN)0.0;
			mPcUser4.Value = (DoubleN)0.0;
		}

		public override void ConnectorValueChanged(PortConnector connector)
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				// Checks the inputs from highest priority to lowest and takes the first one above
				// 0: User4 gives 7, then User3, User2, User1, Error, Warning, and Maintenance
				// gives 1. If none is above 0, the code is 0.
				if (connector != Current)
				{
					// For example, with Warning and Error both set, Error is checked first and the
					// code is 3. Setting User1 as well would raise it to 4.
					if (mPcUser4.Value.HasValueGT0)
					{
						_DataObject.CustomStatus = 7;
					}
					else if (mPcUser3.Value.HasValueGT0)
					{
						_DataObject.CustomStatus = 6;
					}
					else if (mPcUser2.Value.HasValueGT0)
					{
						_DataObject.CustomStatus = 5;
					}
					else if (mPcUser1.Value.HasValueGT0)
					{
						_DataObject.CustomStatus = 4;
					}
					else if (mPcError.Value.HasValueGT0)
					{
						_DataObject.CustomStatus = 3;
					}
					else if (mPcWarning.Value.HasValueGT0)
					{
						_DataObject.CustomStatus = 2;
					}
					else if (mPcMaintenance.Value.HasValueGT0)
					{
						_DataObject.CustomStatus = 1;
					}
					else
					{
						_DataObject.CustomStatus = 0;
					}
					if (Trace)
					{
						LogMfc.Debug("Neuer Status: " + _DataObject.CustomStatus.ToString());
					}
					// Current is only written when another connector changed, so setting Current
					// never triggers a recomputation.
					Current.Value = (DoubleN)(double)_DataObject.CustomStatus;
				}
				// The base call runs after CustomStatus is updated, so it sees the new code.
				base.ConnectorValueChanged(connector);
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

		public override void Dispose()
		{
			DisposeConnector(ref mPcMaintenance);
			DisposeConnector(ref mPcWarning);
			DisposeConnector(ref mPcError);
			DisposeConnector(ref mPcUser1);
			DisposeConnector(ref mPcUser2);
			DisposeConnector(ref mPcUser3);
			DisposeConnector(ref mPcUser4);
			base.Dispose();
		}

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(ver);
			base.Serialize(serializer, stream);
		}

		/// <summary>
		/// Only version 1 is read. At end of stream ReadByte returns -1, which becomes 255 and
		/// throws.
		/// </summary>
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
