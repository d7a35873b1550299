/*
 * Numbers the Codesys data types from Bool = 1 through String = 13, leaving 0 without a member.
 */
namespace Lorralor.Assemble.Model.Communication.Codesys
{
    public enum CodesysDataTypes
    {
        Bool = 1,
        Byte = 2,
        Word = 3,
        Dword = 4,
        Sint = 5,
        Usint = 6,
        Int = 7,
        Uint = 8,
        Dint = 9,
        Udint = 10,
        Real = 11,
        Lreal = 12,
        String = 13,
    }
}
