namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    /// <summary>
    /// Button showing a port's value; a click is handled by the page (makeControlInteractive).
    /// </summary>
    public class ValueButton : ValueDisplay
    {
        public ValueButton()
            : base("Value Button")
        {
        }
    }
}
