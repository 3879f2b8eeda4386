/*
 * cmled.c - STAND-IN for the LED controller library (cmled.dll) behind
 * 002_TordaVan/src/Zalrerel/CmLED.cs. It is no driver: it only plays the LED devices.
 *
 * Devices: the list in env CMLED_DEVICES, entries "VID:PID" in hex split by ',' ';' or blanks
 * (default "0D8C:0337"). CmLedInit(vid) opens the devices of that VID (none: a device error).
 * Each device keeps the mode, dwell time and colours last set by CmLedSetMode, over
 * CmLedDeinit/CmLedInit, and reads them back as the int properties "Mode", "DwellTime" and
 * "Colors" (0xRRGGBB); "VendorID" and "ProductID" are ints, "DeviceName" a string.
 * CmLedColorLerp gives one colour per LED (LED_COUNT) from the first colour to the second.
 * Under Mono a Guid is 16 bytes and an LPWStr is UTF-16 (uint16_t).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { ERR_OK, ERR_UNKNOWN, ERR_NOTINITIALIZED, ERR_DEVICE, ERR_PARAMETER, ERR_PROPERTY };
enum { DT_NONE, DT_GUID, DT_INT32, DT_WSTRING };
enum { MODE_OFF, MODE_SOLID, MODE_SEQUENTIAL, MODE_ZIGZAG, MODE_AUDIOREACTIVE };
#define LED_COUNT 8
#define MAX_COLORS 64

typedef struct { uint8_t b[16]; } CmGuid;
typedef struct { CmGuid uid; int vid, pid, mode, dwell, colorLen; int32_t colors[MAX_COLORS]; } Device;

static Device *g_devs;
static int g_devCount, g_inited, g_vid;

static void load_devices(void)
{
    const char *env = getenv("CMLED_DEVICES");
    char *list = strdup(env && *env ? env : "0D8C:0337"), *tok, *save = NULL;
    for (tok = strtok_r(list, ",; \t\n", &save); tok; tok = strtok_r(NULL, ",; \t\n", &save)) {
        unsigned vid, pid;
        if (sscanf(tok, "%x:%x", &vid, &pid) != 2) continue;
        g_devs = realloc(g_devs, (g_devCount + 1) * sizeof(Device));
        Device *d = &g_devs[g_devCount];
        memset(d, 0, sizeof(Device));
        d->vid = vid; d->pid = pid;
        /* a fixed UID per device: VID, PID and the place in the list */
        d->uid.b[0] = 0x1E; d->uid.b[1] = 0xD0;
        d->uid.b[8] = vid >> 8; d->uid.b[9] = vid; d->uid.b[10] = pid >> 8; d->uid.b[11] = pid;
        d->uid.b[15] = (uint8_t)g_devCount++;
    }
    free(list);
}

static Device *find(CmGuid uid)
{
    for (int i = 0; i < g_devCount; i++)
        if (g_devs[i].vid == g_vid && !memcmp(&g_devs[i].uid, &uid, sizeof uid)) return &g_devs[i];
    return NULL;
}

static int u16eq(const uint16_t *s, const char *a)
{
    while (*s && *a && *s == (uint8_t)*a) { s++; a++; }
    return *s == 0 && *a == 0;
}

static int32_t *ints(int n, const int32_t *src)
{
    int32_t *p = malloc((n ? n : 1) * sizeof(int32_t));
    if (n) memcpy(p, src, n * sizeof(int32_t));
    return p;
}

int CmLedInit(int32_t vid)
{
    if (!g_devs) load_devices();
    for (int i = 0; i < g_devCount; i++)
        if (g_devs[i].vid == vid) { g_vid = vid; g_inited = 1; return ERR_OK; }
    return ERR_DEVICE;
}

int CmLedDeinit(void)
{
    if (!g_inited) return ERR_NOTINITIALIZED;
    g_inited = 0;
    return ERR_OK;
}

