/* Stands in for CASBACnetAPIDLL_Win32_Release.dll (Chipkin CAS BACnet Stack), which no registry
 * serves: a plain stand-in. It keeps what BacnetServer registers (network, device, objects, property
 * options, callbacks) and reports success (API_SUCCESS = 1). BACnetAPI_BACnetProcessMessage answers
 * the confirmed services a BACnet/IP client sends to it: ReadProperty and WriteProperty of registered
 * objects, through the registered get/set callbacks (analog objects as REAL, binary ones as
 * ENUMERATED), the answer going out by the registered send callback; anything else gets no answer.
 * Writable are the Present_Value of outputs (commandable) and properties made WRITEABLE by
 * UpdatePropertyOption. No XML output. */
#include <stdint.h>
#include <string.h>

#define API_SUCCESS 1
#define API_FAILED 0
#define MAX_OBJECTS 256

static uint32_t network, device;
static int device_registered;
static uint32_t object_count;
static struct { uint32_t type, instance; } objects[MAX_OBJECTS];
static struct { uint32_t type, property; } writeable[MAX_OBJECTS];
static uint32_t writeable_count;
static void *send_message, *callbacks[9];

typedef int (*send_fn)(void *, const uint8_t *, uint8_t, const uint8_t *, uint16_t, int);
typedef int (*get_real_fn)(uint32_t, uint32_t, uint32_t, uint32_t, float *);
typedef int (*get_enum_fn)(uint32_t, uint32_t, uint32_t, uint32_t, uint32_t *);
typedef int (*set_real_fn)(uint32_t, uint32_t, uint32_t, uint32_t, uint8_t, uint32_t, float);
typedef int (*set_double_fn)(uint32_t, uint32_t, uint32_t, uint32_t, uint8_t, uint32_t, double);
typedef int (*set_bool_fn)(uint32_t, uint32_t, uint32_t, uint32_t, uint8_t, uint32_t, int);
typedef int (*set_enum_fn)(uint32_t, uint32_t, uint32_t, uint32_t, uint8_t, uint32_t *, uint32_t);

uint32_t BACnetAPI_GetAPIMajorVersion(void) { return 0; }
uint32_t BACnetAPI_GetAPIMinorVersion(void) { return 0; }
uint32_t BACnetAPI_GetAPIBuildVersion(void) { return 0; }

uint32_t BACnetAPI_RegisterSendUDPMessage(void *fn) { send_message = fn; return API_SUCCESS; }
uint32_t BACnetAPI_SetBACNetNetwork(uint32_t n) { network = n; return API_SUCCESS; }
uint32_t BACnetAPI_RegisterBACnetDevice(uint32_t instance) { device = instance; device_registered = 1; return API_SUCCESS; }

static int registered(uint32_t type, uint32_t instance)
{
    for (uint32_t i = 0; i < object_count; i++)
        if (objects[i].type == type && objects[i].instance == instance) return 1;
    return 0;
}

uint32_t BACnetAPI_RegisterBACnetObject(uint32_t dev, uint32_t type, uint32_t instance)
{
    if (!device_registered || dev != device) return API_FAILED;
    if (registered(type, instance)) return API_SUCCESS;
    if (object_count >= MAX_OBJECTS) return API_FAILED;
    objects[object_count].type = type;
    objects[object_count].instance = instance;
    object_count++;
    return API_SUCCESS;
}

uint32_t BACnetAPI_UpdatePropertyOption(uint32_t dev, uint32_t type, uint32_t property, uint16_t option)
{
    if (!device_registered || dev != device) return API_FAILED;
    for (uint32_t i = 0; i < writeable_count; i++)
        if (writeable[i].type == type && writeable[i].property == property) return API_SUCCESS;
    if ((option & 4) && writeable_count < MAX_OBJECTS) {
        writeable[writeable_count].type = type;
        writeable[writeable_count].property = property;
        writeable_count++;
    }
    return API_SUCCESS;
}

