/*
 * Serves one accepted TCP client socket for a CommServerMFTCP server. AcceptData runs a request
 * loop: it checks the socket, reads one framed request through AnswerClient, and dispatches it in
 * ExecResponseAction, which answers through SendData. Server-initiated traffic goes through
 * ProcessType, which sends first and then reads the client's reply. Sends, Close and most request
 * handlers serialize on the m_DataUplock monitor, and because Monitor is reentrant, a handler
 * holding it can still call SendData and Close. The loop ends on a dead socket, an abort,
 * m_SendTry consecutive failures or an exception, and Close then runs, reporting the client
 * through ClosedClient if the socket was still open.
 */
using System;
using System.Collections;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Points;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Torvonix;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication.Network.Client;

namespace Lorralor.Assemble.Model.Communication
{

public class MySocketThread:ProcessDataClientBase, IProcessDataClient
{
    /// <summary>
    /// Called only by PointsDataRequest handling to fill IsActivated; when no delegate is assigned
    /// the license is reported as inactive.
    /// </summary>
    public CommServerMFTCP.IsLicenseActiveDelegate IsLicenseActiveFunction;
    public Thread MyThread;
    public Socket MySocket;
    public CommServerMFTCP MyServer;
    private bool m_Aborted = false;
    /// <summary>
    /// Monitor object guarding socket writes, Close and most request handlers; it is taken
    /// reentrantly, for example a handler holding it calls SendData, which enters it again.
    /// </summary>
    private TraceLockObject m_DataUplock = new TraceLockObject(nameof(MySocketThread) + ".DataUplock");
    public bool IsVisualizing;
    public bool IsMessageing;
    public bool IsNetClient;
    /// <summary>
    /// Pending visualization changes; when null or empty, VisualizationDataRequest falls back to
    /// SendOfflineVisualizationData instead of sending this pack.
    /// </summary>
    public DataPack DeltaPack;
    /// <summary>
    /// Pending messages; when null or empty, MessageDataRequest falls back to SendMessageData
    /// instead of sending this pack.
    /// </summary>
    public MessagePack MessagePack;
    /// <summary>
    /// Number of consecutive failed requests in AcceptData; SendData refuses to send once it
    /// reaches m_SendTry, and SendLoadAnswer forces it there on an exception.
    /// </summary>
    private int m_SendRetries;
    /// <summary>
    /// With 10 tries and a one-second sleep after each failure, a client that keeps failing is
    /// dropped after about ten seconds plus the receive time of each attempt.
    /// </summary>
    private int m_SendTry = 10;
    /// <summary>
    /// Once set, IsSocketAlive and ReceiveIncomingData report nothing available and the AcceptData
    /// loop stops; it is set by Close, SendDisconnect, the dead-socket branch and the IsAborting
    /// setter.
    /// </summary>
    private bool m_isAborting = false;
    /// <summary>
    /// Result of the last IsSocketAlive probe, cleared by Close; IsAvailable and IsConnAlive read
    /// it without probing again.
    /// </summary>
    private bool IsConnected = false;
    /// <summary>
    /// Receive timeout handed to SocketMfc.Receive; ProcessType raises it to 60000 while waiting
    /// for a reply and then restores 10000.
    /// </summary>
    private int m_ReceiveTimeOut = 10000;
    /// <summary>
    /// Shared by all instances and used only to number connections in MyId; the first accepted
    /// connection gets 1.
    /// </summary>
    private static ulong m_socketCounter = 0;

    public MySocketThread()
    {
        PDC = this;
    }

    /// <summary>
    /// Tracing is on when either the owning server or this connection enables it; the setter
    /// changes only this connection's flag, so a server-wide trace cannot be switched off here.
    /// </summary>
    public new bool Trace
    {
        get
        {
            return MyServer.Trace || base.Trace;
        }
        set
        {
            base.Trace = value;
        }
    }
    /// <summary>
    /// The server's abort state overrides this connection's flag. These properties dereference
    /// MyServer without a check, so it must be assigned before they are read.
    /// </summary>
    public new bool Aborted
    {
        get
        {
            return MyServer.Aborted || m_Aborted;
        }
        set
        {
            m_Aborted = value;
        }
    }
    public bool IsRunning
    {
        get
        {
            return MyServer.IsRunning;
        }
    }
    public bool IsAborting
    {
        get
        {
            return m_isAborting;
        }
        set
        {
            m_isAborting = value;
        }
    }

