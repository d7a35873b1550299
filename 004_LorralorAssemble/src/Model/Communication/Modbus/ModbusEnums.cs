/*
 * Modbus enumerations for register byte orders, connection kinds, data types, read and write
 * function codes, stack protocol types and frame function codes.
 */
namespace Lorralor.Assemble.Model.Communication.Modbus
{
    public enum ByteOrders : byte
    {
        Low_Reg_High_Byte = 0,
        High_Reg_High_Byte = 1,
        Low_Reg_Low_Byte = 2,
        High_Reg_Low_Byte = 3,
        /// <summary>
        /// BigEndian is an alias of High_Reg_High_Byte, and both equal 1.
        /// </summary>
        BigEndian = High_Reg_High_Byte,
    }

    public enum ConnectionTypes
    {
        /// <summary>
        /// These numbers differ from ModbusTypes, where TCP is 0 and RTU is 1, so converting
        /// between the two enums must go by name, not by numeric cast.
        /// </summary>
        None = 0,
        TCP = 1,
        RTU = 2,
    }

    public enum DataTypes : byte
    {
        Byte = 1,
        Register = 2,
        Integer = 3,
        Integer64 = 4,
        Float = 5,
        Float64 = 6,
        /// <summary>
        /// UInt16 aliases Register, so both names mean 2.
        /// </summary>
        UInt16 = Register,
    }

    public enum ReadFunctions : byte
    {
        None = 0,
        F1_Read_Coil = 1,
        F2_Read_Input = 2,
        F3_Read_Holding_Registers = 3,
        F4_Read_Input_Registers = 4,
    }

    public enum WriteFunctions : byte
    {
        None = 0,
        F5_Write_Coil = 5,
        F6_Write_Single_Register = 6,
        F15_Force_Multiple_Coils = 15,
        F16_Write_Multiple_Registers = 16,
    }
}
namespace Lorralor.Assemble.Model.Communication.Modbus
{
    /// <summary>
    /// Protocol type handed to the Modbus stack: 0 Modbus/TCP, 1 Modbus/RTU, 2 Modbus/ASCII.
    /// </summary>
    public enum ModbusTypes : byte
    {
        TCP = 0,
        RTU = 1,
        ASCII = 2,
    }

    /// <summary>
    /// Function code byte of an application layer frame.
    /// </summary>
    public enum ModbusApplicationLayerFunctionCode : byte
    {
        /// <summary>
        /// Unlike WriteFunctions, this enum has no member for code 15.
        /// </summary>
        F1_READ_COIL_STATUS = 1,
        F2_READ_INPUT_STATUS = 2,
        F3_READ_HOLDING_REGISTER = 3,
        F4_READ_INPUT_REGISTER = 4,
        F5_FORCE_SINGLE_COIL = 5,
        F6_PRESET_SINGLE_REGISTER = 6,
        F16_PRESET_MULTIPLE_REGISTERS = 16,
    }
}
