/*
 * Pairs a hostname and port with an outgoing item queue and a processor that works that queue for
 * the given data client; the reference count decides whether the processor runs.
 */
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication
{
    public class NetSndClient
    {
        private string m_Hostname;
        private int m_Port;
        public NetSndItemQueue ItemQueue = null;
        private int m_RefCount = 0;
        private NetSndProcessor Processor;

        public NetSndClient(IProcessDataClient pdc, string hostname, int port)
        {
            m_Hostname = hostname;
            m_Port = port;
            ItemQueue = new NetSndItemQueue(m_Hostname);
            Processor = new NetSndProcessor(pdc, ItemQueue);
        }

        public string Hostname
        {
            get
            {
                return m_Hostname;
            }
        }
        public int Port
        {
            get
            {
                return m_Port;
            }
        }
        /// <summary>
        /// Every assignment calls Start when the new count is above zero and Stop otherwise, even
        /// if the value is unchanged; NetSndClientList.RemoveRefCount0 drops clients whose count is
        /// below one.
        /// </summary>
        public int RefCount
        {
            get
            {
                return m_RefCount;
            }
            set
            {
                m_RefCount = value;
                if (m_RefCount > 0)
                {
                    Processor.Start();
                }
                else
                {
                    Processor.Stop();
                }
            }
        }
    }
}
