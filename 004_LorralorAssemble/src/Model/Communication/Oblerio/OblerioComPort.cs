/*
 * Derives a port from OblerioModbusComPort with no added members and an empty constructor.
 */
using Oblerio.MBusConnector;
using Lorralor.Assemble.s;
using Lorralor.Assemble.Model.Xml;

namespace Lorralor.Assemble.Model.Communication.Oblerio
{
    public class OblerioComPort :OblerioModbusComPort
    {
        public OblerioComPort()
        {
            
        }
    }
}
