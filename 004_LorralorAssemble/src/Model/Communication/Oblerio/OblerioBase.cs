/*
 * Declares an empty base class whose constructor does nothing and which holds no state.
 */
using Lorralor.Assemble.Model.Communication.Oblerio.Event;
using Lorralor.Assemble.s;
using Oblerio.MBusConnector;
using Oblerio.MBusConnector.MBusTunnelProtocol.Mailbox;

namespace Lorralor.Assemble.Model.Communication.Oblerio
{
    public class OblerioBase
    {
        public OblerioBase()
        {
          
        }
    }
}
