/* Stands in for libkdriveExpress.so (Weinzierl kdrive Express, KNX), which no registry serves.
 * The entry points KNXComPort imports. The KNX bus is kept in memory: every group address holds its
 * last written value; a group write is handed as a cEMI L_Data telegram to the callbacks of the
 * other open access points, a group read is answered from memory by a group response to the
 * reading access point's callbacks. DPT encoders/decoders follow the KNX datapoint formats; data
 * lengths are in bits (1..6 bits travel in the APCI byte). Return codes: 0 ok, positive error. */
#include <stdint.h>
#include <string.h>

#define MAX_AP 16
#define MAX_CB 8
#define KDRIVE_ERROR 1

typedef void (*telegram_cb)(const uint8_t *telegram, uint32_t len);

typedef struct {
    int used, open, queue;
    telegram_cb cb[MAX_CB];
} access_point;

static access_point aps[MAX_AP];
static uint8_t group_data[65536][14];
static uint32_t group_bits[65536];

static int valid(int ap) { return ap >= 0 && ap < MAX_AP && aps[ap].used; }

int32_t kdrive_ap_create(void)
{
    for (int i = 0; i < MAX_AP; i++)
        if (!aps[i].used) {
            memset(&aps[i], 0, sizeof(aps[i]));
            aps[i].used = 1;
            return i;
        }
    return -1;
}

int kdrive_ap_release(int32_t ap)
{
    if (!valid(ap)) return 0;
    aps[ap].used = 0;
    return 1;
}

static int32_t open_ap(int32_t ap) { if (!valid(ap)) return KDRIVE_ERROR; aps[ap].open = 1; return 0; }
int32_t kdrive_ap_open_ip(int32_t ap, const char *ip) { (void)ip; return open_ap(ap); }
uint32_t kdrive_ap_enum_usb(int32_t ap) { (void)ap; return 1; }
int32_t kdrive_ap_open_usb(int32_t ap, uint32_t index) { (void)index; return open_ap(ap); }
int32_t kdrive_ap_open_tiny_serial(int32_t ap, const char *dev) { (void)dev; return open_ap(ap); }
int32_t kdrive_ap_close(int32_t ap) { if (!valid(ap)) return KDRIVE_ERROR; aps[ap].open = 0; return 0; }
int kdrive_ap_is_open(int32_t ap) { return valid(ap) && aps[ap].open; }
int32_t kdrive_ap_enable_queue(int32_t ap, int enabled) { if (!valid(ap)) return KDRIVE_ERROR; aps[ap].queue = enabled; return 0; }

int32_t kdrive_ap_register_telegram_callback(int32_t ap, telegram_cb cb, uint32_t *key)
{
    if (!valid(ap)) return KDRIVE_ERROR;
    for (uint32_t i = 0; i < MAX_CB; i++)
        if (!aps[ap].cb[i]) {
            aps[ap].cb[i] = cb;
            *key = (uint32_t)ap * MAX_CB + i;
            return 0;
        }
    return KDRIVE_ERROR;
}

int32_t kdrive_ap_remove_telegram_callback(int32_t ap, uint32_t key)
{
    if (!valid(ap) || key / MAX_CB != (uint32_t)ap) return KDRIVE_ERROR;
    aps[ap].cb[key % MAX_CB] = 0;
    return 0;
}

/* cEMI L_Data.ind: code, addinfo, ctrl1, ctrl2, source, destination, length, TPCI, APCI[, data] */
static uint32_t build(uint8_t *t, uint16_t address, uint8_t apci, const uint8_t *data, uint32_t bits)
{
    uint32_t n = bits <= 6 ? 0 : (bits + 7) / 8;
    t[0] = 0x29; t[1] = 0; t[2] = 0xBC; t[3] = 0xE0; t[4] = 0x11; t[5] = 0x01;
    t[6] = address >> 8; t[7] = address & 0xFF; t[8] = (uint8_t)(n + 1); t[9] = 0;
    t[10] = apci | (bits <= 6 && bits > 0 ? (data[0] & 0x3F) : 0);
    memcpy(t + 11, data, n);
    return 11 + n;
}

