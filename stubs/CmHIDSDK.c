/*
 * CmHIDSDK.c - STAND-IN for the HID devices behind CmHIDSDK.dll
 * (002_TordaVan/src/TordaVan/Driver/HIDSDK.cs). It is no driver: it only plays the devices.
 *
 * HID endpoints: the lines of the file named by env CMHID_ENDPOINTS, else the default below, each
 *   <usbDeviceInstanceID> <vid hex> <pid hex> <revision hex> <kinds> <categories> <battery %> <battery state>
 * kinds: X Xear HID, D CM108D HID, L Xear LED, H head tracker (any mix); categories: CMHIDCategory
 * numbers split by ',' ('-' none). An endpoint belongs to the audio endpoints of the CmXearSDK
 * stand-in with the same USB device instance id.
 * Status per category: what CmHIDSetStatus set (0 at start), read back by CmHIDGetStatus; only
 * listed categories. CmHIDRequestBattery (head trackers only) is answered through the registered
 * data callback by the input report 0x55 0x65 <percent> <state>. CmHIDDownloadFirmware keeps the
 * image, reports its size on stderr and calls progress 10, 20 ... 100. The arrival/removal
 * callback is kept; the endpoints never change while initialised. A second CmHIDInit keeps them;
 * CmHIDDeinit drops them with their statuses, images and callbacks.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { ERR_OK, ERR_UNKNOWN, ERR_PARAMETER, ERR_DEVICE, ERR_NOTSUPPORTED, ERR_REPORT };
enum { EVT_UNKNOWN, EVT_INPUTREPORT, EVT_ARRIVAL, EVT_REMOVAL };
#define REPORT_LEN 64

typedef void (*fp_Data)(void *sdkObj, void *hidObj, int eventID, const uint8_t *data, int size, void *userData);
typedef void (*fp_RemovalArrival)(void *sdkObj, void *hidObj, int eventID, void *userData);
typedef void (*fp_Progress)(void *hidObj, int percent, void *userData);
typedef struct { fp_Data callback; void *userData; } DataCb;
typedef struct { fp_RemovalArrival callback; void *userData; } RemovalArrivalCb;

typedef struct {
    void *hidEndpointObj;
    int32_t vendorID, productID, revisionNumber, inputLen, outputLen, featureLen;
    int32_t isCM108D, isXearHID, isXearLED, isHeadTracking;
    uint16_t usbDeviceInstanceID[256];
} EndpointInfo;

typedef struct {
    EndpointInfo info;
    uint8_t cats[REPORT_LEN];
    int catCount;
    uint8_t status[256];
    int battery, batteryState;
    uint8_t *firmware;
    int firmwareSize;
} Endpoint;

/* the HID side of the CmXearSDK stand-in's default USB device */
static const char *g_default =
    "USB\\VID_0D8C&PID_0337\\5&2C6F1A3B&0&2 0D8C 0337 0106 XL 3,4,5 0 0\n"
    "USB\\VID_0D8C&PID_0337\\5&2C6F1A3B&0&2 0D8C 0337 0106 H - 80 2\n";
static Endpoint *g_eps;
static int g_count, g_inited;
static DataCb g_data;
static RemovalArrivalCb g_ra;
static int g_sdk; /* its address is the sdkObj handed to the callbacks */

static void add_line(const char *line)
{
    char id[256], kinds[16], cats[128];
    unsigned vid, pid, rev;
    int bat, state, i;
    if (sscanf(line, "%255s %x %x %x %15s %127s %d %d", id, &vid, &pid, &rev, kinds, cats, &bat, &state) != 8)
        return;
    g_eps = realloc(g_eps, (g_count + 1) * sizeof(Endpoint));
    Endpoint *e = &g_eps[g_count++];
    memset(e, 0, sizeof(*e));
    for (i = 0; id[i] && i < 255; i++) e->info.usbDeviceInstanceID[i] = (unsigned char)id[i];
    e->info.vendorID = vid; e->info.productID = pid; e->info.revisionNumber = rev;
    e->info.inputLen = e->info.outputLen = e->info.featureLen = REPORT_LEN;
    e->info.isXearHID = strchr(kinds, 'X') != NULL;
    e->info.isCM108D = strchr(kinds, 'D') != NULL;
    e->info.isXearLED = strchr(kinds, 'L') != NULL;
    e->info.isHeadTracking = strchr(kinds, 'H') != NULL;
    for (char *t = strtok(cats, ","); t && e->catCount < REPORT_LEN; t = strtok(NULL, ","))
        if (*t != '-') e->cats[e->catCount++] = (uint8_t)atoi(t);
    e->battery = bat; e->batteryState = state;
}

