namespace Lorralor.Assemble.Model.Communication.Oblerio
{
    /// <summary>
    /// Oblerio SRC extension modules on Modbus RTU; like OblerioComPort it adds nothing to the
    /// Modbus port type it derives from.
    /// </summary>
    public class OblerioSrcExtComPort : OblerioModbusComPort
    {
        public OblerioSrcExtComPort()
        {
        }
    }
}
