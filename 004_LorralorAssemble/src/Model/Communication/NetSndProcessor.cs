using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{
    /// <summary>
    /// Sends the values of a NetSndItemQueue one by one as NetSnd messages through its client to
    /// the NetRcv ports of the other runtime. Runs while the NetSndClient has users.
    /// </summary>
    public class NetSndProcessor
    {
        private IProcessDataClient _client;
        private NetSndItemQueue _queue;
        private SerializeMfc _serializer = new SerializeMfc(true);
        private Thread _thread;
        private volatile bool _running;

        public NetSndProcessor(IProcessDataClient pdc, NetSndItemQueue itemQueue)
        {
            _client = pdc;
            _queue = itemQueue;
        }

        public void Start()
        {
            if (_running)
                return;
            _running = true;
            // true: the client keeps the host it was made for instead of the schema's server.
            _client.Start(true);
            _thread = new Thread(Run);
            _thread.IsBackground = true;
            _thread.Name = "NetSndProcessor";
            _thread.Start();
        }

        public void Stop()
        {
            if (!_running)
                return;
            _running = false;
            _client.Stop();
        }

        private void Run()
        {
            while (_running)
            {
                NetSndItem item = _queue.Dequeue(1000);
                if (item == null || !_running)
                    continue;
                try
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        item.Serialize(_serializer, ms);
                        _client.ProcessType(MessageType.NetSnd, ms.ToArray(), null);
                    }
                    if (item.Trace || _queue.Trace)
                    {
                        LogMfc.Debug("NetSnd " + item.NetRcvPort + " = " + item.Value + ": " + _client.ResponseType);
                    }
                }
                catch (Exception ex)
                {
                    LogMfc.DebugExc("NetSndProcessor", ex);
                }
            }
        }
    }
}
