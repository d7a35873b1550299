/*
 * Holds a ContactState that cannot change after construction, exposed as a typed property, as a
 * boxed Value and as its enum name. Equality accepts another ContactStateValue or a bare
 * ContactState.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Common.Values
{
    using System;

    /// <summary>
    /// Value for Contacts
    /// </summary>
    public class ContactStateValue : Value
    {
        /// <summary>
        /// The current <see cref="ContactState"/>.
        /// </summary>
        private ContactState contactState;

        /// <summary>
        /// Constructs a <see cref="ContactStateValue"/>.
        /// </summary>
        /// <param name="pValue">current <see cref="ContactState"/>.
        /// </param>
        public ContactStateValue(ContactState pValue)
        {
            // Only this constructor sets the state, because the ContactState property has no
            // setter.
            contactState = pValue;
        }
        public ContactState ContactState
        {
            get
            {
                return contactState;
            }
        }
        /// <summary>
        /// Boxed value.
        /// </summary>
        public Object Value
        {
            get
            {
                // Boxes the enum on each read, so reference comparison of two reads is false even
                // when the state is the same.
                return contactState;
            }
        }

        public String DisplayValue
        {
            get
            {
                return contactState.ToString();
            }
        }

        /// <summary>
        /// A bare ContactState argument is compared directly; a null argument or any other type
        /// returns false.
        /// </summary>
        public override Boolean Equals(Object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (obj is ContactState)
            {
                return contactState == (ContactState)obj;
            }
            return obj is ContactStateValue && contactState == ((ContactStateValue)obj).ContactState;
        }
    }
}
