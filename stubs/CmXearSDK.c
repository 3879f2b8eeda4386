/*
 * CmXearSDK stand-in: a plain C stand-in for the Xear audio SDK (CmXearSDK.dll) and the audio
 * driver's endpoints behind it, so that the program and its tests run on Linux (built as
 * libCmXearSDK.so). It is not the SDK: it keeps what the program sets and reads it back, and
 * fires the event callback for what the program changed. Licence activation always refuses.
 *
 * Endpoints come from the text file named by CMXEAR_ENDPOINTS (default: one render and one
 * capture endpoint, below). One endpoint per line, '#' starts a comment line, fields are
 * "Key=Value" separated by ';'. A key is a property name: DisplayName, ControllerDisplayName,
 * USBDeviceInstanceID, USBRevisionNumber, DriverVersion, VerboseName hold one string;
 * AudioSessions holds a comma-separated string list; any other key holds comma-separated
 * integers (hex with 0x), e.g. DataFlow (0 render, 1 capture), JackType, USBVendorID,
 * USBProductID, ChannelCount (1..8), LicenseCategory (XearSDK.CmLicenseCategory numbers),
 * MutingState and effect properties with their first value. Three keys are no properties:
 * Bits and Rates (supported bit depths and sample rates, at ChannelCount channels) and Level
 * (the peak 0..1 of the signal playing at full volume). ASCII text only.
 * Computed: EndpointID, InstanceID, VolumeLevelScalar / VolumeLevel (dB) / PeakValue (input:
 * one channel, -1 = master), DefaultDevice (input: roles; the first endpoint of each flow starts
 * as default), IsFormatSupported (input: formats), DefaultFormat.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>

enum { CE_OK, CE_Unknown, CE_License, CE_NotSupported, CE_Device, CE_Parameter, CE_Property };
enum { DT_None, DT_Guid, DT_Int32, DT_Float, DT_Byte, DT_WString, DT_AudioFormat, DT_ChannelVolume };
enum { CCT_DeviceState, CCT_DefaultDevice, CCT_DefaultFormat, CCT_DeviceVolume, CCT_EffectValue };
enum { MAX_EP = 16, MAX_PROP = 96, MAX_VAL = 32, MAX_CH = 8 };
#define MIN_DB (-65.25f)

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } CmGuid;
typedef struct { int32_t channels, bitDepth, sampleRate; } AudioFormat;
typedef struct { int32_t channel; float volume; } ChannelVolume;
typedef void (*CmCallback)(int cbType, CmGuid uid, int datType, int32_t arrLen, void *arrDat, void *usrDat);

typedef struct {
    char name[64];
    int type, len;            /* DT_Int32 (i) or DT_WString (s: len strings, each '\0'-ended) */
    int32_t i[MAX_VAL];
    char *s;
} Prop;

typedef struct {
    CmGuid uid;
    int flow, ch, nprop, nbits, nrates, isDefault[3];
    int32_t bits[MAX_VAL], rates[MAX_VAL];
    float master, chan[MAX_CH], level;
    AudioFormat fmt;
    Prop prop[MAX_PROP];
} Endpoint;

