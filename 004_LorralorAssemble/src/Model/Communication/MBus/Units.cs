namespace Lorralor.Assemble.Model.Communication.MBus
{
    /// <summary>
    /// In the order of the unit switch in Datagram.
    /// </summary>
    public enum Units
    {
        AMPERE,
        FARAD,
        DEGREE_CELSIUS,
        HERTZ,
        OHM,
        PERCENTAGE,
        VOLT,
    }
}
