/*
 * cmjokkoo.c - STAND-IN for the Jokkoo peripheral library (cmjokkoo.dll) behind
 * 002_TordaVan/src/Zalrerel/CmJokkoo.cs. It is no driver: it only plays the devices.
 *
 * Devices: the list in env CMJOKKOO_DEVICES, entries "VID:PID" in hex split by ',' ';' or blanks
 * (default "0C76:161F,0C76:1620,1234:0001"). CmInit(vid) opens the devices of that VID.
 * Properties per device: int usbVendorID, usbProductID; string usbDeviceInstanceID; and what
 * CmSendFeature sent, as "Feature_<featId>_<paramId>" (two hex digits each): its non-empty UTF-8
 * string, or else its data. The device keeps them over CmDeinit/CmInit.
 * CmSendFeature reports each feature to the registered event callback (CmDeviceEvent Notified).
 * CmDeinit drops the event callback. Log lines go where CmEnableLog says.
 * Under Mono a Guid is 16 bytes and an LPWStr is UTF-16 (uint16_t).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdarg.h>
#include <time.h>
#include <sys/time.h>
#include <unistd.h>
#include <sys/syscall.h>

enum { ERR_OK, ERR_UNKNOWN, ERR_LICENSE, ERR_NOTSUPPORTED, ERR_DEVICE, ERR_PARAMETER, ERR_PROPERTY };
enum { DT_NONE, DT_GUID, DT_INT32, DT_FLOAT, DT_BYTE, DT_WSTRING };
enum { LOG_NONE, LOG_STDOUT, LOG_DEBUGCONSOLE, LOG_FILE, LOG_CALLBACK };
enum { EVT_ADDED, EVT_REMOVED, EVT_NOTIFIED };

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } CmGuid;
typedef void (*CmLogCallback)(int level, uint64_t threadId, const uint16_t *time, const uint16_t *msg, void *usrDat);
typedef void (*CmEventCallback)(int devEvt, CmGuid uid, int32_t featId, int32_t paramId, int32_t data, const char *utf8Str, void *usrDat);

typedef struct Prop { char name[32]; int isStr; int32_t ival; char *sval; struct Prop *next; } Prop;
typedef struct { CmGuid uid; int vid, pid; Prop *props; } Device;

static Device *g_devs;
static int g_devCount, g_inited, g_vid;
static CmEventCallback g_evt;
static void *g_evtDat;
static int g_logType;
static char g_logPath[1024];
static CmLogCallback g_logCb;
static void *g_logDat;

/* UTF-16 (NUL-terminated) to a malloc'd UTF-8 string */
static char *u16to8(const uint16_t *s)
{
    size_t n = 0, i, j = 0;
    while (s && s[n]) n++;
    char *o = malloc(n * 3 + 1);
    for (i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) o[j++] = (char)c;
        else if (c < 0x800) { o[j++] = 0xC0 | c >> 6; o[j++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { o[j++] = 0xE0 | c >> 12; o[j++] = 0x80 | (c >> 6 & 0x3F); o[j++] = 0x80 | (c & 0x3F); }
        else { o[j++] = 0xF0 | c >> 18; o[j++] = 0x80 | (c >> 12 & 0x3F); o[j++] = 0x80 | (c >> 6 & 0x3F); o[j++] = 0x80 | (c & 0x3F); }
    }
    o[j] = 0;
    return o;
}

/* UTF-8 to a malloc'd UTF-16 string */
static uint16_t *u8to16(const char *s)
{
    const unsigned char *p = (const unsigned char *)s;
    uint16_t *o = malloc((strlen(s) + 1) * sizeof(uint16_t)), *q = o;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; *q++ = 0xD800 | c >> 10; *q++ = 0xDC00 | (c & 0x3FF); }
        else *q++ = (uint16_t)c;
    }
    *q = 0;
    return o;
}

