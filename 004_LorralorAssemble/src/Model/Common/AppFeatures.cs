/*
 * Thirteen feature flags at distinct powers of two from 1 to 4096, combinable with bitwise OR.
 */
namespace Lorralor.Assemble.Model.Common
{
    [System.FlagsAttribute]
    public enum AppFeatures : ulong
    {
        /// <summary>
        /// None is zero, so HasFlag(None) is true for every value.
        /// </summary>
        None = 0,
        ControlSystems = 1,
        Messages = 2,
        Statistics = 4,
        Vehicles = 8,
        Chargers = 16,
        Cards = 32,
        Transactions = 64,
        Products = 128,
        News = 256,
        Surveys = 512,
        Tracking = 1024,
        ContactForm = 2048,
        InfoText = 4096
    }
}
