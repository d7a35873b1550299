/*
 * Keeps a TCP link to a control system for an Android visualization and copies the control
 * system's configuration into the schema held by the application cache. One CommClientVMTCP drives
 * the state flags through its events. Connected asks for either the full configuration or the
 * network settings, and DataReceived routes each item down through control system, function block,
 * port and connector. Error and disconnect events close the link and show a toast. Send methods
 * queue only values whose New counterpart differs and send them on a background thread, while a
 * 5-second watchdog reconnects after 70 seconds without data.
 */
using System;
using Android.App;
using System.Threading;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication.EventArgs;
using Lorralor.Assemble.ViewModel.Visualization;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Common;
using System.Net;
using com.visualisierung.mobil;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    /// <summary>
    /// Owns the client connection and the flags that gate sending. Activity must be assigned before
    /// any client event fires, because the handlers use it for resources, toasts and the UI thread.
    /// </summary>
    public class Communication
    {
        /// <summary>
        /// One serializer shared by every handler and Send method, so received values and outgoing
        /// ConfigItems use the same encoding.
        /// </summary>
        private SerializeMfc serializer = new SerializeMfc(false);
        /// <summary>
        /// Created once in the constructor and never replaced. Its SendLock also serializes Connect
        /// and every Send method, so a new connection attempt cannot overlap with a pack being
        /// built.
        /// </summary>
        private CommClientVMTCP _client;
        /// <summary>
        /// When true, a successful connect requests the full configuration instead of the network
        /// settings, and polling is disabled. Any failure event clears it and raises
        /// RequestSchemaByIPFailed, so a failed schema request is reported only once.
        /// </summary>
        public bool WaitForSchema;
        public Activity Activity;
        /// <summary>
        /// Held by the watchdog while it runs its disconnect-and-reconnect sequence.
        /// </summary>
        private object synObj = new object();
        /// <summary>
        /// Null while the watchdog is stopped. StartWatchdog and StopWatchdog use that null check
        /// so that at most one timer exists.
        /// </summary>
        private Timer watchdog;
        private bool disableWatchdog = false;
        private bool isConnected = false;
        private bool tryConnected = false;
        private bool canSendChanges = false;
        /// <summary>
        /// Set each time a data packet passes the control-system-id check, and after each watchdog
        /// reconnect. MinValue means no packet has arrived yet, and in that state the watchdog
        /// never fires.
        /// </summary>
        public DateTime _lastWatchdogChange = DateTime.MinValue;
        /// <summary>
        /// Records the raiseMessage argument of the last SendSchema call.
        /// </summary>
        private bool _showMessageAfterSchemaSent = true;

        public Communication()
        {
            // Receive and send timeouts of 3000 ms are applied right after construction, before
            // any connection is started.
            _client = new CommClientVMTCP(21, 3);

            _client.SetReceiveTimeout(3000);
            _client.SetSendTimeout(3000);

            // All client events are wired here once. The handlers run on the client's threads,
            // which is why each UI action is marshalled with RunOnUiThread.
            _client.DataReceived += _client_DataReceived;
            _client.ErrorReceived += _client_ErrorReceived;
            _client.Connected += _client_Connected;
            _client.RequestingData += _client_RequestingData;
            _client.RemoteSideDisconnected += _client_RemoteSideDisconnected;
            _client.ConfigLoadedReceived += _client_ConfigLoadedReceived;
            _client.SchemaNotAvailable += _client_SchemaNotAvailable;
            _client.NetworkConfigReceived += _client_NetworkConfigReceived;
        }

        public event EventHandler IsConnectedChanged;

        /// <summary>
        /// Raised from the IsConnected setter on every assignment, even if the value does not
        /// change. Its sender is always null.
        /// </summary>
        private void OnIsConnectedChanged()
        {
            EventHandler isConnectedChangedHandler = IsConnectedChanged;
            if (isConnectedChangedHandler != null)
            {
                isConnectedChangedHandler(null, new System.EventArgs());
            }
        }

        /// <summary>
        /// Casts the Activity's Application to Cache, so it throws if Activity is not set yet or
        /// its application is not a Cache.
        /// </summary>
        public Cache Cache
        {
            get
            {
                return (Cache)Activity.Application;
            }
        }

        public CommClientVMTCP Client
        {
            get { return _client; }
        }

        public event RssEventHandler RequestSchemaByIPFailed;

        /// <summary>
        /// Takes a local copy of the delegate before the null check, so a subscriber removed on
        /// another thread between check and call cannot cause a null invocation.
        /// </summary>
        private void RaiseRequestSchemaByIPFailed()
        {
            RssEventHandler requestSchemaByIPFailedHandler = RequestSchemaByIPFailed;
            if (requestSchemaByIPFailedHandler != null)
            {
                requestSchemaByIPFailedHandler(null);
            }
        }

        public void ConnectHotspots()
        {
        }

        /// <summary>
        /// Starts at most one connection attempt. TryConnected is checked and set inside SendLock,
        /// so a second call made before the Connected event (or before Disconnect resets the flag)
        /// does nothing. The ip must be a valid address string, or IPAddress.Parse throws.
        /// </summary>
        public void Connect(string ip, int port, double interval)
        {
            lock (_client.SendLock)
            {
                if (!TryConnected)
                {
                    TryConnected = true;
                    ConnectHotspots();

                    _client.IpAddress = IPAddress.Parse(ip);
                    _client.Port = port;
                    // A schema request uses a RefreshInterval of 0 so that no polling starts while
                    // the full configuration is being fetched. Otherwise the caller's interval is
                    // used.
                    if (WaitForSchema)
                    {
                        _client.RefreshInterval = 0;
                    }
                    else
                    {
                        _client.RefreshInterval = interval;
                    }
                    // Returns right away. The result arrives later through the Connected,
                    // ErrorReceived or SchemaNotAvailable events.
                    _client.StartAsync();
                }
            }
        }

        /// <summary>
        /// Uses the same named cache monitor as other cache users, so the flags cannot reset while
        /// another thread holds it. Exceptions from the client are only logged, and the finally
        /// block always resets the state.
        /// </summary>
        public void Disconnect()
        {
            Cache.GetInstance().MonitorEnter("_communicationForm.CommandReceivedByFbs.6480500");
            try
            {
                if (_client != null)
                {
                    if (_client.IsConnected)
                    {
                        _client.Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                LogMfc.Debug("Exception while disconnecting: " + ex.Message);
            }
            finally
            {
                // Schema changes are reset on a pool thread rather than inline. OnDisconnected
                // calls Cache.GetInstance() itself and catches its own exceptions.
                ThreadPool.QueueUserWorkItem(OnDisconnected);

                // Clearing TryConnected allows the next Connect call to start a new attempt.
                // Clearing IsConnected also turns off CanSendChanges and raises
                // IsConnectedChanged.
                TryConnected = false;
                IsConnected = false;
                Cache.GetInstance().MonitorExit("_communicationForm.CommandReceivedByFbs.6480500");
            }
        }

        public void StartWatchdog()
        {
            if (watchdog == null)
            {
                LogMfc.Debug("start watchdog");
                // Due time 0 means the first tick runs at once, and after that every 5000 ms on a
                // thread-pool thread.
                watchdog = new Timer(WatchdogTick, null, 0, 5000);
            }
        }

        public void StopWatchdog()
        {
            if (watchdog != null)
            {
                LogMfc.Debug("stop watchdog");
                // Disposing the timer stops further ticks, though a tick that is already running
                // finishes.
                watchdog.Dispose();
                watchdog = null;
            }
        }

        /// <summary>
        /// Only sets a flag. Ticks keep coming but return early while the flag is set.
        /// </summary>
        public void DisableWatchdog()
        {
            disableWatchdog = true;
        }

        public void EnableWatchdog()
        {
            disableWatchdog = false;
        }

        /// <summary>
        /// Reconnects only when a schema is loaded and at least one packet has been received. Then
        /// it acts if the last packet is more than 70 seconds old or the link is marked down. For
        /// example, if the last packet arrived 75 seconds ago, the tick disconnects, waits 500 ms,
        /// reconnects to the same address, port and interval, and restarts the 70-second window.
        /// </summary>
        private void WatchdogTick(object o)
        {
            Cache cache = Cache.GetInstance();
            try
            {
                LogMfc.Debug("watchdog tick");
                if (_lastWatchdogChange != DateTime.MinValue && cache.VisualizationSchema != null)
                {
                    // Checked after the MinValue and schema test. A tick that arrives while a
                    // reconnect is already running therefore logs and returns.
                    if (disableWatchdog)
                    {
                        LogMfc.Debug("watchdog disabled");
                        return;
                    }
                    if (_lastWatchdogChange < DateTime.Now.AddSeconds(-70) || !IsConnected)
                    {
                        MonitorExt.Enter(synObj);
                        try
                        {
                            // The watchdog is disabled for the whole sequence and enabled again in
                            // finally, so an exception in Disconnect or Connect cannot leave it
                            // switched off.
                            DisableWatchdog();

                            LogMfc.Debug("watchdog trigger disconnect");
                            Disconnect();
                            // The pause gives the client time to close the old socket before
                            // Connect starts a new attempt.
                            Thread.Sleep(500);

                            LogMfc.Debug("watchdog now reconnect");
                            // Reuses the current RefreshInterval. If the last connect was a schema
                            // request, that value is 0.
                            Connect(_client.IpAddress.ToString(), _client.Port, _client.RefreshInterval);
                            // Resetting the timestamp gives the new connection another 70 seconds
                            // to deliver data before the next forced reconnect.
                            _lastWatchdogChange = DateTime.Now;
                        }
                        finally
                        {
                            EnableWatchdog();
                            Monitor.Exit(synObj);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMfc.Debug("Exception while disconnecting: " + ex.Message);
            }
        }
        /// <summary>
        /// Runs on a pool thread queued by Disconnect. It discards unsent schema edits and logs
        /// exceptions rather than letting them reach the pool.
        /// </summary>
        private void OnDisconnected(object o)
        {
            try
            {
                if (Cache.GetInstance().VisualizationSchema != null)
                {
                    Cache.GetInstance().VisualizationSchema.ResetChanges();
                }
            }
            catch (Exception ex)
            {
                LogMfc.Debug("Exception while disconnecting: " + ex.Message);
            }
        }

        public bool IsConnected
        {
            get { return isConnected; }
            // CanSendChanges always follows the new connection state here, so any earlier send
            // block is lifted when the link goes up.
            set
            {
                isConnected = value;
                if (isConnected)
                {
                    CanSendChanges = true;
                }
                else
                {
                    CanSendChanges = false;
                }
                OnIsConnectedChanged();
            }
        }

        public bool TryConnected
        {
            get { return tryConnected; }
            set{ tryConnected = value; }
        }

        public bool CanSendChanges
        {
            get { return canSendChanges; }
            set { canSendChanges = value; }
        }

        /// <summary>
        /// The network configuration reply also counts as an acknowledgement, so sending is allowed
        /// again. The parameter is cast to NetworkConfiguration and throws if it is another type.
        /// </summary>
        private void _client_NetworkConfigReceived(object sender, ParameterEventArgs e)
        {
            CanSendChanges = true;
            NetworkConfiguration netConfig = (NetworkConfiguration)e.Parameter;
            Cache.GetInstance().NetworkConfiguration = netConfig;
        }

        /// <summary>
        /// Only re-enables sending. Inside this class, this handler, the network configuration
        /// reply, the IsConnected setter, an empty pack and the catch blocks of the send methods
        /// are the only places that set CanSendChanges back to true.
        /// </summary>
        private void _client_ConfigLoadedReceived(object sender, FlagEventArgs e)
        {
            CanSendChanges = true;
            bool result = e.Flag;
        }

        /// <summary>
        /// Same teardown as the other failure handlers: disconnect, report a pending schema request
        /// as failed, then show a toast on the UI thread.
        /// </summary>
        private void _client_SchemaNotAvailable(object sender, System.EventArgs e)
        {
            Disconnect();
            if (WaitForSchema)
            {
                WaitForSchema = false;
                RaiseRequestSchemaByIPFailed();
            }
            Activity.RunOnUiThread(ShowNotConnectedFailed);
        }

        private void _client_RemoteSideDisconnected(object sender, System.EventArgs e)
        {
            Disconnect();
            if (WaitForSchema)
            {
                WaitForSchema = false;
                RaiseRequestSchemaByIPFailed();
            }
            Activity.RunOnUiThread(ShowDisconnected);
        }

        /// <summary>
        /// The client is busy with a request, so new changes are held back until an acknowledgement
        /// sets the flag again.
        /// </summary>
        private void _client_RequestingData(object sender, System.EventArgs e)
        {
            CanSendChanges = false;
        }

        /// <summary>
        /// Marks the link as up and allows new attempts. It then either requests the full
        /// configuration, when waiting for a schema, or shows the connected toast and asks for the
        /// network settings.
        /// </summary>
        private void _client_Connected(object sender, System.EventArgs e)
        {
            IsConnected = true;
            TryConnected = false;

            if (WaitForSchema)
            {
                Helper.PostToUiThread(string.Format(Activity.Resources.GetString(Resource.String.ToastStatusRequestSchema)));
                // Sends a configuration request with an empty payload.
                _client.SendAndReceive(MessageType.GetConfiguration, new byte[0]);
            }
            else
            {
                Activity.RunOnUiThread(ShowConnected);
                _client.AskNetworkConfig();
            }
        }

        /// <summary>
        /// Any error reported by the client closes the connection, so a later Connect has to start
        /// again from scratch.
        /// </summary>
        private void _client_ErrorReceived(object sender, ErrorMessageEventArgs e)
        {
            Disconnect();
            if (WaitForSchema)
            {
                WaitForSchema = false;
                RaiseRequestSchemaByIPFailed();
            }
            Activity.RunOnUiThread(ShowNotConnected);
        }

        /// <summary>
        /// Drops packets while disconnected or without an item. A packet from another control
        /// system id closes the link and reports that the schema changed. Otherwise the item is
        /// matched by FunctionBlock: the control system id itself holds global settings, a function
        /// block address of 65535 holds block settings, a connector id of 255 holds port settings,
        /// and anything else addresses a connector.
        /// </summary>
        private void _client_DataReceived(object sender, DataEventArgs e)
        {
            if (!IsConnected)
            {
                return;
            }
            if (e.Item == null)
            {
                return;
            }

            Cache cache = Cache.GetInstance();
            // This line reads cache.VisualizationSchema without a null check, so an item that
            // arrives before a schema is loaded throws here, outside the try block.
            if (e.CsID != cache.VisualizationSchema.ControlSystemId)
            {
                Disconnect();
                Activity.RunOnUiThread(ShowSchemaChanged);
                return;
            }

            cache.MonitorEnter("_communicationForm.CommandReceivedByFbs.3313900");
            try
            {
                // change monitor variable for later checking, wether a connection is made or not
                _lastWatchdogChange = DateTime.Now;
                // While the cache is loading, the monitor is released for 500 ms at a time so the
                // loader can take it. The monitor is then taken again before the schema is
                // touched.
                while (cache.IsLoading == true)
                {
                    cache.MonitorExit("_communicationForm.CommandReceivedByFbs.3313900");
                    Thread.Sleep(500);
                    cache.MonitorEnter("_communicationForm.CommandReceivedByFbs.3313900");
                }

                ConfigProperties property;
                // Items whose FunctionBlock equals the control system id are global settings.
                // Unknown properties fall through the switch and are ignored.
                if (cache.VisualizationSchema.ControlSystemId == e.FunctionBlock)
                {
                    property = e.Item.Property;
                    switch (property)
                    {
                        case ConfigProperties.LastConfigChange:
                            {
                                DateTime dt = (DateTime)serializer.DeSerialize(e.Item.Value, typeof(DateTime));
                                // The update flag is raised only for a change time newer than the
                                // one already stored, so repeated or older timestamps leave it
                                // untouched.
                                if (dt > cache.LastSchemaChange)
                                {
                                    cache.VisualizationSchema.UpdateAvailable = true;
                                    cache.LastSchemaChange = dt;
                                }
                                break;
                            }

                        case ConfigProperties.MaxErrorCount:
                            cache.VisualizationSchema.ErrorLimit = (ushort)serializer.DeSerialize(e.Item.Value, typeof(ushort));
                            break;

                        case ConfigProperties.TraceComPort:
                            cache.VisualizationSchema.TraceComPort = (bool)serializer.DeSerialize(e.Item.Value, typeof(bool));
                            break;

                        case ConfigProperties.TraceNetWork:
                            cache.VisualizationSchema.TraceNetwork = (bool)serializer.DeSerialize(e.Item.Value, typeof(bool));
                            break;

                        case ConfigProperties.TraceQueues:
                            cache.VisualizationSchema.TraceQueues = (bool)serializer.DeSerialize(e.Item.Value, typeof(bool));
                            break;

                        case ConfigProperties.Trace:
                            cache.VisualizationSchema.Trace = (bool)serializer.DeSerialize(e.Item.Value, typeof(bool));
                            break;

                        case ConfigProperties.RequestInterval:
                            cache.VisualizationSchema.ClientRequestInterval = (uint)serializer.DeSerialize(e.Item.Value, typeof(uint));
                            break;

                        case ConfigProperties.ActivateNtp:
                            cache.VisualizationSchema.ActivateNtp = (bool)serializer.DeSerialize(e.Item.Value, typeof(bool));
                            break;

                        case ConfigProperties.CsIDENT:
                            cache.VisualizationSchema.ClientHostName =
                                (string)serializer.DeSerialize(e.Item.Value, typeof(string));
                            break;

                        case ConfigProperties.NewDateTime:
                            {
                                DateTime time = (DateTime)serializer.DeSerialize(e.Item.Value, typeof(DateTime));

                                // From schema version 16 onward the device sends UTC, so the value
                                // is converted to local time. SendTime and SendTimeSettings do the
                                // reverse before sending.
                                if (cache.VisualizationSchema.Version >= 16)
                                    time = time.ToLocalTime();

                                // Time and Date receive the same DateTime. The NewTime and NewDate
                                // fields that SendTime compares against are set elsewhere.
                                cache.VisualizationSchema.Time = time;
                                cache.VisualizationSchema.Date = time;
                                break;
                            }

                        case ConfigProperties.BusSlaveAddress:
                            cache.VisualizationSchema.BusSlaveAddress = (ulong)serializer.DeSerialize(e.Item.Value, typeof(ulong));
                            break;

                        case ConfigProperties.BusSlaveBaudRate:
                            cache.VisualizationSchema.BusSlaveBaudRate = (uint)serializer.DeSerialize(e.Item.Value, typeof(uint));
                            break;

                        case ConfigProperties.BusSlaveComPort:
                            cache.VisualizationSchema.BusSlaveComPort = (string)serializer.DeSerialize(e.Item.Value, typeof(string));
                            break;
                    }
                    return;
                }

                // An unknown function block is ignored silently, and the finally block still
                // releases the monitor.
                Functionblock fb = cache.VisualizationSchema.FindFunctionblock(e.FunctionBlock);
                if (fb == null)
                {
                    return;
                }
                // Address 65535 selects the function block itself instead of one of its ports.
                // Only Freigabe, Trace and ConfigMode are applied at this level, and other
                // properties are dropped.
                if (e.Item.FBAddress == 65535)
                {
                    property = e.Item.Property;
                    if (property != ConfigProperties.Freigabe)
                    {
                        if (property != ConfigProperties.Trace)
                        {
                            if (property == ConfigProperties.ConfigMode)
                            {
                                fb.ModeKey = (byte)serializer.DeSerialize(e.Item.Value, typeof(byte));
                            }
                        }
                        else
                        {
                            fb.Trace = new bool?((bool)serializer.DeSerialize(e.Item.Value, typeof(bool)));
                        }
                    }
                    else
                    {
                        fb.FreigabeExt = new bool?((bool)serializer.DeSerialize(e.Item.Value, typeof(bool)));
                    }
                    return;
                }

                Port port = fb.FindPort(e.Item.FBAddress);
                if (port == null)
                {
                    return;
                }
                // Connector id 255 addresses the port itself. ModeKey and NewDateTime are accepted
                // but change nothing.
                if (e.Item.ConnectorID == 255)
                {
                    property = e.Item.Property;
                    switch (property)
                    {
                        case ConfigProperties.ModeKey:
                            {
                                break;
                            }
                        case ConfigProperties.NewDateTime:
                            {
                                break;
                            }
                        case ConfigProperties.Freigabe:
                            {
                                port.FreigabeExt = new bool?((bool)serializer.DeSerialize(e.Item.Value, typeof(bool)));
                                break;
                            }
                        case ConfigProperties.ConfigType:
                            {
                                port.ConfigType = (byte)serializer.DeSerialize(e.Item.Value, typeof(byte));
                                break;
                            }
                        case ConfigProperties.ConfigMode:
                            {
                                port.ConfigMode = (byte)serializer.DeSerialize(e.Item.Value, typeof(byte));
                                break;
                            }
                        case ConfigProperties.Trace:
                            {
                                port.Trace = new bool?((bool)serializer.DeSerialize(e.Item.Value, typeof(bool)));
                                break;
                            }
                        case ConfigProperties.GetValueInterval:
                            {
                                port.GetValueInterval =
                                    (uint)serializer.DeSerialize(e.Item.Value, typeof(uint));
                                break;
                            }
                        case ConfigProperties.SlaveAdress:
                            {
                                // The value packs the module address and the module-internal
                                // address as address * 100 + internal, which SendModulAssignment
                                // also uses. For example, 307 becomes SetModul(7, 3). It is
                                // applied only to ports whose module is of the hot/cold spray gun
                                // type.
                                ulong slaveAdress = (ulong)serializer.DeSerialize(e.Item.Value, typeof(ulong));
                                if (port.Modul != null)
                                {
                                    if (port.Modul.ModulType == ModulTypes.COMONIC_HOT_COLD_SPRAY_GUN)
                                    {
                                        port.SetModul(slaveAdress % 100, (uint)(slaveAdress / 100));
                                    }
                                }
                                break;
                            }
                        case ConfigProperties.ErrorCount:
                            {
                                port.ErrorsSinceLastOK = (ushort)serializer.DeSerialize(e.Item.Value, typeof(ushort));
                                break;
                            }
                    }
                    return;
                }

                Connector connector = port.FindConnector(e.Item.ConnectorID);
                if (connector == null)
                {
                    return;
                }

                // Neuer Wert empfangen
                if (e.Item.Property == ConfigProperties.Value)
                {
                    // The value is a nullable double. When it is empty, NullReason carries the
                    // device's reason, and both Value and ValueString are cleared.
                    DoubleN dou = (DoubleN)serializer.DeSerialize(e.Item.Value, typeof(DoubleN));

                    if (dou.HasValue == true)
                    {
                        // For ValueType 12 the result goes into ValueString and Value is left
                        // unchanged. Any other type stores the number in Value.
                        if (connector.ValueType == 12)
                        {
                            connector.ValueString = dou.ToString();
                            connector.NullReason = dou.Value.ToString();
                        }
                        else
                        {
                            connector.Value = dou.Value;
                            connector.NullReason = dou.Value.ToString();
                        }
                    }
                    else
                    {
                        connector.Value = null;
                        connector.ValueString = null;
                        connector.NullReason = dou.NullReason.ToString();
                    }
                    return;
                }

                // Any connector property other than Value and GetValueInterval1 is ignored.
                if (e.Item.Property == ConfigProperties.GetValueInterval1)
                {
                    connector.GetHistoryInterval1 = (uint)serializer.DeSerialize(e.Item.Value, typeof(uint));
                    return;
                }
            }
            catch (Exception ex)
            {
                // A payload that fails to deserialize or cast is logged and skipped. Because the
                // monitor is released in finally, one bad packet does not block the packets after
                // it.
                LogMfc.Debug("Exception while parsing datapackage: " + ex.Message);
            }
            finally
            {
                cache.MonitorExit("_communicationForm.CommandReceivedByFbs.3313900");
            }
        }

        /// <summary>
        /// Blocks further changes and starts a background send, returning true. An empty pack sends
        /// nothing, lifts the block again and returns false. A pack for a schema older than version
        /// 21 is switched to serialize version 1 before sending.
        /// </summary>
        private bool ProcessSendQueue(ConfigPack setTransmitterDataPack)
        {
            // do not send any changes
            CanSendChanges = false;

            if (setTransmitterDataPack.Count > 0)
            {
                if (Cache.GetInstance().VisualizationSchema.Version < 21)
                {
                    setTransmitterDataPack.SetSerializeVersion(1);
                }
                // Da das Senden, je nach Verbindung, bis zu 2 Sekunden dauern kann,
                // wird in einem neuen Thread gesendet.
                new Thread(ProcessSendQueue).Start(setTransmitterDataPack);
                return true;
            }
            else
            {
                // do send changes
                CanSendChanges = true;
                return false;
            }
        }

        /// <summary>
        /// Thread entry point for the overload above. The argument is expected to be a ConfigPack,
        /// and send failures are only logged, so the caller never learns about them.
        /// </summary>
        private void ProcessSendQueue(object setTransmitterDataPack)
        {
            try
            {
                _client.Send((ConfigPack)setTransmitterDataPack);
            }
            catch (Exception ex)
            {
                LogMfc.Debug("Exception while sending: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a pack of the whole schema from the root function block. The build runs under
        /// SendLock, so it cannot interleave with Connect or another send.
        /// </summary>
        public void SendSchema(bool raiseMessage)
        {
            Cache cache = Cache.GetInstance();
            lock (_client.SendLock)
            {
                _showMessageAfterSchemaSent = raiseMessage;
                ConfigPack package = ConfigPackFiller.FillConfigPack(cache.VisualizationSchema.ControlSystemId, cache.VisualizationSchema.Functionblock);
                ProcessSendQueue(package);
            }
        }

        public void SendSchema()
        {
            SendSchema(false);
        }

        /// <summary>
        /// Sends a new date and time only when NewDate or NewTime differs from the stored value.
        /// Otherwise the pack is empty and ProcessSendQueue just re-enables sending. An exception
        /// while building also re-enables sending before it is logged.
        /// </summary>
        public void SendTime()
        {
            Cache cache = Cache.GetInstance();
            lock (_client.SendLock)
            {
                try
                {
                    CanSendChanges = false;
                    ConfigPack package = new ConfigPack(cache.VisualizationSchema.Functionblock.Guid, cache.VisualizationSchema.ControlSystemId);
                    if (cache.VisualizationSchema.NewTime != cache.VisualizationSchema.Time || cache.VisualizationSchema.NewDate != cache.VisualizationSchema.Date)
                    {
                        // Takes the date part from NewDate and the time part from NewTime, to the
                        // second, discarding milliseconds.
                        DateTime dt = new DateTime(cache.VisualizationSchema.NewDate.Year, cache.VisualizationSchema.NewDate.Month, cache.VisualizationSchema.NewDate.Day, cache.VisualizationSchema.NewTime.Hour, cache.VisualizationSchema.NewTime.Minute, cache.VisualizationSchema.NewTime.Second);
                        // Mirrors the conversion on receipt: version 16 and later expects UTC on
                        // the wire.
                        if (cache.VisualizationSchema.Version >= 16)
                            dt = dt.ToUniversalTime();
                        package.Enqueue(new ConfigItem(0, ConfigProperties.NewDateTime, serializer.SerializeDateTime(dt),
                            cache.VisualizationSchema.ControlSystemId, unchecked(65535)));
                    }
                    ProcessSendQueue(package);
                }
                catch (Exception ex)
                {
                    LogMfc.Debug("Exception while sending time " + ex.Message);
                    CanSendChanges = true;
                }
            }
        }

        /// <summary>
        /// Adds an item for each bus slave setting whose New value differs, addressed to the
        /// control system with function block address 65535. If nothing changed, the pack stays
        /// empty and no send takes place.
        /// </summary>
        public void SendBusSlave()
        {
            lock (_client.SendLock)
            {
                ConfigPack package = new ConfigPack(Cache.GetInstance().VisualizationSchema.Functionblock.Guid, Cache.GetInstance().VisualizationSchema.ControlSystemId);
                if (Cache.GetInstance().VisualizationSchema.NewBusSlaveAddress != Cache.GetInstance().VisualizationSchema.BusSlaveAddress)
                {
                    package.Enqueue(new ConfigItem(
                        0, ConfigProperties.BusSlaveAddress,
                        serializer.SerializeUlong(Cache.GetInstance().VisualizationSchema.NewBusSlaveAddress),
                        Cache.GetInstance().VisualizationSchema.ControlSystemId, unchecked(65535)));
                }
                if (Cache.GetInstance().VisualizationSchema.NewBusSlaveBaudRate != Cache.GetInstance().VisualizationSchema.BusSlaveBaudRate)
                {
                    package.Enqueue(new ConfigItem(
                        0, ConfigProperties.BusSlaveBaudRate,
                        serializer.SerializeUint(Cache.GetInstance().VisualizationSchema.NewBusSlaveBaudRate),
                        Cache.GetInstance().VisualizationSchema.ControlSystemId, unchecked(65535)));
                }
                if (Cache.GetInstance().VisualizationSchema.NewBusSlaveComPort != Cache.GetInstance().VisualizationSchema.BusSlaveComPort)
                {
                    package.Enqueue(new ConfigItem(
                        0, ConfigProperties.BusSlaveComPort,
                        serializer.SerializeString(Cache.GetInstance().VisualizationSchema.NewBusSlaveComPort),
                        Cache.GetInstance().VisualizationSchema.ControlSystemId, unchecked(65535)));
                }

                ProcessSendQueue(package);
            }
        }

        /// <summary>
        /// Sends the network configuration directly and waits for the reply, instead of using the
        /// background thread, and returns the client's result. If serializing or sending throws,
        /// sending is re-enabled and false is returned. After success, sending stays blocked until
        /// a later event lifts it.
        /// </summary>
        public bool SendNetworkSettings(NetworkConfiguration config)
        {
            lock (_client.SendLock)
            {
                try
                {
                    CanSendChanges = false;
                    byte[] settingData = serializer.Serialize(config);
                    return _client.SendAndReceive(
                        MessageType.SetNetworkConfig,
                        settingData);
                }
                catch (Exception)
                {
                    CanSendChanges = true;
                    return false;
                }
            }
        }

        /// <summary>
        /// Works like SendNetworkSettings but for the system time. It converts to UTC only when a
        /// schema of version 16 or later is loaded, and sends the time as it is when no schema
        /// exists.
        /// </summary>
        public bool SendTimeSettings(DateTime config)
        {
            lock (_client.SendLock)
            {
                try
                {
                    CanSendChanges = false;
                    Cache cache = Cache.GetInstance();
                    if (cache.VisualizationSchema != null && cache.VisualizationSchema.Version >= 16)
                        config = config.ToUniversalTime();
                    byte[] settingData = serializer.SerializeDateTime(config);
                    return _client.SendAndReceive(MessageType.SetSystemTime, settingData);
                }
                catch(Exception ex)
                {
                    LogMfc.Debug("Exception while sending time " + ex.Message);
                    CanSendChanges = true;
                    return false;
                }
            }
        }

        /// <summary>
        /// Gathers changed module assignments from the whole function block tree into one pack,
        /// then sends it once.
        /// </summary>
        public void SendModulAssignment()
        {
            Cache cache = Cache.GetInstance();
            lock (_client.SendLock)
            {
                ConfigPack package = new ConfigPack(cache.VisualizationSchema.Functionblock.Guid, cache.VisualizationSchema.ControlSystemId);
                SendModulAssignment(package, cache.VisualizationSchema.Functionblock);
                ProcessSendQueue(package);
            }
        }

        /// <summary>
        /// Walks ports depth first, then recurses into nested function blocks. A port is included
        /// when its internal address or its module address changed. It must already have a Modul,
        /// and NewModul is read without a null check. For example, NewModul.Address 3 with
        /// NewMAddress 7 sends 307.
        /// </summary>
        private void SendModulAssignment(ConfigPack package, Functionblock fb)
        {
            foreach (Port port in fb.Ports)
            {
                if (port.Modul != null)
                {
                    if ((port.NewMAddress != port.MAddress) || (port.NewModul.Address != port.Modul.Address))
                    {
                        package.Enqueue(new ConfigItem(
                            0, ConfigProperties.SlaveAdress,
                            serializer.SerializeUlong(port.NewModul.Address * 100 + port.NewMAddress), fb.Guid, port.FBAddress));
                    }
                }
            }
            foreach (Functionblock fb2 in fb.Functionblocks)
            {
                SendModulAssignment(package, fb2);
            }
        }

        /// <summary>
        /// Collects request interval, NTP and host name changes into one pack. Only differing
        /// values are enqueued, so an unchanged screen produces no send.
        /// </summary>
        public void SendOthers()
        {
            Cache cache = Cache.GetInstance();
            lock (_client.SendLock)
            {
                ConfigPack package = new ConfigPack(cache.VisualizationSchema.Functionblock.Guid, cache.VisualizationSchema.ControlSystemId);
                if (cache.VisualizationSchema.NewClientRequestInterval != cache.VisualizationSchema.ClientRequestInterval)
                {
                    package.Enqueue(
                        new ConfigItem(
                            0, ConfigProperties.RequestInterval,
                            serializer.SerializeUint(cache.VisualizationSchema.NewClientRequestInterval),
                            cache.VisualizationSchema.ControlSystemId, unchecked(65535)));
                }
                if (cache.VisualizationSchema.NewActivateNtp != cache.VisualizationSchema.ActivateNtp)
                {
                    package.Enqueue(new ConfigItem(0, ConfigProperties.ActivateNtp,
                        serializer.SerializeBool(cache.VisualizationSchema.NewActivateNtp),
                        cache.VisualizationSchema.ControlSystemId, 65535));
                }
                if (cache.VisualizationSchema.NewClientHostName != cache.VisualizationSchema.ClientHostName)
                {
                    package.Enqueue(new ConfigItem(0, ConfigProperties.CsIDENT,
                        serializer.SerializeString(cache.VisualizationSchema.NewClientHostName),
                        cache.VisualizationSchema.ControlSystemId, 65535));
                }

                ProcessSendQueue(package);
            }
        }

        /// <summary>
        /// Each of the four trace flags is added only if its New value differs from the stored one.
        /// The device reports the stored values back through DataReceived.
        /// </summary>
        public void SendTraces()
        {
            Cache cache = Cache.GetInstance();
            lock (_client.SendLock)
            {
                ConfigPack package = new ConfigPack(cache.VisualizationSchema.Functionblock.Guid, cache.VisualizationSchema.ControlSystemId);
                if (cache.VisualizationSchema.NewTraceComPort != cache.VisualizationSchema.TraceComPort)
                {
                    package
                        .Enqueue(
                            new ConfigItem(0, ConfigProperties.TraceComPort,
                                serializer.SerializeBool(cache.VisualizationSchema.NewTraceComPort),
                                cache.VisualizationSchema.ControlSystemId, unchecked(65535)));
                }
                if (cache.VisualizationSchema.NewTraceNetwork != cache.VisualizationSchema.TraceNetwork)
                {
                    package
                        .Enqueue(
                            new ConfigItem(0, ConfigProperties.TraceNetWork,
                                serializer.SerializeBool(cache.VisualizationSchema.NewTraceNetwork),
                                cache.VisualizationSchema.ControlSystemId, unchecked(65535)));
                }
                if (cache.VisualizationSchema.NewTrace != cache.VisualizationSchema.Trace)
                {
                    package.Enqueue(new ConfigItem(0, ConfigProperties.Trace,
                        serializer.SerializeBool(cache.VisualizationSchema.NewTrace),
                        cache.VisualizationSchema.ControlSystemId, unchecked(65535)));
                }
                if (cache.VisualizationSchema.NewTraceQueues != cache.VisualizationSchema.TraceQueues)
                {
                    package.Enqueue(new ConfigItem(0, ConfigProperties.TraceQueues,
                        serializer.SerializeBool(cache.VisualizationSchema.NewTraceQueues),
                        cache.VisualizationSchema.ControlSystemId, unchecked(65535)));
                }

                ProcessSendQueue(package);
            }
        }

        /// <summary>
        /// Runs on the UI thread through RunOnUiThread. It formats the client's current IP address
        /// into the resource text and shows it as a long toast.
        /// </summary>
        private void ShowNotConnectedFailed()
        {
            global::Android.Widget.Toast.MakeText(Activity, string.Format(Activity.Resources.GetString(Resource.String.ToastStatusConnectionFailed), Client.IpAddress.ToString()), global::Android.Widget.ToastLength.Long).Show();
        }

        private void ShowConnected()
        {
            global::Android.Widget.Toast.MakeText(Activity, string.Format(Activity.Resources.GetString(Resource.String.ToastStatusConnectionEstablished), Client.IpAddress.ToString()), global::Android.Widget.ToastLength.Short).Show();
        }

        private void ShowDisconnected()
        {
            global::Android.Widget.Toast.MakeText(Activity, string.Format(Activity.Resources.GetString(Resource.String.ToastStatusConnectionClosed), Client.IpAddress.ToString()), global::Android.Widget.ToastLength.Long).Show();
        }

        /// <summary>
        /// When ConnectionType is 1 the message carries no address. Any other connection type shows
        /// the version that includes the client's IP.
        /// </summary>
        private void ShowNotConnected()
        {
            if (Cache.ConnectionType == 1)
            {
                global::Android.Widget.Toast.MakeText(Activity, string.Format(Activity.Resources.GetString(Resource.String.ToastStatusConnectionNotEstablished)), global::Android.Widget.ToastLength.Long).Show();
            }
            else
            {
                global::Android.Widget.Toast.MakeText(Activity, string.Format(Activity.Resources.GetString(Resource.String.ToastStatusConnectionNotEstablishedEx), Client.IpAddress.ToString()), global::Android.Widget.ToastLength.Long).Show();
            }
        }

        /// <summary>
        /// Shown after DataReceived sees a packet from another control system id and has already
        /// closed the link.
        /// </summary>
        private void ShowSchemaChanged()
        {
            global::Android.Widget.Toast.MakeText(Activity, string.Format(Activity.Resources.GetString(Resource.String.ToastStatusConnectionSchemaChanged), Client.IpAddress.ToString()), global::Android.Widget.ToastLength.Long).Show();
        }
    }
}
