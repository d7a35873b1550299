/*
 * Implements the client side of a request/response protocol over a transport that derived classes
 * supply through ClientConnect, ClientSendData, ClientReceive and ClientDisconnect. Connect resets
 * state and opens the transport. A ComVersionResponse that SetUseVersion accepts calls
 * OnConnected, which sets IsConnected and starts a timer that keeps requesting visualization data.
 * Outgoing configuration packs are serialized into a queue and sent one block at a time; the next
 * block leaves only when the server answers with DataReceivedOk or ConfigurationLoaded. Incoming
 * frames go through ProcessData, are decoded by message type in ProcessReceivedData and raised as
 * events, and received data, messages and configurations are acknowledged with DataReceivedOk.
 * SendLock serializes sends from the timer, the receive thread and callers, while _state is the
 * shared flag that stays non-None during an exchange.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.ViewModel.Common;
using Lorralor.Assemble.ViewModel.Visualization;
using Lorralor.Core.Logging;

namespace Lorralor.Assemble.Model.Communication
    {
        /// <summary>
        /// 通用客户端通信类
        /// </summary>
        public class CommClientVMBase : CommBase, IDisposable
        {
            /// <summary>
            /// 通信锁定
            /// </summary>
            public TraceLockObject SendLock = new TraceLockObject("SendLock");

            /// <summary>
            /// 待发送配置数据队列
            /// </summary>
            private Queue<byte[]> _configBytesQueue = new Queue<byte[]>();
            /// <summary>
            /// 序列化操作类
            /// </summary>
            SerializeMfc serialize = new SerializeMfc(true);
            /// <summary>
            /// 反序列化操作类
            /// </summary>
            SerializeMfc deserialize = new SerializeMfc(false);
            /// <summary>
            ///  空变量
            /// </summary>
            System.EventArgs emptyArgs = new System.EventArgs();
            /// <summary>
            /// 刷新数据定时器
            /// </summary>
            private Timer refreshDataTimer;
            /// <summary>
            /// 通信状态
            /// </summary>
            protected CommState _state;
            /// <summary>
            /// 忽略架构不可用
            /// </summary>
            protected bool _ignoreNotAvailable;

            #region 连接状态属性
            /// <summary>
            /// 是否连接
            /// </summary>
            public bool IsConnected { get; private set; }
            /// <summary>
            /// 刷新时间间隔
            /// </summary>
            public double RefreshInterval { get; set; }
            /// <summary>
            /// 专家模式
            /// </summary>
            public bool IsExpertMode { get; set; }
            /// <summary>
            /// 兼容升级
            /// </summary>
            public bool Lower41Compatibility { get; set; }
            /// <summary>
            /// Guards only _waitForSend behind WaitForSendCommand. It is separate from SendLock, so
            /// the flag can be read or set while another thread holds SendLock for a send.
            /// </summary>
            private readonly object lockObject = new object();
            #endregion

            #region 事件定义
            /// <summary>
            /// 配置发送事件
            /// </summary>
            public event EventHandler<System.EventArgs> SendConfig;
            /// <summary>
            /// 数据收到事件
            /// </summary>
            public event EventHandler<System.EventArgs> DataReceivedOK;
            /// <summary>
            /// 数据收到事件
            /// </summary>
            public event EventHandler<Lorralor.Assemble.Model.Communication.EventArgs.DataEventArgs> DataReceived;
            /// <summary>
            /// 消息收到事件
            /// </summary>
            public event EventHandler<Lorralor.Assemble.Model.Communication.EventArgs.MessageEventArgs> MessageReceived;
            /// <summary>
            /// full配置参数收到事件
            /// </summary>
            public event EventHandler<Lorralor.Assemble.Model.Communication.EventArgs.FullConfigEventArgs> FullConfigReceived;
            /// <summary>
            /// 错误信息收到事件
            /// </summary>
            public event EventHandler<Lorralor.Assemble.Model.Communication.EventArgs.ErrorMessageEventArgs> ErrorReceived;
            /// <summary>
            /// 点参数收到事件
            /// </summary>
            public event EventHandler<Lorralor.Assemble.Model.Communication.EventArgs.PointsEventArgs> PointsInfoReceived;
            /// <summary>
            /// 架构加载收到事件
            /// </summary>
            public event EventHandler<Lorralor.Assemble.Model.Communication.EventArgs.FlagEventArgs> SchemaLoadedReceived;

            /// <summary>
            /// 架构加载收到事件
            /// </summary>
            public event EventHandler<Lorralor.Assemble.Model.Communication.EventArgs.FlagEventArgs> SchemaRssLoadedReceived;
            /// <summary>
            /// 配置加载收到事件
            /// </summary>
            public event EventHandler<Lorralor.Assemble.Model.Communication.EventArgs.FlagEventArgs> ConfigLoadedReceived;
            /// <summary>
            /// 闪存清空收到事件
            /// </summary>
            public event EventHandler<Lorralor.Assemble.Model.Communication.EventArgs.FlagEventArgs> FlashClearedReceived;
            /// <summary>
            /// 远程版本化收到事件
            /// </summary>
            public event EventHandler<Lorralor.Assemble.Model.Communication.EventArgs.SchemaRssEventArgs> SchemaRssReceived;
            /// <summary>
            /// 架构收到事件
            /// </summary>
            public event EventHandler<Lorralor.Assemble.Model.Communication.EventArgs.SchemaEventArgs> SchemaReceived;
            /// <summary>
            /// 连接事件
            /// </summary>
            public event EventHandler<System.EventArgs> Connected;
            /// <summary>
            /// 断开事件
            /// </summary>
            public event EventHandler<System.EventArgs> Disconnected;
            /// <summary>
            /// 远程断开事件
            /// </summary>
            public event EventHandler<System.EventArgs> RemoteSideDisconnected;
            /// <summary>
            /// 请求数据事件
            /// </summary>
            public event EventHandler<System.EventArgs> RequestingData;
            /// <summary>
            /// 架构不可用
            /// </summary>
            public event EventHandler<System.EventArgs> SchemaNotAvailable;
            /// <summary>
            /// 功能块分配修改事件
            /// </summary>
            public event EventHandler<System.EventArgs> ModulAssignmentChanged;
            /// <summary>
            /// 心跳包修改事件
            /// </summary>
            public event EventHandler<System.EventArgs> WatchdogIntervalChanged;

            /// <summary>
            /// 网络参数收到事件
            /// </summary>
            public event EventHandler<Lorralor.Assemble.Model.Communication.EventArgs.ParameterEventArgs> NetworkConfigReceived;
            /// <summary>
            /// 时间参数收到事件
            /// </summary>
            public event EventHandler<Lorralor.Assemble.Model.Communication.EventArgs.ParameterEventArgs> TimeConfigReceived;

            #endregion

            #region 构造函数
            /// <summary>
            /// 构造函数
            /// </summary>
            /// <param name="missingByte"></param>
            /// <param name="missingBytePos"></param>
            public CommClientVMBase(byte missingByte, byte missingBytePos)
                : base(missingByte, missingBytePos)
            {
                // Binding the virtual Connect here means StartAsync runs the most derived override
                // of Connect, not only this base version.
                _connect = Connect;
            }
            #endregion

            #region 事件发送
            /// <summary>
            /// 远程断开
            /// </summary>
            protected virtual void OnRemoteSideDisconnected()
            {
                // IsConnected is cleared before the transport closes, so the Receive loop and the
                // conditional ClientReceive calls stop at their next check. The event is raised
                // last, after the client is already down.
                IsConnected = false;
                ClientDisconnect();
                if (RemoteSideDisconnected != null) RemoteSideDisconnected(this, emptyArgs);
            }

            /// <summary>
            /// 架构信息不可用
            /// </summary>
            protected virtual void OnSchemaNotAvailable()
            {
                // Setting the flag before raising the event means ProcessReceivedData reports
                // NotAvailable only once per Connect; Connect resets the flag to false.
                _ignoreNotAvailable = true;
                if (SchemaNotAvailable != null) SchemaNotAvailable(this, emptyArgs);
            }

            /// <summary>
            /// 常规断开
            /// </summary>
            protected virtual void OnDisconnected()
            {
                if (Disconnected != null) Disconnected(this, emptyArgs);
            }
            /// <summary>
            /// 心跳包修改事件
            /// </summary>
            protected virtual void OnWatchdogIntervalChanged()
            {
                if (WatchdogIntervalChanged != null) WatchdogIntervalChanged(this, emptyArgs);
            }
            /// <summary>
            /// 消息收到事件
            /// </summary>
            protected virtual void OnMessageReceived(Guid functionBlock, MessageItem item)
            {
                // Handlers run only when subscribed. ReceiveMessageData also calls this with
                // Guid.Empty and a null item after each batch, so a handler must cope with a null
                // item.
                if (MessageReceived != null)
                {
                    var e = new Lorralor.Assemble.Model.Communication.EventArgs.MessageEventArgs(functionBlock, item);

                    MessageReceived(this, e);
                }
            }
            /// <summary>
            /// 连接事件
            /// </summary>
            protected virtual void OnConnected()
            {
                // IsConnected is set before Connected is raised, so handlers that send at once
                // pass the IsConnected checks in Send(ConfigPack) and SendAndReceive.
                IsConnected = true;
                if (Connected != null) Connected(this, emptyArgs);
                // RefreshInterval is in seconds; the period is that value times 1000, truncated to
                // whole milliseconds (0.5 gives 500 ms). Due time 0 fires the first request at
                // once. A zero or negative interval starts no timer, so nothing is polled.
                if (RefreshInterval > 0)
                    refreshDataTimer = new Timer(RequestVisualizationData, null, 0, (int)(RefreshInterval * 1000));
                // Logs the computed period whenever tracing is on, including when no timer was
                // started.
                if (Trace) LogMfc.Debug("开始请求数据：" + (int)(RefreshInterval * 1000) + "ms/次");
            }
            /// <summary>
            /// 功能块修改事件
            /// </summary>
            protected virtual void OnModulAssignmentChanged()
            {
                if (ModulAssignmentChanged != null) ModulAssignmentChanged(this, emptyArgs);
            }
            /// <summary>
            /// 配置发送事件
            /// </summary>
            protected virtual void OnSendConfig()
            {
                // Raised from ProcessReceivedData when a DataReceivedOk or ConfigurationLoaded
                // reply finds more queued configuration, just before the next block is sent.
                if (SendConfig == null) return;
                SendConfig(this, new System.EventArgs());
            }
            /// <summary>
            /// 数据收到事件
            /// </summary>
            protected virtual void OnDataReceivedOK()
            {
                // Raised when an acknowledgement arrives while the configuration queue is empty or
                // the client is disconnected, after _state has returned to None.
                if (DataReceivedOK == null) return;
                DataReceivedOK(this, new System.EventArgs());
            }
            /// <summary>
            /// 数据收到事件
            /// </summary>
            protected virtual void OnDataReceived(string csID, string functionBlock, DataItem value)
            {
                if (DataReceived == null) return;

                // ReceiveVisualizationData passes the pack's ControlSystemGuid as csID and each
                // item's FBGuid as functionBlock.
                var e = new Lorralor.Assemble.Model.Communication.EventArgs.DataEventArgs(csID, functionBlock, value);

                DataReceived(this, e);
            }

            /// <summary>
            /// 配置参数收到事件
            /// </summary>
            protected virtual void OnFullConfigReceived(ConfigPack value)
            {
                if (FullConfigReceived == null) return;

                // ReceiveConfigurationData passes null here when the stream is longer than one
                // byte but has nothing left unread.
                var e = new Lorralor.Assemble.Model.Communication.EventArgs.FullConfigEventArgs(value);

                FullConfigReceived(this, e);
            }
            /// <summary>
            /// 错误收到事件
            /// </summary>
            protected virtual void OnErrorReceived(Lorralor.Assemble.Model.Communication.EventArgs.ErrorMessageEventArgs e)
            {
                if (ErrorReceived != null) ErrorReceived(this, e);
            }
            /// <summary>
            /// 点参数收到事件
            /// </summary>
            protected virtual void OnPointsInfoReceived(Lorralor.Assemble.Model.Communication.EventArgs.PointsEventArgs e)
            {
                if (PointsInfoReceived != null) PointsInfoReceived(this, e);
            }

            /// <summary>
            /// 架构加载收到事件
            /// </summary>
            protected virtual void OnSchemaLoadedReceived(Lorralor.Assemble.Model.Communication.EventArgs.FlagEventArgs e)
            {
                if (SchemaLoadedReceived != null) SchemaLoadedReceived(this, e);
            }

            protected virtual void OnSchemaReceived(Lorralor.Assemble.Model.Communication.EventArgs.SchemaEventArgs e)
            {
                if (SchemaReceived != null) SchemaReceived(this, e);
            }

            /// <summary>
            /// 架构加载收到事件
            /// </summary>
            protected virtual void OnSchemaRssLoadedReceived(Lorralor.Assemble.Model.Communication.EventArgs.FlagEventArgs e)
            {
                if (SchemaRssLoadedReceived != null) SchemaRssLoadedReceived(this, e);
            }



            /// <summary>
            /// 远程版本化收到事件
            /// </summary>
            /// <param name="e"></param>
            protected virtual void OnSchemaRssReceived(Lorralor.Assemble.Model.Communication.EventArgs.SchemaRssEventArgs e)
            {
                if (SchemaRssReceived != null) SchemaRssReceived(this, e);
            }
            /// <summary>
            /// 配置加载收到事件
            /// </summary>
            protected virtual void OnConfigLoadedReceived(Lorralor.Assemble.Model.Communication.EventArgs.FlagEventArgs e)
            {
                if (ConfigLoadedReceived != null) ConfigLoadedReceived(this, e);
            }
            /// <summary>
            /// 闪存清除收到事件
            /// </summary>
            protected virtual void OnFlashCleared(Lorralor.Assemble.Model.Communication.EventArgs.FlagEventArgs e)
            {
                if (FlashClearedReceived != null) FlashClearedReceived(this, e);
            }
            /// <summary>
            /// 请求数据事件
            /// </summary>
            protected virtual void OnRequestingData()
            {
                // RequestVisualizationData already holds SendLock when it calls this, so
                // RequestingData handlers run inside that lock, before the request is sent.
                if (RequestingData != null) RequestingData(this, emptyArgs);

                // _state leaves None for the exchange, so later timer ticks and Send(ConfigPack)
                // calls see a busy client. It is set back to None here only if the request fails;
                // otherwise it stays set until a reply case such as DataReceivedOk,
                // ConfigurationData or NotAvailable sets None.
                ChangeState(CommState.RequestVisualizationData);
                // Lower41Compatibility selects the older VisualizationDataRequest message type;
                // otherwise AppVisualizationDataRequest is used. Both carry an empty payload.
                if (Lower41Compatibility)
                {
                    if (!SendAndReceive(MessageType.VisualizationDataRequest, new byte[0]))
                    {
                        ChangeState(CommState.None);
                    }
                }
                else if (!SendAndReceive(MessageType.AppVisualizationDataRequest, new byte[0]))
                {
                    ChangeState(CommState.None);
                }
            }

            /// <summary>
            /// 网络参数收到事件
            /// </summary>
            /// <param name="config"></param>
            protected virtual void OnNetworkConfigReceived(Common.NetworkConfiguration config)
            {
                if (NetworkConfigReceived != null)
                    NetworkConfigReceived(this, new Lorralor.Assemble.Model.Communication.EventArgs.ParameterEventArgs(config));

            }
            /// <summary>
            /// 时间参数收到事件
            /// </summary>
            /// <param name="config"></param>
            protected virtual void OnTimeConfigReceived(DateTime config)
            {
                if (TimeConfigReceived != null)
                    TimeConfigReceived(this, new Lorralor.Assemble.Model.Communication.EventArgs.ParameterEventArgs(config));

            }
            #endregion

            #region 异步连接操作

            /// <summary>
            /// 委托
            /// </summary>
            protected delegate void AsyncConnectDelegate();
            /// <summary>
            /// Holds Connect, assigned in the constructor; StartAsync invokes it through
            /// BeginInvoke.
            /// </summary>
            protected AsyncConnectDelegate _connect;

            /// <summary>
            /// 同步连接操作 
            /// </summary>
            public virtual void Connect()
            {
                // Resetting _state to None lets periodic requests and configuration sends start
                // fresh. Clearing _ignoreNotAvailable re-enables the SchemaNotAvailable event for
                // this connection.
                _state = CommState.None;
                _ignoreNotAvailable = false;
                ClientConnect();
            }

            /// <summary>
            /// Runs the bound Connect asynchronously through delegate BeginInvoke and returns the
            /// IAsyncResult. No callback is passed, so callers wait on or poll the result to learn
            /// when connecting has finished.
            /// </summary>
            public IAsyncResult StartAsync()
            {
                return _connect.BeginInvoke(null, null);
            }

            #endregion
            /// <summary>
            /// 设置刷新周期
            /// </summary>
            /// <param name="period"></param>
            public virtual void SetRefreshPeriod(int period)
            {
                // Due time 0 triggers a request at once, then one every period seconds (period 2
                // gives 2000 ms). This needs the timer that OnConnected creates, that is, a
                // positive RefreshInterval.
                refreshDataTimer.Change(0, period * 1000);
                if (Trace) LogMfc.Debug("刷新数据改变周期" + (period * 1000).ToString());
            }
            /// <summary>
            /// 常规断开
            /// </summary>

            public virtual void Disconnect()
            {
                // The timer is stopped first, so no request tick fires while the connection is
                // being torn down.
                if (refreshDataTimer != null)
                {
                    refreshDataTimer.Dispose();
                    refreshDataTimer = null;
                    if (Trace) LogMfc.Debug("刷新数据关闭");
                }
                // Tells the server the client is leaving, with a null payload of length 0. A 100
                // ms pause follows before IsConnected is cleared and the transport is closed.
                ClientSendData(MessageType.Disconnect, null, 0);
                Thread.Sleep(100);

                IsConnected = false;
                // Pending configuration blocks are discarded, so a reconnect starts with an empty
                // queue.
                _configBytesQueue.Clear();
                ClientDisconnect();
            }

            /// <summary>
            /// 异步接受数据
            /// </summary>
            public void ReceiveAsync()
            {
                // Starts a dedicated thread that runs Receive. The loop exits as soon as
                // IsConnected is false, so call this only after the connection is up.
                Thread asyncThread = new Thread(Receive);
                asyncThread.Name = "ReceiveThread";
                asyncThread.Start();
            }

            private void Receive()
            {
                // Each pass calls ClientReceive. A false result pauses one second before the next
                // try, so with the default ClientReceive the loop polls once a second.
                while (IsConnected)
                {
                    try
                    {
                        if (!ClientReceive())
                        {
                            Thread.Sleep(1000);
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        // The ThreadAbortException is only logged here; the runtime raises it
                        // again at the end of this catch block, which ends the thread.
                        Log.Info("退出接收线程");
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is logged, and the loop continues while IsConnected
                        // stays true.
                        Log.Error("通讯接收线程异常", ex);
                    }
                }
            }

            /// <summary>
            /// 发送接收
            /// </summary>
            /// <param name="type">数据类型</param>
            /// <param name="data">数据</param>
            /// <returns>成功</returns>
            public bool SendAndReceive(MessageType type, byte[] data)
            {
                // Short-circuit order: nothing is received if the send fails, and no receive is
                // tried if the connection dropped in between. Any failed step yields false.
                return Send(type, data) && IsConnected && ClientReceive();
            }

            /// <summary>
            /// 发送
            /// </summary>
            /// <param name="type">数据类型</param>
            /// <param name="data">数据</param>
            /// <returns>成功</returns>
            public bool Send(MessageType type, byte[] data)
            {
                // Every low-level send goes through SendLock, so frames from the timer, the
                // receive thread and callers do not interleave. data must not be null because its
                // Length is read; empty payloads are passed as new byte[0].
                MonitorExt.Enter(SendLock);
                try
                {
                    return ClientSendData(type, data, data.Length);
                }
                finally
                {

                    Monitor.Exit(SendLock);
                }

            }
            /// <summary>
            /// 发送配置参数
            /// </summary>
            /// <param name="config"></param>
            /// <returns></returns>
            public bool Send(ConfigPack config)
            {
                // A disconnected client neither serializes nor queues the pack.
                if (!IsConnected)
                    return false;
                bool result = false;
                MonitorExt.Enter(SendLock);
                try
                {
                    using (MemoryTributary _memoryStream = new MemoryTributary())
                    {
                        // The pack is serialized under SendLock into an in-memory stream, and its
                        // bytes become one queued block.
                        config.Serialize(serialize, _memoryStream);
                        var _configBytes = _memoryStream.ToArray();
                        _configBytesQueue.Enqueue(_configBytes);
                        // The thresholds above 1 and above 50 only log. Above 100 the oldest block
                        // is dropped, so at most 100 remain after this call; enqueueing a 101st
                        // leaves 100.
                        if (_configBytesQueue.Count > 1)
                            LogMfc.Debug("队列中参数个数" + _configBytesQueue.Count.ToString());
                        if (_configBytesQueue.Count > 50)
                            LogMfc.Debug("队列中参数个数超过50个");
                        if (_configBytesQueue.Count > 100)
                        {
                            LogMfc.Debug("队列中参数个数超过100个，将清除最早一个。");
                            _configBytesQueue.Dequeue();
                        }
                        // The caller's pack is emptied once its bytes are queued, so the same
                        // ConfigPack can be refilled for the next call.
                        config.Clear();
                        // While another exchange is running, the block waits in the queue, and
                        // true means only that it was queued. The DataReceivedOk and
                        // ConfigurationLoaded cases send it later.
                        if (_state != CommState.None)
                        {
                            result = true;
                            if (Trace) LogMfc.Debug("队列中存储配置，发送配置状态中");
                        }
                        else
                        {
                            // From idle, the client marks itself busy and sends the oldest queued
                            // block, which is not necessarily the one just added.
                            ChangeState(CommState.SendingConfigData);
                            result = SendConfigData();
                        }
                    }
                    return result;

                }
                catch (Exception ex)
                {
                    // A serialization or send exception is logged and reported as false, even if
                    // the block was already queued.
                    LogMfc.Debug("压缩出错" + ex.Message + "，快速排除是因为数据格式错误");
                    return false;
                }
                finally
                {
                    Monitor.Exit(SendLock);
                }
            }
            /// <summary>
            /// 发送配置参数
            /// </summary>
            /// <returns></returns>
            protected bool SendConfigData()
            {
                // Returns true when the queue is empty and there is nothing to send. Calls from
                // Send(ConfigPack), and the inner Send(type, data), take SendLock again on the
                // same thread, which requires the lock to be reentrant.
                bool result = true;
                MonitorExt.Enter(SendLock);
                try
                {
                if (_configBytesQueue.Count > 0)
                {
                    if (Trace) LogMfc.Debug("SendConfigData");
                    // The head is peeked, not removed, and is dequeued only after a successful
                    // send. A failed send leaves it at the front for the next attempt.
                    byte[] _configBytes = _configBytesQueue.Peek();
                    result = Send(MessageType.ConfigurationData, _configBytes);
                    if (result)
                    {
                        _configBytesQueue.Dequeue();
                        if (IsConnected)
                        {
                            // After a block is sent, one reply is read if still connected. That
                            // read's result is ignored, so the return value reflects only the
                            // send.
                            ClientReceive();
                        }
                    }
                }
                }
                finally
                {
                    Monitor.Exit(SendLock);
                }
                return result;
            }


            /// <summary>
            /// 向服务器发送网口配置
            /// </summary>
            /// <param name="config"></param>
            /// <returns></returns>
            public bool SendNetworkConfig(Common.NetworkConfiguration config)
            {
                MonitorExt.Enter(SendLock);
                try
                {
                    // The send and the reply read happen under one SendLock hold, so no timer
                    // request can slip in between. True requires both to succeed.
                    byte[] confByteArray = serialize.Serialize(config);
                    if (!Send(MessageType.NetworkConfig, confByteArray))
                    {
                        return false;
                    }
                    if (!ClientReceive())
                    {
                        return false;
                    }
                    else
                        return true;
                }
                finally
                {
                    Monitor.Exit(SendLock);
                }

            }

            /// <summary>
            /// 向服务器请求网口配置
            /// </summary>
            /// <returns></returns>
            public bool AskNetworkConfig()
            {
                MonitorExt.Enter(SendLock);
                try
                {
                    // Asks for the server's network configuration with an empty payload and reads
                    // one reply. The decoded configuration reaches subscribers through
                    // NetworkConfigReceived, not through this return value.
                    if (!Send(MessageType.NetworkConfigRequest, new byte[0]))
                    {
                        return false;
                    }
                    if (!ClientReceive())
                    {
                        return false;
                    }
                    else
                        return true;
                }
                finally
                {
                    Monitor.Exit(SendLock);
                }
            }
            /// <summary>
            /// 请求通信版本
            /// </summary>
            protected virtual void RequestCommunicationVersion()
            {
                // A failed send or a failed reply read is treated as the peer being gone and
                // raises RemoteSideDisconnected. On success, connecting is completed by the
                // ComVersionResponse case of ProcessReceivedData.
                if (Trace) LogMfc.Debug("请求通信版本");
                if (!Send(MessageType.ComVersionRequest, serialize.SerializeCount(2u)))
                {
                    OnRemoteSideDisconnected();
                    return;
                }
                if (!ClientReceive())
                {
                    OnRemoteSideDisconnected();
                    return;
                }
            }

            /// <summary>
            /// 周期请求数据
            /// </summary>
            /// <param name="state"></param>
            protected virtual void RequestVisualizationData(object state)
            {

                // Timer callback. A tick is skipped while an exchange is running or the client is
                // down, and TryEnter gives up instead of blocking when another thread holds
                // SendLock, so ticks are dropped rather than queued.
                if (_state != CommState.None) return;
                if (!IsConnected) return;
                if (Monitor.TryEnter(SendLock))
                {
                    try
                    {
                        OnRequestingData();
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are logged and swallowed here, because an unhandled exception
                        // on a thread-pool timer thread would end the process.
                        Log.Error("刷新数据", ex);
                    }
                    finally
                    {
                        Monitor.Exit(SendLock);
                    }

                }
            }

            /// <summary>
            /// 等待命令
            /// </summary>
            public bool WaitForSendCommand
            {
                // Reads and writes take lockObject, so a value set on one thread is seen by the
                // VisualizationData case on the receive path.
                get { Monitor.Enter(lockObject); try { return _waitForSend; } finally { Monitor.Exit(lockObject); } }
                set { Monitor.Enter(lockObject); try { _waitForSend = value; } finally { Monitor.Exit(lockObject); } }
            } private bool _waitForSend;
            /// <summary>
            /// 变更状态
            /// </summary>
            /// <param name="communicationState"></param>
            protected void ChangeState(CommState communicationState)
            {
                // _state is the shared flag that RequestVisualizationData and Send(ConfigPack)
                // read to decide whether the client is idle; CommState.None means idle.
                _state = communicationState;
                if (Trace) LogMfc.Debug("通信状态变更至" + communicationState.ToString());
            }

            /// <summary>
            /// 处理接收到的数据
            /// </summary>
            /// <param name="receivedDataBytes"></param>
            protected virtual void ProcessData(byte[] receivedDataBytes)
            {
                MessageType type;
                // An empty frame is ignored before decryption. DecryptData returns the payload and
                // gives the message type through its out parameter.
                if (receivedDataBytes.Length == 0) return;
                // The stream is opened read-only over the decrypted bytes.
                MemoryStream decryptedData = new MemoryStream(DecryptData(receivedDataBytes, out type), false);

                if (Trace) LogMfc.Debug("接收数据后" + "MessageType:" + type);

                // Parse errors are logged with the message type and swallowed, so one bad frame
                // does not stop later processing. The stream is closed in every case.
                try
                {
                    ProcessReceivedData(type, decryptedData);
                }
                catch (Exception ex)
                {
                    LogMfc.Debug("反序列化出错" + ex.Message + "，快速排除是因为数据格式错误" + type);
                }
                finally
                {
                    if (decryptedData != null)
                    {
                        decryptedData.Close();
                        decryptedData.Dispose();
                    }
                }
            }


            /// <summary>
            /// 对数据进行解析
            /// </summary>
            /// <param name="type"></param>
            /// <param name="receivedData"></param>
            protected virtual void ProcessReceivedData(MessageType type, MemoryStream receivedData)
            {
                switch (type)
                {
                    case MessageType.ComVersionResponse:
                        // The server's revision decides the session: if SetUseVersion rejects it,
                        // the client disconnects without raising Connected; if it accepts it,
                        // OnConnected runs and polling starts.
                        uint remoteRevision = (uint)serialize.DeSerializeCount(receivedData);
                        if (!SetUseVersion(remoteRevision))
                        {
                            LogMfc.Debug("通信版本错误，client通信版本：" + remoteRevision.ToString() + "，将于通话，未连接。请检查通信版本或升级程序至新版本。");
                            Disconnect();
                            return;
                        }
                        OnConnected();
                        break;
                    case MessageType.VisualizationData:
                        // Waits while WaitForSendCommand is set, for at most 1000 one-millisecond
                        // sleeps (about a second or more). The flag is then cleared whether or not
                        // it was released, so a stuck flag cannot hold back data indefinitely.
                        int maxSeconds = 1000;
                        while (WaitForSendCommand && maxSeconds > 0)
                        {
                            maxSeconds--;
                            Thread.Sleep(1);
                        }
                        WaitForSendCommand = false;

                        // After the data is parsed and acknowledged, one more frame is read if
                        // still connected.
                        ReceiveVisualizationData(receivedData);
                        if (IsConnected)
                        {
                            ClientReceive();
                        }
                        break;
                    case MessageType.DataReceivedOk:
                        // Acknowledgement of a configuration block. With blocks left and the link
                        // up, SendConfig is raised and the next block is sent, keeping _state at
                        // SendingConfigData. Otherwise the client returns to idle and raises
                        // DataReceivedOK.
                        if (_configBytesQueue.Count > 0 && IsConnected)
                        {
                            OnSendConfig();
                            ChangeState(CommState.SendingConfigData);
                            SendConfigData();
                        }
                        else
                        {
                            ChangeState(CommState.None);
                            OnDataReceivedOK();
                        }
                        break;
                    case MessageType.MessageData:
                        // Messages are parsed and acknowledged, then one more frame is read if
                        // still connected.
                        ReceiveMessageData(receivedData);
                        if (IsConnected)
                        {
                            ClientReceive();
                        }
                        break;
                    case MessageType.ConfigurationData:
                        // A full configuration ends the exchange, so _state returns to None after
                        // it has been raised and acknowledged.
                        ReceiveConfigurationData(receivedData);
                        ChangeState(CommState.None);
                        break;
                    // This type and the other listed types without code are accepted and ignored
                    // on the client side.
                    case MessageType.AppVisualizationDataRequest:

                        break;
                    case MessageType.VisualizationDataRequest:
                        break;
                    case MessageType.ConfigurationDataRequest:
                        break;
                    case MessageType.StatisticData:
                        break;
                    case MessageType.MessageDataRequest:
                        break;
                    case MessageType.ComVersionRequest:
                        break;
                    case MessageType.SchemaLoaded:
                        // ReadByte returns -1 on an empty payload, so only a first byte of exactly
                        // 1 counts as true.
                        if (receivedData.ReadByte() == 1)
                        {
                            OnSchemaLoadedReceived(new Lorralor.Assemble.Model.Communication.EventArgs.FlagEventArgs(true));
                        }
                        else
                        {
                            OnSchemaLoadedReceived(new Lorralor.Assemble.Model.Communication.EventArgs.FlagEventArgs(false));
                        }

                        break;
                    case MessageType.Schema:

                        // The zipped schema is unpacked from the whole stream. An empty payload or
                        // any unpacking failure raises SchemaReceived with a null schema instead
                        // of throwing.
                        if (receivedData.Length > 0)
                        {
                            try
                            {
                                Schema schema = new Schema();
                                schema.CreateFromArrayZipped(receivedData.ToArray());
                                OnSchemaReceived(new Lorralor.Assemble.Model.Communication.EventArgs.SchemaEventArgs(schema));
                            }
                            catch (Exception)
                            {
                                OnSchemaReceived(new Lorralor.Assemble.Model.Communication.EventArgs.SchemaEventArgs(null));
                            }
                        }
                        else
                        {

                            OnSchemaReceived(new Lorralor.Assemble.Model.Communication.EventArgs.SchemaEventArgs(null));
                        }

                        break;
                    case MessageType.RssSchemaLoaded:
                        // Same rule as SchemaLoaded: only a first byte of 1 gives true, and an
                        // empty payload gives false.
                        if (receivedData.ReadByte() == 1)
                        {
                            OnSchemaRssLoadedReceived(new Lorralor.Assemble.Model.Communication.EventArgs.FlagEventArgs(true));
                        }
                        else
                        {
                            OnSchemaRssLoadedReceived(new Lorralor.Assemble.Model.Communication.EventArgs.FlagEventArgs(false));
                        }
                        break;
                    case MessageType.ConfigurationLoaded:
                        // Chains like DataReceivedOk. While blocks remain, the flag byte is not
                        // read and ConfigLoadedReceived is not raised. Only after the queue is
                        // drained is the first byte (1 means true) passed to subscribers.
                        if (_configBytesQueue.Count > 0 && IsConnected)
                        {
                            OnSendConfig();
                            ChangeState(CommState.SendingConfigData);
                            SendConfigData();
                        }
                        else
                        {
                            ChangeState(CommState.None);
                            if (receivedData.ReadByte() == 1)
                            {
                                OnConfigLoadedReceived(new Lorralor.Assemble.Model.Communication.EventArgs.FlagEventArgs(true));
                            }
                            else
                            {
                                OnConfigLoadedReceived(new Lorralor.Assemble.Model.Communication.EventArgs.FlagEventArgs(false));
                            }
                        }
                        break;
                    case MessageType.ClearFlashDataFinished:
                        // Always reports success; the payload is not read.
                        OnFlashCleared(new Lorralor.Assemble.Model.Communication.EventArgs.FlagEventArgs(true));
                        break;
                    case MessageType.ChangeWDTimeoutFinished:
                        OnWatchdogIntervalChanged();
                        break;
                    case MessageType.NotAvailable:
                        // The client disconnects first. SchemaNotAvailable is raised only for the
                        // first NotAvailable since Connect, because OnSchemaNotAvailable sets
                        // _ignoreNotAvailable.
                        Disconnect();
                        if (!_ignoreNotAvailable)
                        {
                            OnSchemaNotAvailable();
                        }
                        ChangeState(CommState.None);
                        break;
                    case MessageType.Disconnect:
                        // Server-initiated disconnect: Disconnect sends a Disconnect message back
                        // and closes the transport, then OnRemoteSideDisconnected raises
                        // RemoteSideDisconnected.
                        Disconnect();
                        OnRemoteSideDisconnected();
                        ChangeState(CommState.None);
                        break;
                    case MessageType.NetworkConfig:
                        // The network configuration is decoded with the shared serializer and
                        // forwarded; no acknowledgement is sent for it.
                        Common.NetworkConfiguration config = new Common.NetworkConfiguration();
                        config.DeSerialize(serialize, receivedData);
                        OnNetworkConfigReceived(config);
                        break;
                    case MessageType.TimeConfig:
                        // The payload is decoded as a single DateTime and forwarded without
                        // acknowledgement.
                        DateTime time = (DateTime)serialize.DeSerialize(receivedData, typeof(DateTime));
                        OnTimeConfigReceived(time);
                        break;
                    case MessageType.NetSnd:
                        break;
                    case MessageType.NetResult:
                        break;
                    case MessageType.ClearFlashData:
                        break;
                    case MessageType.ServerIPRequest:
                        break;
                    case MessageType.ServerIPData:
                        break;
                    case MessageType.DataReceivedFailed:
                        break;
                    case MessageType.MultiMessageData:
                        break;
                    case MessageType.NetworkConfigRequest:
                        break;
                    case MessageType.RssSchema:
                        break;
                    case MessageType.RssSchemaRequest:
                        break;
                    case MessageType.ChangeWDTimeout:
                        break;
                    case MessageType.RemoteData:
                    case MessageType.SchemaRequest:
                    case MessageType.PointsDataRequest:
                    case MessageType.PointsData:
                        break;
                }
            }


            /// <summary>
            /// 接收消息
            /// </summary>
            /// <param name="s"></param>
            private void ReceiveMessageData(Stream s)
            {
                // Payloads of one byte or less skip parsing. Each message's FBGuid is parsed into
                // a Guid, and an unparsable value falls back to Guid.Empty instead of dropping the
                // message.
                MessagePack mp = new MessagePack();
                if (s.Length > 1)
                {
                    serialize.DeSerialize(s, mp);

                    while (mp.Count > 0)
                    {
                        MessageItem item = mp.Dequeue();
                        Guid guid = Guid.Empty;
                        try
                        {
                            guid = new Guid(item.FBGuid);
                        }
                        catch
                        { }
                        OnMessageReceived(guid, item);
                    }
                }
                // A closing call with Guid.Empty and a null item follows every batch, including an
                // empty one.
                OnMessageReceived(Guid.Empty, null);


                // The acknowledgement is sent only while connected, and it goes through SendLock.
                if (IsConnected)
                    Send(MessageType.DataReceivedOk, new byte[0]);
            }
            /// <summary>
            /// 接收配置参数
            /// </summary>
            /// <param name="s"></param>
            private void ReceiveConfigurationData(Stream s)
            {
                ConfigPack cp = new ConfigPack();
                // A stream longer than one byte with unread bytes is deserialized. Longer than one
                // byte but fully read raises FullConfigReceived with null. One byte or less raises
                // nothing. The acknowledgement follows in every connected case.
                if (s.Length > 1)
                {
                    if (s.Length > s.Position)
                    {
                        serialize.DeSerialize(s, cp);
                        OnFullConfigReceived(cp);
                    }
                    else
                    {
                        OnFullConfigReceived(null);
                    }
                }
                if (IsConnected)
                    Send(MessageType.DataReceivedOk, new byte[0]);
            }
            /// <summary>
            /// 接收请求数据
            /// </summary>
            /// <param name="s"></param>
            private void ReceiveVisualizationData(Stream s)
            {
                DataPack dp = new DataPack();
                // Lifting the item limit lets a single frame carry any number of data items.
                dp.DataItemsLimit = uint.MaxValue;
                if (s.Length > 1)
                {
                    serialize.DeSerialize(s, dp);
                    bool isModulAssignmentChanged = false;
                    while (dp.Count > 0)
                    {
                        var dataItem = dp.Dequeue();
                        // A ModulAssignment item is only noted inside the loop;
                        // ModulAssignmentChanged fires once after the whole pack, so three such
                        // items still give one event.
                        if (dataItem.Property == ConfigProperties.ModulAssignment)
                            isModulAssignmentChanged = true;

                        OnDataReceived(dp.ControlSystemGuid, dataItem.FBGuid, dataItem);
                    }
                    if (isModulAssignmentChanged)
                        OnModulAssignmentChanged();
                }
                // Acknowledges the data pack while connected, whether or not anything was parsed.
                if (IsConnected)
                    Send(MessageType.DataReceivedOk, new byte[0]);
            }



            /// <summary>
            /// 当客户端连接时发生
            /// </summary>
            protected virtual void ClientConnect()
            { }

            /// <summary>
            /// 客户端发送数据
            /// </summary>
            protected virtual bool ClientSendData(MessageType type, byte[] data, int length)
            {
                // Override to provide the transport. This default sends nothing and returns false,
                // so every Send and SendAndReceive fails.
                return false;
            }

            /// <summary>
            /// 客户端接收数据
            /// </summary>
            protected virtual bool ClientReceive()
            {
                // This default reads nothing and returns false, which makes each Receive loop pass
                // sleep one second.
                return false;
            }

            /// <summary>
            /// 当客户端离开时发生
            /// </summary>
            protected virtual void ClientDisconnect()
            { }

            /// <summary>
            /// 释放资源
            /// </summary>
            public virtual void Dispose()
            {
                // Stops polling first, then detaches the subscribers of the events listed below.
                // The transport is not closed here, so call Disconnect before Dispose.
                if (refreshDataTimer != null)
                {
                    refreshDataTimer.Dispose();
                    refreshDataTimer = null;
                }
                DataReceived = null;
                MessageReceived = null;
                FullConfigReceived = null;
                ErrorReceived = null;
                FlashClearedReceived = null;
                SchemaLoadedReceived = null;
                ConfigLoadedReceived = null;
                Connected = null;
                RemoteSideDisconnected = null;
                RequestingData = null;
                SchemaNotAvailable = null;
                ModulAssignmentChanged = null;

            }

        }
    }
