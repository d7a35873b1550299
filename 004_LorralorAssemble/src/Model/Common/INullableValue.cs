/*
 * Pairs an untyped value with a flag saying whether one is present.
 */
namespace Lorralor.Assemble.Model.Common
{
    public interface INullableValue
    {
        bool HasValue { get; }
        object GetValue();
    }
}
