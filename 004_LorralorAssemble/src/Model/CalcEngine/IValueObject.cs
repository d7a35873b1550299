/*
 * Calc-engine functions map a list of expressions to an untyped result.
 */
namespace Lorralor.Assemble.Model.CalcEngine
{
    public delegate object CalcEngineFunction(System.Collections.Generic.List<Expression> parms);
    public interface IValueObject
    {
        object GetValue();
    }
}
