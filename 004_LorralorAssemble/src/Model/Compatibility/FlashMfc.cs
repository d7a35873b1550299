using System;
using System.IO;

namespace Lorralor.Assemble.Model.Compatibility
{
    /// <summary>
    /// The flash volumes of the runtime and the directories on them. The volumes lie under
    /// InternalStorage (the app's files folder); a run may point InternalStorage or the volume names
    /// elsewhere and call UpdateDirectories.
    /// </summary>
    public static class FlashMfc
    {
        public static string InternalStorage { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/";

        public static string InternalStorageVolume => InternalStorage + "Flash";

        public static string BackupVolume => InternalStorage + "Backup";

        public static string VolumeName { get; set; }
        public static string BackupVolumeName { get; set; }

        public static string SchemaDirectoryName { get; set; }
        public static string ConfigDirectoryName { get; set; }
        public static string VisualizationDirectoryName { get; set; }
        public static string FirmwareDirectoryName { get; set; }
        public static string StatDirectoryName { get; set; }
        public static string BackupDirectoryName { get; set; }

        static FlashMfc()
        {
            VolumeName = InternalStorageVolume;
            BackupVolumeName = BackupVolume;
            UpdateDirectories();
        }

        public static void UpdateDirectories()
        {
            SchemaDirectoryName = VolumeName + "/Schema";
            ConfigDirectoryName = VolumeName + "/Config";
            VisualizationDirectoryName = VolumeName + "/Visualization";
            FirmwareDirectoryName = VolumeName + "/Firmware";
            StatDirectoryName = VolumeName + "/Statistic";
            BackupDirectoryName = BackupVolumeName + "/Backup";
        }

        public static void InitializeFlash()
        {
            foreach (string dir in new[] { VolumeName, BackupVolumeName, SchemaDirectoryName, ConfigDirectoryName, VisualizationDirectoryName, FirmwareDirectoryName, StatDirectoryName, BackupDirectoryName })
            {
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// Erases schema and configuration, both copies. Files named "dir\name" (the separator the
        /// callers use) lie beside the directory, so those are erased as well.
        /// </summary>
        public static void ResetFlash()
        {
            foreach (string dir in new[] { SchemaDirectoryName, ConfigDirectoryName, BackupDirectoryName })
            {
                if (Directory.Exists(dir))
                {
                    foreach (string file in Directory.GetFiles(dir))
                    {
                        File.Delete(file);
                    }
                }
                string parent = Path.GetDirectoryName(dir);
                if (Directory.Exists(parent))
                {
                    foreach (string file in Directory.GetFiles(parent))
                    {
                        if (file.StartsWith(dir + "\\"))
                        {
                            File.Delete(file);
                        }
                    }
                }
            }
        }
    }
}
