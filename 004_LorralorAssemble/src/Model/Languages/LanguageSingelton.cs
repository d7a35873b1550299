namespace Lorralor.Assemble.Model.Languages
{
    /// <summary>
    /// Texte der Laufzeit in der eingestellten Sprache (eine Instanz für alle)
    /// </summary>
    public sealed class LanguageSingelton
    {
        private static readonly LanguageSingelton _instance = new LanguageSingelton();
        private readonly LanguageTexts _text = new LanguageTexts();

        private LanguageSingelton() { }

        public static LanguageSingelton Instance { get { return _instance; } }

        public LanguageTexts Text { get { return _text; } }
    }

    public class LanguageTexts
    {
        public string NoComPortDemo = "No COM port present (demo mode)";
        public string Exception_ComPortInitialize = "Exception while initializing the COM port";
        public string Exception_GetModulType = "Exception while reading the module type";
        public string ARGUMENT_OUT_OF_RANGE = "Argument out of range";
    }
}
