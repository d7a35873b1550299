using System;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Core.Logging
{
    /// <summary>
    /// Levelled log of the shared core library, written into the runtime's debug log.
    /// </summary>
    public static class Log
    {
        public static void Debug(string message) { LogMfc.Debug("DEBUG " + message); }

        public static void Info(string message) { LogMfc.Debug("INFO " + message); }

        public static void Warn(string message) { LogMfc.Debug("WARN " + message); }

        public static void Error(string message) { LogMfc.Debug("ERROR " + message); }

        public static void Error(string message, Exception exc) { LogMfc.DebugExc("ERROR " + message, exc); }
    }
}
