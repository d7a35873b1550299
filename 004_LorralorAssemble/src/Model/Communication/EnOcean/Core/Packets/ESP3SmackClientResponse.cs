/*
 * Holds a client ID, a postmaster ID and a mailbox index as plain read-write properties. Nothing
 * here fills, checks or sends them, so each value stays at its default until a caller sets it.
 */
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    public class ESP3SmackClientResponse
    {

        private EnoceanId clientId;
        private EnoceanId postmasterId;
        private byte mailboxIndex;


        public ESP3SmackClientResponse()
        {

        }

        public EnoceanId ClientId
        {
            set { this.clientId = value; }
            get { return this.clientId; }
        }

        public EnoceanId PostmasterId
        {
            set { this.postmasterId = value; }
            get { return this.postmasterId; }
        }

        public byte MailboxIndex
        {
            set { this.mailboxIndex = value; }
            get { return this.mailboxIndex; }
        }




    }
}
