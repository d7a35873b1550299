namespace Lorralor.Assemble.Visualization.UI.Android
{
    /// <summary>
    /// Texts of the app that the code names directly.
    /// </summary>
    public static class AssembleRes
    {
        public const string Phrase_NotificationChannelName = "Notifications";
        public const string Phrase_NotificationChannelDescription = "Messages of the runtime";
        public const string VoiceRecordPermissionMissed = "Permission to record audio is missing";
        public const string VoiceNotInstalled = "Speech recognition is not installed";
        public const string Button_Vital_Ok = "OK";
        public const string VoiceReadingValueKey = "{value}";
    }

    /// <summary>
    /// Channels of the app's notifications; StringHelpers.GetValue gives the channel id.
    /// </summary>
    public enum NotificationChannels
    {
        Notifications
    }

    public static class StringHelpers
    {
        public static string GetValue(NotificationChannels channel)
        {
            return channel.ToString();
        }
    }
}

namespace Lorralor.Assemble.Visualization.UI.Android.Assemble_UI_Base
{
    /// <summary>
    /// Text table of the UI: the texts are not translated, so a text stands for itself.
    /// </summary>
    public static class Resources
    {
        public static string Subpane_GetText(string text)
        {
            return text;
        }
    }
}
