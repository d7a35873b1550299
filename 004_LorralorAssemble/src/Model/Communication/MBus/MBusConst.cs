/*
 * Holds the mode numbers and the CI codes whose values LPDU.Parse compares CI bytes against, plus
 * MBusMeterData, the plain result that MBus.ReadMeter fills.
 */
namespace Lorralor.Assemble.Model.Communication.MBus
{
    public class MBusConst
    {
        public const int MODE1 = 1;
        public const int MODE2 = 2;
        public const int MODE1_ERROR_SLAVE = 0x70;
        public const int MODE1_ALARM_SLAVE = 0x71;
        public const int MODE1_DATA_VAR = 0x72;
        public const int MODE1_DATA_FIX = 0x73;
        public const int MODE2_DATA_VAR = 0x76;
        public const int MODE2_DATA_FIX = 0x77;
        public const string RSS_PORT = "COM5";
        public const int MAX_TRIES = 2;


    }

    public class MBusMeterData
    {
        public string MeterID;
        public string MeterAdress;
        public string MeterMedium;
        /// <summary>
        /// Holds one entry per configured port item, where -1 marks a value that could not be read
        /// or converted.
        /// </summary>
        public double[] MeterValues;
    }
}
