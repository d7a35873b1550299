namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    /// <summary>
    /// Fan symbol: turns and shows OnColor while its value is above zero, as a pump does.
    /// </summary>
    public class Ventilator2 : Pump
    {
        public Ventilator2()
        {
            TextKeyName = "Ventilator2";
        }
    }
}
