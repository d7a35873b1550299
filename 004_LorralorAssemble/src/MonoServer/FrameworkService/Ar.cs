using System.IO;

namespace Lorralor.Assemble.MonoServer.FrameworkService
{
    /// <summary>
    /// The application's runtime folders.
    /// </summary>
    public class Ar
    {
        public static Ar Current { get; } = new Ar();

        /// <summary>
        /// The folder of the runtime service, "mf" in the working directory (where Framework writes
        /// mf/.version and mf/.points).
        /// </summary>
        public string FolderMfService()
        {
            return Path.GetFullPath("mf");
        }
    }
}
