/*
 * Defines KNX connection kinds and the KdriveErrorCodes error numbers.
 */
namespace Lorralor.Assemble.Model.Communication.KNX
{
    public enum ConnectionTypes
    {
        None = 0,
        IP = 1,
        USB = 2,
        TinySerial = 3,
    }

    /// <summary>
    /// Two ranges are used. General codes run from 0 to 13 with 11 and 12 unassigned, and the
    /// AP-prefixed codes run from 4096 (0x1000) to 4119 without gaps; an unnamed number cast to
    /// this enum prints as digits.
    /// </summary>
    public enum KdriveErrorCodes
    {
        /// <summary>
        /// Zero is the no-error value, so a default-initialised field of this type reads as
        /// KDRIVE_ERROR_NONE.
        /// </summary>
        KDRIVE_ERROR_NONE = 0,
        KDRIVE_UNKNOWN_ERROR = 1,
        KDRIVE_POCO_ERROR = 2,
        KDRIVE_TIMEOUT_ERROR = 3,
        KDRIVE_SOCKET_ERROR = 4,
        KDRIVE_UNSUPPORTED_DEVICE_ERROR = 5,
        KDRIVE_BUFFER_TOO_SMALL_ERROR = 6,
        KDRIVE_AP_DESCRIPTOR_NOT_FOUND_ERROR = 7,
        KDRIVE_SP_DESCRIPTOR_NOT_FOUND_ERROR = 8,
        KDRIVE_UNSUPPORTED_ERROR = 9,
        KDRIVE_INVALID_LICENSE_ERROR = 10,
        KDRIVE_GODIAG_DESCRIPTOR_NOT_FOUND_ERROR = 13,
        /// <summary>
        /// An AP code minus 4096 gives its position in that range, e.g. KDRIVE_AP_KNX_NET_IP_ERROR
        /// = 4107 is the twelfth.
        /// </summary>
        KDRIVE_AP_ACCESS_PORT_ERROR = 4096,
        KDRIVE_AP_NOT_FOUND_AVAILABLE_PORTS_ERROR = 4097,
        KDRIVE_AP_PORT_NOT_OPEN_ERROR = 4098,
        KDRIVE_AP_UNSUPPORTED_PORT_TYPE_ERROR = 4099,
        KDRIVE_AP_UNSUPPORTED_PROTOCOL_ERROR = 4100,
        KDRIVE_AP_UNSUPPORTED_LAYER_ERROR = 4101,
        KDRIVE_AP_PROTOCOL_WRITE_VALIDATION_ERROR = 4102,
        KDRIVE_AP_LDM_MGMT_PROPERTY_ERROR = 4103,
        KDRIVE_AP_LDM_WRITE_ERROR = 4104,
        KDRIVE_AP_NO_RESPONSE_LOCAL_DEVICE_ERROR = 4105,
        KDRIVE_AP_L_DATA_CONFIRM_TIMEOUT_ERROR = 4106,
        KDRIVE_AP_KNX_NET_IP_ERROR = 4107,
        KDRIVE_AP_HOST_PROTOCOL_TYPE_ERROR = 4108,
        KDRIVE_AP_VERSION_NOT_SUPPORTED_ERROR = 4109,
        KDRIVE_AP_SEQUENCE_NUMBER_ERROR = 4110,
        KDRIVE_AP_CONNECTION_TYPE_ERROR = 4111,
        KDRIVE_AP_CONNECTION_OPTION_ERROR = 4112,
        KDRIVE_AP_NO_MORE_CONNECTIONS_ERROR = 4113,
        KDRIVE_AP_TUNNELING_LAYER_ERROR = 4114,
        KDRIVE_AP_CONNECTION_ID_ERROR = 4115,
        KDRIVE_AP_DATA_CONNECTION_ERROR = 4116,
        KDRIVE_AP_KNX_CONNECTION_ERROR = 4117,
        KDRIVE_AP_INVALID_TELEGRAM_ERROR = 4118,
        KDRIVE_AP_TELEGRAM_TIMEOUT_ERROR = 4119,
    }
}
