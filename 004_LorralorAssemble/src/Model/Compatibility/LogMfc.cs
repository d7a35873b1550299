using System;
using System.Text;

namespace Lorralor.Assemble.Model.Compatibility
{
    /// <summary>
    /// Debug log of the runtime: every line goes to the console with a time stamp; with Trace2Debug
    /// it also goes to the attached debug listeners.
    /// </summary>
    public static class LogMfc
    {
        public static bool Trace2Debug;

        private static readonly object _lock = new object();

        public static void Debug(object message)
        {
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + message;
            lock (_lock)
            {
                Console.WriteLine(line);
            }
            if (Trace2Debug)
                System.Diagnostics.Debug.WriteLine(line);
        }

        public static void DebugExc(string message, Exception exc)
        {
            Debug(message + ": " + exc);
        }

        public static void TraceBytes(byte[] data, string text)
        {
            TraceBytes(data, 0, data == null ? 0 : data.Length, text);
        }

        public static void TraceBytes(byte[] data, int length, string text)
        {
            TraceBytes(data, 0, length, text);
        }

        public static void TraceBytes(byte[] data, int offset, int length, string text)
        {
            StringBuilder sb = new StringBuilder(text);
            sb.Append(' ');
            for (int i = offset; data != null && i < offset + length && i < data.Length; i++)
                sb.Append(data[i].ToString("X2")).Append(' ');
            Debug(sb.ToString());
        }
    }
}
