/*
 * A plain holder for one BACnet object's ID, object type, value range and decimal places, with no
 * validation between its fields.
 */
namespace Lorralor.Assemble.Model.Communication.Bacnet {
    public class BacnetObjectConfig {

        private uint _iObjectID = (uint) 0;
        /// <summary>
        /// New instances start with ID 0 and an analog input type.
        /// </summary>
        private BacnetObjectType _eObjectType = BacnetObjectType.BACNET_OBJECT_TYPE_ANALOG_INPUT;
        private double _iObjectMin = 0;
        /// <summary>
        /// Max defaults to 0 like Min, so the range stays empty until it is set. Nothing enforces
        /// that Min is at most Max.
        /// </summary>
        private double _iObjectMax;
        private byte _iObjectDecimalPlaces;

        public BacnetObjectConfig() { }

        public uint ObjectID
        {
            get
            {
                return _iObjectID;
            }
            set
            {
                _iObjectID = value;
            }
        }

        public BacnetObjectType ObjectType
        {
            get
            {
                return _eObjectType;
            }
            set
            {
                _eObjectType = value;
            }
        }

        public double Min
        {
            get
            {
                return _iObjectMin;
            }
            set
            {
                _iObjectMin = value;
            }
        }

        public double Max
        {
            get
            {
                return _iObjectMax;
            }
            set
            {
                _iObjectMax = value;
            }
        }

        /// <summary>
        /// Stored as a byte, so values range from 0 to 255, and none are rejected.
        /// </summary>
        public byte DecimalPlaces
        {
            get
            {
                return _iObjectDecimalPlaces;
            }
            set
            {
                _iObjectDecimalPlaces = value;
            }
        }

    }
}