static Endpoint *find(void *hidObj)
{
    for (int i = 0; g_inited && i < g_count; i++)
        if (&g_eps[i] == hidObj) return &g_eps[i];
    return NULL;
}

static int supports(Endpoint *e, uint8_t cat)
{
    for (int i = 0; i < e->catCount; i++)
        if (e->cats[i] == cat) return 1;
    return 0;
}

int CmHIDInit(void)
{
    char line[512];
    if (g_inited) return ERR_OK;
    const char *path = getenv("CMHID_ENDPOINTS");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (path && !f) return ERR_DEVICE;
    if (f) {
        while (fgets(line, sizeof line, f)) add_line(line);
        fclose(f);
    } else {
        for (const char *p = g_default; *p; p = strchr(p, '\n') + 1) {
            size_t n = strcspn(p, "\n");
            memcpy(line, p, n); line[n] = 0;
            add_line(line);
        }
    }
    for (int i = 0; i < g_count; i++) g_eps[i].info.hidEndpointObj = &g_eps[i];
    g_inited = 1;
    return ERR_OK;
}

int CmHIDDeinit(void)
{
    for (int i = 0; i < g_count; i++) free(g_eps[i].firmware);
    free(g_eps);
    g_eps = NULL; g_count = 0; g_inited = 0;
    memset(&g_data, 0, sizeof g_data);
    memset(&g_ra, 0, sizeof g_ra);
    return ERR_OK;
}

int CmHIDGetEndpointCount(int32_t *count)
{
    if (!g_inited) return ERR_DEVICE;
    *count = g_count;
    return ERR_OK;
}

int CmHIDGetEndpointInfo(int32_t index, EndpointInfo *info)
{
    if (!g_inited || index < 0 || index >= g_count) return ERR_PARAMETER;
    *info = g_eps[index].info;
    return ERR_OK;
}

int CmHIDGetSupportedEffect(void *hidObj, uint8_t *buf, int32_t bufLen, int32_t *count)
{
    Endpoint *e = find(hidObj);
    if (!e) return ERR_PARAMETER;
    *count = e->catCount;
    memcpy(buf, e->cats, e->catCount < bufLen ? e->catCount : bufLen);
    return ERR_OK;
}

int CmHIDSetStatus(void *hidObj, uint8_t category, uint8_t value)
{
    Endpoint *e = find(hidObj);
    if (!e) return ERR_PARAMETER;
    if (!supports(e, category)) return ERR_NOTSUPPORTED;
    e->status[category] = value;
    return ERR_OK;
}

int CmHIDGetStatus(void *hidObj, uint8_t category, uint8_t *value)
{
    Endpoint *e = find(hidObj);
    if (!e) return ERR_PARAMETER;
    if (!supports(e, category)) return ERR_NOTSUPPORTED;
    *value = e->status[category];
    return ERR_OK;
}

int CmHIDRequestBattery(void *hidObj)
{
    uint8_t report[REPORT_LEN] = { 0x55, 0x65 };
    Endpoint *e = find(hidObj);
    if (!e) return ERR_PARAMETER;
    if (!e->info.isHeadTracking) return ERR_NOTSUPPORTED;
    report[2] = (uint8_t)e->battery;
    report[3] = (uint8_t)e->batteryState;
    if (g_data.callback)
        g_data.callback(&g_sdk, hidObj, EVT_INPUTREPORT, report, e->info.inputLen, g_data.userData);
    return ERR_OK;
}

int CmHIDRegisterCallback(DataCb value)
{
    g_data = value;
    return ERR_OK;
}

int CmHIDSetEventCallbackValue(RemovalArrivalCb value)
{
    g_ra = value;
    return ERR_OK;
}

int CmHIDDownloadFirmware(void *hidObj, const uint8_t *image, int32_t size, fp_Progress progress, void *userData)
{
    Endpoint *e = find(hidObj);
    if (!e || !image || size <= 0) return ERR_PARAMETER;
    free(e->firmware);
    e->firmware = malloc(size);
    e->firmwareSize = 0;
    for (int step = 1; step <= 10; step++) {
        int upTo = (int)((int64_t)size * step / 10);
        memcpy(e->firmware + e->firmwareSize, image + e->firmwareSize, upTo - e->firmwareSize);
        e->firmwareSize = upTo;
        if (progress) progress(hidObj, step * 10, userData);
    }
    fprintf(stderr, "CmHIDSDK stand-in: firmware image of %d bytes taken by %04X:%04X\n",
            e->firmwareSize, e->info.vendorID, e->info.productID);
    return ERR_OK;
}
