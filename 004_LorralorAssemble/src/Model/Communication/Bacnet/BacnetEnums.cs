/*
 * Enumerations for BACnet object types, property identifiers, property option flags and connection
 * kinds. The aliased object type shares value 0, and the flags enum lets options combine, e.g.
 * REQUIRED | WRITEABLE = 6.
 */
using System;

namespace Lorralor.Assemble.Model.Communication.Bacnet
{
    public enum BacnetObjectType : uint
    {
        Analog_Input = 0,
        Analog_Output = 1,
        Analog_Value = 2,
        Binary_Input = 3,
        Binary_Output = 4,
        Binary_Value = 5,
        Device = 8,
        BACNET_OBJECT_TYPE_ANALOG_INPUT = Analog_Input,
    }

    public enum BacnetPropertyID : ushort
    {
        OBJECT_NAME = 77,
        PRESENT_VALUE = 85,
        PRIORITY_ARRAY = 87,
    }

    [Flags]
    public enum BacnetPropertyOptions : uint
    {
        NONE = 0,
        OPTIONAL = 1,
        REQUIRED = 2,
        WRITEABLE = 4,
    }

    public enum ConnectionTypes
    {
        None = 0,
        IP = 1,
        USB = 2,
        GSM = 3,
    }
}
