/* Stands in for CASModbusStack_Win32_Release.dll (Chipkin CAS Modbus Stack), which no registry serves.
 * The seven cdecl entry points that ConnectModbusBase imports: they build Modbus request frames and
 * decode response frames for Modbus/TCP (type 0, MBAP header) and Modbus/RTU (type 1, CRC-16).
 * Build functions return the frame length (0 if it does not fit or the type is unknown);
 * ModbusStack_DecodeResponse returns 0 when the frame is well formed, else a nonzero error. */
#include <stdint.h>

#define MODBUS_TCP 0
#define MODBUS_RTU 1

static uint8_t stackType = MODBUS_TCP;
static uint16_t transactionId = 0;

uint32_t ModbusStack_GetAPIMajorVersion(void) { return 1; }
uint32_t ModbusStack_GetAPIMinorVersion(void) { return 0; }

uint32_t ModbusStack_init(uint16_t deviceID, uint8_t type)
{
    (void)deviceID;
    if (type != MODBUS_TCP && type != MODBUS_RTU)
        return 1;
    stackType = type;
    return 0;
}

static uint16_t crc16(const uint8_t *data, uint32_t length)
{
    uint16_t crc = 0xFFFF;
    for (uint32_t i = 0; i < length; i++) {
        crc ^= data[i];
        for (int b = 0; b < 8; b++)
            crc = (crc & 1) ? (uint16_t)((crc >> 1) ^ 0xA001) : (uint16_t)(crc >> 1);
    }
    return crc;
}

/* Wraps the PDU (already at message + header) into a frame of the current type. */
static uint32_t frame(uint8_t *message, uint16_t maxLength, uint8_t address, uint32_t pduLength)
{
    if (stackType == MODBUS_TCP) {
        transactionId++;
        message[0] = (uint8_t)(transactionId >> 8);
        message[1] = (uint8_t)transactionId;
        message[2] = 0;
        message[3] = 0;
        message[4] = (uint8_t)((pduLength + 1) >> 8);
        message[5] = (uint8_t)(pduLength + 1);
        message[6] = address;
        return 7 + pduLength;
    }
    if (stackType == MODBUS_RTU) {
        uint32_t length = 1 + pduLength;
        if (length + 2 > maxLength)
            return 0;
        message[0] = address;
        uint16_t crc = crc16(message, length);
        message[length] = (uint8_t)crc;
        message[length + 1] = (uint8_t)(crc >> 8);
        return length + 2;
    }
    return 0;
}

static uint32_t headerLength(void) { return stackType == MODBUS_TCP ? 7 : 1; }

static uint32_t buildRequest(uint8_t *message, uint16_t maxLength, uint8_t address, uint8_t function, uint16_t first, uint16_t second)
{
    if (message == 0 || headerLength() + 5 + 2 > maxLength)
        return 0;
    uint8_t *pdu = message + headerLength();
    pdu[0] = function;
    pdu[1] = (uint8_t)(first >> 8);
    pdu[2] = (uint8_t)first;
    pdu[3] = (uint8_t)(second >> 8);
    pdu[4] = (uint8_t)second;
    return frame(message, maxLength, address, 5);
}

uint32_t ModbusStack_BuildReadRequest(uint8_t *message, uint16_t message_length, uint8_t address, uint8_t function, uint16_t startingAddress, uint16_t quantity)
{
    return buildRequest(message, message_length, address, function, startingAddress, quantity);
}

uint32_t ModbusStack_BuildWriteRequest(uint8_t *message, uint16_t message_length, uint8_t address, uint8_t function, uint16_t startingAddress, uint16_t value)
{
    /* function 5 (force single coil) sends 0xFF00 for on and 0x0000 for off */
    if (function == 5)
        value = value != 0 ? 0xFF00 : 0x0000;
    return buildRequest(message, message_length, address, function, startingAddress, value);
}