static void deliver(int32_t ap, const uint8_t *t, uint32_t len)
{
    for (int i = 0; i < MAX_CB; i++)
        if (aps[ap].cb[i]) aps[ap].cb[i](t, len);
}

int32_t kdrive_ap_group_write(int32_t ap, uint16_t address, const uint8_t *value, uint32_t bits)
{
    uint8_t t[32];
    if (!valid(ap) || !aps[ap].open || bits > 112) return KDRIVE_ERROR;
    memcpy(group_data[address], value, bits <= 6 ? 1 : (bits + 7) / 8);
    group_bits[address] = bits;
    uint32_t len = build(t, address, 0x80, value, bits);
    for (int i = 0; i < MAX_AP; i++)
        if (i != ap && aps[i].used && aps[i].open) deliver(i, t, len);
    return 0;
}

int32_t kdrive_ap_group_read(int32_t ap, uint16_t address)
{
    uint8_t t[32];
    if (!valid(ap) || !aps[ap].open) return KDRIVE_ERROR;
    if (group_bits[address] == 0) return 0; /* nobody on the bus answers */
    deliver(ap, t, build(t, address, 0x40, group_data[address], group_bits[address]));
    return 0;
}

int kdrive_ap_is_group_write(const uint8_t *t, uint32_t len) { return len >= 11 && (t[10] & 0xC0) == 0x80; }
int kdrive_ap_is_group_response(const uint8_t *t, uint32_t len) { return len >= 11 && (t[10] & 0xC0) == 0x40; }

int32_t kdrive_ap_get_dest(const uint8_t *t, uint32_t len, uint32_t *address)
{
    if (len < 11) return KDRIVE_ERROR;
    *address = ((uint32_t)t[6] << 8) | t[7];
    return 0;
}

int32_t kdrive_ap_get_group_data(const uint8_t *t, uint32_t len, uint8_t *data, uint32_t *bits)
{
    if (len < 11) return KDRIVE_ERROR;
    if (t[8] <= 1) {
        data[0] = t[10] & 0x3F;
        *bits = 6;
        return 0;
    }
    uint32_t n = t[8] - 1;
    if (n > 14 || 11 + n > len) return KDRIVE_ERROR;
    memcpy(data, t + 11, n);
    *bits = n * 8;
    return 0;
}

/* datapoint types */
static int32_t put(uint8_t *d, uint32_t *bits, uint32_t value, int bytes)
{
    for (int i = 0; i < bytes; i++) d[i] = (uint8_t)(value >> (8 * (bytes - 1 - i)));
    *bits = bytes * 8;
    return 0;
}
static uint32_t get(const uint8_t *d, int bytes)
{
    uint32_t v = 0;
    for (int i = 0; i < bytes; i++) v = (v << 8) | d[i];
    return v;
}
#define NEED(n) if (bits < (n)) return KDRIVE_ERROR

int32_t kdrive_dpt_encode_dpt1(uint8_t *d, uint32_t *bits, int value) { d[0] = value ? 1 : 0; *bits = 1; return 0; }
int32_t kdrive_dpt_decode_dpt1(const uint8_t *d, uint32_t bits, int *value) { NEED(1); *value = d[0] & 1; return 0; }
int32_t kdrive_dpt_encode_dpt5(uint8_t *d, uint32_t *bits, uint8_t v) { return put(d, bits, v, 1); }
int32_t kdrive_dpt_decode_dpt5(const uint8_t *d, uint32_t bits, uint8_t *v) { NEED(8); *v = d[0]; return 0; }
int32_t kdrive_dpt_encode_dpt6(uint8_t *d, uint32_t *bits, int8_t v) { return put(d, bits, (uint8_t)v, 1); }
int32_t kdrive_dpt_decode_dpt6(const uint8_t *d, uint32_t bits, int8_t *v) { NEED(8); *v = (int8_t)d[0]; return 0; }
int32_t kdrive_dpt_encode_dpt7(uint8_t *d, uint32_t *bits, uint16_t v) { return put(d, bits, v, 2); }
int32_t kdrive_dpt_decode_dpt7(const uint8_t *d, uint32_t bits, uint16_t *v) { NEED(16); *v = (uint16_t)get(d, 2); return 0; }
int32_t kdrive_dpt_encode_dpt8(uint8_t *d, uint32_t *bits, int16_t v) { return put(d, bits, (uint16_t)v, 2); }
int32_t kdrive_dpt_decode_dpt8(const uint8_t *d, uint32_t bits, int16_t *v) { NEED(16); *v = (int16_t)get(d, 2); return 0; }

