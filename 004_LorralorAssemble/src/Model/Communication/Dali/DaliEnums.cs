/*
 * Defines DALI connection kinds, command numbers and protocol type codes.
 */
namespace Lorralor.Assemble.Model.Communication.Dali
{
    public enum ConnectionTypes
    {
        None = 0,
        TCP = 1,
        RS232 = 2,
    }

    /// <summary>
    /// The sentinels sit outside the 0–255 range of the numbered commands: None is 65535, the
    /// ushort maximum, and DirectArcPower is 999, so the enum needs ushort rather than byte.
    /// </summary>
    public enum DaliCommandNumber : ushort
    {
        None = 65535,
        DirectArcPower = 999,
        Off = 0,
        Up = 1,
        Down = 2,
        StepUp = 3,
        StepDown = 4,
        RecallMaxLevel = 5,
        RecallMinLevel = 6,
        StepDownAndOff = 7,
        OnAndStepUp = 8,
        /// <summary>
        /// Scene commands follow GoToSceneN = 16 + N, so GoToScene5 = 21 and GoToScene15 = 31.
        /// </summary>
        GoToScene0 = 16,
        GoToScene1 = 17,
        GoToScene2 = 18,
        GoToScene3 = 19,
        GoToScene4 = 20,
        GoToScene5 = 21,
        GoToScene6 = 22,
        GoToScene7 = 23,
        GoToScene8 = 24,
        GoToScene9 = 25,
        GoToScene10 = 26,
        GoToScene11 = 27,
        GoToScene12 = 28,
        GoToScene13 = 29,
        GoToScene14 = 30,
        GoToScene15 = 31,
        /// <summary>
        /// Group commands follow AddToGroupN = 96 + N and RemoveFromGroupN = 112 + N, e.g.
        /// AddToGroup9 = 105 and RemoveFromGroup9 = 121.
        /// </summary>
        AddToGroup0 = 96,
        AddToGroup1 = 97,
        AddToGroup2 = 98,
        AddToGroup3 = 99,
        AddToGroup4 = 100,
        AddToGroup5 = 101,
        AddToGroup6 = 102,
        AddToGroup7 = 103,
        AddToGroup8 = 104,
        AddToGroup9 = 105,
        AddToGroup10 = 106,
        AddToGroup11 = 107,
        AddToGroup12 = 108,
        AddToGroup13 = 109,
        AddToGroup14 = 110,
        AddToGroup15 = 111,
        RemoveFromGroup0 = 112,
        RemoveFromGroup1 = 113,
        RemoveFromGroup2 = 114,
        RemoveFromGroup3 = 115,
        RemoveFromGroup4 = 116,
        RemoveFromGroup5 = 117,
        RemoveFromGroup6 = 118,
        RemoveFromGroup7 = 119,
        RemoveFromGroup8 = 120,
        RemoveFromGroup9 = 121,
        RemoveFromGroup10 = 122,
        RemoveFromGroup11 = 123,
        RemoveFromGroup12 = 124,
        RemoveFromGroup13 = 125,
        RemoveFromGroup14 = 126,
        RemoveFromGroup15 = 127,
        QueryStatus = 144,
        QueryLampFailure = 146,
        QueryActualLevel = 160,
        Cmd200 = 200,
        Cmd205 = 205,
        Cmd206 = 206,
        Cmd210 = 210,
        Cmd254 = 254,
    }

    public enum DaliProtocolTypes : byte
    {
        /// <summary>
        /// Values start at 2, and 0 and 1 have no name here, so a cast from either yields an
        /// unnamed value.
        /// </summary>
        DALIStandardAnswer8Bit = 2,
        DALIStandard16Bit = 3,
        eDALI25Bit = 4,
    }
}
