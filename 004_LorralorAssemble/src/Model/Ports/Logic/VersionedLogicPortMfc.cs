using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
	/// <summary>
	/// The part that the logic ports written from their callers (Color, Text, Heatlin, Heating, Lan,
	/// Cascade) share: a version byte of their own in front of the LogicPortBaseMfc data, as the other
	/// logic ports write it, and their result computed under the port's lock while Freigabe is given.
	/// </summary>
	public abstract class VersionedLogicPortMfc : LogicPortBaseMfc, ISerializeMfc
	{
		private byte serializeVersion = 1;

		protected VersionedLogicPortMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
			: base(fb, iFBAddress, portType)
		{
		}

		/// <summary>
		/// Hands the change on and, where compute says so, computes the result again.
		/// </summary>
		protected void ConnectorValueChanged(PortConnector connector, bool compute)
		{
			MonitorExt.Enter2(LockObject, connector);
			try
			{
				base.ConnectorValueChanged(connector);
				if (compute)
				{
					ComputeResult();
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

		public override void ComputeResult()
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				if (!FreigabeEuI)
				{
					return;
				}
				Compute();
			}
			catch (Exception ex)
			{
				MsgMfc.SendCRException(this, ex);
			}
			finally
			{
				Monitor.Exit(LockObject);
			}
		}

		/// <summary>
		/// The port's result, while Freigabe is given.
		/// </summary>
		protected virtual void Compute()
		{
		}

		public new void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(serializeVersion);
			base.Serialize(serializer, stream);
		}

		public new void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			byte b = (byte)stream.ReadByte();
			if (b != 1)
			{
				throw new NotSupportedException(GetType().Name + ".DeSerialize.UnsupportedVersion-" + b);
			}
			base.DeSerialize(serializer, stream);
		}
	}
}
