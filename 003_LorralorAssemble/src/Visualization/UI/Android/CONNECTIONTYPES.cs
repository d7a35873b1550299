namespace Lorralor.Assemble.Visualization.UI.Android
{
    public enum CONNECTIONTYPES
    {
        TouchOverBeacon,
        FestInstallierterPC,
    }
}