/* 2-byte float: (0.01 * M) * 2^E, M 12-bit two's complement */
int32_t kdrive_dpt_encode_dpt9(uint8_t *d, uint32_t *bits, float value)
{
    long m = (long)(value * 100.0f + (value >= 0 ? 0.5f : -0.5f));
    int e = 0;
    while ((m < -2048 || m > 2047) && e < 15) { m = (m < 0 ? -((-m + 1) / 2) : (m + 1) / 2); e++; }
    if (m < -2048 || m > 2047) return KDRIVE_ERROR;
    uint16_t raw = (uint16_t)((m < 0 ? 0x8000 : 0) | (e << 11) | (m & 0x7FF));
    return put(d, bits, raw, 2);
}
int32_t kdrive_dpt_decode_dpt9(const uint8_t *d, uint32_t bits, float *value)
{
    NEED(16);
    uint16_t raw = (uint16_t)get(d, 2);
    int e = (raw >> 11) & 0x0F;
    int m = raw & 0x7FF;
    if (raw & 0x8000) m -= 2048;
    *value = 0.01f * m * (float)(1 << e);
    return 0;
}

int32_t kdrive_dpt_encode_dpt10(uint8_t *d, uint32_t *bits, int32_t day, int32_t hour, int32_t minute, int32_t second)
{
    d[0] = (uint8_t)(((day & 7) << 5) | (hour & 0x1F)); d[1] = minute & 0x3F; d[2] = second & 0x3F;
    *bits = 24;
    return 0;
}
int32_t kdrive_dpt_encode_dpt11(uint8_t *d, uint32_t *bits, int32_t year, int32_t month, int32_t day)
{
    d[0] = day & 0x1F; d[1] = month & 0x0F; d[2] = (uint8_t)(year % 100);
    *bits = 24;
    return 0;
}
int32_t kdrive_dpt_encode_dpt12(uint8_t *d, uint32_t *bits, uint32_t v) { return put(d, bits, v, 4); }
int32_t kdrive_dpt_decode_dpt12(const uint8_t *d, uint32_t bits, uint32_t *v) { NEED(32); *v = get(d, 4); return 0; }
int32_t kdrive_dpt_encode_dpt13(uint8_t *d, uint32_t *bits, int32_t v) { return put(d, bits, (uint32_t)v, 4); }
int32_t kdrive_dpt_decode_dpt13(const uint8_t *d, uint32_t bits, int32_t *v) { NEED(32); *v = (int32_t)get(d, 4); return 0; }
int32_t kdrive_dpt_encode_dpt14(uint8_t *d, uint32_t *bits, float v) { uint32_t u; memcpy(&u, &v, 4); return put(d, bits, u, 4); }
int32_t kdrive_dpt_decode_dpt14(const uint8_t *d, uint32_t bits, float *v) { NEED(32); uint32_t u = get(d, 4); memcpy(v, &u, 4); return 0; }

/* 14 characters, padded with zeros */
int32_t kdrive_dpt_encode_dpt16(uint8_t *d, uint32_t *bits, const char *text)
{
    size_t n = strnlen(text, 14);
    memset(d, 0, 14);
    memcpy(d, text, n);
    *bits = 112;
    return 0;
}
int32_t kdrive_dpt_decode_dpt16(const uint8_t *d, uint32_t bits, char *text)
{
    uint32_t n = bits / 8 < 14 ? bits / 8 : 14;
    memcpy(text, d, n);
    text[n] = 0;
    return 0;
}
