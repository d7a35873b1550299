namespace Lorralor.Assemble.Model.Modules
{
    public enum HWSeries : ushort
    {
        Oblerio750,
        PhoenixAxioline,
        Torvonix2000,
        MECIO,
    }
}
