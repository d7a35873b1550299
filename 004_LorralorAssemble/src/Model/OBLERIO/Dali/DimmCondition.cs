/*
 * Dimming start conditions, DimmOnlyWhenOn through StartWithDiscreteLevel, numbered 0 to 3.
 */
namespace Lorralor.Assemble.Model.OBLERIO.Dali
{
    public enum DimmCondition { DimmOnlyWhenOn, StartWithLastLevel, StartWithMinLevel, StartWithDiscreteLevel }
}