static void logf_(int level, const char *fmt, ...)
{
    char msg[512], tm[32];
    va_list ap;
    if (g_logType == LOG_NONE) return;
    va_start(ap, fmt);
    vsnprintf(msg, sizeof msg, fmt, ap);
    va_end(ap);
    struct timeval tv;
    gettimeofday(&tv, NULL);
    struct tm lt;
    localtime_r(&tv.tv_sec, &lt);
    snprintf(tm, sizeof tm, "%02d:%02d:%02d.%03d", lt.tm_hour, lt.tm_min, lt.tm_sec, (int)(tv.tv_usec / 1000));
    uint64_t tid = (uint64_t)syscall(SYS_gettid);
    if (g_logType == LOG_CALLBACK) {
        if (!g_logCb) return;
        uint16_t *t = u8to16(tm), *m = u8to16(msg);
        g_logCb(level, tid, t, m, g_logDat);
        free(t);
        free(m);
        return;
    }
    FILE *f = g_logType == LOG_STDOUT ? stdout : g_logType == LOG_DEBUGCONSOLE ? stderr : fopen(g_logPath, "a");
    if (!f) return;
    fprintf(f, "%s [%llu] %d %s\n", tm, (unsigned long long)tid, level, msg);
    if (f == stdout || f == stderr) fflush(f); else fclose(f);
}

static void loadDevices(void)
{
    const char *env = getenv("CMJOKKOO_DEVICES");
    char *list = strdup(env && *env ? env : "0C76:161F,0C76:1620,1234:0001"), *save = NULL, *tok;
    for (tok = strtok_r(list, ",; \t\r\n", &save); tok; tok = strtok_r(NULL, ",; \t\r\n", &save)) {
        unsigned vid, pid;
        if (sscanf(tok, "%x:%x", &vid, &pid) != 2) continue;
        g_devs = realloc(g_devs, (g_devCount + 1) * sizeof(Device));
        Device *d = &g_devs[g_devCount];
        memset(d, 0, sizeof *d);
        d->vid = (int)vid;
        d->pid = (int)pid;
        d->uid.d1 = 0x4A6B6B00u + (uint32_t)g_devCount;
        d->uid.d2 = (uint16_t)vid;
        d->uid.d3 = (uint16_t)pid;
        memcpy(d->uid.d4, "cmjokkoo", 8);
        g_devCount++;
    }
    free(list);
}

static Prop *findProp(Device *d, const char *name, int create)
{
    Prop *p;
    for (p = d->props; p; p = p->next)
        if (!strcmp(p->name, name)) return p;
    if (!create) return NULL;
    p = calloc(1, sizeof *p);
    snprintf(p->name, sizeof p->name, "%s", name);
    p->next = d->props;
    d->props = p;
    return p;
}

static void setInt(Device *d, const char *name, int32_t v)
{
    Prop *p = findProp(d, name, 1);
    free(p->sval);
    p->sval = NULL;
    p->isStr = 0;
    p->ival = v;
}

static void setStr(Device *d, const char *name, const char *v)
{
    Prop *p = findProp(d, name, 1);
    free(p->sval);
    p->sval = strdup(v);
    p->isStr = 1;
}

/* an open device (of the VID given to CmInit) by its UID */
static Device *openDevice(CmGuid uid)
{
    int i;
    for (i = 0; g_inited && i < g_devCount; i++)
        if (g_devs[i].vid == g_vid && !memcmp(&g_devs[i].uid, &uid, sizeof uid)) return &g_devs[i];
    return NULL;
}

int CmEnableLog(int logType, const uint16_t *logPath, CmLogCallback logCallback, void *usrDat)
{
    if (logType < LOG_NONE || logType > LOG_CALLBACK || (logType == LOG_CALLBACK && !logCallback)) return ERR_PARAMETER;
    if (logType == LOG_FILE) {
        char *p = u16to8(logPath);
        int empty = !*p;
        snprintf(g_logPath, sizeof g_logPath, "%s", p);
        free(p);
        if (empty) return ERR_PARAMETER;
    }
    g_logType = logType;
    g_logCb = logCallback;
    g_logDat = usrDat;
    logf_(3, "CmEnableLog type=%d", logType);
    return ERR_OK;
}

int CmDisableLog(void)
{
    logf_(3, "CmDisableLog");
    g_logType = LOG_NONE;
    g_logCb = NULL;
    return ERR_OK;
}

int CmInit(int32_t vid)
{
    int i;
    if (!g_devs) loadDevices();
    g_vid = vid;
    g_inited = 1;
    for (i = 0; i < g_devCount; i++) {
        Device *d = &g_devs[i];
        char inst[64];
        if (d->vid != vid) continue;
        setInt(d, "usbVendorID", d->vid);
        setInt(d, "usbProductID", d->pid);
        snprintf(inst, sizeof inst, "USB\\VID_%04X&PID_%04X\\%d", d->vid, d->pid, i + 1);
        setStr(d, "usbDeviceInstanceID", inst);
    }
    logf_(3, "CmInit vid=0x%04X", vid);
    return ERR_OK;
}