int CmLedGetDevice(int *datType, int32_t *arrLen, void **arrDat)
{
    if (!g_inited) return ERR_NOTINITIALIZED;
    CmGuid *out = malloc((g_devCount ? g_devCount : 1) * sizeof(CmGuid));
    int n = 0;
    for (int i = 0; i < g_devCount; i++)
        if (g_devs[i].vid == g_vid) out[n++] = g_devs[i].uid;
    *datType = DT_GUID; *arrLen = n; *arrDat = out;
    return ERR_OK;
}

int CmLedGetProperty(CmGuid uid, const uint16_t *prop, int inDatType, int32_t inArrLen, const int32_t *inArrDat,
                     int *outDatType, int32_t *outArrLen, void **outArrDat)
{
    (void)inDatType; (void)inArrLen; (void)inArrDat; /* no property here takes an input */
    if (!g_inited) return ERR_NOTINITIALIZED;
    Device *d = find(uid);
    if (!d) return ERR_DEVICE;
    int32_t one;
    *outDatType = DT_INT32; *outArrLen = 1;
    if (u16eq(prop, "Colors")) { *outArrLen = d->colorLen; *outArrDat = ints(d->colorLen, d->colors); return ERR_OK; }
    if (u16eq(prop, "Mode")) one = d->mode;
    else if (u16eq(prop, "DwellTime")) one = d->dwell;
    else if (u16eq(prop, "VendorID")) one = d->vid;
    else if (u16eq(prop, "ProductID")) one = d->pid;
    else if (u16eq(prop, "DeviceName")) {
        char name[48];
        snprintf(name, sizeof name, "LED %04X:%04X", d->vid, d->pid);
        uint16_t *w = malloc((strlen(name) + 1) * sizeof(uint16_t));
        for (size_t i = 0; i <= strlen(name); i++) w[i] = (uint8_t)name[i];
        uint16_t **arr = malloc(sizeof(uint16_t *));
        arr[0] = w;
        *outDatType = DT_WSTRING; *outArrDat = arr;
        return ERR_OK;
    }
    else { *outDatType = DT_NONE; *outArrLen = 0; *outArrDat = NULL; return ERR_PROPERTY; }
    *outArrDat = ints(1, &one);
    return ERR_OK;
}

int CmLedSetMode(CmGuid uid, int mode, int32_t dwellTime, int32_t colorLen, const int32_t *colors)
{
    if (!g_inited) return ERR_NOTINITIALIZED;
    Device *d = find(uid);
    if (!d) return ERR_DEVICE;
    if (mode < MODE_OFF || mode > MODE_AUDIOREACTIVE || colorLen < 0 || colorLen > MAX_COLORS ||
        (mode != MODE_OFF && colorLen == 0) || (mode == MODE_SOLID && colorLen != 1) ||
        ((mode == MODE_SEQUENTIAL || mode == MODE_ZIGZAG) && dwellTime <= 0))
        return ERR_PARAMETER;
    d->mode = mode; d->dwell = dwellTime; d->colorLen = colorLen;
    if (colorLen) memcpy(d->colors, colors, colorLen * sizeof(int32_t));
    fprintf(stderr, "[cmled] %04X:%04X mode %d, dwell %d ms, %d colour(s)\n", d->vid, d->pid, mode, dwellTime, colorLen);
    return ERR_OK;
}

int CmLedColorLerp(int32_t color1, int32_t color2, int32_t *arrLen, void **arrDat)
{
    int32_t *out = malloc(LED_COUNT * sizeof(int32_t));
    for (int i = 0; i < LED_COUNT; i++) {
        int32_t c = 0;
        for (int shift = 16; shift >= 0; shift -= 8) {
            int a = color1 >> shift & 0xFF, b = color2 >> shift & 0xFF;
            c |= (a + (b - a) * i / (LED_COUNT - 1)) << shift;
        }
        out[i] = c;
    }
    *arrLen = LED_COUNT; *arrDat = out;
    return ERR_OK;
}

int CmLedFreeData(int datType, int32_t arrLen, void *arrDat)
{
    if (datType == DT_WSTRING)
        for (int i = 0; i < arrLen; i++) free(((void **)arrDat)[i]);
    free(arrDat);
    return ERR_OK;
}
