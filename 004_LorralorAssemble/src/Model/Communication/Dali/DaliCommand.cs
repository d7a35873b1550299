/*
 * Holds one DALI frame as a protocol type and three raw bytes; DaliCommandGenerator.Create fills
 * every field, and this class neither checks nor encodes what it stores.
 */
using Lorralor.Assemble.Model.Ports.Oblerio;

namespace Lorralor.Assemble.Model.Communication.Dali
{
    public class DaliCommand
    {
        private DaliProtocolTypes _protocolType;
        private byte _daliHigh;
        private byte _daliMid;
        private byte _daliLow;

        public DaliCommand()
        {

        }

        public DaliProtocolTypes ProtocolType { get => _protocolType; set => _protocolType = value; }
        public byte DaliHigh { get => _daliHigh; set => _daliHigh = value; }
        public byte DaliMid { get => _daliMid; set => _daliMid = value; }
        public byte DaliLow { get => _daliLow; set => _daliLow = value; }
    }
}
