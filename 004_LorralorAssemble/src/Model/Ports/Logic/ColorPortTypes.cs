/*
 * Colour port kinds INRGB, INWORD, INCUR and CUR2RGBW, numbered 0 to 3.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum ColorPortTypes : byte { INRGB, INWORD, INCUR, CUR2RGBW }
}
