/*
 * Exposes a port's Modbus settings as a read-only ModbusPortConfig.
 */
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public interface IModbusPortConfig{ ModbusPortConfig ModbusConfig{ get; } }
}