static const char *defaultEndpoints =
    "DataFlow=0;JackType=6;DisplayName=Headphones;ControllerDisplayName=USB Audio Device;"
    "USBVendorID=0x0D8C;USBProductID=0x0337;USBDeviceInstanceID=USB\\VID_0D8C&PID_0337\\5&2C6F1A3B&0&2;"
    "USBRevisionNumber=1.06;DriverVersion=1.0.0.8;ChannelCount=2;VerboseName=CMA196;"
    "LicenseCategory=0,1,2,3,12,17,19;Bits=16,24;Rates=48000,44100,96000;Level=0.6;"
    "AudioSessions=System Sounds,Media Player;MutingState=0;SystemEffectsControl=1;Enable_EQ_LFX=0;"
    "Enable_ENV_LFX=0;Enable_SS_LFX=0;Enable_CONLAB_HPSPK_LFX=0;Enable_SURROUNDMAX_LFX=0;"
    "AI_Playback_NR_Enable=0;HeadTracking_Enable=0;HeadTracking_Orientation_Enable=0;"
    "HeadTracking_Reverb_Enable=0;HeadTracking_OrientationYaw=180;HeadTracking_OrientationPitch=180;"
    "HeadTracking_OrientationRoll=180;HeadTracking_AutoReset_DetectTime=0\n"
    "DataFlow=1;JackType=10;DisplayName=Microphone;ControllerDisplayName=USB Audio Device;"
    "USBVendorID=0x0D8C;USBProductID=0x0337;USBDeviceInstanceID=USB\\VID_0D8C&PID_0337\\5&2C6F1A3B&0&2;"
    "USBRevisionNumber=1.06;DriverVersion=1.0.0.8;ChannelCount=1;VerboseName=6646X1;"
    "LicenseCategory=0,6,7,13,14,15,16,17,18;Bits=16;Rates=48000,44100,16000;Level=0.3;"
    "AudioSessions=Voice Recorder;MutingState=0;SystemEffectsControl=1;Enable_EQ_LFX=0;Enable_ECHO_LFX=0;"
    "Enable_MAGICVOICE=0;MagicVoice_Selection=0;Enable_NR_LFX=0;Enable_NOISEGATE_LFX=0;"
    "Enable_COMPRESSOR_LFX=0;Enable_LDR_LFX=0;AI_NR_Enable=0;AI_AEC_Enable=0;AI_MagicVoice_Enable=0;"
    "AI_MagicVoice_TargetIndex=0;AI_MagicVoice_Pitch=0;AI_MagicVoice_DebugMode=0;Enable_RECEFFECT_LFX=0;RECEFFECT_LastMode=0\n";

static const char *stringKeys[] = { "DisplayName", "ControllerDisplayName", "USBDeviceInstanceID",
    "USBRevisionNumber", "DriverVersion", "VerboseName", "EndpointID", "InstanceID", "AudioSessions" };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Endpoint eps[MAX_EP];
static int nEp, initCount;
static CmCallback callback;
static void *callbackUsrDat;

static Prop *findProp(Endpoint *ep, const char *name, int create)
{
    for (int k = 0; k < ep->nprop; ++k)
        if (strcmp(ep->prop[k].name, name) == 0)
            return &ep->prop[k];
    if (!create || ep->nprop == MAX_PROP)
        return NULL;
    Prop *p = &ep->prop[ep->nprop++];
    memset(p, 0, sizeof(*p));
    snprintf(p->name, sizeof(p->name), "%s", name);
    return p;
}

static void setString(Endpoint *ep, const char *name, const char *val, int list)
{
    Prop *p = findProp(ep, name, 1);
    if (!p)
        return;
    free(p->s);
    p->type = DT_WString;
    p->s = strdup(val);
    p->len = 1;
    for (char *c = p->s; list && *c; ++c)
        if (*c == ',') { *c = '\0'; ++p->len; }
}

static int parseInts(char *val, int32_t *out)
{
    int n = 0;
    for (char *t = strtok(val, ","); t && n < MAX_VAL; t = strtok(NULL, ","))
        out[n++] = (int32_t)strtol(t, NULL, 0);
    return n;
}

static int getInt(Endpoint *ep, const char *name)
{
    Prop *p = findProp(ep, name, 0);
    return (p && p->type == DT_Int32 && p->len) ? p->i[0] : 0;
}

