/*
 * VARIANT-style type names numbered 0 to 12, lining up with OpcXmlDataTypes by value, e.g. 6 is
 * Integer and VT_I4.
 */
namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public enum VariantDataTypes : byte { VT_BSTR, VT_BOOL, VT_UI1, VT_I1, VT_I2, VT_UI2, VT_I4, VT_UI4, VT_I8, VT_UI8, VT_R4, VT_R8, VT_CY }
}
