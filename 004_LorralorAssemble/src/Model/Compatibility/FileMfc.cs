using System.IO;

namespace Lorralor.Assemble.Model.Compatibility
{
    public static class FileMfc
    {
        public static byte[] ReadAllBytes(string fileName)
        {
            return File.ReadAllBytes(fileName);
        }
    }
}
