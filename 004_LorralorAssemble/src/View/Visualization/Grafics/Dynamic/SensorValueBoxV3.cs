namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    /// <summary>
    /// Third sensor value box (control indicator): a value display with the same settings.
    /// </summary>
    public class SensorValueBoxV3 : ValueDisplay
    {
        public SensorValueBoxV3()
            : base(VisualizationControl.TextKeyNA)
        {
        }
    }
}
