/*
 * Manages an OPC XML-DA subscription and a write request for a fixed set of items, both on top of
 * a shared OpcXmlServerMgr connection. OpcXmlSubscriptionMgr builds its subscribe request in the
 * constructor. Subscribe then starts a dedicated thread that loops over blocking polled refreshes,
 * while SubscribeAsync starts a chain in which each completion handler issues the next
 * asynchronous refresh. Both paths share m_serverSubHandle, m_lastUpdateTime and the m_cancelling
 * stop flag, pass reply items to ValueChanges, and report stops and failures through
 * SubscriptionPollingError. OpcXmlWriteMgr copies each item's current value into a prepared write
 * request and sends them all in one Write call.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.OpcXml
{
    /// <summary>
    /// OPCXMLDA订数据管理类。
    /// </summary>
    public class OpcXmlSubscriptionMgr : OpcXmlItemMgr
    {
        /// <summary>
        /// Threshold for the boolean sent with every polled refresh, which is true only when
        /// m_holdTime is at least this value: a hold time of 10 sends false and a hold time of 20
        /// sends true.
        /// </summary>
        public const int MinHoldTime = 20;

        #region Private Fields

        private OpcXmlServerMgr m_opcSM;
        private RequestOptions m_requestOption;
        /// <summary>
        /// Handle returned by the server from Subscribe or from the async completion; Poll,
        /// AsyncPollForNext and CancelSubscription all send it back.
        /// </summary>
        private string m_serverSubHandle;
        /// <summary>
        /// Set true by a successful subscribe or an issued async refresh. Cleared by cancellation,
        /// failed replies, exceptions and loop exit.
        /// </summary>
        private bool m_subscribed;
        private int m_waitTime;
        private int m_holdTime;
        /// <summary>
        /// Stop flag that the poll loop and the async chain check before each request.
        /// CancelSubscription and failed replies set it, and a successful subscribe clears it.
        /// </summary>
        private bool m_cancelling;
        /// <summary>
        /// Starts as local time but is replaced by the server's ReplyTime after every reply, so
        /// hold deadlines are measured on the server's clock.
        /// </summary>
        private DateTime m_lastUpdateTime = DateTime.Now;
        private SubscribeRequestItemList m_requestItems = new SubscribeRequestItemList();
        /// <summary>
        /// Opaque object from the constructor, passed unchanged to every SubscriptionPollingError
        /// handler.
        /// </summary>
        private object m_port;
        /// <summary>
        /// Set only by Subscribe and used only by the blocking Poll requests.
        /// </summary>
        private int m_NetTimeout;
        private SubscriptionPollingErrorEventHandler m_SubscriptionPollingError;
        #endregion

        #region Constructors

        /// <summary>
        /// 新实例化一个OpcXmlSubscriptionMgr。
        /// </summary>
        /// <param name="OpcSM">服务管理类。</param>
        /// <param name="subscriptionName">订阅名称。</param>
        /// <param name="theItems">订阅项目列表。</param>
        public OpcXmlSubscriptionMgr(OpcXmlServerMgr opcSM, string subscriptionName, IOpcXmlItem[] theItems, object port)
        {
            m_opcSM = opcSM;
            m_port = port;
            m_requestOption = new RequestOptions();
            // The subscription name doubles as the client request handle, which Name returns and
            // CancelSubscription sends back.
            m_requestOption.ClientRequestHandle = subscriptionName;
            m_requestOption.ReturnItemName = true;
            m_requestOption.ReturnItemPath = true;
            m_requestOption.ReturnItemTime = true;
            m_requestOption.ReturnErrorText = true;
            m_requestOption.ReturnDiagnosticInfo = true;
            // RequestDeadlineSpecified is false on the next line, so XmlSerializer leaves
            // RequestDeadline out of the request and this MaxValue is never sent.
            m_requestOption.RequestDeadline = DateTime.MaxValue;
            m_requestOption.RequestDeadlineSpecified = false;
            m_requestOption.LocaleID = string.Empty;
            // Builds m_requestItems once; later Subscribe calls reuse the same list and change
            // only its list-level settings.
            SetRequestItems(theItems);
        }

        #endregion
        /// <summary>
        /// The accessors replace the handler list by compare-and-swap. Each pass reads the current
        /// delegate, builds the combined one, and retries if another thread changed the field in
        /// between, so concurrent add calls never lose a handler.
        /// </summary>
        public event SubscriptionPollingErrorEventHandler SubscriptionPollingError
        {
            add
            {
                SubscriptionPollingErrorEventHandler subscriptionPollingErrorEventHandler = m_SubscriptionPollingError;
                SubscriptionPollingErrorEventHandler subscriptionPollingErrorEventHandler2;
                do
                {
                    subscriptionPollingErrorEventHandler2 = subscriptionPollingErrorEventHandler;
                    SubscriptionPollingErrorEventHandler value2 = (SubscriptionPollingErrorEventHandler)Delegate.Combine(subscriptionPollingErrorEventHandler2, value);
                    subscriptionPollingErrorEventHandler = System.Threading.Interlocked.CompareExchange(ref m_SubscriptionPollingError, value2, subscriptionPollingErrorEventHandler2);
                }
                while ((object)subscriptionPollingErrorEventHandler != subscriptionPollingErrorEventHandler2);
            }
            // Same retry loop as add, using Delegate.Remove so that a concurrent add or remove is
            // not overwritten.
            remove
            {
                SubscriptionPollingErrorEventHandler subscriptionPollingErrorEventHandler = m_SubscriptionPollingError;
                SubscriptionPollingErrorEventHandler subscriptionPollingErrorEventHandler2;
                do
                {
                    subscriptionPollingErrorEventHandler2 = subscriptionPollingErrorEventHandler;
                    SubscriptionPollingErrorEventHandler value2 = (SubscriptionPollingErrorEventHandler)Delegate.Remove(subscriptionPollingErrorEventHandler2, value);
                    subscriptionPollingErrorEventHandler = System.Threading.Interlocked.CompareExchange(ref m_SubscriptionPollingError, value2, subscriptionPollingErrorEventHandler2);
                }
                while ((object)subscriptionPollingErrorEventHandler != subscriptionPollingErrorEventHandler2);
            }
        }

        #region Public Properties

        public string Name
        {
            get { return m_requestOption.ClientRequestHandle; }
        }

        /// <summary>
        /// In the async path this turns true as soon as a request is sent, before any reply has
        /// arrived.
        /// </summary>
        public bool Subscribed
        {
            get { return m_subscribed; }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds one subscribe request entry per item, in the same order as theItems.
        /// </summary>
        private void SetRequestItems(IOpcXmlItem[] theItems)
        {
            SetItems(theItems);
            m_requestItems.Items = new SubscribeRequestItem[theItems.Length];
            for (int i = 0; i < theItems.Length; i++)
            {
                IOpcXmlItem theItem = theItems[i];
                SubscribeRequestItem requestItem = new SubscribeRequestItem();
                requestItem.ItemName = theItem.ItemName;
                requestItem.ItemPath = theItem.ItemPath;
                // Each item's handle is its array index as text; for example, the third item gets
                // "2".
                requestItem.ClientItemHandle = i.ToString();
                // Per-item deadband, buffering and sampling rate are marked unspecified, so
                // XmlSerializer omits them and only the list-level values set in Subscribe are
                // sent.
                requestItem.DeadbandSpecified = false;
                requestItem.EnableBufferingSpecified = false;
                requestItem.RequestedSamplingRateSpecified = false;
                requestItem.Deadband = 0;
                requestItem.EnableBuffering = false;
                requestItem.RequestedSamplingRate = 0;
                requestItem.ReqType = XmlQualifiedName.Empty;
                m_requestItems.Items[i] = requestItem;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// 订阅OPCXMLDA项目。用于主线程，
        /// 主线程要开新线程调用Poll方法轮询采集数据。
        /// </summary>
        /// <param name="holdTime">保持时间，为轮询超时时间的10%。
        /// 取值范围为(5-99.6)。</param>
        /// <param name="waitTime">等待时间，占超时时间的10%-50%，
        /// 或者0（即操作会立即返回。注：在OPCXMLDA文档都统一称为超时时间）。</param>
        /// <returns>操作结果。</returns>
        public ResultInfo Subscribe(int holdTime, int waitTime, int samplingRate)
        {
            // Returns a CantConnect result naming the server URL without touching any state.
            if (!m_opcSM.IsConnected)
            {
                return new ResultInfo(SystemMessageId.CantConnect,new string[] { m_opcSM.ServerUrl },true);
            }
            m_waitTime = waitTime;
            m_holdTime = holdTime;
            // Deadband and buffering are reset on every call, so nothing from a previous subscribe
            // carries over to this request.
            m_requestItems.DeadbandSpecified = false;
            m_requestItems.EnableBufferingSpecified = false;
            m_requestItems.Deadband = 0;
            m_requestItems.EnableBuffering = false;
            m_requestItems.RequestedSamplingRate = 0;
            // Only a positive rate is sent. A rate of 0 or a negative rate leaves
            // RequestedSamplingRate unspecified and omits it from the XML.
            if (samplingRate > 0)
            {
                m_requestItems.RequestedSamplingRate = samplingRate;
                m_requestItems.RequestedSamplingRateSpecified = true;
            }
            else
            {
                m_requestItems.RequestedSamplingRateSpecified = false;
            }
            try
            {
                // The network timeout is ten times the sum of hold and wait times; for example,
                // hold 50 and wait 100 give 1500. It is stored because every Poll request reuses
                // it.
                m_NetTimeout = (m_holdTime + m_waitTime) * 10;
                bool returnValues = true;
                if (m_opcSM.Trace)
                {
                    LogMfc.Debug("Manager.Subscribe " + Name + ",m_NetTimeout="+m_NetTimeout.ToString()+ ",m_holdTime=" + m_holdTime.ToString()+",m_waitTime="+ m_waitTime.ToString()+",samplingRate="+ samplingRate.ToString());
                }
                SubscribeReplyItemList returnItemList;
                OPCError[] errors;
                // returnValues is true, so the reply carries initial item values along with the
                // new server handle in m_serverSubHandle.
                ReplyBase result = m_opcSM.OpcService.Subscribe(
                    m_requestOption,
                    m_requestItems,
                    returnValues,
                    m_NetTimeout,
                    out returnItemList,
                    out errors, out m_serverSubHandle);

                if (m_opcSM.CheckReplyResult(result, errors))
                {
                    // The first hold deadline in Poll is measured from this reply time.
                    m_lastUpdateTime = result.ReplyTime;
                    // Initial values from the subscribe reply are delivered before the polling
                    // thread starts.
                    ValueChanges(returnItemList.Items);
                    m_subscribed = true;
                    // The thread runs Poll until cancellation, disconnection or an error; this
                    // method returns without waiting for it.
                    System.Threading.Thread th = new System.Threading.Thread(new System.Threading.ThreadStart(PollThread));
                    // 将状态初始化前移，否则在server断链时，会造成当前订阅项不能正常结束死循环。
                    m_cancelling = false;
                    th.Start();
                    return ResultInfo.OK;
                }
                else
                {
                    // A rejected reply leaves m_subscribed as it was and starts no thread.
                    CommunicationError();
                    return m_opcSM.GetResultInfo(result, errors);
                }
            }
            catch (Exception exc)
            {
                // Exceptions are turned into a ResultInfo instead of being rethrown, after
                // CheckErrorType has examined them.
                CommunicationError();
                LogMfc.DebugExc("Manager.Subscribe", exc);
                m_opcSM.CheckErrorType(exc);
                return new ResultInfo(exc);
            }
        }

        /// <summary>
        /// 异步订阅方式。
        /// </summary>
        /// <param name="holdTime">保持时间，为轮询超时时间的10%。
        /// 取值范围为(5-99.6)。</param>
        /// <param name="waitTime">等待时间，占超时时间的10%-50%，
        /// 或者0（即操作会立即返回。注：在OPCXMLDA文档都统一称为超时时间）。</param>
        public void SubscribeAsync(int holdTime, int waitTime,int samplingRate)
        {
            // Unlike Subscribe, a missing connection is not reported: the method just returns and
            // Subscribed keeps its previous value.
            if (!m_opcSM.IsConnected)
            {
                return;
            }
            m_waitTime = waitTime;
            m_holdTime = holdTime;
            m_requestItems.DeadbandSpecified = false;
            m_requestItems.EnableBufferingSpecified = false;
            m_requestItems.Deadband = 0;
            m_requestItems.EnableBuffering = false;
            m_requestItems.RequestedSamplingRate = 0;
            if (samplingRate>0)
            {
                m_requestItems.RequestedSamplingRate = samplingRate;
                m_requestItems.RequestedSamplingRateSpecified = true;
            }
            else
            {
                m_requestItems.RequestedSamplingRateSpecified = false;
            }
            try
            {
                // The completion handler is attached before the request is sent and detaches
                // itself when it runs, so it handles exactly one completion per call.
                m_opcSM.OpcService.SubscribeCompleted
                    += new SubscribeCompletedEventHandler(subscription_SubscribeCompleted);
                // Computed as in Subscribe but kept local, so m_NetTimeout is not updated by this
                // path.
                int netTimeout = (m_holdTime + m_waitTime) * 10;
                bool returnValues = true;
                if (m_opcSM.Trace)
                {
                    LogMfc.Debug("Manager.Subscribe " + Name);
                }
                m_opcSM.OpcService.SubscribeAsync(
                    m_requestOption,
                    m_requestItems,
                    returnValues,
                    netTimeout);
                m_subscribed = true;
            }
            catch (Exception exc)
            {
                // On failure the handler is detached again and the exception is rethrown to the
                // caller.
                m_opcSM.OpcService.SubscribeCompleted
                    -= new SubscribeCompletedEventHandler(subscription_SubscribeCompleted);
                CommunicationError();
                LogMfc.DebugExc("Manager.Subscribe", exc);
                m_opcSM.CheckErrorType(exc);
                throw;
            }
        }

        /// <summary>
        /// Finishes an async subscribe. On success it stores the server handle and starts the async
        /// polling chain; otherwise it clears m_subscribed and raises SubscriptionPollingError.
        /// </summary>
        private void subscription_SubscribeCompleted(object sender,
            SubscribeCompletedEventArgs e)
        {
            // Detaching first means a later SubscribeAsync can attach the handler again without it
            // running twice.
            if (m_opcSM.OpcService != null)
                m_opcSM.OpcService.SubscribeCompleted
                    -= new SubscribeCompletedEventHandler(subscription_SubscribeCompleted);
            if (e.Error != null)
            {
                LogMfc.Debug("AsyncPoll error: " + e.Error.Message);
                m_subscribed = false;
                OnSubscriptionPollingError(
                    OpcSubscriptionPollingErrors.Exception, e.Error);
            }
            else if (m_opcSM.CheckReplyResult(e.Result, e.Errors))
            {
                if (m_opcSM.Trace)
                {
                    LogMfc.Debug("PollingError AsyncPollForNext: " + Name);
                }
                // From here on, AsyncPollForNext and CancelSubscription use the handle from this
                // reply.
                m_serverSubHandle = e.ServerSubHandle;
                m_lastUpdateTime = e.Result.ReplyTime;
                ValueChanges(e.RItemList.Items);
                m_subscribed = true;
                m_cancelling = false;
                // Starts the chain in which each refresh completion issues the next refresh.
                AsyncPollForNext();
            }
            else
            {
                m_subscribed = false;
                // A failed reply from a running server is reported as OpcError with the error
                // list; any other server state is reported as ServerState with the whole reply.
                if (e.Result.ServerState == serverState.running)
                {
                    OnSubscriptionPollingError(
                        OpcSubscriptionPollingErrors.OpcError, e.Errors);
                }
                else
                {
                    OnSubscriptionPollingError(
                        OpcSubscriptionPollingErrors.ServerState, e.Result);
                }
            }
        }

        /// <summary>
        /// 取消订阅。
        /// </summary>
        public void CancelSubscription(int timeout)
        {
            // When disconnected, neither m_cancelling nor m_subscribed is changed.
            if (!m_opcSM.IsConnected)
            {
                return;
            }
            if (m_opcSM.Trace)
            {
                LogMfc.Debug("Manager.CancelSubscription " + Name);
            }
            // Set before the server call so that the poll loop or async chain stops at its next
            // check even if the cancel request fails.
            m_cancelling = true;
            try
            {
                // Passed by reference because the service returns the echoed client handle through
                // it.
                string returnClientRequestHandle = m_requestOption.ClientRequestHandle;
                m_opcSM.OpcService.SubscriptionCancel(
                    m_serverSubHandle,
                    timeout,
                    ref returnClientRequestHandle);
            }
            catch (Exception exc)
            {
                // Cancel failures are only logged; the caller gets no error.
                LogMfc.DebugExc("CancelSubscription", exc);
            }
            finally
            {
                // Subscribed is cleared whether or not the server accepted the cancel.
                m_subscribed = false;
            }
        }

        /// <summary>
        /// Blocking poll loop run on the thread started by Subscribe. Each request waits for
        /// changes, then the reply's items go to ValueChanges until the stop flag or a lost
        /// connection ends the loop.
        /// </summary>
        private void Poll()
        {
            try
            {
                ReplyBase result;
                // The handle array is built once before the loop, so it keeps the handle from the
                // Subscribe call that started this thread.
                string[] serverSubs = new string[] { m_serverSubHandle };
                // Reused empty array that stands for a reply with no updates.
                ItemValue[] values = new ItemValue[] { };
                while (!m_cancelling && m_opcSM.IsConnected)
                {
                    if (m_opcSM.Trace)
                    {
                        LogMfc.Debug("Subscription.Poll " + Name);
                    }
                    string[] invalidServerSubHandles;
                    SubscribePolledRefreshReplyItemList rItemList;
                    OPCError[] errors;
                    bool enableBuffering;
                    // The hold deadline is the last server reply time plus m_holdTime
                    // milliseconds; for example, reply time T with hold 50 gives T + 50 ms.
                    result = m_opcSM.OpcService.SubscriptionPolledRefresh(
                        m_requestOption,
                        serverSubs,
                        m_lastUpdateTime.AddMilliseconds(m_holdTime),
                        m_holdTime >= MinHoldTime,
                        m_waitTime,
                        m_NetTimeout,
                        false,
                        out invalidServerSubHandles,
                        out rItemList,
                        out errors, out enableBuffering);
                    // A failed reply sets the stop flag, but the rest of this iteration still runs
                    // before the loop condition ends it.
                    if (!m_opcSM.CheckReplyResult(result, errors))
                    {
                        if (m_opcSM.Trace)
                        {
                            LogMfc.Debug("Subscription.Poll: server error! " + Name);
                        }
                        m_cancelling = true;
                        if (result.ServerState != serverState.running)
                        {
                            OnSubscriptionPollingError(
                                OpcSubscriptionPollingErrors.ServerState, result);
                        }
                        else
                        {
                            OnSubscriptionPollingError(
                                OpcSubscriptionPollingErrors.OpcError, errors);
                        }
                    }
                    // Invalid handles also stop the loop after this iteration and are reported as
                    // HandleLost.
                    if (invalidServerSubHandles.Length != 0)
                    {
                        if (m_opcSM.Trace)
                        {
                            LogMfc.Debug("Subscription.Poll: handle lost! " + Name);
                        }
                        m_cancelling = true;
                        OnSubscriptionPollingError(
                            OpcSubscriptionPollingErrors.HandleLost, invalidServerSubHandles);
                    }
                    // The next deadline is based on this reply's time.
                    m_lastUpdateTime = result.ReplyTime;
                    if (rItemList == null)
                    {
                        if (m_opcSM.Trace)
                        {
                            LogMfc.Debug("Subscription.Poll: no updates " + Name);
                        }
                        ValueChanges(values);
                    }
                    else
                    {
                        if (m_opcSM.Trace)
                        {
                            LogMfc.Debug("Subscription.Poll: update exists " + Name);
                        }
                        ValueChanges(rItemList.Items);
                    }
                }
                // Reached whenever the loop ends without an exception, including after
                // CancelSubscription, so every such exit raises Exited with no error info.
                m_subscribed = false;
                if (m_opcSM.Trace)
                {
                    LogMfc.Debug("PollingError Exit: " + Name);
                }
                OnSubscriptionPollingError(
                    OpcSubscriptionPollingErrors.Exited, null);
            }
            catch (Exception exc)
            {
                // Any exception ends polling. It is logged, passed to CheckErrorType and reported
                // as Exception.
                LogMfc.DebugExc("Subscription.Poll", exc);
                m_subscribed = false;
                m_opcSM.CheckErrorType(exc);
                OnSubscriptionPollingError(
                    OpcSubscriptionPollingErrors.Exception, exc);
            }
        }

        /// <summary>
        /// Issues one asynchronous refresh if polling should continue. Otherwise it ends the chain
        /// by clearing m_subscribed and raising Exited.
        /// </summary>
        private void AsyncPollForNext()
        {
            try
            {
                if (!m_cancelling && m_opcSM.IsConnected)
                {
                    // Attached per request; the completion handler removes it again before doing
                    // anything else.
                    m_opcSM.OpcService.SubscriptionPolledRefreshCompleted
                        += new SubscriptionPolledRefreshCompletedEventHandler(
                            OpcService_SubscriptionPolledRefreshCompleted);
                    if (m_opcSM.Trace)
                    {
                        LogMfc.Debug("Subscription.AsyncPollForNext " + Name);
                    }
                    // Uses the same hold deadline and flag as Poll, but passes no network timeout.
                    m_opcSM.OpcService.SubscriptionPolledRefreshAsync(
                       m_requestOption,
                       new string[] { m_serverSubHandle },
                       m_lastUpdateTime.AddMilliseconds(m_holdTime),
                       m_holdTime >= MinHoldTime,
                       m_waitTime,
                       false);
                    m_subscribed = true;
                }
                else
                {
                    m_subscribed = false;
                    if (m_opcSM.Trace)
                    {
                        LogMfc.Debug("PollingError Exit: " + Name);
                    }
                    OnSubscriptionPollingError(
                        OpcSubscriptionPollingErrors.Exited, null);
                }
            }
            catch (Exception exc)
            {
                // Detaches the handler attached above so that a failed send leaves no handler
                // behind.
                if (m_opcSM.OpcService != null)
                    m_opcSM.OpcService.SubscriptionPolledRefreshCompleted
                       -= new SubscriptionPolledRefreshCompletedEventHandler(
                           OpcService_SubscriptionPolledRefreshCompleted);
                LogMfc.DebugExc("Subscription.AsyncPollForNext", exc);
                m_subscribed = false;
                m_opcSM.CheckErrorType(exc);
                OnSubscriptionPollingError(
                    OpcSubscriptionPollingErrors.Exception, exc);
            }

        }

        /// <summary>
        /// Completes one async refresh. It delivers the reply items and starts the next refresh
        /// while the subscription is still active.
        /// </summary>
        private void OpcService_SubscriptionPolledRefreshCompleted(
            object sender, SubscriptionPolledRefreshCompletedEventArgs e)
        {
            if (m_opcSM.OpcService != null)
                m_opcSM.OpcService.SubscriptionPolledRefreshCompleted
                    -= new SubscriptionPolledRefreshCompletedEventHandler(
                        OpcService_SubscriptionPolledRefreshCompleted);
            // A transport error ends the chain here without rescheduling.
            if (e.Error != null)
            {
                if (m_opcSM.Trace)
                {
                    LogMfc.Debug("Subscription."+Name+"OpcService_SubscriptionPolledRefreshCompleted error: " + e.Error.Message);
                }
                m_subscribed = false;
                OnSubscriptionPollingError(
                    OpcSubscriptionPollingErrors.Exception, e.Error);
                return;
            }
            try
            {
                // Clearing m_subscribed after a failed reply is what stops the rescheduling check
                // at the end.
                if (!m_opcSM.CheckReplyResult(e.Result, e.Errors))
                {
                    if (m_opcSM.Trace)
                    {
                        LogMfc.Debug("Subscription.Poll: server error! " + Name);
                    }
                    if (e.Result.ServerState != serverState.running)
                    {
                        OnSubscriptionPollingError(
                            OpcSubscriptionPollingErrors.ServerState, e.Result);
                    }
                    else
                    {
                        OnSubscriptionPollingError(
                            OpcSubscriptionPollingErrors.OpcError, e.Errors);
                    }
                    m_subscribed = false;
                }
                // Lost handles are reported, but by themselves they do not stop the chain.
                if (e.InvalidServerSubHandles.Length != 0)
                {
                    if (m_opcSM.Trace)
                    {
                        LogMfc.Debug("Subscription.Poll: handle lost! " + Name);
                    }
                    OnSubscriptionPollingError(
                        OpcSubscriptionPollingErrors.HandleLost, e.InvalidServerSubHandles);
                }
                // The next deadline is based on this reply's time.
                m_lastUpdateTime = e.Result.ReplyTime;
                if (e.RItemList == null)
                {
                    if (m_opcSM.Trace)
                    {
                        LogMfc.Debug("Subscription.Poll: no updates " + Name);
                    }
                    ValueChanges(new ItemValue[0]);
                }
                else
                {
                    if (m_opcSM.Trace)
                    {
                        LogMfc.Debug("Subscription.Poll: update exists " + Name);
                    }
                    ValueChanges(e.RItemList.Items);
                }
                // Reschedules only while connected, subscribed and not cancelling; otherwise the
                // chain ends silently.
                if (m_opcSM.IsConnected && m_subscribed && !m_cancelling)
                {
                    AsyncPollForNext();
                }
            }
            catch (Exception exc)
            {
                LogMfc.DebugExc("Subscription.OpcService_SubscriptionPolledRefreshCompleted", exc);
                m_subscribed = false;
                m_opcSM.CheckErrorType(exc);
                OnSubscriptionPollingError(
                    OpcSubscriptionPollingErrors.Exception, exc);
            }
        }

        /// <summary>
        /// Central error report for both polling paths. Every call marks the server manager's last
        /// reply as commFault when one exists, calls CommunicationError, then invokes the handlers
        /// with this manager, the error kind, m_port and errorInfo.
        /// </summary>
        protected virtual void OnSubscriptionPollingError(
            OpcSubscriptionPollingErrors error,
            object errorInfo)
        {
            if (m_opcSM.LastReply != null)
            {
                m_opcSM.LastReply.ServerState = serverState.commFault;
            }
            CommunicationError();
            if (m_SubscriptionPollingError != null)
            {
                m_SubscriptionPollingError(this, error, m_port, errorInfo);
            }
        }

        /// <summary>
        /// Thread entry point used by Subscribe.
        /// </summary>
        private void PollThread()
        {
            Poll();
        }
        #endregion

    }

    /// <summary>
    /// OPCXML写数据管理类。
    /// </summary>
    public class OpcXmlWriteMgr : OpcXmlItemMgr
    {
        #region Private Fields
        private OpcXmlServerMgr m_opcSM;
        private ReplyItemList m_returnItems;
        private IOpcXmlItem[] m_myItems;
        private WriteRequestItemList m_requestItems = new WriteRequestItemList();
        private RequestOptions m_requestOption = new RequestOptions();
        #endregion

        #region Constructors
        /// <summary>
        /// 新实例化一个OpcXmlWriteMgr。
        /// </summary>
        /// <param name="OpcSM">服务管理类。</param>
        /// <param name="clientId">操作ID，任意取值。</param>
        /// <param name="theItems">项目列表。</param>
        public OpcXmlWriteMgr(OpcXmlServerMgr opcSM, string clientId, IOpcXmlItem[] theItems)
        {
            // The write request asks for item names, paths and times in the reply.
            m_opcSM = opcSM;
            m_requestOption.ClientRequestHandle = clientId;
            m_requestOption.ReturnItemTime = true;
            m_requestOption.ReturnItemName = true;
            m_requestOption.ReturnItemPath = true;
            SetRequestItems(theItems);
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The items whose GetValue results are written, in the same order as the request entries.
        /// </summary>
        public IOpcXmlItem[] MyItems
        {
            get { return m_myItems; }
        }
        public string ClientId
        {
            get { return m_requestOption.ClientRequestHandle; }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Builds one write entry per item, using the array index as the client handle, and keeps
        /// the item array so that Write can read current values.
        /// </summary>
        private void SetRequestItems(IOpcXmlItem[] theItems)
        {
            SetItems(theItems);
            m_requestItems.Items = new ItemValue[theItems.Length];
            for (int i = 0; i < theItems.Length; i++)
            {
                IOpcXmlItem theItem = theItems[i];
                ItemValue requestItem = new ItemValue();
                requestItem.ItemName = theItem.ItemName;
                requestItem.ItemPath = theItem.ItemPath;
                requestItem.ClientItemHandle = i.ToString();
                m_requestItems.Items[i] = requestItem;
            }
            m_myItems = theItems;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// 写数据。
        /// </summary>
        /// <returns>操作结果。</returns>
        public ResultInfo Write()
        {
            // Returns CantConnect without sending anything when the server is not connected.
            if (!m_opcSM.IsConnected)
            {
                return new ResultInfo(SystemMessageId.CantConnect, new string[] { m_opcSM.ServerUrl }, true);
            }
            int i;
            // Values are read from the items at call time, so each Write sends the current values;
            // the loop relies on both arrays coming from the same item list.
            for (i = 0; i < m_myItems.Length; i++)
            {
                m_requestItems.Items[i].Value = m_myItems[i].GetValue();
            }
            try
            {
                ReplyBase result;
                OPCError[] errors;
                // returnValues is true and the timeout comes from the server manager rather than
                // from this class.
                result = m_opcSM.OpcService.Write(
                   m_requestOption,
                   m_requestItems,
                   true,
                   m_opcSM.Timeout,
                   out m_returnItems,
                   out errors);
                if (m_opcSM.CheckReplyResult(result, errors))
                {
                    // If the reply has no item list, ValueChanges receives null.
                    ValueChanges(m_returnItems?.Items);
                    return ResultInfo.OK;
                }
                else
                {
                    // A rejected write calls CommunicationError and returns the server manager's
                    // ResultInfo for the reply and errors.
                    CommunicationError();
                    return m_opcSM.GetResultInfo(result, errors);
                }
            }
            catch (Exception exc)
            {
                CommunicationError();
                m_opcSM.CheckErrorType(exc);
                return new ResultInfo(exc);
            }
        }
        #endregion
    }

}
