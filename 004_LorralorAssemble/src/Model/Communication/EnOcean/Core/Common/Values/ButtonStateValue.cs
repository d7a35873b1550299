/*
 * Wraps a ButtonState as a Value that can change through its setter. It compares equal to another
 * ButtonStateValue holding the same state and also to a bare ButtonState.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Common.Values
{
    using System;

    public class ButtonStateValue : Value
    {
        private ButtonState buttonState;

        public ButtonStateValue(ButtonState pValue)
        {
            buttonState = pValue;
        }

        /// <summary>
        /// Accepting a raw ButtonState lets callers compare directly against an enum member; a null
        /// argument or any other type returns false.
        /// </summary>
        public override Boolean Equals(Object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (obj is ButtonState)
            {
                return buttonState == (ButtonState)obj;
            }

            return obj is ButtonStateValue && buttonState == ((ButtonStateValue)obj).ButtonState;
        }
        /// <summary>
        /// Boxed value.
        /// </summary>
        public Object Value
        {
            get
            {
                // Each call boxes the enum again, so two reads give different object references
                // holding the same state.
                return buttonState;
            }
        }
        /// <summary>
        /// The current <see cref="ButtonState"/>.
        /// </summary>
        public ButtonState ButtonState
        {
            get
            {
                return buttonState;
            }
            set
            {
                buttonState = value;
            }
        }

        public String DisplayValue
        {
            get
            {
                // Shows the enum member name, or the number for a value with no named member.
                return buttonState.ToString();
            }
        }
    }
}
