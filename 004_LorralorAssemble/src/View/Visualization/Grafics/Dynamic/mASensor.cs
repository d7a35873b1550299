namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    /// <summary>
    /// Shows one connector's reading as text, as the temperature sensor does.
    /// </summary>
    public class mASensor : TemperaturSensor
    {
        public mASensor()
        {
            TextKeyName = "mA Sensor";
            DisplayName = GetResourceString(TextKeyName);
        }
    }
}
