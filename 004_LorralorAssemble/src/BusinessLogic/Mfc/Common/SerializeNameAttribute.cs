/*
 * Property-only attribute that carries one name string, which stays null when the parameterless
 * constructor is used.
 */
using System;

namespace Lorralor.Assemble.BusinessLogic.Mfc.Common
{
	[AttributeUsage(AttributeTargets.Property)]
	public class SerializeNameAttribute : Attribute
	{
		/// <summary>
		/// Being a public field, it can also be set as a named argument where the attribute is
		/// applied.
		/// </summary>
		public string AttributeName;

		public SerializeNameAttribute()
		{
		}

		public SerializeNameAttribute(string attributeName)
		{
			AttributeName = attributeName;
		}
	}
}
