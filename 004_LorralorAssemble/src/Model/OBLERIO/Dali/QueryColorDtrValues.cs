/*
 * DTR selector bytes for DALI colour queries: X, Y, colour temperature and colour type.
 */
namespace Lorralor.Assemble.Model.OBLERIO.Dali
{
    public enum QueryColorDtrValues { ReportXCoordinate=0xE0, ReportYCoordinate=0xE1, ReportColorTc=0xE2, ReportColorType=0xF0 }
}
