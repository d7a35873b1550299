namespace Lorralor.Assemble.Model.Modules
{
    /// <summary>
    /// Frequence is 0: TorvonixModbusComPort reads the PWM frequency of the same modules as (CustomSettingsType)0x00;
    /// PWMFrequenz is that setting too. BacnetSlavePort is IP_Port: both hold the BACnet port, seeded from Custom1 or 47808.
    /// </summary>
    public enum CustomSettingsType : byte
    {
        Frequence = 0,
        BacnetSlavePort = IP_Port,
        PWMFrequenz = Frequence,
        Info1 = 1,
        IP_Port,
        Baudrate,
        ResponseTimeout,
        EndOfMessageTimeout,
    }
}