    /// <summary>
    /// A message can be carried only while the server runs, the last socket probe succeeded and no
    /// abort is in progress.
    /// </summary>
    public bool IsAvailable(MessageType type)
    {
        return MyServer.IsRunning && IsConnected && (!m_isAborting);
    }
    public bool IsConnAlive
    {
        get { return (IsConnected && (!m_isAborting)); }
    }
    
    /// <summary>
    /// MySocket must already hold the accepted socket, because its remote end point is read before
    /// anything else.
    /// </summary>
    public void AcceptData()
    {
        // For example, the third accepted connection yields MyId "S3@" followed by the remote IP
        // and ": ", which is prefixed to every trace line of this connection.
        m_socketCounter++;
        string strRemoteIP = ((IPEndPoint)MySocket.RemoteEndPoint).Address.ToString();
        MyId = "S" + m_socketCounter.ToString() + "@" + strRemoteIP + ": ";

        try
        {
            if (Trace)
            {
                MsgMfc.SendTraceMessage(Schema, MyId + "Connection established");
            }
            m_SendRetries = 0;
            // A successful ExecResponseAction resets the retry count, and a failure increments it
            // and waits one second, so only consecutive failures count toward m_SendTry; a dead
            // socket stops the loop at once by setting m_isAborting.
            while ((m_SendRetries < m_SendTry) && !m_isAborting)
            {
                if (IsSocketAlive())
                {
                    // Daten übertragen
                    AnswerClient();
                    if (ExecResponseAction())
                    {
                        m_SendRetries = 0;
                        if (Trace)
                        {
                            MsgMfc.SendTraceMessage(Schema, MyId + "Message transmitted");
                        }
                    }
                    else
                    {
                        m_SendRetries++;
                        if (Trace)
                        {
                            MsgMfc.SendTraceMessage(Schema, MyId + "Transmittion failed! Try " + m_SendRetries + "...");
                        }
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                else
                {
                    if (Trace)
                    {
                        MsgMfc.SendTraceMessage(Schema, MyId + "Socket is inactive");
                    }
                    m_isAborting = true;
                }
            }

            // An abort ends with a traced or logged close; otherwise the loop stopped at the retry
            // limit, and the count is reported.
            if (m_isAborting)
            {
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(Schema, MyId + "Closing connection");
                }
                else
                {
                    LogMfc.Debug(DateTime.Now.ToString() + " - " + MyId + "Closing connection");
                }
            }
            else
            {
                MsgMfc.SendTraceMessage(Schema, MyId + "Closing connection because of " + m_SendRetries);
            }
        }
        catch (SocketException se)
        {
            MsgMfc.SendTraceMessage(Schema, MyId + "SocketException " + se.ErrorCode);
        }
        catch (Exception e)
        {
            MsgMfc.SendExceptionMessage(Schema, MyId + "Receiving loop end by unexpected exception", e);
        }
        // Runs on every exit path, including after an exception, so the socket is released and the
        // server is told through ClosedClient.
        Close();
        if (Trace)
        {
            MsgMfc.SendTraceMessage(Schema, MyId + "Client connection closed");
        }
    }
    /// <summary>
    /// Probes with SocketMfc.IsConnected using 500 as its time limit and stores the outcome in
    /// IsConnected; a null socket or a pending abort returns false early and leaves IsConnected
    /// unchanged.
    /// </summary>
    private bool IsSocketAlive()
    {
        if (MySocket == null)
        {
            return false;
        }
        else
        {
            if (m_isAborting)
            {
                return false;
            }
        }

        bool bln = false;
        // Any exception during the probe leaves bln false, so the connection is treated as dead;
        // socket errors are reported only while not aborting.
        try
        {
            bln = SocketMfc.IsConnected(MySocket, 500);
        }
        catch (SocketException se)
        {
            if (!m_isAborting)
            {
                if (MySocket != null)
                {
                    MsgMfc.SendExceptionMessage(Schema, MyId + "Error reading socket " + se.ErrorCode, se);
                }
            }
        }
        catch (Exception e)
        {
            MsgMfc.SendExceptionMessage(Schema, MyId + "Unknown error reading socket", e);
        }
        IsConnected = bln;
        return bln;
    }
    /// <summary>
    /// Sends the base load answer only while the socket is alive; an exception pushes m_SendRetries
    /// to m_SendTry, which makes SendData refuse later sends and ends the AcceptData loop after the
    /// current pass.
    /// </summary>
    public override void SendLoadAnswer(bool successfully)
    {
        try
        {
            if (IsSocketAlive())
            {
                base.SendLoadAnswer(successfully);
            }
        }
        catch (Exception)
        {
            m_SendRetries = m_SendTry;
        }
    }

    /// <summary>
    /// Exceptions here are not caught and reach the caller, such as the ConfigurationData handler,
    /// whose outer catch replies DataReceivedFailed.
    /// </summary>
    protected override void SendConfigResult(bool successfully)
    {
        if (IsSocketAlive())
        {
            base.SendConfigResult(successfully);
        }
    }
    /// <summary>
    /// Writes one framed message under m_DataUplock and returns whether SendPrefix reported
    /// success; a null payload, a closed socket or exhausted retries return false without writing
    /// anything.
    /// </summary>
    public override bool SendData(MessageType type, byte[] dataBytes)
    {
        // ThreadManager.Wait4Single is called both before and after the send.
        ThreadManager.Wait4Single();

        // A null payload is rejected before the lock is taken; an empty array is valid and is used
        // by the many replies that carry only a type.
        if (dataBytes == null)
        {
            LogMfc.Debug(MyId + "no valid data found for:" + type.ToString());
            return false;
        }

        System.Threading.Monitor.Enter(m_DataUplock);
        bool blnReturn = false;
        try
        {
            if (Trace)
            {
                int iLen = 0;
                if (dataBytes != null)
                {
                    iLen = dataBytes.Length;
                }
                MsgMfc.SendMessage(Schema, SystemMessageId.SendDataOfType, new string[] { MyId, type.ToString() + "(" + iLen + " Bytes)" });
            }

            // With MySocket null, blnReturn stays false and nothing is sent.
            if (MySocket != null)
            {
                if (m_SendRetries >= m_SendTry)
                {
                    return false;
                }
                // Encryption runs before framing. The type is passed as a single byte, so only its
                // low 8 bits travel, and the payload goes by ref, so SendPrefix may replace
                // dataBytes.
                dataBytes = EncryptDataIfPossible(dataBytes);
                blnReturn = ApplicationLayerTransmitionControl.SendPrefix(MySocket, (byte)type, ref dataBytes);
            }
        }
        catch (Exception e)
        {
            MsgMfc.SendExceptionMessage(Schema, MyId + "Error while sending response of type: " + ResponseType.ToString(), e);
            // Any send error closes the whole connection, not just this message; Close re-enters
            // the lock already held here, which Monitor allows.
            Close();
            LogMfc.Debug(MyId + "Closed connection on SendData");
        }
        finally
        {
            System.Threading.Monitor.Exit(m_DataUplock);
        }
        ThreadManager.Wait4Single();
        return blnReturn;
    }

    /// <summary>
    /// Server-initiated exchange: one message is sent, then the client's reply is read and parsed
    /// by AnswerClient. A Disconnect reply closes the connection, and a failed send is recorded
    /// through ResponseFailed.
    /// </summary>
    public virtual void ProcessType(MessageType type, byte[] data, string remoteAddress)
    {
        try
        {
            // The timeout is raised to 60000 for the reply, and the finally block restores 10000
            // even if an exception leaves this method.
            m_ReceiveTimeOut = 60000;
            if (SendData(type, data))
            {
                AnswerClient();
                if (ResponseType == MessageType.Disconnect)
                {
                    Close();
                }
            }
            else
            {
                ResponseFailed();
            }
        }
        finally
        {
            m_ReceiveTimeOut = 10000;
        }
    }

    /// <summary>
    /// Reads one complete request. A first chunk is received, further chunks are appended until
    /// ApplicationLayerTransmitionControl.IsIntegratedDataWaiting reports a whole frame, and that
    /// frame is extracted and passed to GetResponseTypeAndValue. AcceptData then calls
    /// ExecResponseAction, which switches on ResponseType.
    /// </summary>
    private void AnswerClient()
    {
        bool blnData = true;

        byte[] byteData = ReceiveIncomingData(out blnData);

        // An empty first chunk or a failed receive skips parsing and goes straight to
        // ResponseFailed.
        if ((byteData.Length > 0) && (blnData))
        {
            try
            {
                // For example, a frame arriving in three chunks takes two extra receives. If a
                // later receive returns nothing or fails, the thrown InvalidOperationException is
                // caught below and also ends in ResponseFailed.
                while (!ApplicationLayerTransmitionControl.IsIntegratedDataWaiting(byteData))
                {
                    byte[] byteRec = ReceiveIncomingData(out blnData);
                    if ((byteRec.Length > 0) && (blnData))
                    {
                        byteData = byteData.AddByteArrays(byteRec);
                    }
                    else
                    {
                        throw new InvalidOperationException(MyId + "Can not decrypt receiving client request");
                    }
                }
                byteData = ApplicationLayerTransmitionControl.ExtractIntegratedDataFromBuffer(ref byteData);
                GetResponseTypeAndValue(byteData);
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(Schema, MyId + "Error while getting client request", ex);
                ResponseFailed();
            }
        }
        else
        {
            ResponseFailed();
        }
    }

    /// <summary>
    /// Receives one chunk using the current m_ReceiveTimeOut. On a null socket or a pending abort
    /// it returns an empty array with blnResult false and never touches the socket.
    /// SocketMfc.Receive reports failure through a non-empty result text, which is traced.
    /// </summary>
    private byte[] ReceiveIncomingData(out bool blnResult)
    {
        byte[] byteData;
        if (MySocket == null || m_isAborting)
        {
            byteData = new byte[0];
            blnResult = false;
        }
        else
        {
            string strReceiveResult = SocketMfc.Receive(MySocket, m_ReceiveTimeOut, out byteData);

            if (strReceiveResult == string.Empty)
            {
                blnResult = true;
                if (Trace)
                {
                    int iLen = 0;
                    if (byteData != null)
                    {
                        iLen = byteData.Length;
                    }
                    MsgMfc.SendTraceMessage(Schema, MyId + " - " + iLen + " Bytes Received...");
                }
            }
            else
            {
                blnResult = false;
                if (Trace)
                {
                    MsgMfc.SendMessage(Schema, SystemMessageId.ReceiveDataFailed, new string[] { MyId, strReceiveResult }, true);
                }
            }
        }
        // AnswerClient reads Length before checking blnResult, so the receive call must return a
        // non-null array.
        return byteData;
    }

    /// <summary>
    /// Callback for SendOfflineVisualizationData. It keeps the pack's items whose WasSerialized
    /// flag is set and, if there is at least one, hands them to the server through Append2DataPacks
    /// with this client, the pack's start ticks and its control system guid.
    /// </summary>
    private void FlushDisconnectedDataPacks(DataPack pack)
    {
        ArrayList lstDataItems = new ArrayList(pack.Count);

        for (int i = 0; i < pack.Count; i++)
        {
            DataItem item = pack.Peek(i);
            if (item.WasSerialized)
            {
                lstDataItems.Add(item);
            }
        }
        if (lstDataItems.Count > 0)
        {
            MyServer.Append2DataPacks(lstDataItems, this, pack.StartTicks, pack.ControlSystemGuid);
        }
    }
    /// <summary>
    /// Message counterpart used by SendMessageData: same WasSerialized filter, but no start ticks
    /// are passed.
    /// </summary>
    private void FlushDisconnectedMessagePacks(MessagePack pack)
    {
        ArrayList lstDataItems = new ArrayList(pack.Count);

        for (int i = 0; i < pack.Count; i++)
        {
            MessageItem item = pack.Peek(i);
            if (item.WasSerialized)
            {
                lstDataItems.Add(item);
            }
        }
        if (lstDataItems.Count > 0)
        {
            MyServer.Append2MessagePacks(lstDataItems, this, pack.ControlSystemGuid);
        }
    }

    /// <summary>
    /// Carries out the request parsed by AnswerClient and reports to AcceptData, where true resets
    /// the retry count and false counts as one failed try. It returns false for Disconnect,
    /// DataReceivedFailed, unknown types and any exception; every other handled type ends in true.
    /// </summary>
    private bool ExecResponseAction()
    {
        // One serializer per request, shared by all handlers in this call.
        SerializeMfc sm = new SerializeMfc(true);

        try
        {
            switch (ResponseType)
            {
                case MessageType.NetSnd:
                    // The flag is never reset here, so it stays set for the rest of this
                    // connection's life.
                    IsNetClient = true;
                    ProcessResponseNetSnd();
                    break;

                case MessageType.ComVersionRequest:
                    // A successful ComVersionRequest also pushes the serialized visualization date
                    // from ModulIO through Schema.Packs.SendVisualOffline, but only when a schema
                    // is loaded.
                    if (ProcessResponseComVersionRequest() == true)
                    {
                        if (Schema != null)
                        {
                            DateTime dt = ModulIO.GetVisualizationDate();

                            LogMfc.Debug("ComVersionRequest: " + dt.ToString());
                            Schema.Packs.SendVisualOffline(new DataItem(ConfigProperties.VisualizationDate, _serializer.SerializeDateTime(dt), Schema.ControlSystemGuid), true);
                        }
                    }
                    break;

                case MessageType.ServerIPRequest:
                    if (Trace)
                    {
                        MsgMfc.SendTraceMessage(Schema, MyId + "Providing server IP List");
                    }
                    // Replies with an empty ServerIPData payload.
                    SendData(MessageType.ServerIPData, new byte[0]);
                    break;

                case MessageType.Disconnect:
                    if (Trace)
                    {
                        MsgMfc.SendTraceMessage(Schema, MyId + "Closing connection by client request");
                    }
                    // Close sets m_isAborting, so after the one-second failure pause the
                    // AcceptData loop ends instead of retrying.
                    Close();
                    return false;

                case MessageType.Schema:
                    System.Threading.Monitor.Enter(m_DataUplock);
                    try
                    {
                        if (Trace)
                        {
                            MsgMfc.SendTraceMessage(Schema, MyId + "Receiving schema");
                        }
                        // SchemaLoadClient is set first, so it already names this connection while
                        // OnSchemaLoaded handles the received bytes.
                        MyServer.SchemaLoadClient = this;
                        MyServer.OnSchemaLoaded(ResponseValue);
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(m_DataUplock);
                    }
                    break;

                case MessageType.SchemaRequest:
                    System.Threading.Monitor.Enter(m_DataUplock);
                    try
                    {
                        if (Trace)
                        {
                            MsgMfc.SendTraceMessage(Schema, MyId + "Providing schema");
                        }
                        SendData(MessageType.Schema, ModulIO.LoadVisualization());
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(m_DataUplock);
                    }
                    break;

                case MessageType.RssSchema:
                    System.Threading.Monitor.Enter(m_DataUplock);
                    try
                    {
                        if (Trace)
                        {
                            MsgMfc.SendTraceMessage(Schema, MyId + "Receiving schema");
                        }
                        // The one-byte RssSchemaLoaded reply is 1 when the save result allows
                        // continuing and 0 otherwise; the connection is then ended from the server
                        // side after a 300 ms pause.
                        if (ModulIO.SaveRssSchema(ResponseValue).CanContinue)
                        {
                            SendData(MessageType.RssSchemaLoaded, new byte[] { 1 });
                        }
                        else
                        {
                            SendData(MessageType.RssSchemaLoaded, new byte[1] { 0 });
                        }
                        System.Threading.Thread.Sleep(300);
                        SendDisconnect();
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(m_DataUplock);
                    }
                    break;

                case MessageType.RssSchemaRequest:
                    // The lock is taken through MonitorExt.Enter2 with the schema rather than
                    // Monitor.Enter, and released with Monitor.Exit like the other cases.
                    MonitorExt.Enter2(m_DataUplock, Schema);
                    try
                    {
                        if (Trace)
                        {
                            MsgMfc.SendTraceMessage(Schema, MyId + "Providing schema");
                        }
                        SendData(MessageType.RssSchema, ModulIO.LoadRssSchema());
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(m_DataUplock);
                    }
                    break;

                case MessageType.ClearFlashData:

                    // Unlike most cases, the flash reset and its reply run without holding
                    // m_DataUplock.
                    FlashMfc.ResetFlash();
                    SendData(MessageType.ClearFlashDataFinished, new byte[0]);
                    break;
                case MessageType.ChangeWDTimeout:
                    System.Threading.Monitor.Enter(m_DataUplock);
                    try
                    {
                        int lngTimeout;
                        using (MemoryStream ms = new MemoryStream(ResponseValue))
                        {
                            // The timeout is read with DeSerializeCount and cast to int before the
                            // server applies it.
                            lngTimeout = (int)_serializer.DeSerializeCount(ms);
                            MyServer.OnWatchdogIntervalChanged(lngTimeout);
                        }
                        SendData(MessageType.ChangeWDTimeoutFinished, new byte[0]);
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(m_DataUplock);
                    }
                    break;

                case MessageType.VisualizationDataRequest:
                    // Visualization data is served only while a schema exists, is not loading, is
                    // running and is not blocked by the server; otherwise the client gets
                    // NotAvailable.
                    if ((Schema != null) && !Schema.IsLoading && Schema.IsRunning && !MyServer.BlockVisualizationData)
                    {
                        System.Threading.Monitor.Enter(m_DataUplock);
                        try
                        {
                            MyServer.SetSchemaSendVisuOn(this);
                            // Full data goes out on the first request and after any
                            // AppVisualizationDataRequest. For example, an app request sets
                            // AppDataOnly, so the next plain request finds it true, sends full
                            // data with the app flag false and clears it. Later plain requests
                            // send DeltaPack, or the offline data with FlushDisconnectedDataPacks
                            // when DeltaPack is empty.
                            if (IsFirstVisualizationRequest || AppDataOnly)
                            {
                                AppDataOnly = false;
                                IsFirstVisualizationRequest = false;
                                if (Trace)
                                {
                                    LogMfc.Debug(MyId + "DataItem.SendToDataClient");
                                }
                                Schema.SendVisualizationDataOffline(this, Trace, sm, string.Empty, false);
                            }
                            else
                            {
                                if (DeltaPack == null || DeltaPack.Count < 1)
                                {
                                    if (Trace)
                                    {
                                        LogMfc.Debug(MyId + "SendOfflineVisualizationData");
                                    }
                                    SendOfflineVisualizationData(FlushDisconnectedDataPacks, false);
                                }
                                else
                                {
                                    if (Trace)
                                    {
                                        LogMfc.Debug(MyId + "DeltaPack.SendToDataClient");
                                    }
                                    DeltaPack.SendToDataClient(MessageType.VisualizationData, sm, this, string.Empty, null);
                                }
                            }
                        }
                        finally
                        {
                            System.Threading.Monitor.Exit(m_DataUplock);
                        }
                        // DataReceivedOk is sent after the lock has been released.
                        SendData(MessageType.DataReceivedOk, new byte[0]);
                    }
                    else
                    {
                        SendData(MessageType.NotAvailable, new byte[0]);
                    }
                    break;

                case MessageType.AppVisualizationDataRequest:
                    if ((Schema != null) && !Schema.IsLoading && Schema.IsRunning && !MyServer.BlockVisualizationData)
                    {
                        System.Threading.Monitor.Enter(m_DataUplock);
                        try
                        {
                            // Set on every app request, which forces a full send at the next plain
                            // VisualizationDataRequest.
                            AppDataOnly = true;
                            MyServer.SetSchemaSendVisuOn(this);
                            // Here only the very first request sends full data. The full and
                            // offline paths pass true as the app-only flag, while the DeltaPack
                            // path matches the plain request.
                            if (IsFirstVisualizationRequest)
                            {
                                IsFirstVisualizationRequest = false;
                                if (Trace)
                                {
                                    LogMfc.Debug(MyId + "DataItem.SendToDataClient");
                                }
                                Schema.SendVisualizationDataOffline(this, Trace, sm, string.Empty, true);
                            }
                            else
                            {
                                if (DeltaPack == null || DeltaPack.Count < 1)
                                {
                                    if (Trace)
                                    {
                                        LogMfc.Debug(MyId + "SendOfflineVisualizationData");
                                    }
                                    SendOfflineVisualizationData(FlushDisconnectedDataPacks, true);
                                }
                                else
                                {
                                    if (Trace)
                                    {
                                        LogMfc.Debug(MyId + "DeltaPack.SendToDataClient");
                                    }
                                    DeltaPack.SendToDataClient(MessageType.VisualizationData, sm, this, string.Empty, null);
                                }
                            }
                        }
                        finally
                        {
                            System.Threading.Monitor.Exit(m_DataUplock);
                        }
                        SendData(MessageType.DataReceivedOk, new byte[0]);
                    }
                    else
                    {
                        SendData(MessageType.NotAvailable, new byte[0]);
                    }
                    break;

                case MessageType.ConfigurationData:
                    if ((Schema != null) && !Schema.IsLoading)
                    {
                        System.Threading.Monitor.Enter(m_DataUplock);
                        try
                        {
                            // The result of OnConfigLoaded is answered through SendConfigResult,
                            // which sends only while the socket is alive.
                            SendConfigResult(MyServer.OnConfigLoaded(ResponseValue));
                        }
                        finally
                        {
                            System.Threading.Monitor.Exit(m_DataUplock);
                        }
                    }
                    else
                    {
                        SendData(MessageType.NotAvailable, new byte[0]);
                    }
                    break;

                case MessageType.MessageDataRequest:
                    if ((Schema != null) && !Schema.IsLoading)
                    {
                        System.Threading.Monitor.Enter(m_DataUplock);
                        try
                        {
                            MyServer.SetSchemaSendMsgOn(this);
                            // Pending messages in MessagePack are sent directly; with none
                            // pending, SendMessageData runs with FlushDisconnectedMessagePacks as
                            // its callback.
                            if (MessagePack != null && MessagePack.Count > 0)
                            {
                                if (Trace)
                                {
                                    LogMfc.Debug(MyId + "SendData using actual DataPack");
                                }
                                MessagePack.SendToDataClient(sm, this, string.Empty, null);
                            }
                            else
                            {
                                if (Trace)
                                {
                                    LogMfc.Debug(MyId + "SendMessageData -> may be actual SendAll running");
                                }
                                SendMessageData(FlushDisconnectedMessagePacks);
                            }
                        }
                        finally
                        {
                            System.Threading.Monitor.Exit(m_DataUplock);
                        }
                        SendData(MessageType.DataReceivedOk, new byte[0]);
                    }
                    else
                    {
                        SendData(MessageType.NotAvailable, new byte[0]);
                    }
                    break;



                case MessageType.ConfigurationDataRequest:
                    if ((Schema != null) && !Schema.IsLoading)
                    {
                        System.Threading.Monitor.Enter(m_DataUplock);
                        ConfigPack config;
                        try
                        {
                            config = new ConfigPack();
                            config.ControlSystemGuid = Schema.ControlSystemGuid;
                            LogMfc.Debug("xXx Start: GetAllFlashData");
                            // The pack is filled from the schema's flash data and sent serialized
                            // as ConfigurationData.
                            Schema.GetAllFlashData(config);
                            LogMfc.Debug("xXx Ende: GetAllFlashData");
                            SendData(MessageType.ConfigurationData, sm.Serialize(config));
                        }
                        finally
                        {
                            System.Threading.Monitor.Exit(m_DataUplock);
                        }
                    }
                    else
                    {
                        SendData(MessageType.NotAvailable, new byte[0]);
                    }
                    break;

                case MessageType.PointsDataRequest:
                    System.Threading.Monitor.Enter(m_DataUplock);
                    PointsInformation pointInfo;
                    try
                    {
                        // A missing or empty request body asks for all points, at version 1. Any
                        // body asks for the actual state: CID comes from the State/cid file or is
                        // empty when the file is absent, and IsActivated comes from
                        // IsLicenseActiveFunction.
                        if (ResponseValue == null || ResponseValue.Length == 0)
                        {
                            pointInfo = new PointsInformation(true); // all
                            pointInfo.SetVersion(1);
                        }
                        else
                        {
                            bool hasLicense;
                            if (IsLicenseActiveFunction == null)
                            {
                                hasLicense = false;
                            }
                            else
                            {
                                hasLicense = IsLicenseActiveFunction();
                            }
                            pointInfo = new PointsInformation(false); // actual
                            if (File.Exists("State/cid"))
                            {
                                pointInfo.CID = File.ReadAllText("State/cid");
                            }
                            else
                            {
                                pointInfo.CID = string.Empty;
                            }
                            pointInfo.IsActivated = hasLicense;
                        }
                        SendData(MessageType.PointsData, sm.Serialize(pointInfo));
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(m_DataUplock);
                    }
                    break;

                case MessageType.PointsData:
                    System.Threading.Monitor.Enter(m_DataUplock);
                    try
                    {
                        try
                        {
                            // Merge errors are answered with DataReceivedFailed but caught here,
                            // so the request still counts as handled and ExecResponseAction
                            // returns true.
                            Pools.MergeSdPoolWithTime(ResponseValue, new TimeSpan(24, 0, 0));
                            SendData(MessageType.DataReceivedOk, new byte[0]);
                            LogMfc.Debug("Diversity DataExchange: Received");
                        }
                        catch (Exception ex1)
                        {
                            LogMfc.Debug("Diversity DataExchange: error: " + ex1.Message);
                            SendData(MessageType.DataReceivedFailed, new byte[0]);
                        }
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(m_DataUplock);
                    }
                    break;

                case MessageType.LicenseData:
                    System.Threading.Monitor.Enter(m_DataUplock);
                    try
                    {
                        try
                        {
                            using (MemoryStream ms = new MemoryStream(ResponseValue))
                            {
                                // The received key is stored and the server notified. Failures
                                // reply DataReceivedFailed and, being caught here, still count as
                                // handled.
                                LicenseKey.SaveNewKey(_serializer.DeSerializeByteArray(ms));
                                MyServer.OnLicenseKeyChanged();
                            }
                            SendData(MessageType.DataReceivedOk, new byte[0]);
                            LogMfc.Debug("License DataExchange: Received");
                        }
                        catch (Exception ex1)
                        {
                            LogMfc.Debug("License DataExchange: error: " + ex1.Message);
                            SendData(MessageType.DataReceivedFailed, new byte[0]);
                        }
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(m_DataUplock);
                    }
                    break;

                case MessageType.NetworkConfigRequest:
                    System.Threading.Monitor.Enter(m_DataUplock);
                    try
                    {
                        NetworkConfiguration netCfg = new NetworkConfiguration();
                        netCfg = MyServer.NetworkManager.ReadConfig();
                        SendData(MessageType.NetworkConfig, sm.Serialize(netCfg));
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(m_DataUplock);
                    }
                    break;

                case MessageType.NetworkConfig:
                    System.Threading.Monitor.Enter(m_DataUplock);
                    try
                    {
                        using (MemoryStream ms = new MemoryStream(ResponseValue))
                        {
                            NetworkConfiguration netCfg = new NetworkConfiguration();
                            netCfg.DeSerialize(_serializer, ms);
                            MyServer.OnNetworkConfigChanged(netCfg);
                        }
                        SendData(MessageType.DataReceivedOk, new byte[0]);
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(m_DataUplock);
                    }
                    break;

                case MessageType.TimeConfig:
                    System.Threading.Monitor.Enter(m_DataUplock);
                    try
                    {
                        using (MemoryStream ms = new MemoryStream(ResponseValue))
                        {
                            // A deserialization error here reaches the outer catch, which replies
                            // DataReceivedFailed and returns false.
                            DateTime dtm = (DateTime)_serializer.DeSerialize(ms, typeof(DateTime));
                            MyServer.OnTimeChanged(dtm);
                        }
                        SendData(MessageType.DataReceivedOk, new byte[0]);
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(m_DataUplock);
                    }
                    break;

                // DataReceivedFailed and DataReceivedOk are the client's acknowledgements of an
                // earlier send, mapped directly to the result.
                case MessageType.DataReceivedFailed:
                    if (Trace)
                    {
                        MsgMfc.SendTraceMessage(Schema, MyId + "Data was not transmitted successful");
                    }
                    return false;

                case MessageType.DataReceivedOk:
                    if (Trace)
                    {
                        MsgMfc.SendTraceMessage(Schema, MyId + "Data was transmitted to client successful");
                    }
                    return true;

                // Unknown types are only traced and count as a failed try.
                default:
                    MsgMfc.SendTraceMessage(Schema, MyId + "Unknown type of response...: " + ResponseType.ToString());
                    return false;
            }
            return true;
        }
        catch (Exception e)
        {
            // If the DataReceivedFailed reply fails as well, SendData closes the connection.
            MsgMfc.SendExceptionMessage(Schema, MyId + "Error while executing request of type:" + ResponseType.ToString(), e);
            SendData(MessageType.DataReceivedFailed, new byte[0]);
            return false;
        }
        finally
        {
            sm = null;
        }
    }

    /// <summary>
    /// Ends the connection from the server side under m_DataUplock. An empty Disconnect message is
    /// sent, the connection is marked aborting so the request loop stops, and the socket is closed
    /// after one second.
    /// </summary>
    public override void SendDisconnect()
    {        
        System.Threading.Monitor.Enter(m_DataUplock);
        try
        {
            if (Trace)
            {
                MsgMfc.SendTraceMessage(Schema, MyId + "Closing connection by Server");
            }
            SendData(MessageType.Disconnect, new byte[0]);   // Endekennung
            m_isAborting = true;
            Thread.Sleep(1000);
            Close();
        }
        catch (Exception ex)
        {
            MsgMfc.SendExceptionMessage(Schema, MyId + "Can not disconnect properly", ex);
        }
        finally
        {
            System.Threading.Monitor.Exit(m_DataUplock);
        }
    }
		
    // Interface IProcessDataClient
    public void Stop()
    {
        // Stop only closes the socket; after AcceptData has already closed it, Close just sets
        // m_isAborting again.
        if (Trace)
        {
            LogMfc.Debug(DateTime.Now.ToString() + MyId + " waiting for socket closed");
        }
        Close();
    }
    public void Start(object parameter)
    {
        Start();
    }
    /// <summary>
    /// No connection work is done here; the method only writes a log line.
    /// </summary>
    public void Start()
    {
        LogMfc.Debug(DateTime.Now.ToString() + MyId + " ok - socket closed");
    }

    /// <summary>
    /// Closes the socket at most once. The first call closes it, clears MySocket and reports the
    /// client through ClosedClient; later calls only clear IsConnected and set m_isAborting.
    /// </summary>
    public void Close()
    {
        System.Threading.Monitor.Enter(m_DataUplock);
        try
        {
            IsConnected = false;
            if (MySocket != null)
            {
                MySocket.Close();
                MySocket = null;
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(Schema, MyId + "Socket closed...");
                }
                else
                {
                    LogMfc.Debug(DateTime.Now.ToString() + " - " + MyId + " Socket closed...");
                }
                // ClosedClient runs while m_DataUplock is still held.
                MyServer.ClosedClient(this);
            }
        }
        catch (Exception ex1)
        {
            MsgMfc.SendExceptionMessage(Schema, MyId + "Error closing client socket", ex1);
        }
        finally
        {
            System.Threading.Monitor.Exit(m_DataUplock);
        }
        // Set after the lock is released, and even when closing threw, so a running loop stops in
        // every case.
        m_isAborting = true;
    }
}
}
