/*
 * Accepts TCP connections on port 50000 and hands each accepted socket to a new MySocketThread,
 * which runs AcceptData on its own thread. All live client threads are kept in one shared list,
 * and every enumeration of that list is guarded by locking the list itself. Start blocks the
 * caller in the accept loop until Stop clears the running flag. Client threads call back into the
 * server to raise configuration events, pass loaded firmware, schema or configuration bytes to
 * delegates, and switch the schema's offline visualization and message flags, which are cleared
 * again once no remaining client needs them. Append2DataPacks and Append2MessagePacks copy items
 * from one client into the queued packs of every other interested client.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Containers;

namespace Lorralor.Assemble.Model.Communication
{
    /// <summary>
    ///     Diese Klasse lauscht nach Verbindungen zu aussen auf Port 50000
    /// </summary>
    public class CommServerMFTCP
    {
        #region variables

        /// <summary>
        /// Holds every accepted client thread from the moment of accept until ClosedClient removes
        /// it. Loops that close clients take one entry under the lock and then call Close outside
        /// it, so Close never runs while the list is locked.
        /// </summary>
        private readonly ArrayList _getCommonThread = new ArrayList();
        public ConfigLoadedFunctionDelegate ConfigLoadedFunction;
        public FirmwareLoadedFunctionDelegate FirmwareLoadedFunction;
        public IsLicenseActiveDelegate IsLicenseActiveFunction;
        private byte[] _rsData = new byte[0];
        /// <summary>
        /// Set by Start and cleared by Stop; the accept loop checks it on each pass, and also
        /// before it rebuilds the listen socket after an error.
        /// </summary>
        private bool _running;

        private bool _trace;

        public delegate bool FirmwareLoadedFunctionDelegate(byte[] firmware);

        public delegate bool IsLicenseActiveDelegate();

        public delegate bool SchemaLoadedFunctionDelegate(byte[] schema);

        public SchemaLoadedFunctionDelegate SchemaLoadedFunction;

        #endregion

        #region variables

        /// <summary>
        /// The client whose schema upload is in progress. OnSchemaLoaded keeps only this client
        /// open, and SendLoadAnswer replies to it once and then clears it.
        /// </summary>
        public MySocketThread SchemaLoadClient;

        /// <summary>
        /// The listening socket bound to port 50000, despite its name; it is null while closed.
        /// </summary>
        private Socket _timeConfiguration;

        public SchemaMfc Schema;
        private bool _aborted; // wurde der Index Server beendet
        private readonly INetworkManager _networkManager;

        #endregion

        #region events

        public event RssEventHandler WatchdogIntervalChanged;

        public event RssEventHandler NetworkConfigChanged;

        public event RssEventHandler TimeConfigChanged;

        public event RssEventHandler LicenseKeyChanged;

        #endregion

        public CommServerMFTCP(INetworkManager networkManager)
        {
            this._networkManager = networkManager;
        }

        #region properties

        public bool BlockVisualizationData { get; set; }

        /// <summary>
        ///     Ist das Protokollieren aktiviert
        /// </summary>
        public bool Trace
        {
            get => _trace;
            // Pushes the new value to each client thread already in the list. This runs under the
            // list lock, so no entry is added or removed meanwhile; null entries are skipped.
            set
            {
                _trace = value;
                lock (this._getCommonThread)
                {
                    for (var index = 0; index < _getCommonThread.Count; index++)
                    {
                        var thread = (MySocketThread)this._getCommonThread[index];
                        if (thread != null)
                        {
                            thread.Trace = value;
                        }
                    }
                }
            }
        }

        public bool IsRunning => _running;

        public bool Aborted
        {
            set => _aborted = value;
            get => _aborted;
        }

        public INetworkManager NetworkManager
        {
            get { return _networkManager; }
        }

        #endregion


        /// <summary>
        ///     Startet den Dienst
        /// </summary>
        public virtual void Start()
        {
            // RunServerLoop runs on the calling thread, so Start only returns after Stop clears
            // _running and the blocking Accept is broken by closing the socket.
            _running = true;
            RunServerLoop();
        }

        /// <summary>
        ///     führt my thread aus
        /// </summary>
        private void RunServerLoop()
        {
            // Any listen socket left from an earlier run is closed first, so the new bind on port
            // 50000 does not collide with this object's own socket.
            CloseListenSocket();
            // Retries every ten seconds until the bind succeeds, so the loop below only starts
            // once a socket is listening.
            CreateTimeConfigurationSocket();
            while (_running)
            {
                try
                {
                    if (Trace)
                    {
                        MsgMfc.SendTraceMessage(
                            this.Schema,
                            "Communication - Server has started.");
                    }
                    else
                    {
                        LogMfc.Debug(DateTime.Now.ToString() + " - Server has started.");
                    }

                    // Accept blocks until a client connects. When Stop closes the socket, Accept
                    // throws; the catch below then skips the rebuild because _running is false,
                    // and the loop ends.
                    var thread = new MySocketThread
                    {
                        IsLicenseActiveFunction = this.IsLicenseActiveFunction,
                        MySocket = _timeConfiguration.Accept(),
                        Schema = Schema,
                        MyServer = this
                    };
                    // The thread is added to the list before it is started, so the list already
                    // contains it as soon as AcceptData begins running.
                    thread.MyThread = new Thread(thread.AcceptData);
                    lock (this._getCommonThread)
                    {
                        this._getCommonThread.Add(thread);
                    }
                    thread.MyThread.Start();
                }
                catch (Exception ex)
                {
                    MsgMfc.SendExceptionMessage(
                        this.Schema,
                        "CommServer has thrown an exception",
                        ex);
                    // After any failure the listen socket is closed and, after a three-second
                    // pause, rebuilt from scratch, unless Stop was called meanwhile.
                    CloseListenSocket();
                    Thread.Sleep(3000);
                    if (_running) CreateTimeConfigurationSocket();
                }
            }

            if (Trace)
            {
                MsgMfc.SendTraceMessage(
                    this.Schema,
                    "Communication - Server has stopped");
            }
            else
            {
                LogMfc.Debug(
                    DateTime.Now.ToString() +
                    " - Communication - Server has stopped");
            }
        }

        public bool OnFirmwareLoaded(byte[] _responseValue)
        {
            // Returns false when no handler is attached; otherwise it returns the handler's own
            // result.
            return FirmwareLoadedFunction != null && FirmwareLoadedFunction(_responseValue);
        }

        public bool OnSchemaLoaded(byte[] _responseValue)
        {
            if (SchemaLoadedFunction != null)
            {
                var index = 0;
                // Before the schema is replaced, every client except SchemaLoadClient is closed.
                // The index moves forward only past the loading client; after a Close it stays
                // unchanged, so the same position is read again on the next pass.
                while (index < _getCommonThread.Count && _getCommonThread.Count > 0)
                {
                    MySocketThread tmp;
                    lock (this._getCommonThread)
                    {
                        // The count may change between the loop test and taking the lock, so it is
                        // checked again under the lock before indexing.
                        if (index >= _getCommonThread.Count)
                        {
                            break;
                        }

                        tmp = (MySocketThread)this._getCommonThread[index];
                    }
                    if (tmp == SchemaLoadClient)
                    {
                        LogMfc.Debug("Client : " + tmp.MyId + " does receive schema-load-message");
                        index++;
                    }
                    else
                    {
                        LogMfc.Debug(
                            "Client : " + tmp.MyId + " does NOT receive schema-load-message");
                        tmp.Close();
                    }
                }

                if (Trace)
                {
                    MsgMfc.SendTraceMessage(
                        this.Schema,
                        "Communication - all Clients closed, because the Configuration should be overwritten");
                }

                return SchemaLoadedFunction(_responseValue);
            }

            // False means no schema handler is attached, and in that case no client has been
            // closed.
            return false;
        }

        public void OnWatchdogIntervalChanged(int interval)
        {
            WatchdogIntervalChanged?.Invoke(interval);
        }

        public void OnNetworkConfigChanged(NetworkConfiguration config)
        {
            NetworkConfigChanged?.Invoke(config);
        }

        public void OnLicenseKeyChanged()
        {
            // A license change carries no data, so the event receives null.
            LicenseKeyChanged?.Invoke(null);
        }

        public void OnTimeChanged(DateTime config)
        {
            TimeConfigChanged?.Invoke(config);
        }

        /// <summary>
        ///     erstellt den Lausch Socket
        /// </summary>
        private void CreateTimeConfigurationSocket()
        {
            // The flag becomes true only after socket creation, binding to any local IPv4 address
            // on port 50000, and listening with a backlog of 10 all succeed. Any failure waits ten
            // seconds and tries again, so this call can block for as long as the port stays taken.
            var loop = false;
            while (!loop)
            {
                try
                {
                    _timeConfiguration = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    _timeConfiguration.Bind(new IPEndPoint(IPAddress.Any, 50000));

                    _timeConfiguration.Listen(10);

                    loop = true;
                    if (Trace)
                    {
                        LogMfc.Debug(
                            "Communication - Listen-Socket has been created.");
                    }
                }
                catch (SocketException e)
                {
                    MsgMfc.SendTraceMessage(
                        this.Schema,
                        "Error while binding CommServer on port 10000" + e.ErrorCode);
                    Thread.Sleep(10000);
                }
                catch (Exception ex)
                {
                    MsgMfc.SendExceptionMessage(
                        this.Schema,
                        "Exception while binding CommServer on port 10000", ex);
                    Thread.Sleep(10000);
                }
            }
        }

        /// <summary>
        ///     schließt den Lausch Socket
        /// </summary>
        private void CloseListenSocket()
        {
            try
            {
                if (_timeConfiguration != null)
                {
                    _timeConfiguration.Close();
                    // Clearing the field makes a repeated call do nothing, as when Stop closes the
                    // socket and the accept loop's catch then closes it again.
                    _timeConfiguration = null;
                    if (Trace)
                    {
                        LogMfc.Debug(DateTime.Now.ToString() +
                            " - Communication - Listen-Socket has been closed.");
                    }
                }
            }
            catch (Exception e)
            {
                MsgMfc.SendExceptionMessage(
                    this.Schema,
                    "Exception while closing Communication-Listen-Socket:",
                    e);
            }
        }

        /// <summary>
        ///     wird aufgerufen, sobald der Thread von außen geschlossen wurde
        /// </summary>
        public void ClosedClient(MySocketThread myth)
        {
            try
            {
                // The client is removed under the lock first, so VisualOff and MessageOff below no
                // longer count it when checking whether any remaining client still needs offline
                // data.
                lock (this._getCommonThread)
                {
                    this._getCommonThread.Remove(myth);
                }
                if (myth.IsVisualizing)
                {
                    VisualOff();
                }

                if (myth.IsMessageing)
                {
                    MessageOff();
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(
                    this.Schema,
                    "Internal error - Exception while closing MySocketThread: ", ex);
            }
        }

        public void SetSchemaSendVisuOn(MySocketThread myst)
        {
            // The client and schema flags are set whenever either of them is still off, and the
            // client is marked for a first visualization request.
            if (!myst.IsVisualizing || !Schema.SendVisual2Offline)
            {
                myst.IsVisualizing = true;
                myst.IsFirstVisualizationRequest = true;
                Schema.SendVisual2Offline = true;
            }
        }

        private void VisualOff()
        {
            // Offline visualization is switched off only when it is currently on and no client
            // left in the list is still visualizing.
            if (!Schema.SendVisual2Offline)
            {
                return;
            }

            lock (this._getCommonThread)
            {
                for (var index = 0; index < _getCommonThread.Count; index++)
                {
                    if (((MySocketThread)this._getCommonThread[index]).IsVisualizing)
                    {
                        return;
                    }
                }
            }

            Schema.SendVisual2Offline = false;
        }

        public void SetSchemaSendMsgOn(MySocketThread myst)
        {
            if (!myst.IsMessageing || !Schema.SendPortMessage2Offline)
            {
                myst.IsMessageing = true;
                Schema.SendPortMessage2Offline = true;
            }
        }

        private void MessageOff()
        {
            // Offline port messages are switched off only when they are on and no client in the
            // list still has IsMessageing set.
            if (!Schema.SendPortMessage2Offline)
            {
                return;
            }

            lock (this._getCommonThread)
            {
                for (var index = 0; index < _getCommonThread.Count; index++)
                {
                    if (((MySocketThread)this._getCommonThread[index]).IsMessageing)
                    {
                        return;
                    }
                }
            }

            Schema.SendPortMessage2Offline = false;
        }

        public void Stop(string from = "?")
        {
            MsgMfc.SendTraceMessage(
                this.Schema,
                "CommServer.stop from:" + from);
            _running = false;
            CloseListenSocket();

            // Each pass takes the first entry under the lock and closes it outside the lock. The
            // loop repeats while the list still has entries, and the lock is not held during
            // Close.
            while (_getCommonThread.Count > 0)
            {
                MySocketThread tmp;
                lock (this._getCommonThread)
                {
                    if (_getCommonThread.Count == 0)
                    {
                        break;
                    }

                    tmp = (MySocketThread)this._getCommonThread[0];
                }

                tmp.Close();
            }

            if (Trace)
            {
                MsgMfc.SendTraceMessage(
                    this.Schema,
                    "CommServer does stop");
            }
        }

        public bool OnConfigLoaded(byte[] _responseValue)
        {
            if (ConfigLoadedFunction != null)
            {
                // The bytes are wrapped in a MemoryStream that is disposed once the handler
                // returns, so the handler has to finish reading inside the call.
                using (var stream = new System.IO.MemoryStream(_responseValue))
                {
                    var result = ConfigLoadedFunction(stream);
                    return result;
                }
            }

            return false;
        }

        public void SendLoadAnswer(bool success)
        {
            // The answer goes to the uploading client only once. Clearing the field makes any
            // later call do nothing until a new client is assigned.
            if (SchemaLoadClient != null)
            {
                SchemaLoadClient.SendLoadAnswer(success);
                SchemaLoadClient = null;
            }
        }

        public void StopNetClients()
        {
            var i = 0;
            // Closes each client flagged IsNetClient and keeps the rest, advancing the index only
            // past clients that are kept. The count is checked again under the lock because it can
            // change between passes.
            while (i < _getCommonThread.Count && _getCommonThread.Count > 0)
            {
                MySocketThread tmp;
                lock (this._getCommonThread)
                {
                    if (i >= _getCommonThread.Count)
                    {
                        break;
                    }

                    tmp = (MySocketThread)this._getCommonThread[i];
                }
                if (tmp.IsNetClient)
                {
                    tmp.Close();
                }
                else
                {
                    i++;
                }
            }

            if (Trace)
            {
                MsgMfc.SendTraceMessage(
                    this.Schema,
                    "Only older clients (Version 1.0) are open.");
            }
        }

        public void Append2DataPacks(
            ArrayList ml,
            MySocketThread currentThread,
            long startTicks,
            string controlsystemID)
        {
            // The whole pass runs under the list lock, so no client can join or leave while items
            // are copied into the packs.
            lock (this._getCommonThread)
            for (var index = 0; index < _getCommonThread.Count; index++)
            {
                var thread = (MySocketThread)this._getCommonThread[index];
                if (thread.IsVisualizing)
                {
                    // The sending client, currentThread, is skipped, so only the other visualizing
                    // clients receive these items.
                    if (thread != currentThread)
                    {
                        try
                        {
                            // Each target client's pack is created lazily from the FBGuid of the
                            // first item, so ml needs at least one DataItem. Any exception for one
                            // client is logged, and the loop goes on to the next client.
                            if (thread.DeltaPack == null)
                            {
                                thread.DeltaPack = new DataPack(true, 20, controlsystemID,
                                    ((DataItem)ml[0]).FBGuid);
                            }

                            for (var k = 0; k < ml.Count; k++)
                            {
                                var item = (DataItem)ml[k];

                                // Each item is copied rather than shared, so every client's pack
                                // holds its own instances. The timestamp is given as ticks
                                // relative to startTicks, computed by GetTimeTicks.
                                thread.DeltaPack.Enqueue(

                                    new DataItem(
                                        item.Property,
                                        item.Value,
                                        item.FBGuid,
                                        item.FBAddress,
                                        item.ConnectorID,
                                        item.ConnectionID,
                                        item.Modus),
                                    item.GetTimeTicks(startTicks),
                                    false);
                            }

                            if (Trace)
                            {
                                LogMfc.Debug(
                                    "Communication - Client found - Add ValueItem to deltaPack(" + ml.Count +
                                    ") for Thread-Nr:" +
                                    thread.MyId + ", Datapack.Count:" +
                                    thread.DeltaPack.Count);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogMfc.Debug(
                                "Communication - exception while adding valueItem to return pack() for Thread-Nr:" +
                                ml.Count + ", Datapack.Count:" + thread.MyId + " - " + ex.Message +
                                ", Stacktrace:" + ex.StackTrace);
                        }
                    }
                }
            }
        }

        public void Append2MessagePacks(ArrayList ml, MySocketThread currentThread, string controlsystemID)
        {
            // Works the same way as Append2DataPacks, but for clients with IsMessageing set. It
            // runs under the list lock, skips currentThread, and creates each MessagePack lazily
            // from the first item.
            lock (this._getCommonThread)
            for (var index = 0; index < _getCommonThread.Count; index++)
            {
                var thread = (MySocketThread)this._getCommonThread[index];
                if (thread.IsMessageing)
                {
                    if (thread != currentThread)
                    {
                        try
                        {
                            if (thread.MessagePack == null)
                            {
                                thread.MessagePack = new MessagePack(
                                    ((MessageItem)ml[0]).FBGuid,
                                    controlsystemID);
                            }

                            for (var k = 0; k < ml.Count; k++)
                            {
                                var item = (MessageItem)ml[k];
                                thread.MessagePack.Enqueue(
                                    new MessageItem(
                                        item.ResultType,
                                        item.FBGuid,
                                        item.FBAddress,
                                        item.ConnectorID,
                                        (ushort)item.ConnectorID,
                                        item.MessageID,
                                        item.MessageText,
                                        item.StackTrace
                                    ));
                            }

                            if (Trace)
                            {
                                LogMfc.Debug(
                                    "Communication - Client found - Add MessageItem to messagePack(" + ml.Count +
                                    ") for Thread-Nr:" +
                                    thread.MyId + ", Datapack.Count:" + thread.MessagePack.Count);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogMfc.Debug(
                                "Communication - exception while adding MessageItem to return pack() for Thread-Nr:" +
                                ml.Count + ", Datapack.Count:" + thread.MyId + " - " + ex.Message +
                                ", Stacktrace:" + ex.StackTrace);
                        }
                    }
                }
            }
        }
    }
}
