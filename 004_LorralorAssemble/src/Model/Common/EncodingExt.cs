/*
 * Converts between strings and byte arrays as UTF-8; ToString rejects a null array with
 * ArgumentNullException before decoding.
 */
using System;
using System.Text;

namespace Lorralor.Assemble.Model.Common
{
	public class EncodingExt
	{
		public EncodingExt()
		{
		}

		public static string ToString(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}
			return new string(ToCharArray(bytes));
		}

		public static byte[] ToByteArray(string sourceString)
		{
			return Encoding.UTF8.GetBytes(sourceString);
		}

		public static char[] ToCharArray(byte[] byteArray)
		{
			return Encoding.UTF8.GetChars(byteArray);
		}
	}
}