static void parseEndpoint(char *line)
{
    Endpoint *ep = &eps[nEp];
    char *save, id[96];
    memset(ep, 0, sizeof(*ep));
    for (char *f = strtok_r(line, ";\r\n", &save); f; f = strtok_r(NULL, ";\r\n", &save)) {
        char *val = strchr(f, '=');
        if (!val)
            continue;
        *val++ = '\0';
        while (*f == ' ') ++f;
        int isString = 0;
        for (size_t k = 0; k < sizeof(stringKeys) / sizeof(*stringKeys); ++k)
            if (strcmp(f, stringKeys[k]) == 0) isString = 1;
        if (isString)
            setString(ep, f, val, strcmp(f, "AudioSessions") == 0);
        else if (strcmp(f, "Bits") == 0)
            ep->nbits = parseInts(val, ep->bits);
        else if (strcmp(f, "Rates") == 0)
            ep->nrates = parseInts(val, ep->rates);
        else if (strcmp(f, "Level") == 0)
            ep->level = strtof(val, NULL);
        else {
            Prop *p = findProp(ep, f, 1);
            if (p) { p->type = DT_Int32; p->len = parseInts(val, p->i); }
        }
    }
    ep->flow = getInt(ep, "DataFlow");
    ep->ch = getInt(ep, "ChannelCount");
    if (ep->ch < 1 || ep->ch > MAX_CH)
        ep->ch = (ep->ch < 1) ? 1 : MAX_CH;
    ep->uid = (CmGuid){ 0x58454152u, 0x0000, (uint16_t)ep->flow, { 0x80, 0, 0, 0, 0, 0, 0, (uint8_t)(nEp + 1) } };
    snprintf(id, sizeof(id), "{0.0.%d.00000000}.{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}",
             ep->flow, ep->uid.d1, ep->uid.d2, ep->uid.d3, ep->uid.d4[0], ep->uid.d4[1], ep->uid.d4[2],
             ep->uid.d4[3], ep->uid.d4[4], ep->uid.d4[5], ep->uid.d4[6], ep->uid.d4[7]);
    setString(ep, "EndpointID", id, 0);
    char inst[128];
    snprintf(inst, sizeof(inst), "SWD\\MMDEVAPI\\%s", id);
    setString(ep, "InstanceID", inst, 0);
    ep->master = 1.0f;
    for (int c = 0; c < MAX_CH; ++c)
        ep->chan[c] = 1.0f;
    ep->fmt = (AudioFormat){ ep->ch, ep->nbits ? ep->bits[0] : 16, ep->nrates ? ep->rates[0] : 48000 };
    /* The first endpoint of each data flow starts as the default device of both roles. */
    int first = 1;
    for (int k = 0; k < nEp; ++k)
        if (eps[k].flow == ep->flow) first = 0;
    ep->isDefault[1] = ep->isDefault[2] = first;
    ++nEp;
}

static void loadEndpoints(void)
{
    const char *path = getenv("CMXEAR_ENDPOINTS");
    FILE *fp = (path && *path) ? fopen(path, "r") : NULL;
    char line[4096];
    const char *src = defaultEndpoints;
    nEp = 0;
    while (nEp < MAX_EP) {
        if (fp) {
            if (!fgets(line, sizeof(line), fp))
                break;
        } else {
            const char *end = strchr(src, '\n');
            if (!end)
                break;
            snprintf(line, sizeof(line), "%.*s", (int)(end - src), src);
            src = end + 1;
        }
        if (line[0] != '#' && strchr(line, '='))
            parseEndpoint(line);
    }
    if (fp)
        fclose(fp);
}

static void freeEndpoints(void)
{
    for (int e = 0; e < nEp; ++e)
        for (int k = 0; k < eps[e].nprop; ++k)
            free(eps[e].prop[k].s);
    nEp = 0;
}

static Endpoint *findEndpoint(CmGuid uid)
{
    for (int e = 0; e < nEp; ++e)
        if (memcmp(&eps[e].uid, &uid, sizeof(uid)) == 0)
            return &eps[e];
    return NULL;
}

static void toAscii(const uint16_t *w, char *out, size_t size)
{
    size_t n = 0;
    for (; w && w[n] && n + 1 < size; ++n)
        out[n] = (w[n] < 128) ? (char)w[n] : '?';
    out[n] = '\0';
}

static uint16_t *toWide(const char *s)
{
    size_t n = strlen(s);
    uint16_t *w = malloc((n + 1) * sizeof(uint16_t));
    for (size_t k = 0; k <= n; ++k)
        w[k] = (unsigned char)s[k];
    return w;
}

static int isSupported(Endpoint *ep, AudioFormat f)
{
    int bitsOk = 0, rateOk = 0;
    for (int k = 0; k < ep->nbits; ++k) bitsOk |= (ep->bits[k] == f.bitDepth);
    for (int k = 0; k < ep->nrates; ++k) rateOk |= (ep->rates[k] == f.sampleRate);
    return f.channels == ep->ch && bitsOk && rateOk;
}

/* The effective volume of one channel, or of the loudest channel for -1. */
static float channelScalar(Endpoint *ep, int c)
{
    if (c >= 0)
        return ep->chan[c];
    float m = 0.0f;
    for (int k = 0; k < ep->ch; ++k)
        if (ep->chan[k] > m) m = ep->chan[k];
    return m;
}

static void *allocOut(int *outType, int32_t *outLen, int type, int len, size_t elemSize)
{
    *outType = type;
    *outLen = len;
    return calloc(len ? len : 1, elemSize);
}

