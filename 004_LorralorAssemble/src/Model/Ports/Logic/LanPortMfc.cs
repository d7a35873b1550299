using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
	/// <summary>
	/// Sends into the local network each time Current switches on: WOL a wake-on-LAN packet to the
	/// MAC address in Address, TCP and UDP the Text to Address:PortNo, HTTP a GET of the URL in
	/// Address. Result shows whether the last sending succeeded.
	/// </summary>
	public class LanPortMfc : VersionedLogicPortMfc, ISerializeMfc, IDisposable
	{
		public enum Connectors : byte { Current = 1, Freigabe, Address = 11, PortNo, Text, Result }

		public PortConnector Address;
		public PortConnector PortNo;
		public PortConnector Text;
		public PortConnector Result;

		private bool lastOn;

		public LanPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
			: base(fb, iFBAddress, PortTypes.Lan)
		{
			Current = new PortConnector(this, 1, true, false, PortConnectorValueTypes.Boolean);
			Current.CanChangeLimits = false;
			Current.IsImportantForLogic = true;
			Address = new PortConnector(this, 11, false, false, PortConnectorValueTypes.String);
			Address.Send2Flash = true;
			PortNo = new PortConnector(this, 12, false, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0.0, 65535.0));
			PortNo.Value = (DoubleN)9.0;
			PortNo.Send2Flash = true;
			Text = new PortConnector(this, 13, false, false, PortConnectorValueTypes.String);
			Text.Send2Flash = true;
			Result = new PortConnector(this, 14, false, true, PortConnectorValueTypes.Boolean);
			Result.CanChangeLimits = false;
			ConnectorList.Add(Current);
			ConnectorList.Add(Address);
			ConnectorList.Add(PortNo);
			ConnectorList.Add(Text);
			ConnectorList.Add(Result);
		}

		public override void Dispose()
		{
			DisposeConnector(ref Address);
			DisposeConnector(ref PortNo);
			DisposeConnector(ref Text);
			DisposeConnector(ref Result);
			base.Dispose();
		}

		public override void ConnectorValueChanged(PortConnector connector)
		{
			MonitorExt.Enter2(LockObject, connector);
			try
			{
				base.ConnectorValueChanged(connector);
				if (connector == Current)
				{
					bool on = Current.Value.HasValue && Current.Value.Value > Current.Min;
					if (on && !lastOn && FreigabeEuI && FunctionBlock.Schema.IsRunning)
					{
						string address = Address.Value.HasValue ? Address.Value.ToString() : string.Empty;
						int port = PortNo.Value.HasValue ? (int)PortNo.Value.Value : 9;
						string text = Text.Value.HasValue ? Text.Value.ToString() : string.Empty;
						ThreadPool.QueueUserWorkItem(delegate { Send((LanPortTypes)ConfigType, address, port, text); });
					}
					lastOn = on;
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

		/// <summary>
		/// Runs outside the logic thread, since a connection may take its time.
		/// </summary>
		private void Send(LanPortTypes type, string address, int port, string text)
		{
			bool ok = false;
			try
			{
				byte[] data = Encoding.UTF8.GetBytes(text);
				switch (type)
				{
					case LanPortTypes.WOL:
						string mac = address.Replace(":", "").Replace("-", "").Replace(".", "");
						data = new byte[102];
						for (int i = 0; i < 6; i++)
							data[i] = 0xFF;
						for (int i = 6; i < 102; i++)
							data[i] = Convert.ToByte(mac.Substring(((i - 6) % 6) * 2, 2), 16);
						using (UdpClient udp = new UdpClient())
						{
							udp.EnableBroadcast = true;
							udp.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, port));
						}
						break;
					case LanPortTypes.TCP:
						using (TcpClient tcp = new TcpClient(address, port))
						{
							tcp.GetStream().Write(data, 0, data.Length);
						}
						break;
					case LanPortTypes.UDP:
						using (UdpClient udp = new UdpClient())
						{
							udp.Send(data, data.Length, address, port);
						}
						break;
					case LanPortTypes.HTTP:
						using (WebClient web = new WebClient())
						{
							web.DownloadString(address);
						}
						break;
					default:
						return;
				}
				ok = true;
				if (Trace)
				{
					MsgMfc.SendTraceMessage(this, "LanPort " + type + " sent to " + address + ":" + port);
				}
			}
			catch (Exception ex)
			{
				MsgMfc.SendCRException(this, ex);
			}
			MonitorExt.Enter2(LockObject, this);
			try
			{
				if (!IsDisposed)
				{
					Result.Value = ok ? Result.Max : Result.Min;
				}
			}
			finally
			{
				Monitor.Exit(LockObject);
			}
		}
	}
}
