namespace Lorralor.Assemble.Model.Communication.Phoenix
{
    public enum ModulModelf
    {
        MR,
        AO,
        DI,
        BOPT8,
        RO,
        FO,
        DO,
    }
}
