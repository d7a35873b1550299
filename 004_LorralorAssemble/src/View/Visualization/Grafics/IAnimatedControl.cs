/*
 * Rotation and delay animation settings of a graphic control: flags plus angle, duration and
 * in/out delays.
 */
namespace Lorralor.Assemble.View.Visualization.Grafics
{
    public interface IAnimatedControl
    {
        bool IsRotateAnimated { get; set; }
        bool IsEndless { get; set; }
        double Angle { get; set; }
        double Duration { get; set; }
        bool IsDelayAnimated { get; set; }
        double DelayIn { get; set; }
        double DelayOut { get; set; }
    }
}
