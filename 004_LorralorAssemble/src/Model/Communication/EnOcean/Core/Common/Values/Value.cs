namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Common.Values
{
    /// <summary>
    /// Common base of the EnOcean value wrappers (ButtonStateValue, NumberWithUnit, ...).
    /// </summary>
    public abstract class Value
    {
    }
}
