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
		/// Reads four 16-bit words, four hex digits each with the high byte first, from the start of a
		/// controller ini string (AnyModulMfc.GetControllerIniString). False if it is shorter or not hex.
		/// </summary>
		public static bool Decode(this string self, out int mxOutput, out int mxInput, out int mxTermin, out int mxOutInt)
		{
			int[] words = new int[4];
			mxOutput = mxInput = mxTermin = mxOutInt = 0;
			if (self == null || self.Length < 16)
				return false;
			for (int i = 0; i < 4; i++)
			{
				if (!int.TryParse(self.Substring(4 * i, 4), System.Globalization.NumberStyles.AllowHexSpecifier, null, out words[i]))
					return false;
			}
			mxOutput = words[0];
			mxInput = words[1];
			mxTermin = words[2];
			mxOutInt = words[3];
			return true;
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