static void fire(int cbType, CmGuid uid, const char *prop)
{
    CmCallback cb;
    void *usr;
    pthread_mutex_lock(&lock);
    cb = callback;
    usr = callbackUsrDat;
    pthread_mutex_unlock(&lock);
    if (!cb)
        return;
    if (prop) {
        uint16_t *names[1] = { toWide(prop) };
        cb(cbType, uid, DT_WString, 1, names, usr);
        free(names[0]);
    } else {
        cb(cbType, uid, DT_None, 0, NULL, usr);
    }
}

int CmInit(void)
{
    pthread_mutex_lock(&lock);
    if (initCount++ == 0)
        loadEndpoints();
    pthread_mutex_unlock(&lock);
    return CE_OK;
}

int CmDeinit(void)
{
    int err = CE_OK;
    pthread_mutex_lock(&lock);
    if (initCount == 0)
        err = CE_Unknown;
    else if (--initCount == 0) {
        freeEndpoints();
        callback = NULL;
        callbackUsrDat = NULL;
    }
    pthread_mutex_unlock(&lock);
    return err;
}

int CmSetEventSettings(CmCallback cb, void *usrDat)
{
    pthread_mutex_lock(&lock);
    int err = initCount ? CE_OK : CE_Unknown;
    if (initCount) {
        callback = cb;
        callbackUsrDat = cb ? usrDat : NULL;
    }
    pthread_mutex_unlock(&lock);
    return err;
}

/* No licence GUID is accepted: the stand-in has no licences to activate. */
int CmActivateLicense(CmGuid licGuid)
{
    (void)licGuid;
    return CE_License;
}

int CmFreeData(int datType, int32_t arrLen, void *arrDat)
{
    if (datType == DT_WString && arrDat)
        for (int k = 0; k < arrLen; ++k)
            free(((uint16_t **)arrDat)[k]);
    free(arrDat);
    return CE_OK;
}

int CmGetAudioEndpoint(int dataFlow, int *datType, int32_t *arrLen, void **arrDat)
{
    pthread_mutex_lock(&lock);
    int err = initCount ? CE_OK : CE_Unknown;
    if (initCount) {
        CmGuid *uids = allocOut(datType, arrLen, DT_Guid, 0, sizeof(CmGuid) * MAX_EP);
        for (int e = 0; e < nEp; ++e)
            if (dataFlow == 2 || eps[e].flow == dataFlow)
                uids[(*arrLen)++] = eps[e].uid;
        *arrDat = uids;
    }
    pthread_mutex_unlock(&lock);
    return err;
}

int CmGetProperty(CmGuid uid, const uint16_t *wprop, int inType, int32_t inLen, const void *inDat,
                  int *outType, int32_t *outLen, void **outDat)
{
    char prop[64];
    int err = CE_OK;
    const int32_t *in = inDat;
    toAscii(wprop, prop, sizeof(prop));
    *outType = DT_None;
    *outLen = 0;
    *outDat = NULL;
    pthread_mutex_lock(&lock);
    Endpoint *ep = initCount ? findEndpoint(uid) : NULL;
    if (!ep) {
        err = initCount ? CE_Device : CE_Unknown;
    } else if (!strcmp(prop, "VolumeLevelScalar") || !strcmp(prop, "VolumeLevel") || !strcmp(prop, "PeakValue")) {
        if (inType != DT_Int32 || inLen != 1 || in[0] < -1 || in[0] >= ep->ch) {
            err = CE_Parameter;
        } else {
            float *f = allocOut(outType, outLen, DT_Float, 1, sizeof(float));
            float s = ep->master * channelScalar(ep, in[0]);
            if (!strcmp(prop, "VolumeLevel"))
                f[0] = MIN_DB * (1.0f - ((in[0] < 0) ? ep->master : ep->chan[in[0]]));
            else if (!strcmp(prop, "PeakValue"))
                f[0] = getInt(ep, "MutingState") ? 0.0f : ep->level * s;
            else
                f[0] = (in[0] < 0) ? ep->master : ep->chan[in[0]];
            *outDat = f;
        }
    } else if (!strcmp(prop, "DefaultDevice")) {
        if (inType != DT_Int32 || inLen < 1) {
            err = CE_Parameter;
        } else {
            int32_t *r = allocOut(outType, outLen, DT_Int32, inLen, sizeof(int32_t));
            for (int k = 0; k < inLen && !err; ++k) {
                if (in[k] < 1 || in[k] > 2) err = CE_Parameter;
                else r[k] = ep->isDefault[in[k]];
            }
            *outDat = r;
        }
    } else if (!strcmp(prop, "IsFormatSupported")) {
        if (inType != DT_AudioFormat || inLen < 1) {
            err = CE_Parameter;
        } else {
            int32_t *r = allocOut(outType, outLen, DT_Int32, inLen, sizeof(int32_t));
            for (int k = 0; k < inLen; ++k)
                r[k] = isSupported(ep, ((const AudioFormat *)inDat)[k]);
            *outDat = r;
        }
    } else if (!strcmp(prop, "DefaultFormat")) {
        AudioFormat *f = allocOut(outType, outLen, DT_AudioFormat, 1, sizeof(AudioFormat));
        *f = ep->fmt;
        *outDat = f;
    } else {
        Prop *p = findProp(ep, prop, 0);
        if (!p) {
            err = CE_Property;
        } else if (p->type == DT_Int32) {
            int32_t *r = allocOut(outType, outLen, DT_Int32, p->len, sizeof(int32_t));
            memcpy(r, p->i, p->len * sizeof(int32_t));
            *outDat = r;
        } else {
            uint16_t **r = allocOut(outType, outLen, DT_WString, p->len, sizeof(uint16_t *));
            const char *s = p->s;
            for (int k = 0; k < p->len; s += strlen(s) + 1, ++k)
                r[k] = toWide(s);
            *outDat = r;
        }
    }
    pthread_mutex_unlock(&lock);
    if (err != CE_OK) {
        CmFreeData(*outType, 0, *outDat);
        *outType = DT_None;
        *outLen = 0;
        *outDat = NULL;
    }
    return err;
}

