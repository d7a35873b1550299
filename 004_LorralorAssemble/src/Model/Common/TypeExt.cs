/*
 * Reflection helpers: list a type's public instance fields, pair getters with setters into
 * PropInfoMfc objects, and test whether a type lists a given interface.
 */
using System;
using System.Reflection;

using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Common
{
	public static class TypeExt
	{
		public static FieldInfo[] GetPublicRWFields(Type type)
		{
			if (type == null)
			{
				throw new System.ArgumentNullException("type");
			}
			else
			{
				return type.GetFields(BindingFlags.Public |  BindingFlags.Instance);
			}
		}

		/// <summary>
		/// A property is counted only when its setter comes directly after its getter in the array
		/// GetMethods returns, has a void return and has the same name after the get_/set_ prefix.
		/// Getter-only properties and non-adjacent pairs are left out.
		/// </summary>
		public static PropInfoMfc[] GetPublicRWProperties(Type type)
		{
			if (type == null)
			{
				throw new System.ArgumentNullException("type");
			}
			else
			{
				MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance);
				int nCount = 0;
				int i;
				int j;
				MethodInfo getter;
				MethodInfo setter;
				MethodInfo methodInfo;
				PropInfoMfc[] list;

				for (i = 0; i < methods.Length; i++)
				{
					methodInfo = methods[i];
					// A getter at the very end of the array has no following method to pair with,
					// so it is skipped.
					if (i + 1 < methods.Length)
					{
						if (methodInfo.Name.StartsWith("get_", StringComparison.Ordinal))
						{
							string propNamesetter = methodInfo.Name.Substring(4);
							setter = methods[i + 1];
							if (setter.ReturnType == typeof(void))
							{
								if (setter.Name.StartsWith("set_", StringComparison.Ordinal))
								{
									string propNamegetter = setter.Name.Substring(4);
									if (propNamesetter == propNamegetter)
									{
										nCount++;
									} // End if
								} //End if
							} // End if
						} // End if
					} // End if
				} // End for

				// The first pass only counted matches so the array can be sized exactly; the
				// second pass repeats the same test to fill it.
				list = new PropInfoMfc[nCount];

				nCount = 0;

				for (j = 0; j < methods.Length; j++)
				{
					getter = methods[j];
					if (j + 1 < methods.Length)
					{
						if (getter.Name.StartsWith("get_", StringComparison.Ordinal))
						{
							string propNamesetter = getter.Name.Substring(4);
							setter = methods[j + 1];
							if (setter.ReturnType == typeof(void))
							{
								if (setter.Name.StartsWith("set_", StringComparison.Ordinal))
								{
									string propNamegetter = setter.Name.Substring(4);
									if (propNamesetter == propNamegetter)
									{
										list[nCount] = new PropInfoMfc(getter, setter);
										nCount++;
									} // End if
								} //End if
							} // End if
						} // End if
					} // End if
				} // End for

				return list;


			}
		}

		/// <summary>
		/// Matches only by exact Type equality against the interfaces oType reports.
		/// </summary>
		public static bool HasInterface(Type oType, Type iType)
		{
			Type[] ifaces = oType.GetInterfaces();
			foreach (Type t in ifaces)
			{
				if (t == iType)
				{
					return true;
				}
			}
			return false;
		}
	}
}
