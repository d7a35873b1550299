namespace Lorralor.Assemble.MonoServer.FrameworkService
{
    public static class FrameworkConstMfc
    {
        /// <summary>
        /// Platform prefix of Framework.Version. It does not start with "3": this platform has no
        /// interrupt-capable I/O (Framework.Start derives ControllerHasInterruptSupport from it).
        /// </summary>
        public const string PlatinVers = "AND.FW.R.1.0.";

        /// <summary>
        /// The app's package name; also the id of its notification channel.
        /// </summary>
        public const string ApplicationID = "com.torvonix.runtime";
    }
}
