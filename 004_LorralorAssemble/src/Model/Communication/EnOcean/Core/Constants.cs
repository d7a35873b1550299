namespace Lorralor.Assemble.Model.Communication.EnOcean.Core
{
    using System;

    public class Constants
    {
        /// <summary>
        /// Maximum Timeout for waiting for next data Character
        /// </summary>
        public const Int32 TIMEOUT_NEXT_CHAR = 100;
        /// <summary>
        /// Maximum Timeout for waiting for response from modul
        /// </summary>
        public const Int32 TIMEOUT_RESPONSE = 5000;
        /// <summary>
        /// Maximum Timeout for waiting until new TeachIn-Message is ignored
        /// </summary>
        public const Int32 TIMEOUT_TEACHIN = 60000;
    }
}
