namespace Lorralor.Assemble.Visualization.UI.Android.SpeechRecognition
{
    public enum FieldType
    {
        FLOAT,
        BOOL,
    }
}