uint32_t ModbusStack_BuildWriteMultipleRequest(uint8_t *message, uint16_t message_length, uint8_t address, uint8_t function, uint16_t startingAddress, const uint16_t *values, uint16_t quantity)
{
    uint32_t byteCount = function == 15 ? (quantity + 7u) / 8u : 2u * quantity;
    if (message == 0 || values == 0 || byteCount > 255 || headerLength() + 6 + byteCount + 2 > message_length)
        return 0;
    uint8_t *pdu = message + headerLength();
    pdu[0] = function;
    pdu[1] = (uint8_t)(startingAddress >> 8);
    pdu[2] = (uint8_t)startingAddress;
    pdu[3] = (uint8_t)(quantity >> 8);
    pdu[4] = (uint8_t)quantity;
    pdu[5] = (uint8_t)byteCount;
    for (uint32_t i = 0; i < byteCount; i++)
        pdu[6 + i] = 0;
    for (uint32_t i = 0; i < quantity; i++) {
        if (function == 15) {
            if (values[i] != 0)
                pdu[6 + i / 8] |= (uint8_t)(1u << (i % 8));
        } else {
            pdu[6 + 2 * i] = (uint8_t)(values[i] >> 8);
            pdu[7 + 2 * i] = (uint8_t)values[i];
        }
    }
    return frame(message, message_length, address, 6 + byteCount);
}

/* Errors of ModbusStack_DecodeResponse */
#define DECODE_OK 0
#define DECODE_SHORT 1
#define DECODE_HEADER 2
#define DECODE_CRC 3
#define DECODE_EXCEPTION 4
#define DECODE_FUNCTION 5

uint32_t ModbusStack_DecodeResponse(const uint8_t *message, uint16_t message_length, uint8_t *address, uint8_t *function, uint16_t *quantity, uint16_t *values, uint8_t valueCountMax)
{
    const uint8_t *pdu;
    uint32_t pduLength;
    /* a frame that cannot be read reports function 0, which matches no request */
    *function = 0;
    *quantity = 0;
    if (message == 0)
        return DECODE_SHORT;
    if (stackType == MODBUS_TCP) {
        if (message_length < 9)
            return DECODE_SHORT;
        uint32_t length = ((uint32_t)message[4] << 8) | message[5];
        if (message[2] != 0 || message[3] != 0 || length < 2 || 6 + length > message_length)
            return DECODE_HEADER;
        *address = message[6];
        pdu = message + 7;
        pduLength = length - 1;
    } else if (stackType == MODBUS_RTU) {
        if (message_length < 5)
            return DECODE_SHORT;
        uint16_t crc = crc16(message, message_length - 2u);
        if (message[message_length - 2] != (uint8_t)crc || message[message_length - 1] != (uint8_t)(crc >> 8))
            return DECODE_CRC;
        *address = message[0];
        pdu = message + 1;
        pduLength = message_length - 3u;
    } else {
        return DECODE_HEADER;
    }
    *function = pdu[0];
    if (pdu[0] & 0x80)
        return DECODE_EXCEPTION;
    switch (pdu[0]) {
    case 1:
    case 2: {
        uint32_t byteCount = pdu[1];
        if (byteCount + 2 > pduLength)
            return DECODE_SHORT;
        uint32_t n = byteCount * 8;
        if (n > valueCountMax)
            n = valueCountMax;
        for (uint32_t i = 0; i < n; i++)
            values[i] = (pdu[2 + i / 8] >> (i % 8)) & 1;
        *quantity = (uint16_t)n;
        return DECODE_OK;
    }
    case 3:
    case 4: {
        uint32_t byteCount = pdu[1];
        if (byteCount + 2 > pduLength)
            return DECODE_SHORT;
        uint32_t n = byteCount / 2;
        if (n > valueCountMax)
            n = valueCountMax;
        for (uint32_t i = 0; i < n; i++)
            values[i] = (uint16_t)((pdu[2 + 2 * i] << 8) | pdu[3 + 2 * i]);
        *quantity = (uint16_t)n;
        return DECODE_OK;
    }
    case 5:
    case 6:
    case 15:
    case 16:
        /* echo of the start address and the value (5, 6) or the register count (15, 16) */
        if (pduLength < 5)
            return DECODE_SHORT;
        if (valueCountMax > 0)
            values[0] = (uint16_t)((pdu[3] << 8) | pdu[4]);
        *quantity = (pdu[0] == 5 || pdu[0] == 6) ? 1 : (uint16_t)((pdu[3] << 8) | pdu[4]);
        return DECODE_OK;
    default:
        return DECODE_FUNCTION;
    }
}
