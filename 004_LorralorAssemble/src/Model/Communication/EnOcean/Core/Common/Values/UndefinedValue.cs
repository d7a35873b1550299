/*
 * Value with no content: its boxed Value is null and its display text is "-".
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Common.Values
{
    using System;

    public class UndefinedValue : Value
    {
        public UndefinedValue()
        { }

        /// <summary>
        /// Boxed value.
        /// </summary>
        public Object Value
        {
            get
            {
                return null;
            }
        }

        public String DisplayValue
        {
            get
            {
                return "-";
            }
        }
    }
}