int CmDeinit(void)
{
    if (!g_inited) return ERR_DEVICE;
    logf_(3, "CmDeinit");
    g_inited = 0;
    g_evt = NULL;
    g_evtDat = NULL;
    return ERR_OK;
}

int CmGetDevice(int *datType, int32_t *arrLen, void **arrDat)
{
    int i, n = 0;
    *datType = DT_NONE;
    *arrLen = 0;
    *arrDat = NULL;
    if (!g_inited) return ERR_DEVICE;
    CmGuid *out = malloc((g_devCount + 1) * sizeof(CmGuid));
    for (i = 0; i < g_devCount; i++)
        if (g_devs[i].vid == g_vid) out[n++] = g_devs[i].uid;
    if (!n) { free(out); return ERR_OK; }
    *datType = DT_GUID;
    *arrLen = n;
    *arrDat = out;
    logf_(4, "CmGetDevice %d device(s)", n);
    return ERR_OK;
}

int CmGetProperty(CmGuid devUid, const uint16_t *prop, int inDatType, int32_t inArrLen, const void *inArrDat,
                  int *outDatType, int32_t *outArrLen, void **outArrDat)
{
    (void)inDatType; (void)inArrLen; (void)inArrDat;
    *outDatType = DT_NONE;
    *outArrLen = 0;
    *outArrDat = NULL;
    Device *d = openDevice(devUid);
    if (!d) return ERR_DEVICE;
    if (!prop) return ERR_PARAMETER;
    char *name = u16to8(prop);
    Prop *p = findProp(d, name, 0);
    logf_(4, "CmGetProperty %s%s", name, p ? "" : " (none)");
    free(name);
    if (!p) return ERR_PROPERTY;
    if (p->isStr) {
        uint16_t **arr = malloc(sizeof(uint16_t *));
        arr[0] = u8to16(p->sval);
        *outDatType = DT_WSTRING;
        *outArrDat = arr;
    } else {
        int32_t *arr = malloc(sizeof(int32_t));
        arr[0] = p->ival;
        *outDatType = DT_INT32;
        *outArrDat = arr;
    }
    *outArrLen = 1;
    return ERR_OK;
}

int CmFreeData(int datType, int32_t arrLen, void *arrDat)
{
    int i;
    if (datType == DT_WSTRING && arrDat)
        for (i = 0; i < arrLen; i++) free(((uint16_t **)arrDat)[i]);
    free(arrDat);
    return ERR_OK;
}

int CmRegisterEvent(CmEventCallback evtCallback, void *usrDat)
{
    if (!g_inited) return ERR_DEVICE;
    if (!evtCallback) return ERR_PARAMETER;
    g_evt = evtCallback;
    g_evtDat = usrDat;
    logf_(3, "CmRegisterEvent");
    return ERR_OK;
}

int CmDeregisterEvent(void)
{
    if (!g_inited) return ERR_DEVICE;
    g_evt = NULL;
    g_evtDat = NULL;
    logf_(3, "CmDeregisterEvent");
    return ERR_OK;
}

int CmSendFeature(CmGuid devUid, int32_t featId, int32_t paramId, int32_t data, const char *utf8Str)
{
    char name[32];
    Device *d = openDevice(devUid);
    if (!d) return ERR_DEVICE;
    if (featId < 0 || featId > 0xFF || paramId < 0 || paramId > 0xFF) return ERR_PARAMETER;
    snprintf(name, sizeof name, "Feature_%02X_%02X", featId, paramId);
    if (utf8Str && *utf8Str) setStr(d, name, utf8Str);
    else setInt(d, name, data);
    logf_(3, "CmSendFeature %s data=%d str=%s", name, data, utf8Str ? utf8Str : "(null)");
    if (g_evt) {
        char *copy = utf8Str ? strdup(utf8Str) : NULL;
        g_evt(EVT_NOTIFIED, d->uid, featId, paramId, data, copy, g_evtDat);
        free(copy);
    }
    return ERR_OK;
}
