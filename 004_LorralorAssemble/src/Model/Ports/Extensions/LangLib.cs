namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// Meldungstexte der Erzeuger-Ports (SMS) nach Nummer (ProducerLangLib).
    /// </summary>
    public static class LangLib
    {
        public static string GetProducerMessage(int id)
        {
            switch ((ProducerLangLib)id)
            {
                case ProducerLangLib.MC_Text2: return "SMS '";
                case ProducerLangLib.MC_Text19: return "' sent to ";
                case ProducerLangLib.MC_Text20: return "Message template '";
                case ProducerLangLib.MC_Text21: return "' does not fit the inputs, sent unformatted";
                case ProducerLangLib.MC_Text22: return "Delayed message cancelled";
                case ProducerLangLib.MC_Text23: return "Polling of the modem is off (GetValueInterval < 1)";
                case ProducerLangLib.MC_Text24: return "Reading messages from the modem";
                case ProducerLangLib.MC_Text25: return "Next modem read in ";
                case ProducerLangLib.MC_Text26: return " cycles";
                default: return string.Empty;
            }
        }
    }
}
