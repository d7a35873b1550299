/*
 * Abstract base for the EEP parsers: it stores the radio type given to its constructor and holds
 * shared scaling constants, while subclasses supply the function type, the device type and packet
 * decoding.
 */
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    public abstract class EEPParser
    {
        public abstract byte FunctionType { get; }
        public abstract byte DeviceType { get; }
        public const double ZERO = 0.0;
        public const double BYTE_MAX = 255.0;
        /// <summary>
        /// The bit-named constants are the largest values of unsigned fields of that width, for
        /// example SCALE_10BIT = 2^10 − 1 = 1023 and SCALE_12BIT = 4095.
        /// </summary>
        public const double SCALE_64 = 64.0;
        public const double SCALE_100 = 100.0;
        public const double SCALE_4BIT = 15.0;
        public const double SCALE_7BIT = 127.0;
        public const double SCALE_250 = 250.0;
        public const double SCALE_8BIT = 255.0;
        public const double SCALE_10BIT = 1023.0;
        public const double SCALE_12BIT = 4095.0;
        public const double TEMP_SCALE_40 = 40d;
        public const double LUX_SCALE_MAX = 1000.0d;
        public const double SCALE_9999 = 9999.0;

        public EEPParser(EnoceanRadioTypes radioType)
        {
            this.radioType = radioType;
        }

        private EnoceanRadioTypes radioType;
        /// <summary>
        /// Set only in the constructor, so the value is fixed for the parser's lifetime and is
        /// exposed as the enum's byte value.
        /// </summary>
        public byte RadioType
        {
            get { return (byte)this.radioType; }
        }

        public abstract AnswerPacket ParsePacket(IParseBase packet);

        /// <summary>
        /// The default does nothing; a subclass overrides it only when it needs setup.
        /// </summary>
        public virtual void Initialize()
        {
        }
    }
}
