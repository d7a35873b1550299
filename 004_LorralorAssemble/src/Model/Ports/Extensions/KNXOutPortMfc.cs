/*
 * Implements a KNX output port that sends the value of its Current connector and re-sends when
 * connector 12, the reverse connector, changes to a different value. Timing (DelaySEC, RuntimeSEC)
 * and on/off tracking are handed to an AbsBaseMfc helper: the port reports each on/off transition
 * to it, and when the helper raises StateChanged the port calls AbsBase_StateChanged with OnValue.
 * The configured data point type sets Current's value type and limits, and for some types switches
 * the helper off. Connector changes run under the port lock and then the module connection lock.
 * Serialization writes a version byte, then the base port data, then the helper's data, and reads
 * them back in the same order.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports.Extensions.KNX;
using Lorralor.Assemble.Model.Serializer;
using System;
using System.IO;
using System.Threading;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
	public class KNXOutPortMfc : KNXBasePortMfc, IOutputPort, ISerializeMfc, IAbsPortConfig
	{
		/// <summary>
		/// Created and subscribed in InitializePort; set to null by Dispose.
		/// </summary>
		protected AbsBaseMfc _absBase;
		private PortConnector _ReverseConnector;
		protected double _onValue = 100.0;
		/// <summary>
		/// A null DoubleN means no reverse value has been seen yet since the schema last started or
		/// stopped.
		/// </summary>
		private DoubleN _lastReverseValue = (DoubleN)default(NullReasons);
		private byte _serializeVersion = 1 ;
		public enum Connectors : byte
		{
			Current = 1,
			Freigabe = 2,
			Trigger = 12
		}
		/// <summary>
		/// DelaySEC and RuntimeSEC are stored in the helper rather than on the port, so they are
		/// serialized with the helper's data.
		/// </summary>
		public uint DelaySEC
		{
			get
			{
				return this._absBase.DelaySEC;
			}
			set
			{
				this._absBase.DelaySEC = value;
			}
		}
		public uint RuntimeSEC
		{
			get
			{
				return this._absBase.RuntimeSEC;
			}
			set
			{
				this._absBase.RuntimeSEC = value;
			}
		}
		/// <summary>
		/// Returns _onValue, which OnAbsBaseStateChanged passes to AbsBase_StateChanged.
		/// </summary>
		public double OnValue
		{
			get
			{
				return this._onValue;
			}
			set
			{
			}
		}
		public KNXOutPortMfc(AnyModulMfc parent, ushort iMAddress) : base(parent, iMAddress, PortTypes.KnxOutPort)
		{
			this.InitializePort();
		}
		public KNXOutPortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.KnxOutPort)
		{
			this.InitializePort();
		}
		private void InitializePort()
		{
			// Current starts as a Boolean with limits 0 to 100, the same setup ApplyConfigType
			// gives DPT1.
			base.Current = new PortConnector(this, 1, true, true, new PortConnectorValues(PortConnectorValueTypes.Boolean, 0, 0.0, 100.0));
			base.Current.AlternateValueTypes[0] = PortConnectorValueTypes.Boolean;
			base.Current.CanChangeLimits = false;
			base.Current.SendImmediately = true;
			this.CreateReverseConnector();
			base.ConnectorList.Add(base.Current);
			// The reverse connector is always created but is listed only when the schema version
			// is above 20. A port with no function block or schema does not list it.
			if (base.FunctionBlock != null && base.FunctionBlock.Schema != null && base.FunctionBlock.Schema.VersionNumber > 20)
			{
				base.ConnectorList.Add(this._ReverseConnector);
			}
			base.CanChangeConfig = true;
			base.ConfigType = 1;
			this._absBase = new AbsBaseMfc(this);
			this._absBase.Activate();
			this._absBase.StateChanged += new RssEventHandler(this.OnAbsBaseStateChanged);
			// Runs after the StateChanged subscription, so any handler the value change triggers
			// can already reach the helper.
			base.Current.Value = 0.0;
			base.ConfigChanged += new RssEventHandler(this.OnConfigChanged);
		}
		private void CreateReverseConnector()
		{
			this._ReverseConnector = new PortConnector(this, 12, false, false, PortConnectorValueTypes.String);
			this._ReverseConnector.AlternateValueTypes = new PortConnectorValueTypes[]
			{
				PortConnectorValueTypes.Number,
				PortConnectorValueTypes.Boolean
			};
			// Sinks must be listed for the reverse connector, whose value may be a string, number
			// or Boolean.
			this._ReverseConnector.SinkConnectionListRequired = true;
		}
		public override void SchemaStarted()
		{
			base.SchemaStarted();
			this._absBase.SchemaStarted();
			// Clearing the last reverse value means the first reverse value after a start is only
			// recorded and does not trigger a send.
			this._lastReverseValue = (DoubleN)default(NullReasons);
		}
		public override void SchemaStopping()
		{
			base.SchemaStopping();
			this._absBase.SchemaStopping();
			this._lastReverseValue = (DoubleN)default(NullReasons);
		}
		private void OnConfigChanged(object sender)
		{
			this.ApplyConfigType();
		}
		private void ApplyConfigType()
		{
			// Each supported type sets both the alternate type and the limits of Current. Any type
			// not listed leaves Current and the helper unchanged. Example: DPT6 gives a Number
			// limited to -128 to 127. DPT9 and DPT14 pass 3 as the fourth argument where the other
			// types pass 0.
			DataPointTypes configType = (DataPointTypes)base.ConfigType;
			switch (configType)
			{
			case DataPointTypes.DPT1:
				base.Current.AlternateValueTypes[0] = PortConnectorValueTypes.Boolean;
				base.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Boolean, 0.0, 100.0, 0, true);
				this._absBase.Activate();
				break;
			case DataPointTypes.DPT5:
				base.Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
				base.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0.0, 255.0, 0, true);
				this._absBase.Activate();
				break;
			case DataPointTypes.DPT6:
				base.Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
				base.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, -128.0, 127.0, 0, true);
				this._absBase.Activate();
				break;
			case DataPointTypes.DPT7:
				base.Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
				base.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0.0, 65535.0, 0, true);
				this._absBase.Activate();
				break;
			case DataPointTypes.DPT8:
				base.Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
				base.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, -32768.0, 32767.0, 0, true);
				this._absBase.Activate();
				break;
			case DataPointTypes.DPT9:
				base.Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
				base.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, -671088.64, 670760.96, 3, true);
				this._absBase.Activate();
				break;
			case DataPointTypes.DPT10:
				base.Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
				base.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, -2147483648.0, 2147483647.0, 0, true);
				// DPT10, DPT11 and DPT16 switch the helper off. Every other listed type switches
				// it back on.
				this._absBase.Deactivate();
				break;
			case DataPointTypes.DPT11:
				base.Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
				base.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, -2147483648.0, 2147483647.0, 0, true);
				this._absBase.Deactivate();
				break;
			case DataPointTypes.DPT12:
				base.Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
				base.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0.0, 4294967295.0, 0, true);
				this._absBase.Activate();
				break;
			case DataPointTypes.DPT13:
				base.Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
				base.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, -2147483648.0, 2147483647.0, 0, true);
				this._absBase.Activate();
				break;
			case DataPointTypes.DPT14:
				base.Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
				base.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, -9.223372036854776E+18, 9.223372036854776E+18, 3, true);
				this._absBase.Activate();
				break;
			case DataPointTypes.DPT16:
				// The helper is switched off before Current becomes a String with limits 0 to 14.
				this._absBase.Deactivate();
				base.Current.AlternateValueTypes[0] = PortConnectorValueTypes.String;
				base.Current.SetValueTypeOrLimits(PortConnectorValueTypes.String, 0.0, 14.0, 0, true);
				break;
			default:
				break;
			}
		}
		private void OnAbsBaseStateChanged(object sender)
		{
			AbsBase_StateChanged(this._absBase, (DoubleN)this.OnValue);
		}
		public override void ConnectorValueChanged(PortConnector connector)
		{
			// Takes the port lock, then the module connection lock, or the port lock a second time
			// when there is no module. The finally block releases them in the reverse order.
			MonitorExt.Enter2(this.LockObject, this);
			MonitorExt.Enter2(base.Modul != null ? (object)base.Modul.ConnectionObject.LockObject : this.LockObject, this);
			try
			{
				base.ConnectorValueChanged(connector);
				if (connector == base.Current)
				{
					this.OnCurrentChanged(connector);
				}
				else if (connector == this._ReverseConnector)
				{
					this.OnReverseChanged(connector);
				}
			}
			catch (Exception ex)
			{
				// Exceptions are reported for this connector and not rethrown, so the locks are
				// still released.
				MsgMfc.SendCVCException(connector, ex);
			}
			finally
			{
				Monitor.Exit(base.Modul != null ? (object)base.Modul.ConnectionObject.LockObject : this.LockObject);
				Monitor.Exit(this.LockObject);
			}
		}
		public override void ResetPort()
		{
			base.ResetPort();
			// The port acts only when the value differs from Min. It then writes Min, sends it,
			// and reports the off state to the helper.
			if (base.Current.Value != base.Current.Min)
			{
				PortConnector current = base.Current;
				DoubleN value = base.Current.Min;
				current.Value = value;
				this.SetPortValue();
				this._absBase.OnOffChanged(true);
			}
		}
		public override void OnFreigabeChanged()
		{
			MonitorExt.Enter2(this.LockObject, this);
			try
			{
				base.OnFreigabeChanged();
				// Passes the port's current FreigabeEuI to the helper after the base class has
				// handled the change.
				this._absBase.FreigabeAbs = base.FreigabeEuI;
			}
			finally
			{
				Monitor.Exit(this.LockObject);
			}
		}
		private void OnCurrentChanged(object sender)
		{
			// Sending is skipped while the schema loads or starts. The helper is still told the
			// on/off state, so its state follows the restored value.
			if (!base.FunctionBlock.Schema.IsLoading && !base.FunctionBlock.Schema.IsStarting)
			{
				this.SetPortValue();
			}
			// Off means no value or a value equal to Min. Example: with DPT5 (Min 0), a value of 0
			// is off and 128 is on.
			this._absBase.OnOffChanged(!base.Current.Value.HasValue || base.Current.Value.Value == base.Current.Min);
		}
		private void OnReverseChanged(object sender)
		{
			// The port re-sends only when both the new value and the previous one exist and
			// differ. Example: with previous value null and new value 5, it only records 5; if the
			// value then becomes 7, it calls OnCurrentChanged.
			if (this._ReverseConnector.Value.HasValue && this._lastReverseValue.HasValue && this._ReverseConnector.Value.Value != this._lastReverseValue.Value)
			{
				this.OnCurrentChanged(sender);
			}
			this._lastReverseValue = this._ReverseConnector.Value;
		}
		public override void Dispose()
		{
			// Unsubscribes before disposing the helper, so the helper cannot call back into the
			// port during its teardown.
			this._absBase.StateChanged -= new RssEventHandler(this.OnAbsBaseStateChanged);
			this._absBase.Dispose();
			this._absBase = null;
			base.Dispose();
		}
		public override void SetSerializeCompatiblity(SerializeVersion version)
		{
			base.SetSerializeCompatiblity(version);
			// For versions with a numeric value of at most 6, the reverse connector is removed.
			// For all later versions it is created and listed if it is missing.
			if ((uint)version <= 6u)
			{
				RemoveNewFeatureConnector(ref this._ReverseConnector);
			}
			else if (version == SerializeVersion.V501)
			{
				if (this._ReverseConnector == null)
				{
					this.CreateReverseConnector();
					base.ConnectorList.Add(this._ReverseConnector);
				}
			}
			else if (this._ReverseConnector == null)
			{
				this.CreateReverseConnector();
				base.ConnectorList.Add(this._ReverseConnector);
			}
		}
		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			// The write order (version, base data, helper data) must match DeSerialize.
			stream.WriteByte(this._serializeVersion);
			base.Serialize(serializer, stream);
			this._absBase.Serialize(serializer, stream);
		}
		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			// Only format 1 is accepted. Any other byte, including 255 from end of stream, throws
			// NotSupportedException with that byte in the message.
			byte b = (byte)stream.ReadByte();
			if (b == 1)
			{
				base.DeSerialize(serializer, stream);
				this._absBase.DeSerialize(serializer, stream);
				return;
			}
			throw new NotSupportedException(ce.zs(1204944043) + b.ToString());
		}
	}
}
