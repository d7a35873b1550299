/*
 * Forwards the value of the single Current connector to every network host listed in the port's
 * configuration. Each host with a hostname is bound to a send client from the schema's
 * NetSendClients registry, found or added by resolved hostname and port, and that client's
 * RefCount is raised. Sending puts a NetSndItem on each bound client's queue. Sends happen when
 * Current changes and again from a timer callback while FreigabeEuI is set. Bindings are made on
 * schema start and config load, and released on schema stop and before a reload; each release is
 * followed by RemoveRefCount0 on the registry. Entry points take LockObject so sends do not
 * interleave with rebinding.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public class NetSndPortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable
    {
        /// <summary>
        /// Replaced as a whole by LoadConfig. Each Hosts entry carries a hostname, port, receive
        /// port, trace flag and the Client bound to it at run time.
        /// </summary>
        private NetSndConfig _config = new NetSndConfig();
        /// <summary>
        /// Every path that starts this timer also re-arms it from its callback with Start(10 *
        /// 1000), so sending repeats only while FreigabeEuI stays set.
        /// </summary>
        private TimerMfc _timer;
        /// <summary>
        /// Written first by Serialize. DeSerialize accepts only the value 1.
        /// </summary>
        private byte _serializeVersion = 1;

        public enum Connectors : byte
        {
            Current = 1
        }

        public NetSndConfig Config
        {
            get { return _config; }
        }

        public NetSndPortMfc(FunctionBlockMfc fb, UInt16 iFBAddress) : base(fb, iFBAddress, PortTypes.NetSnd)
        {
            // Created with _connheck as its callback but not started here. It runs only after
            // SchemaStarted, OnFreigabeChanged, a Current change or LoadConfig starts it.
            _timer = new TimerMfc(this._connheck, null, 10 * 1000, -1);
            this.Current = new PortConnector(this, (byte)Connectors.Current, true, false, PortConnectorValueTypes.Number);
            this.Current.Send2Flash = true;

            // Lets Current carry either a number or a boolean besides its declared number type.
            this.Current.AlternateValueTypes = new PortConnectorValueTypes[]
                {
                    PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean
                };

            this.ConnectorList.Add(this.Current);
        }

        /// <summary>
        /// Skips null entries and empty hostnames. The comma is added only when a name is already
        /// in the list, so hosts "a", "", "b" give "a,b". With no usable host the result is an
        /// empty string.
        /// </summary>
        public string GetHosts()
        {
            string listHosts = string.Empty;

            for (int i = 0; i < _config.Hosts.Length; i++)
            {
                if (_config.Hosts[i] != null && !_config.Hosts[i].Hostname.IsNullOrEmpty())
                {
                    if (!listHosts.IsNullOrEmpty())
                    {
                        listHosts += ",";
                    }

                    listHosts += _config.Hosts[i].Hostname;
                }
            }

            return listHosts;
        }

        /// <summary>
        /// Only the first host's port is reported. 50000 is returned when there is no host or the
        /// first entry is null.
        /// </summary>
        public int GetPort()
        {
            if (_config.Hosts.Length > 0 && _config.Hosts[0] != null)
            {
                return _config.Hosts[0].Port;
            }

            return 50000;
        }

        /// <summary>
        /// Reports the receive port name of the first host only, or an empty string if any link in
        /// that chain is missing.
        /// </summary>
        public string GetReceivePort()
        {
            if (_config.Hosts.Length > 0 && _config.Hosts[0] != null && _config.Hosts[0].NetRcvPort != null && !string.IsNullOrEmpty(_config.Hosts[0].NetRcvPort.Name))
            {
                return _config.Hosts[0].NetRcvPort.Name;
            }

            return string.Empty;
        }

        /// <summary>
        /// Undoes the RefCount increment made by updateSendClient and clears Client, so sendMessage
        /// then skips the host. The client stays in the registry until a caller runs
        /// RemoveRefCount0.
        /// </summary>
        private void removeClient()
        {
            lock (LockObject)
            {
                for (int i = 0; i < this._config.Hosts.Length; i++)
                {
                    if (this._config.Hosts[i].Client != null)
                    {
                        this._config.Hosts[i].Client.RefCount--;
                        this._config.Hosts[i].Client = null;
                    }
                }
            }
        }

        /// <summary>
        /// Hostnames are trimmed and the trimmed form is stored back. The _DEVICE_ID_ and
        /// _DEVICE_IP_ placeholders are replaced only in the local lookup key, by
        /// GetNextDPart(true) or GetNextDPart(false), or by "NotAssigned" when the schema has no
        /// LocalNetworkConfig. The stored Hostname keeps the placeholder, so it can be resolved
        /// again on the next bind. Hosts with an empty hostname get no client.
        /// </summary>
        private void updateSendClient()
        {
            lock (LockObject)
            {
                for (int i = 0; i < this._config.Hosts.Length; i++)
                {
                    if (!_config.Hosts[i].Hostname.IsNullOrEmpty())
                    {
                        string key = _config.Hosts[i].Hostname.Trim();

                        this._config.Hosts[i].Hostname = key;

                        if (key.Contains("_DEVICE_ID_"))
                        {
                            if (FunctionBlock.Schema.LocalNetworkConfig != null)
                            {
                                key = key.Replace("_DEVICE_ID_", FunctionBlock.Schema.LocalNetworkConfig.GetNextDPart(true).ToString());
                            }
                            else
                            {
                                key = key.Replace("_DEVICE_ID_", "NotAssigned");
                            }
                        }

                        if (key.Contains("_DEVICE_IP_"))
                        {
                            if (FunctionBlock.Schema.LocalNetworkConfig != null)
                            {
                                key = key.Replace("_DEVICE_IP_", FunctionBlock.Schema.LocalNetworkConfig.GetNextDPart(false).ToString());
                            }
                            else
                            {
                                key = key.Replace("_DEVICE_IP_", "NotAssigned");
                            }
                        }

                        // The registry returns an existing client for this key and port or adds a
                        // new one. RefCount records how many host bindings point at it.
                        this._config.Hosts[i].Client = FunctionBlock.Schema.NetSendClients.FindByHostnameOrAdd(key, this._config.Hosts[i].Port);
                        this._config.Hosts[i].Client.RefCount++;
                        // The queue limit grows with the bindings: 20 items per reference, so a
                        // client used by 3 hosts holds up to 60 items.
                        this._config.Hosts[i].Client.ItemQueue.Limit = this._config.Hosts[i].Client.RefCount * 20;

                    }
                }
            }
        }

        /// <summary>
        /// Clients are bound before the timer starts, so the first tick already finds clients to
        /// send to.
        /// </summary>
        public override void SchemaStarted()
        {
            base.SchemaStarted();

            updateSendClient();
            _timer.Start(20 * 1000); //every 10s probe (after 20 sec)
        }

        /// <summary>
        /// The timer is stopped before clients are released so no tick enqueues during release.
        /// Clients left with no references are then purged from the registry.
        /// </summary>
        public override void SchemaStopping()
        {
            base.SchemaStopping();

            _timer.Stop();
            removeClient();
            FunctionBlock.Schema.NetSendClients.RemoveRefCount0();
        }

        public override void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// On enable the first send comes after 1 s. On disable the timer stops, and because
        /// _connheck re-arms it only while FreigabeEuI is set, it stays stopped.
        /// </summary>
        public override void OnFreigabeChanged()
        {
            lock (LockObject)
            {
                base.OnFreigabeChanged();
                if (this.FreigabeEuI)
                {
                    this._timer.Start(1 * 1000); //every 10s compute (after 1 sec)

                    if (Trace) LogMfc.Debug("Start periodic UDP-Checker");
                }
                else
                {
                    _timer.Stop();
                    if (Trace) LogMfc.Debug("Stop periodic UDP-Checker");
                }
            }
        }

        /// <summary>
        /// A change of Current sends at once. The timer is stopped first and restarted afterwards,
        /// so the next periodic send comes 10 s after the last change. Exceptions are reported
        /// through SendCVCException and not rethrown.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            lock (LockObject)
            {
                try
                {
                    base.ConnectorValueChanged(connector);

                    if (connector == this.Current)
                    {
                        _timer.Stop();

                        ComputeResult();

                        if (this.FreigabeEuI)
                        {
                            _timer.Start(10 * 1000);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MsgMfc.SendCVCException(connector, ex);
                }
            }
        }

        /// <summary>
        /// Timer callback. It sends and re-arms itself under LockObject, so a tick cannot run in
        /// the middle of a value change or a rebind.
        /// </summary>
        private void _connheck(object state)
        {
            lock (LockObject)
            {
                ComputeResult();

                if (this.FreigabeEuI)
                {
                    _timer.Start(10 * 1000);
                }
            }
        }

        /// <summary>
        /// If the port has been disposed, the timer is stopped and disposed instead of sending.
        /// Otherwise the method returns without sending when the schema is not running or no hosts
        /// are configured. Each host gets the current value only while FreigabeEuI is set.
        /// Exceptions go to SendCRException.
        /// </summary>
        public override void ComputeResult()
        {
            lock(LockObject)
            {
                try
                {
                    if (this.IsDisposed)
                    {
                        _timer.Stop();
                        _timer.Dispose();
                        return;
                    }

                    if (!FunctionBlock.Schema.IsRunning) return;

                    if (this._config == null) return;
                    if (this._config.Hosts == null) return;
                    if (this._config.Hosts.Length <= 0) return;

                    if (FreigabeEuI)
                    {
                        for (int i = 0; i < this._config.Hosts.Length; i++)
                        {

                            sendMessage(this._config.Hosts[i]);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MsgMfc.SendCRException(this, ex);
                }
            }
        }

        /// <summary>
        /// Hosts without a bound client, such as those with empty hostnames, are skipped. The item
        /// records Current.Value at this moment, and tracing is on if either the host or the port
        /// has Trace set.
        /// </summary>
        private void sendMessage(NetSndHost host)
        {
            if (host == null) return;
            if (host.Client == null) return;

            NetSndItem item = new NetSndItem();
            item.NetRcvPort = host.NetRcvPort;
            item.Value = this.Current.Value;
            item.Trace = host.Trace || this.Trace;

            host.Client.ItemQueue.Enqueue(item);
        }

        /// <summary>
        /// The order matters: stop the timer, release the old bindings, deserialize into a fresh
        /// config, bind its hosts, then purge clients with no references. Because rebinding comes
        /// before the purge, a client still used by the new config keeps a nonzero count and
        /// survives. Sending resumes after 20 s if FreigabeEuI is set.
        /// </summary>
        public override void LoadConfig(byte[] pConfig)
        {
            _timer.Stop();

            this.removeClient();

            NetSndConfig config = new NetSndConfig();
            using (MemoryStream ms = new MemoryStream(pConfig))
            {
                FunctionBlock.Serializer.DeSerialize(ms, config);
            }

            this._config = config;
            this.updateSendClient();
            FunctionBlock.Schema.NetSendClients.RemoveRefCount0();

            if (this.FreigabeEuI)
            {
                _timer.Start(20 * 1000);
            }
        }

        /// <summary>
        /// The write order of version byte, config and base data must match DeSerialize.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(_serializeVersion);

            serializer.Serialize(stream, _config);

            base.Serialize(serializer, stream);
        }

        /// <summary>
        /// Deserializes into the existing _config object. Any version other than 1 throws
        /// NotSupportedException; at end of stream ReadByte gives -1, which casts to 255 and is
        /// rejected too.
        /// </summary>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte version = (byte)stream.ReadByte();
            if (version == 1)
            {
                serializer.DeSerialize(stream, _config);

                base.DeSerialize(serializer, stream);
            }
            else
            {
                throw new System.NotSupportedException("Version der Serialisierung wird nicht unterstützt: " + version.ToString());
            }
        }
    }
}
