namespace Lorralor.Assemble.Util
{
    public static class SymbolUtil
    {
        public const string SPACE = " ";
        public const string HYPHEN = "-";
        public const string COLON = ":";
        public const string DOT = ".";
    }
}
