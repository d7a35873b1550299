namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    /// <summary>
    /// Shows one connector's reading as text, as the temperature sensor does.
    /// </summary>
    public class VoltSensor : TemperaturSensor
    {
        public VoltSensor()
        {
            TextKeyName = "Volt Sensor";
            DisplayName = GetResourceString(TextKeyName);
        }
    }
}
