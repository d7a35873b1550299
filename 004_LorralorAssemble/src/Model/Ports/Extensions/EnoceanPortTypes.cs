/*
 * EnOcean equipment profiles a port can use, named by RORG, function and type, plus the telegram
 * RORG byte values. The profile enum is byte-backed and mixes implicit and pinned values. A
 * member's number is found by counting on from the nearest explicit value above it.
 */
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Extensions;
using Lorralor.Assemble.Model.Ports.Extensions.KNX;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public enum EnoceanPortTypes : byte
    {
        F60201, F60202, F60203, F60204, F60301, F60302, F60401, F60402, F60501, F61000, F61001, D50001,
        A50201, A50202, A50203, A50204, A50205, A50206, A50207, A50208, A50209, A5020A, A5020B,
        A50210, A50211, A50212, A50213, A50214, A50215, A50216, A50217, A50218, A50219, A5021A, A5021B, A50220, A50230,
        A50401, A50402, A50403,
        A50501,
        A50601, A50602, A50603,
        A50701, A50702, A50703,
        A50801, A50802, A50803,
        A50902, A50904, A50905, A50906, A50907, A50908,
        A51001, A51002, A51003, A51004, A51005, A51006, A51007, A51008, A51009, A5100A, A5100B, A5100C, A5100D,
        A51010, A51011, A51012, A51013, A51014, A51015, A51016, A51017, A51018, A51019, A5101A, A5101B, A5101C, A5101D, A5101E, A5101F, A51020, A51021, A51022, A51023,
        /// <summary>
        /// The run before this ends with A51023 at 88, so 89 and 90 stay unused.
        /// </summary>
        A51200 = 91, A51201, A51202, A51203, A51204, A51205 ,
        A51301, A51302, A51303, A51304, A51305, A51306, A51310,
        A51401, A51402, A51403, A51404, A51405, A51406,
        A52001, A52002, A52003, A52012 = 115,
        /// <summary>
        /// A52003 is 112 and A52012 is pinned to 115. A53004 is 119, while A53005 is pinned to 174,
        /// just below D21101 at 175, which leaves 120 to 123 free.
        /// </summary>
        A53001, A53002, A53003, A53004, A53005 = 174,
        D20001 = 124, D20100, D20101, D20102, D20103, D20104, D20105, D20106,D20107, D20108, D20109, D2010A, D2010B,
        /// <summary>
        /// D20111 is 138, and 139 to 173 stay unused.
        /// </summary>
        D20110, D20111,
        /// <summary>
        /// 183 is the highest value, following D21108 at 182; it still fits a byte.
        /// </summary>
        D201FF = 183,
        D21101 = 175, D21102, D21103, D21104, D21105, D21106, D21107, D21108
    }

    /// <summary>
    /// Values are the EnOcean RORG bytes, e.g. Radio4BS_A5 is 0xA5; Other is 0xFF.
    /// </summary>
    public enum EnoceanRadioTypes : byte { RadioRPS_F6 = 0xF6, Radio1BS_D5 = 0xD5, Radio4BS_A5 = 0xA5, RadioVLD_D2 = 0xD2, RadioADT_A6 = 0xA6, RadioRPS_05 = 0x05, Radio1BS_06 = 0x06, Radio4BS_07 = 0x07, RadioUTI_D4 = 0xD4, Other = 0xFF }
}
