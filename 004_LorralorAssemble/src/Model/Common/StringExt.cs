using System;

namespace Lorralor.Assemble.Model.Common
{
	public static class StringExt
	{
		/// <summary>
		/// Treats whitespace-only strings as empty as well, unlike string.IsNullOrEmpty.
		/// </summary>
		public static bool IsNullOrEmpty(this string strval)
		{
			if (strval == null)
			{
				return true;
			}
			else
			{
				return strval.Trim() == string.Empty;
			}
		}

		/// <summary>
		/// Compares element by element with ordinal string equality. Two empty arrays are equal. A
		/// null array argument throws.
		/// </summary>
		public static bool CompareStringArray(string[] str1, string[] str2)
		{
			if (str1.Length != str2.Length)
			{
				return false;
			}
			else
			{
				if (str1.Length != 0)
				{
					for (int i = 0; i < str1.Length; i++)
					{
						if (str1[i] != str2[i])
						{
							return false;
						}
					}
					return true;
				}
				else
				{
					return true;
				}
			}
		}
	}
}
