namespace Lorralor.Assemble.Visualization.UI.Android
{
    /// <summary>
    /// Folder of the app on the external storage.
    /// </summary>
    public static class Design
    {
        public static string DefaultSdCardDirectory = "Visualisierung";
    }

    /// <summary>
    /// Folders below the external storage: the app's data folder and, below it, the templates the
    /// visualization page loads (its base URL).
    /// </summary>
    public static class DataManager
    {
        public static string DataDirectory = Design.DefaultSdCardDirectory;
        public static string TemplateDirectory = "Templates";
    }
}
