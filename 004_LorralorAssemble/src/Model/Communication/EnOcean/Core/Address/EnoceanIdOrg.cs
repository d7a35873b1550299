/*
 * Pairs an EnoceanId with an ORG byte and compares the pair by value, so one sender id seen with
 * two different ORG values gives two distinct keys. Both Equals overloads compare org first and
 * only then the id, and GetHashCode mixes the same two parts.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Address
{
    using System;

    public class EnoceanIdOrg : IEquatable<EnoceanIdOrg>
    {
        private EnoceanId id;
        private byte org;

        public EnoceanIdOrg(EnoceanId id, byte org)
        {
            this.id = id;
            this.org = org;
        }

        public EnoceanId Id
        {
            get { return id; }
        }

        public byte Org
        {
            get { return org; }
        }

        public override String ToString()
        {
            return id.ToString() + " " + org.ToString("X");
        }

        public override Int32 GetHashCode()
        {
            // Starts from org and, for each id byte, shifts left by 6 bits and adds that byte. For
            // example, org 0 with id 00 00 00 01 gives 1, and with id 00 00 01 00 gives 64.
            Int32 result = org;
            Byte[] idBytes = id.ToBytes();
            for (Int32 i = 0; i < idBytes.Length; i++)
            {
                result = (result << 6) + idBytes[i];
            }
            return result;
        }

        public override Boolean Equals(Object obj)
        {
            if (this == obj)
                return true;
            if (obj == null)
                return false;
            if (GetType() != obj.GetType())
                return false;
            EnoceanIdOrg other = (EnoceanIdOrg)obj;
            if (other.org == org)
            {
                return other.id.Equals(id);
            }
            return false;
        }

        public bool Equals(EnoceanIdOrg other)
        {
            // Unlike Equals(Object), this overload has no exact-type check, so it also accepts a
            // subclass with the same org and id.
            if (this == other)
                return true;
            if (other == null)
                return false;
            if (other.org == org)
            {
                return other.id.Equals(id);
            }
            return false;
        }
    }
}
