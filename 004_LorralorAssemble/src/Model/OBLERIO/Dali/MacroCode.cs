/*
 * Macro command codes for the DALI module, stored as int values.
 */
namespace Lorralor.Assemble.Model.OBLERIO.Dali
{
    /// <summary>
    /// Each code from 0x01 to 0x1E appears once. GetStatus, ReadMemoryBank and WriteMemoryBank are
    /// declared out of numeric order (0x0C, 0x0D, 0x0E), so match them by value, not by position.
    /// </summary>
    public enum MacroCode { AddressingByRandom=0x01, AddressingByPhysicalSelection=0x02, ReplaceShortAddress=0x03, PerformSequence=0x04, GetSerialNumber=0x05, SynchonizeDatabase=0x06, StartBlinking=0x07, StopBlinking=0x08, StartDimming=0x09, StopDimming=0x0A, ClearVirtualGroup=0x0B, WriteMemoryBank=0x0E, ReadMemoryBank=0x0D, GetStatus=0x0C, SaveLine=0x0F, RestoreLine=0x10, GetOperationTimeGear=0x11, EraseOperationTimeGear=0x12, AddToVirtualGroupGear=0x13, RemoveFromVirtualGroupGear=0x14, QueryVirtualGroupGear=0x15, BroadcastConfig=0x16, ReadRegister=0x17, WriteRegister=0x18, DeviceConfig=0x19, SwitchDaliVoltage=0x1A, DoubleQuery=0x1B, GetGroupMember=0x1C, ExtGearConfig=0x1D, SetOperatingTime=0x1E }
}
