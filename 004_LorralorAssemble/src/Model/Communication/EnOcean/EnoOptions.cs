namespace Lorralor.Assemble.Model.Communication.EnOcean
{
    public static class EnoOptions
    {
        public enum SmackLearnFailureReasons : byte { CompleteMailBox, NoError, SmackClientNotCompatible }
    }
}
