using System;
using System.Net;
using System.Text;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.OpcXml
{
    /// <summary>
    /// Connection to one OPC XML-DA server: the Service, its last reply and whether it runs.
    /// </summary>
    public class OpcXmlServerMgr : IDisposable
    {
        private Service m_service;
        private string m_serverUrl;
        private bool m_trace;

        public OpcXmlServerMgr(string serverUrl, int timeout)
        {
            m_serverUrl = serverUrl;
            Timeout = timeout;
        }

        public Service OpcService { get { return m_service; } }
        public string ServerUrl { get { return m_serverUrl; } }
        public int Timeout { get; set; }
        public bool IsConnected { get; set; }
        public ReplyBase LastReply { get; set; }

        public bool Trace
        {
            get { return m_trace; }
            set
            {
                m_trace = value;
                if (m_service != null)
                    m_service.Trace = value;
            }
        }

        /// <summary>
        /// Creates the Service and asks the server for its status; connected when it runs.
        /// </summary>
        public ResultInfo Connect()
        {
            try
            {
                if (m_service == null)
                {
                    m_service = new Service(m_serverUrl, null, false);
                    m_service.Trace = m_trace;
                }
                ServerStatus status;
                LastReply = m_service.GetStatus(string.Empty, string.Empty, Timeout, out status);
                IsConnected = LastReply != null && LastReply.ServerState == serverState.running;
                if (!IsConnected)
                    return new ResultInfo(SystemMessageId.CantConnect, new string[] { m_serverUrl, LastReply == null ? string.Empty : LastReply.ServerState.ToString() }, true);
                return ResultInfo.OK;
            }
            catch (Exception exc)
            {
                IsConnected = false;
                LogMfc.DebugExc("OpcXmlServerMgr.Connect " + m_serverUrl, exc);
                return new ResultInfo(SystemMessageId.CantConnect, new string[] { m_serverUrl, exc.Message }, true);
            }
        }

        /// <summary>
        /// True when the server runs and no error came back.
        /// </summary>
        public bool CheckReplyResult(ReplyBase result, OPCError[] errors)
        {
            LastReply = result;
            if (result == null || result.ServerState != serverState.running)
                return false;
            if (errors != null)
                foreach (OPCError e in errors)
                    if (e != null && e.ID != null && e.ID.Name.StartsWith(OpcErrorPrefix.Error))
                        return false;
            return true;
        }

        public ResultInfo GetResultInfo(ReplyBase result, OPCError[] errors)
        {
            StringBuilder text = new StringBuilder();
            text.Append(result == null ? "no reply" : result.ServerState.ToString());
            if (errors != null)
                foreach (OPCError e in errors)
                    if (e != null)
                        text.Append("; ").Append(e.ID == null ? string.Empty : e.ID.Name).Append(' ').Append(e.Text);
            return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { m_serverUrl, text.ToString() }, true);
        }

        /// <summary>
        /// A failure of the transport (no connection, timeout) drops the connection, so the next
        /// ReConnect asks the server again.
        /// </summary>
        public void CheckErrorType(Exception exc)
        {
            if (exc is WebException || exc is System.Net.Sockets.SocketException || exc is TimeoutException)
                IsConnected = false;
        }

        public void Dispose()
        {
            IsConnected = false;
            if (m_service != null)
            {
                m_service.Dispose();
                m_service = null;
            }
        }
    }
}
