namespace Lorralor.Assemble.Model.Communication.Raspberry
{
    /// <summary>
    /// Board models in the order Board.GetModel maps them.
    /// </summary>
    public enum Model
    {
        BRev1,
        BRev2,
        A,
        BPlus,
        ComputeModule,
        APlus,
        B2,
        B4,
    }
}
