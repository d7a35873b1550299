/* Stands in for CASBACnetAPIDLL_Win32_Release.dll (Chipkin CAS BACnet Stack), which no registry
 * serves: a plain stand-in. It keeps what BacnetServer registers (network, device, objects, property
 * options, callbacks) and reports success (API_SUCCESS = 1); it processes no BACnet message, so
 * incoming requests get no answer. */
#include <stdint.h>

#define API_SUCCESS 1
#define API_FAILED 0
#define MAX_OBJECTS 256

static uint32_t network, device;
static int device_registered;
static uint32_t object_count;
static struct { uint32_t type, instance; } objects[MAX_OBJECTS];
static void *send_message, *callbacks[9];

uint32_t BACnetAPI_GetAPIMajorVersion(void) { return 0; }
uint32_t BACnetAPI_GetAPIMinorVersion(void) { return 0; }
uint32_t BACnetAPI_GetAPIBuildVersion(void) { return 0; }

uint32_t BACnetAPI_RegisterSendUDPMessage(void *fn) { send_message = fn; return API_SUCCESS; }
uint32_t BACnetAPI_SetBACNetNetwork(uint32_t n) { network = n; return API_SUCCESS; }
uint32_t BACnetAPI_RegisterBACnetDevice(uint32_t instance) { device = instance; device_registered = 1; return API_SUCCESS; }

uint32_t BACnetAPI_RegisterBACnetObject(uint32_t dev, uint32_t type, uint32_t instance)
{
    if (!device_registered || dev != device || object_count >= MAX_OBJECTS) return API_FAILED;
    objects[object_count].type = type;
    objects[object_count].instance = instance;
    object_count++;
    return API_SUCCESS;
}

uint32_t BACnetAPI_UpdatePropertyOption(uint32_t dev, uint32_t type, uint32_t property, uint16_t option)
{
    (void)type; (void)property; (void)option;
    return device_registered && dev == device ? API_SUCCESS : API_FAILED;
}

uint32_t BACnetAPI_BACnetProcessMessage(const uint8_t *payload, uint16_t length, const uint8_t *conn, uint8_t connLength)
{
    (void)payload; (void)length; (void)conn; (void)connLength;
    return API_FAILED;
}

uint32_t BACnetAPI_ProcessMessageAsXML(const uint8_t *in, uint16_t inLength, uint8_t *out, uint16_t outMax)
{
    (void)in; (void)inLength; (void)out; (void)outMax;
    return 0;
}

uint32_t BACnetAPI_RegisterCallbackSetPropertyReal(void *fn) { callbacks[0] = fn; return API_SUCCESS; }
uint32_t BACnetAPI_RegisterCallbackSetPropertyDouble(void *fn) { callbacks[1] = fn; return API_SUCCESS; }
uint32_t BACnetAPI_RegisterCallbackSetPropertyBool(void *fn) { callbacks[2] = fn; return API_SUCCESS; }
uint32_t BACnetAPI_RegisterCallbackSetPropertyEnum(void *fn) { callbacks[3] = fn; return API_SUCCESS; }
uint32_t BACnetAPI_RegisterCallbackGetPropertyReal(void *fn) { callbacks[4] = fn; return API_SUCCESS; }
uint32_t BACnetAPI_RegisterCallbackGetPropertyDouble(void *fn) { callbacks[5] = fn; return API_SUCCESS; }
uint32_t BACnetAPI_RegisterCallbackGetPropertyBool(void *fn) { callbacks[6] = fn; return API_SUCCESS; }
uint32_t BACnetAPI_RegisterCallbackGetPropertyEnum(void *fn) { callbacks[7] = fn; return API_SUCCESS; }
uint32_t BACnetAPI_RegisterCallbackGetPropertyCharString(void *fn) { callbacks[8] = fn; return API_SUCCESS; }
