using System;

namespace Lorralor.Assemble.Model.Communication.Modbus
{
    /// <summary> Exception when checking modbus CRC data </summary>
    public class CRCException : Exception
    {
        /// <summary>
        /// CRCException default constructor
        /// </summary>
        public CRCException()
            : base("INVALID_CRC")
        {
        }
    }
}
