namespace Lorralor.Assemble.Model.Compatibility
{
    public static class StringMfc
    {
        /// <summary>
        /// Replaces {0}, {1}, ... by the texts given; placeholders without a text stay as they are,
        /// so a message with fewer texts than its format names still prints.
        /// </summary>
        public static string Format(string format, string[] texts)
        {
            if (format == null || texts == null)
                return format;
            for (int i = 0; i < texts.Length; i++)
                format = format.Replace("{" + i + "}", texts[i]);
            return format;
        }
    }
}
