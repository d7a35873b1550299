/*
 * Parses KNX group addresses written as a plain number, as main/sub or as main/middle/sub, and
 * packs the parts into one integer with main in bits 11 to 15. ConvertToHex returns that integer
 * or -1. IsValid applies the same ranges plus a non-zero rule, so it is true exactly when
 * ConvertToHex would return a value above zero.
 */
using System;

namespace Lorralor.Assemble.Model.Communication.KNX;

public static class GroupAddressFormatter
{
    /// <summary>
    /// Returns -1 for any text that fails to parse or is out of range. A plain number is taken as
    /// is, so "0" gives 0. Two levels allow main 0-31 and sub 0-2047, giving main*2048+sub, e.g.
    /// "3/100" gives 6244. Three levels allow middle 0-7 and sub 0-255, giving
    /// main*2048+middle*256+sub, e.g. "1/2/3" gives 2563; the largest, "31/7/255", gives 65535.
    /// </summary>
    public static int ConvertToHex(string groupAddress)
    {
        int address = -1;
        int firstSlash = groupAddress.IndexOf("/");
        if (firstSlash == -1)
        {
            if (Common.ConvertExt.TryParseUshort(groupAddress, out var number))
            {
                address = number;
            }
        }
        else
        {
            int secondSlash = groupAddress.IndexOf("/", firstSlash + 1);
            if (secondSlash == -1)
            {
                string mainText = groupAddress.Substring(0, firstSlash);
                string subText = groupAddress.Substring(firstSlash + 1);
                // An all-zero address such as "0/0" is rejected by requiring sub to be at least 1
                // when main is 0; "31/2047" gives the maximum 65535.
                if (Common.ConvertExt.TryParseUshort(mainText, out var main) && main >= 0 && main <= 31 && Common.ConvertExt.TryParseUshort(subText, out var sub) && ((sub >= 1 && main == 0) || (sub >= 0 && main > 0)) && sub <= 2047)
                {
                    address = main * 2048 + sub;
                }
            }
            else
            {
                string mainText = groupAddress.Substring(0, firstSlash);
                string middleText = groupAddress.Substring(firstSlash + 1, secondSlash - (firstSlash + 1));
                string subText = groupAddress.Substring(secondSlash + 1);
                // A zero sub is allowed only when main or middle is non-zero, so "0/0/0" gives -1
                // while "0/1/0" gives 256.
                if (Common.ConvertExt.TryParseUshort(mainText, out var main) && main >= 0 && main <= 31 && Common.ConvertExt.TryParseUshort(middleText, out var middle) && middle >= 0 && middle <= 7 && Common.ConvertExt.TryParseUshort(subText, out var sub) && ((sub >= 1 && main == 0 && middle == 0) || (sub >= 0 && (main > 0 || middle > 0))) && sub <= 255)
                {
                    address = main * 2048 + middle * 256 + sub;
                }
            }
        }
        return address;
    }

    /// <summary>
    /// Uses the same parsing and ranges as ConvertToHex, but a plain number must be above zero, so
    /// "0" is invalid here even though it converts to 0.
    /// </summary>
    public static bool IsValid(string groupAddress)
    {
        int firstSlash = groupAddress.IndexOf("/");
        if (firstSlash == -1)
        {
            if (Common.ConvertExt.TryParseUshort(groupAddress, out var number) && number > 0)
            {
                return true;
            }
        }
        else
        {
            int secondSlash = groupAddress.IndexOf("/", firstSlash + 1);
            if (secondSlash == -1)
            {
                string mainText = groupAddress.Substring(0, firstSlash);
                string subText = groupAddress.Substring(firstSlash + 1);
                // The sub rule already excludes "0/0", so any two-part address passing these
                // checks encodes to a value above zero.
                if (Common.ConvertExt.TryParseUshort(mainText, out var main) && main >= 0 && main <= 31 && Common.ConvertExt.TryParseUshort(subText, out var sub) && ((sub >= 1 && main == 0) || (sub >= 0 && main > 0)) && sub <= 2047 && (main > 0 || sub > 0))
                {
                    return true;
                }
            }
            else
            {
                string mainText = groupAddress.Substring(0, firstSlash);
                string middleText = groupAddress.Substring(firstSlash + 1, secondSlash - (firstSlash + 1));
                string subText = groupAddress.Substring(secondSlash + 1);
                // Any three-part address passing these checks encodes to a value above zero,
                // matching the inputs ConvertToHex converts.
                if (Common.ConvertExt.TryParseUshort(mainText, out var main) && main >= 0 && main <= 31 && Common.ConvertExt.TryParseUshort(middleText, out var middle) && middle >= 0 && middle <= 7 && Common.ConvertExt.TryParseUshort(subText, out var sub) && ((sub >= 1 && main == 0 && middle == 0) || (sub >= 0 && (main > 0 || middle > 0))) && sub <= 255 && (main > 0 || sub > 0 || middle > 0))
                {
                    return true;
                }
            }
        }
        return false;
    }
}
