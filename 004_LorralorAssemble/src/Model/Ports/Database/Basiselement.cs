namespace Lorralor.Assemble.Model.Ports.Database
{
    /// <summary>
    /// Connectors of the base element. Current is 1, the number the database ports give it.
    /// </summary>
    public static class Basiselement
    {
        public enum Connectors : byte { Current = 1 }
    }
}
