/*
 * DALI port targets from Broadcast (0) to Sensor (7), stored as bytes.
 */
namespace Lorralor.Assemble.Model.Ports.Oblerio
{
    public enum DaliPortType : byte { Broadcast, Actor, Group, Scene, Individual, Custom, MultiSensor, Sensor }
}
