/*
 * Which of DALI's DTR1 and DTR2 registers go with a command, numbered 0 to 3.
 */
namespace Lorralor.Assemble.Model.OBLERIO.Dali
{
    public enum DtrMode { WithoutDtr1Dtr2, WithoutDtr2, WithoutDtr1, WithAllDtr }
}