static int may_write(uint32_t type, uint32_t property)
{
    if (property == 85 && (type == 1 || type == 4)) return 1; /* outputs are commandable */
    for (uint32_t i = 0; i < writeable_count; i++)
        if (writeable[i].type == type && writeable[i].property == property) return 1;
    return 0;
}

static int is_binary(uint32_t type) { return type == 3 || type == 4 || type == 5; }

/* BVLC Original-Unicast-NPDU, NPDU without specifiers, then the APDU */
static void reply(const uint8_t *conn, uint8_t connLength, const uint8_t *apdu, uint16_t n)
{
    uint8_t out[64];
    if (!send_message || n > sizeof out - 6) return;
    out[0] = 0x81; out[1] = 0x0A; out[2] = (uint8_t)((n + 6) >> 8); out[3] = (uint8_t)(n + 6);
    out[4] = 0x01; out[5] = 0x00;
    memcpy(out + 6, apdu, n);
    ((send_fn)send_message)(0, conn, connLength, out, (uint16_t)(n + 6), 0);
}

static void reply_error(const uint8_t *conn, uint8_t connLength, uint8_t invoke, uint8_t service, uint8_t cls, uint8_t code)
{
    uint8_t apdu[] = { 0x50, invoke, service, 0x91, cls, 0x91, code };
    reply(conn, connLength, apdu, sizeof apdu);
}

/* unsigned value of a context or application tag with length 1..4 at b[*pos]; returns 0 if absent */
static int read_tag(const uint8_t *b, uint16_t n, uint16_t *pos, uint8_t header, uint32_t *value)
{
    if (*pos >= n || (b[*pos] & 0xF8) != header) return 0;
    uint8_t len = b[*pos] & 0x07;
    if (len < 1 || len > 4 || *pos + 1 + len > n) return 0;
    *value = 0;
    for (uint8_t i = 0; i < len; i++) *value = (*value << 8) | b[*pos + 1 + i];
    *pos += 1 + len;
    return 1;
}

