namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    /// <summary>
    /// Names the controls raise in PropertyChanged for the renderer.
    /// </summary>
    public static class NotifyProperties
    {
        public const string IsValidForSimulation = "IsValidForSimulation";
        public const string IsBold = "IsBold";
        public const string TextBefore = "TextBefore";
        public const string TextColor = "TextColor";
        public const string TextSize = "TextSize";
    }
}
