namespace Lorralor.Assemble.ViewModel.SpeechRecognition
{
    /// <summary>
    /// Kind of the value slot of a spoken sentence.
    /// </summary>
    public enum GrammarSlot
    {
        NotAssigned,
        IsNumeric,
        IsBool
    }

    /// <summary>
    /// A voice command sentence split at its value slot: the words before it, the words after it
    /// and the kind of value the slot takes. AssembleOid is the sentence it was made from.
    /// </summary>
    public class SentenceGrammar
    {
        public string AssembleOid { get; set; }
        public string Prefix { get; set; }
        public string Suffix { get; set; }
        public GrammarSlot ValueState { get; set; }
    }
}
