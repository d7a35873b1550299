namespace Lorralor.Assemble.Model.Communication.Oblerio
{
    /// <summary>
    /// Measurand ids of the power measuring module, in the order OblerioModbusComPort requests them.
    /// </summary>
    public enum MetIds : byte
    {
        Strom,
        Spannung,
        Blindleistung,
        CosPhi,
        Frequenz,
        Leistungsfaktor,
        Scheinleistung,
        Wirkenergie,
        StromNullleiter,
        WirkenergieBezug,
        WirkenergieLieferung,
        Wirkleistung,
    }
}
