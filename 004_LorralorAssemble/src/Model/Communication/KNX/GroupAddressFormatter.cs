using System;

namespace Lorralor.Assemble.Model.Communication.KNX;

/// <summary>
/// Accepts group addresses as "main/middle/sub" (main 0-31, middle 0-7, sub 0-255), as "main/sub"
/// (main 0-31, sub 0-2047), or as a single number.
/// </summary>
public static class GroupAddressFormatter
{
    /// <summary>
    /// Returns -1 when a part fails to parse or is out of range. For example, "1/2/3" gives
    /// 1*2048+2*256+3 = 2563, and "1/515" gives the same 2563.
    /// </summary>
    public static int ConvertToHex(string groupAddress)
    {
        int flag = -1;
        int num = groupAddress.IndexOf("/");
        if (num == -1)
        {
            // A single number is taken over the whole ushort range, including 0.
            if (Common.ConvertExt.TryParseUshort(groupAddress, out var result2))
            {
                flag = result2;
            }
        }
        else
        {
            int num2 = groupAddress.IndexOf("/", num + 1);
            if (num2 == -1)
            {
                string s = groupAddress.Substring(0, num);
                string text = groupAddress.Substring(num + 1);
                // With main 0, the sub part must be at least 1, so "0/0" yields -1.
                if (Common.ConvertExt.TryParseUshort(s, out var result3) && result3 >= 0 && result3 <= 31 && Common.ConvertExt.TryParseUshort(text, out var result6) && ((result6 >= 1 && result3 == 0) || (result6 >= 0 && result3 > 0)) && result6 <= 2047)
                {
                    flag = result3 * 2048 + result6;
                }
            }
            else
            {
                string text2 = groupAddress.Substring(0, num);
                string s = groupAddress.Substring(num + 1, num2 - (num + 1));
                string s2 = groupAddress.Substring(num2 + 1);
                // With main and middle both 0, sub must be at least 1, so "0/0/0" yields -1.
                if (Common.ConvertExt.TryParseUshort(text2, out var result4) && result4 >= 0 && result4 <= 31 && Common.ConvertExt.TryParseUshort(s, out var result5) && result5 >= 0 && result5 <= 7 && Common.ConvertExt.TryParseUshort(s2, out var result7) && ((result7 >= 1 && result4 == 0 && result5 == 0) || (result7 >= 0 && (result4 > 0 || result5 > 0))) && result7 <= 255)
                {
                    flag = result4 * 2048 + result5 * 256 + result7;
                }
            }
        }
        return flag;
    }

    /// <summary>
    /// Unlike ConvertToHex, this also rejects a plain "0". Both methods apply the same range limits
    /// to the two- and three-level forms.
    /// </summary>
    public static bool IsValid(string groupAddress)
    {
        int num = groupAddress.IndexOf("/");
        if (num == -1)
        {
            if (Common.ConvertExt.TryParseUshort(groupAddress, out var result) && result > 0)
            {
                return true;
            }
        }
        else
        {
            int num2 = groupAddress.IndexOf("/", num + 1);
            if (num2 == -1)
            {
                string s = groupAddress.Substring(0, num);
                string text = groupAddress.Substring(num + 1);
                if (Common.ConvertExt.TryParseUshort(s, out var result5) && result5 >= 0 && result5 <= 31 && Common.ConvertExt.TryParseUshort(text, out var result8) && ((result8 >= 1 && result5 == 0) || (result8 >= 0 && result5 > 0)) && result8 <= 2047 && (result5 > 0 || result8 > 0))
                {
                    return true;
                }
            }
            else
            {
                string s2 = groupAddress.Substring(0, num);
                string s3 = groupAddress.Substring(num + 1, num2 - (num + 1));
                string s4 = groupAddress.Substring(num2 + 1);
                if (Common.ConvertExt.TryParseUshort(s2, out var result2) && result2 >= 0 && result2 <= 31 && Common.ConvertExt.TryParseUshort(s3, out var result4) && result4 >= 0 && result4 <= 7 && Common.ConvertExt.TryParseUshort(s4, out var result6) && ((result6 >= 1 && result2 == 0 && result4 == 0) || (result6 >= 0 && (result2 > 0 || result4 > 0))) && result6 <= 255 && (result2 > 0 || result6 > 0 || result4 > 0))
                {
                    return true;
                }
            }
        }
        return false;
    }
}
