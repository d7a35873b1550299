// Stand-in for the obfuscator's string tables (ce, flashmap, StringTable, StringDecoder, obf, element,
// EncodedStrings). Nothing is decoded: every id gets the same kind of placeholder, built from the id alone.
// ce also feeds CommBase's TEA key and IV, so it answers with the id's bytes in base 64; the others answer null.
using System;

namespace Lorralor.Assemble
{
    internal static class ce
    {
        public static string zs(int id) => Convert.ToBase64String(BitConverter.GetBytes(id));
    }
}

namespace Lorralor.Assemble.Model.Compatibility
{
    internal static class flashmap
    {
        public static string Get(int id) => null;
    }
}

namespace Lorralor.Assemble.Model.Connect
{
    internal static class StringTable
    {
        public static string Get(int id) => null;
    }
}

namespace Lorralor.Assemble.Model.Communication
{
    internal static class obf
    {
        public static string zs(int id) => null;
    }
}

namespace Lorralor.Assemble.Model.Communication.KNX
{
    internal static class element
    {
        public static string zs(int id) => null;
    }
}

namespace Lorralor.Assemble.Model.Communication.OpcXml
{
    internal static class EncodedStrings
    {
        public static string Decode(int id) => null;
    }
}

namespace Lorralor.Assemble.Visualization.UI.Android
{
    internal static class StringDecoder
    {
        public static string ec(int id) => null;
    }
}
