/*
 * Date port periods DAYS, MONTH, WEEK and YEAR, numbered 0 to 3 in that order.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum DatePortTypes : byte { DAYS, MONTH, WEEK, YEAR }
}
