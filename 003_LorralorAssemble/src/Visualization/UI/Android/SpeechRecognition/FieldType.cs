namespace Lorralor.Assemble.Visualization.UI.Android.SpeechRecognition
{
    /// <summary>
    /// Compared with a connector's value type, so each is the number of that value type.
    /// </summary>
    public enum FieldType
    {
        FLOAT = Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number,
        BOOL = Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Boolean,
    }
}
