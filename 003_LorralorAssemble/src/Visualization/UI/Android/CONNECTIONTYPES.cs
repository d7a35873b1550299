namespace Lorralor.Assemble.Visualization.UI.Android
{
    /// <summary>
    /// Values of Cache.ConnectionType beside com.visualisierung.mobil.ConnectionTypes (1–5), so they follow it.
    /// </summary>
    public enum CONNECTIONTYPES
    {
        TouchOverBeacon = 6,
        FestInstallierterPC,
    }
}
