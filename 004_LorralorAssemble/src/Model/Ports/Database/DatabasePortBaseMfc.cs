using System;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Database
{
	/// <summary>
	/// Base of the database ports. The port's record (DataObject) goes to the database server as
	/// remote data of the function block (ConfigProperty, FBGuid, FBAddress); the server's answers
	/// come back as connector values of the config pack.
	/// </summary>
	public abstract class DatabasePortBaseMfc : PortBaseMfc
	{
		/// <summary>Base element input (ConID 12; the ports number their own from 13).</summary>
		public PortConnector Trigger;

		/// <summary>
		/// Every change is sent and every record queued; otherwise only the latest record of the
		/// port waits for the next send.
		/// </summary>
		public bool SendEveryItem;

		public DatabasePortBaseMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
			: base(fb, iFBAddress, portType)
		{
			Trigger = new PortConnector(this, 12, true, false, PortConnectorValueTypes.Boolean);
			ConnectorList.Add(Trigger);
		}

		/// <summary>The ports set Current in their constructor; it joins the connector list.</summary>
		public new PortConnector Current
		{
			get { return base.Current; }
			set
			{
				base.Current = value;
				ConnectorList.Add(value);
			}
		}

		protected abstract ISerializeMfc DataObject { get; }

		protected abstract ConfigProperties ConfigProperty { get; }

		/// <summary>
		/// A changed input or the trigger sends the record; with SendEveryItem every change that
		/// reaches the base does. Outputs set by the port or the server's answer send nothing.
		/// </summary>
		public override void ConnectorValueChanged(PortConnector connector)
		{
			base.ConnectorValueChanged(connector);
			if (FreigabeEuI && (SendEveryItem || connector == Trigger || connector.IsInput))
			{
				SendToServer();
			}
		}

		/// <summary>Handles the change like any port, without sending the record.</summary>
		public void DoPortBaseConnectorValueChanged(PortConnector connector)
		{
			base.ConnectorValueChanged(connector);
		}

		public void SendToServer()
		{
			FunctionBlock.Schema.HasRemoteData = true;
			DataItem item = new DataItem(ConfigProperty, FunctionBlock.Serializer.Serialize(DataObject), FunctionBlock.Guid, FBAddress);
			FunctionBlock.Packs.RemoteDataPack.Enqueue(item, DateTime.Now.Ticks, SendEveryItem);
		}

		public override void Dispose()
		{
			DisposeConnector(ref Trigger);
			base.Dispose();
		}
	}
}
