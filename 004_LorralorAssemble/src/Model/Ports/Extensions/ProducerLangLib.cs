namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// Producer message numbers; each name carries its number.
    /// </summary>
    public enum ProducerLangLib
    {
        MC_Text2 = 2,
        MC_Text19 = 19,
        MC_Text20 = 20,
        MC_Text21 = 21,
        MC_Text22 = 22,
        MC_Text23 = 23,
        MC_Text24 = 24,
        MC_Text25 = 25,
        MC_Text26 = 26,
    }
}
