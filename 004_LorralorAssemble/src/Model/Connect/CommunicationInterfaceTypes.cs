namespace Lorralor.Assemble.Model.Connect
{
    /// <summary>
    /// In the order of the first switch of CommunicationInterface, which names every type.
    /// </summary>
    public enum CommunicationInterfaceTypes : byte
    {
        Torvonix,
        Beckhoff,
        KNXIP,
        KNXTinySerial,
        EnoceanESP3,
        DundH,
        Raspberry,
        OblerioModbus,
        OpcXml,
        OpcDa,
        OpcUa,
        Oblerio,
        EnoceanEVC,
        OblerioSRC,
        OblerioSRCExtension,
        PhoenixModbus,
        PhoenixAxl,
        EapModbus,
        EapModbusTcp,
        ModbusRTU,
        ModbusIP,
        BacnetIP,
        CustomBusSerial,
        Codesys,
        DaliIP,
        DaliRS232,
        Snmp,
        CustomBusEthernet,
        OblerioSRCDali,
        SmiRS485,
        NayaxRS232,
        TorvonixModbus,
        MBus,
    }
}