int CmSetProperty(CmGuid uid, const uint16_t *wprop, int inType, int32_t inLen, const void *inDat)
{
    char prop[64];
    int err = CE_OK, evt = CCT_EffectValue;
    const int32_t *in = inDat;
    toAscii(wprop, prop, sizeof(prop));
    pthread_mutex_lock(&lock);
    Endpoint *ep = initCount ? findEndpoint(uid) : NULL;
    if (!ep) {
        err = initCount ? CE_Device : CE_Unknown;
    } else if (!strcmp(prop, "VolumeLevelScalar") || !strcmp(prop, "VolumeLevel")) {
        ChannelVolume v = (inType == DT_ChannelVolume && inLen == 1) ? *(const ChannelVolume *)inDat
                                                                    : (ChannelVolume){ -2, 0.0f };
        float s = v.volume;
        if (!strcmp(prop, "VolumeLevel"))
            s = (s >= MIN_DB && s <= 0.0f) ? 1.0f - s / MIN_DB : -1.0f;
        if (s < 0.0f || s > 1.0f || v.channel < -1 || v.channel >= ep->ch)
            err = CE_Parameter;
        else if (v.channel < 0)
            ep->master = s;
        else
            ep->chan[v.channel] = s;
        evt = CCT_DeviceVolume;
    } else if (!strcmp(prop, "DefaultDevice")) {
        if (inType != DT_Int32 || inLen != 1 || in[0] < 1 || in[0] > 2)
            err = CE_Parameter;
        else
            for (int e = 0; e < nEp; ++e)
                if (eps[e].flow == ep->flow)
                    eps[e].isDefault[in[0]] = (&eps[e] == ep);
        evt = CCT_DefaultDevice;
    } else if (!strcmp(prop, "DefaultFormat")) {
        if (inType != DT_AudioFormat || inLen != 1)
            err = CE_Parameter;
        else if (!isSupported(ep, *(const AudioFormat *)inDat))
            err = CE_NotSupported;
        else
            ep->fmt = *(const AudioFormat *)inDat;
        evt = CCT_DefaultFormat;
    } else {
        Prop *p = findProp(ep, prop, 0);
        if (inType != DT_Int32 || inLen < 1 || inLen > MAX_VAL || (p && p->type != DT_Int32))
            err = CE_Parameter;
        else if (!p && !(p = findProp(ep, prop, 1)))
            err = CE_Property;
        else {
            p->type = DT_Int32;
            p->len = inLen;
            memcpy(p->i, in, inLen * sizeof(int32_t));
            if (!strcmp(prop, "MutingState"))
                evt = CCT_DeviceVolume;
        }
    }
    pthread_mutex_unlock(&lock);
    if (err == CE_OK)
        fire(evt, uid, (evt == CCT_EffectValue) ? prop : NULL);
    return err;
}
