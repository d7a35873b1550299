using System.Collections.Generic;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    /// <summary>
    /// Receive ports of the schema's Modbus slave; several ports may listen on one register.
    /// </summary>
    public class BusSlaveRcvPortMfcList
    {
        private readonly List<BusSlaveRcvPortMfc> _ports = new List<BusSlaveRcvPortMfc>();

        public int Count
        {
            get { return _ports.Count; }
        }

        public void Add(BusSlaveRcvPortMfc port)
        {
            if (!_ports.Contains(port))
            {
                _ports.Add(port);
            }
        }

        public bool Remove(BusSlaveRcvPortMfc port)
        {
            return _ports.Remove(port);
        }

        public void Clear()
        {
            _ports.Clear();
        }

        /// <summary>
        /// Next port on the register, searched from cursor on and wrapping; the cursor is left
        /// behind the port found, so repeated writes reach the ports in turn.
        /// </summary>
        public BusSlaveRcvPortMfc GetNext(int registerId, ref uint cursor)
        {
            int n = _ports.Count;
            for (int k = 0; k < n; k++)
            {
                int i = (int)((cursor + k) % n);
                if (_ports[i].RegisterID == registerId)
                {
                    cursor = (uint)(i + 1);
                    return _ports[i];
                }
            }
            return null;
        }
    }
}
