/*
 * Holds an OnOffState that cannot change after construction, exposed as a typed property, as a
 * boxed Value and as its enum name. It compares equal to another OnOffStateValue or to a bare
 * OnOffState.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Common.Values
{
    using System;

    public class OnOffStateValue : Value
    {
        /// <summary>
        /// The current <see cref="OnOffState"/>.
        /// </summary>
        private OnOffState onOffState;

        /// <summary>
        /// Constructs a <see cref="OnOffStateValue"/>.
        /// </summary>
        /// <param name="pValue">current <see cref="OnOffState"/>.
        /// </param>
        public OnOffStateValue(OnOffState pValue)
        {
            // Only this constructor sets the state, because the OnOffState property has no setter.
            onOffState = pValue;
        }
        public OnOffState OnOffState
        {
            get
            {
                return onOffState;
            }
        }
        /// <summary>
        /// Boxed value.
        /// </summary>
        public Object Value
        {
            get
            {
                // Each read boxes the enum again, so compare these values with Equals, not by
                // reference.
                return onOffState;
            }
        }

        public String DisplayValue
        {
            get
            {
                return onOffState.ToString();
            }
        }

        /// <summary>
        /// A null argument or any unrelated type returns false; a bare OnOffState is compared
        /// directly.
        /// </summary>
        public override Boolean Equals(Object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (obj is OnOffState)
            {
                return onOffState == (OnOffState)obj;
            }
            return obj is OnOffStateValue && onOffState == ((OnOffStateValue)obj).OnOffState;
        }
    }
}
