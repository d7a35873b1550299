/* Stands in for /usr/lib/libArp.Plc.AnsiC.so (PLCnext firmware ANSI-C interface), which no registry
 * serves: a plain stand-in. The PLC domain state follows Load/Start/Stop/Reset (Load: Stop 2, the
 * program loaded; Start: Running 3; Stop: Stop; Reset: Ready 1, no program) and the registered
 * handler is told each operation. While a program is loaded, every variable name asked for is a
 * variable of it: the first lookup gives the name its own slot of the one GDS buffer's memory page
 * (a BOOL is bit 0 of the slot's first byte), and BeginRead/BeginWrite hand out that page under the
 * buffer's mutex, so a value written stays there and is read back. No hardware id (all zero). */
#include <stdint.h>
#include <string.h>
#include <stdlib.h>
#include <pthread.h>

enum { None = 0, Ready = 1, Stop = 2, Running = 3 };
enum { OpLoad = 1, OpStartCold = 3, OpStartWarm = 4, OpStartHot = 5, OpStop = 6, OpReset = 7 };

typedef void (*plc_handler)(int32_t operation);
static plc_handler handler;
static int32_t state = None;
enum { SlotSize = 64, Slots = 1024 };
static uint8_t gds[SlotSize * Slots];
static char *names[Slots];
static int32_t count;
static pthread_mutex_t lookup = PTHREAD_MUTEX_INITIALIZER, access_ = PTHREAD_MUTEX_INITIALIZER;

/* the slot of a variable of the loaded program, -1 without a program or when the page is full */
static int32_t slot(const char *name)
{
    int32_t i = -1;
    if (state < Stop || !name) return -1;
    pthread_mutex_lock(&lookup);
    for (i = 0; i < count && strcmp(names[i], name) != 0; i++) { }
    if (i == count) {
        if (count < Slots) names[count++] = strdup(name);
        else i = -1;
    }
    pthread_mutex_unlock(&lookup);
    return i;
}

static int32_t change(int32_t next, int32_t operation)
{
    state = next;
    if (handler) handler(operation);
    return 1;
}

void ArpPlc_GetLastError(char **message, int32_t *code) { *message = 0; *code = 0; }
int32_t ArpPlcDevice_GetUniqueHardwareId(uint8_t *buffer) { memset(buffer, 0, 32); return 1; }
int32_t ArpPlcDomain_Load(void) { return change(Stop, OpLoad); }
int32_t ArpPlcDomain_Start(int32_t kind) { return state == None ? 0 : change(Running, kind == 2 ? OpStartWarm : kind == 3 ? OpStartHot : OpStartCold); }
int32_t ArpPlcDomain_Stop(void) { return change(Stop, OpStop); }
int32_t ArpPlcDomain_Reset(void) { return change(Ready, OpReset); }
int32_t ArpPlcDomain_GetPlcState(void) { return state; }
void ArpPlcDomain_SetHandler(plc_handler h) { handler = h; }

int32_t ArpPlcGds_GetLayoutMemorySize(void *layout, intptr_t *size) { (void)layout; *size = sizeof(gds); return 1; }
int32_t ArpPlcGds_GetVariableOffset(void *layout, const char *name, intptr_t *offset) { int32_t i = slot(name); (void)layout; *offset = i < 0 ? 0 : i * SlotSize; return i >= 0; }
int32_t ArpPlcGds_GetVariableBitOffset(void *layout, const char *name, intptr_t *offset, intptr_t *bit) { int32_t i = slot(name); (void)layout; *offset = i < 0 ? 0 : i * SlotSize; *bit = 0; return i >= 0; }
int32_t ArpPlcGds_BeginRead(void *buffer, void **data) { (void)buffer; pthread_mutex_lock(&access_); *data = gds; return 1; }
int32_t ArpPlcGds_EndRead(void *buffer) { (void)buffer; pthread_mutex_unlock(&access_); return 1; }
int32_t ArpPlcGds_BeginWrite(void *buffer, void **data) { (void)buffer; pthread_mutex_lock(&access_); *data = gds; return 1; }
int32_t ArpPlcGds_EndWrite(void *buffer) { (void)buffer; pthread_mutex_unlock(&access_); return 1; }
int32_t ArpPlcGds_EndWriteDataInvalid(void *buffer) { (void)buffer; pthread_mutex_unlock(&access_); return 1; }
int32_t ArpPlcAxio_ReadFromAxioToGds(uint32_t timeout) { (void)timeout; return state == Running; }
int32_t ArpPlcAxio_WriteFromGdsToAxio(uint32_t timeout) { (void)timeout; return state == Running; }
int32_t ArpPlcIo_GetBufferPtrByBufferID(const char *frame, const char *id, void **buffer) { (void)frame; (void)id; *buffer = gds; return 1; }
int32_t ArpPlcIo_GetBufferIDByPortName(const char *frame, const char *port, char **id, int32_t *size) { (void)frame; (void)port; *id = 0; *size = 0; return 0; }
int32_t ArpPlcIo_GetBufferPtrByPortName(const char *frame, const char *port, void **buffer) { (void)frame; *buffer = slot(port) < 0 ? 0 : gds; return *buffer != 0; }
int32_t ArpPlcIo_SetAllFrameBufferInvalid(const char *frame) { (void)frame; return 1; }
int32_t ArpPlcIo_ReleaseGdsBuffer(void *buffer) { (void)buffer; return 1; }