uint32_t BACnetAPI_BACnetProcessMessage(const uint8_t *payload, uint16_t length, const uint8_t *conn, uint8_t connLength)
{
    if (length < 6 || payload[0] != 0x81 || (payload[1] != 0x0A && payload[1] != 0x0B) || payload[4] != 0x01)
        return API_FAILED;
    uint8_t control = payload[5];
    if (control & 0x80) return API_FAILED; /* network layer message */
    uint16_t pos = 6;
    if (control & 0x20) pos += 3 + payload[pos + 2];
    if (control & 0x08) pos += 3 + payload[pos + 2];
    if (control & 0x20) pos++;
    /* confirmed request, not segmented: type/flags, max segments/APDU, invoke id, service */
    if (pos + 4 > length || (payload[pos] & 0xF8) != 0x00) return API_FAILED;
    uint8_t invoke = payload[pos + 2], service = payload[pos + 3];
    if (service != 12 && service != 15) return API_FAILED;
    pos += 4;
    uint32_t oid, property, index;
    if (!read_tag(payload, length, &pos, 0x08, &oid) || !read_tag(payload, length, &pos, 0x18, &property))
        return API_FAILED;
    read_tag(payload, length, &pos, 0x28, &index);
    uint32_t type = oid >> 22, instance = oid & 0x3FFFFF;
    if (!device_registered || !registered(type, instance)) {
        reply_error(conn, connLength, invoke, service, 1, 31); /* object, unknown-object */
        return API_SUCCESS;
    }

    if (service == 12) {
        uint8_t apdu[32] = { 0x30, invoke, 12, 0x0C, (uint8_t)(oid >> 24), (uint8_t)(oid >> 16), (uint8_t)(oid >> 8), (uint8_t)oid,
                             0x1A, (uint8_t)(property >> 8), (uint8_t)property, 0x3E };
        uint16_t n = 12;
        if (is_binary(type)) {
            uint32_t v;
            if (!callbacks[7] || !((get_enum_fn)callbacks[7])(type, instance, property, device, &v)) {
                reply_error(conn, connLength, invoke, service, 2, 32); /* property, unknown-property */
                return API_SUCCESS;
            }
            apdu[n++] = 0x94;
            apdu[n++] = (uint8_t)(v >> 24); apdu[n++] = (uint8_t)(v >> 16); apdu[n++] = (uint8_t)(v >> 8); apdu[n++] = (uint8_t)v;
        } else {
            float f;
            uint32_t v;
            if (!callbacks[4] || !((get_real_fn)callbacks[4])(type, instance, property, device, &f)) {
                reply_error(conn, connLength, invoke, service, 2, 32);
                return API_SUCCESS;
            }
            memcpy(&v, &f, 4);
            apdu[n++] = 0x44;
            apdu[n++] = (uint8_t)(v >> 24); apdu[n++] = (uint8_t)(v >> 16); apdu[n++] = (uint8_t)(v >> 8); apdu[n++] = (uint8_t)v;
        }
        apdu[n++] = 0x3F;
        reply(conn, connLength, apdu, n);
        return API_SUCCESS;
    }

    /* WriteProperty: value between opening and closing tag 3, then optional priority (context 4) */
    if (pos >= length || payload[pos] != 0x3E) return API_FAILED;
    uint16_t value = ++pos;
    if (pos + 1 >= length) return API_FAILED;
    uint8_t tag = payload[value] >> 4, len = payload[value] & 0x07;
    pos += tag == 1 ? 1 : len == 5 ? 2 + payload[value + 1] : 1 + len; /* 5: extended length */
    if (pos >= length || payload[pos] != 0x3F) return API_FAILED;
    pos++;
    uint32_t priority = 16;
    read_tag(payload, length, &pos, 0x48, &priority);
    if (!may_write(type, property)) {
        reply_error(conn, connLength, invoke, service, 2, 40); /* property, write-access-denied */
        return API_SUCCESS;
    }
    const uint8_t *d = payload + value + 1;
    uint32_t error = 0, u = 0;
    int ok;
    if (tag == 4 && len == 4) {
        float f;
        u = ((uint32_t)d[0] << 24) | ((uint32_t)d[1] << 16) | ((uint32_t)d[2] << 8) | d[3];
        memcpy(&f, &u, 4);
        ok = callbacks[0] && ((set_real_fn)callbacks[0])(type, instance, property, device, (uint8_t)priority, 0, f);
    } else if (tag == 5 && len == 5 && d[0] == 8) {
        double v;
        uint64_t w = 0;
        for (int i = 1; i <= 8; i++) w = (w << 8) | d[i];
        memcpy(&v, &w, 8);
        ok = callbacks[1] && ((set_double_fn)callbacks[1])(type, instance, property, device, (uint8_t)priority, 0, v);
    } else if (tag == 1) {
        ok = callbacks[2] && ((set_bool_fn)callbacks[2])(type, instance, property, device, (uint8_t)priority, 0, len != 0);
    } else if (tag == 9 && len >= 1 && len <= 4) {
        for (uint8_t i = 0; i < len; i++) u = (u << 8) | d[i];
        ok = callbacks[3] && ((set_enum_fn)callbacks[3])(type, instance, property, device, (uint8_t)priority, &error, u);
    } else {
        reply_error(conn, connLength, invoke, service, 2, 9); /* property, invalid-data-type */
        return API_SUCCESS;
    }
    if (!ok) {
        reply_error(conn, connLength, invoke, service, 2, 40);
        return API_SUCCESS;
    }
    uint8_t ack[] = { 0x20, invoke, 15 };
    reply(conn, connLength, ack, sizeof ack);
    return API_SUCCESS;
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
