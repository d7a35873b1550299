/*
 * Pairs an IModeObject with its PortConnectionValuesList as a plain holder with public fields and
 * no behavior of its own.
 */
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Connect
{
    public class PortConnectionModeClient
    {
        public PortConnectionValuesList ClientList;
        public IModeObject ClientObject;

        public PortConnectionModeClient() { }
    }
}
