/*
 * SMS port modes Both, Active and Inactive, numbered 0 to 2.
 */
namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public enum SmsPortModes : byte { Both, Active, Inactive }
}
