/*
 * Names three manual control kinds, numbered 0 to 2 by default.
 */
namespace Lorralor.Assemble.Visualization.UI.Android
{
    public enum ManualControlTypes { Bool, Numeric, Mixer }
}
