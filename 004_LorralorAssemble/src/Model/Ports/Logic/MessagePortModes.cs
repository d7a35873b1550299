/*
 * Message port modes Both, Active and Inactive, numbered 0 to 2.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum MessagePortModes : byte { Both, Active, Inactive }
}
