/*
 * Severities INFO to ALARM are 0 to 3; EMPTY sits apart at 0xFF.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum MessagePortTypes : byte { INFO, WARNING, ERROR, ALARM, EMPTY = 0xFF }
}
