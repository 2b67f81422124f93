/*
 * Part of the stand-in for Winmm.dll (see winmm.c): one mixer device. Its speakers destination
 * has a volume and a mute control and a "Wave" source with a volume; its wave-in destination has
 * a MUX control that selects the microphone or the line in, each with a volume. Values that are
 * set are kept, and a change posts MM_MIXM_CONTROL_CHANGE to every window that a mixer handle was
 * opened with. A mixer may be named by its id, by the handle that mixerOpen returned, or by an open
 * waveOut or waveIn handle.
 */
#include "stubs.h"
#include <pthread.h>
#include <string.h>

#define MIXERR_INVALLINE 1024
#define MIXERR_INVALCONTROL 1025
#define MIXER_OBJECTF_TYPEMASK 0xF0000000u
#define MIXER_OBJECTF_HWAVEOUT 0x90000000u
#define MIXER_OBJECTF_HWAVEIN 0xA0000000u
#define MIXER_GETLINEINFOF_DESTINATION 0
#define MIXER_GETLINEINFOF_SOURCE 1
#define MIXER_GETLINEINFOF_LINEID 2
#define MIXER_GETLINEINFOF_COMPONENTTYPE 3
#define MIXER_GETLINECONTROLSF_ALL 0
#define MIXER_GETCONTROLDETAILSF_LISTTEXT 1
#define MM_MIXM_CONTROL_CHANGE 0x3D1
#define VOLUME 0x50030001u
#define MUTE 0x20010002u
#define MUX 0x70010001u

typedef struct {
    int16_t wMid, wPid;
    int32_t vDriverVersion;
    char szPname[32];
    int32_t fdwSupport, cDestinations;
} MIXERCAPS;

typedef struct {
    int32_t cbStruct, dwDestination, dwSource, dwLineID, fdwLine;
    intptr_t dwUser;
    int32_t dwComponentType, cChannels, cConnections, cControls;
    char szShortName[16], szName[64];
    int32_t dwType, dwDeviceID;
    int16_t wMid, wPid;
    int32_t vDriverVersion;
    char szPname[32];
} MIXERLINE;

typedef struct {
    int32_t cbStruct, dwLineID, dwControl, cControls, cbmxctrl;
    void *pamxctrl;
} MIXERLINECONTROLS;

typedef struct {
    int32_t cbStruct, dwControlID;
    uint32_t dwControlType;
    int32_t fdwControl, cMultipleItems;
    char szShortName[16], szName[64];
    int32_t Bounds[6], Metrics[6];
} MIXERCONTROL;

typedef struct {
    uint32_t cbStruct;
    int32_t dwControlID;
    uint32_t cChannels, cMultipleItems, cbDetails;
    void *paDetails;
} MIXERCONTROLDETAILS;

typedef struct {
    int32_t dwParam1, dwParam2;
    char szName[64];
} MIXERCONTROLDETAILS_LISTTEXT;

/* Lines: destinations 0 (speakers) and 1 (wave in); sources by destination and index. */
static const struct line {
    int dest, source, type, channels, target;
    const char *name;
} lines[] = {
    {0, -1, 4, 2, 1, "Speakers"},
    {1, -1, 7, 2, 2, "Wave In"},
    {0, 0, 0x1008, 2, 1, "Wave"},
    {1, 0, 0x1003, 1, 0, "Microphone"},
    {1, 1, 0x1002, 2, 0, "Line In"},
};
#define NLINES 5

/* Controls, by id (index + 1): the line each belongs to. */
static struct control {
    int line;
    uint32_t type;
    const char *name;
    int values[2];
} controls[] = {
    {0, VOLUME, "Volume", {65535, 65535}},
    {0, MUTE, "Mute", {0, 0}},
    {1, MUX, "Recording Source", {0, 0}},
    {2, VOLUME, "Volume", {49152, 49152}},
    {3, VOLUME, "Volume", {32768, 32768}},
    {4, VOLUME, "Volume", {32768, 32768}},
};
#define NCONTROLS 6

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct {
    int handle;
    intptr_t window;
} opened[64];

static int line_id(int i)
{
    return lines[i].source < 0 ? (int)(0xFFFF0000u | lines[i].dest) : lines[i].source << 16 | lines[i].dest;
}

static int sources_of(int dest)
{
    int n = 0;
    for (int i = 0; i < NLINES; i++)
        n += lines[i].dest == dest && lines[i].source >= 0;
    return n;
}

static int controls_of(int line)
{
    int n = 0;
    for (int i = 0; i < NCONTROLS; i++)
        n += controls[i].line == line;
    return n;
}

/* 0 when the object names this mixer: its id, a mixer handle, or an open wave handle. */
static int resolve(uint32_t object, uint32_t flags)
{
    uint32_t kind = flags & MIXER_OBJECTF_TYPEMASK;
    if (kind == MIXER_OBJECTF_HWAVEOUT || kind == MIXER_OBJECTF_HWAVEIN)
        return wave_device_of((int)object, kind == MIXER_OBJECTF_HWAVEIN) == 0 ? 0 : MMSYSERR_INVALHANDLE;
    if (object == 0)
        return 0;
    int found = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 64; i++)
        found |= opened[i].handle && opened[i].handle == (int)object;
    pthread_mutex_unlock(&lock);
    return found ? 0 : MMSYSERR_BADDEVICEID;
}

EXPORT int mixerGetNumDevs(void)
{
    return 1;
}

EXPORT int mixerGetDevCaps(uint32_t id, MIXERCAPS *caps, int size)
{
    int err = resolve(id, 0);
    if (err)
        return err;
    memset(caps, 0, sizeof *caps);
    strcpy(caps->szPname, "Mixer (stand-in)");
    caps->vDriverVersion = 0x100;
    caps->cDestinations = 2;
    return MMSYSERR_NOERROR;
}

EXPORT int mixerOpen(int *phmx, int id, intptr_t callback, intptr_t instance, uint32_t flags)
{
    static int next_handle = 0x10000;
    int err = resolve((uint32_t)id, flags);
    if (err)
        return err;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 64; i++)
        if (!opened[i].handle) {
            opened[i].handle = *phmx = next_handle++;
            opened[i].window = (flags & CALLBACK_TYPEMASK) == CALLBACK_WINDOW ? callback : 0;
            pthread_mutex_unlock(&lock);
            return MMSYSERR_NOERROR;
        }
    pthread_mutex_unlock(&lock);
    return MMSYSERR_NOMEM;
}

EXPORT int mixerClose(int hmx)
{
    int err = MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 64; i++)
        if (opened[i].handle && opened[i].handle == hmx) {
            opened[i].handle = 0;
            err = MMSYSERR_NOERROR;
        }
    pthread_mutex_unlock(&lock);
    return err;
}

EXPORT int mixerGetID(int object, int *id, uint32_t flags)
{
    int err = resolve((uint32_t)object, flags);
    if (!err)
        *id = 0;
    return err;
}

EXPORT int mixerGetLineInfo(uint32_t object, MIXERLINE *ml, uint32_t flags)
{
    int err = resolve(object, flags), found = -1;
    if (err)
        return err;
    for (int i = 0; i < NLINES && found < 0; i++) {
        switch (flags & 0xF) {
        case MIXER_GETLINEINFOF_DESTINATION:
            found = lines[i].source < 0 && lines[i].dest == ml->dwDestination ? i : -1;
            break;
        case MIXER_GETLINEINFOF_SOURCE:
            found = lines[i].source >= 0 && lines[i].dest == ml->dwDestination && lines[i].source == ml->dwSource ? i : -1;
            break;
        case MIXER_GETLINEINFOF_LINEID:
            found = line_id(i) == ml->dwLineID ? i : -1;
            break;
        case MIXER_GETLINEINFOF_COMPONENTTYPE:
            found = lines[i].type == ml->dwComponentType ? i : -1;
            break;
        default:
            return MMSYSERR_INVALFLAG;
        }
    }
    if (found < 0)
        return MIXERR_INVALLINE;
    const struct line *l = &lines[found];
    int size = ml->cbStruct;
    memset(ml, 0, sizeof *ml);
    ml->cbStruct = size;
    ml->dwDestination = l->dest;
    ml->dwSource = l->source < 0 ? 0 : l->source;
    ml->dwLineID = line_id(found);
    ml->fdwLine = l->source < 0 ? 1 : (int32_t)0x80000001u;
    ml->dwComponentType = l->type;
    ml->cChannels = l->channels;
    ml->cConnections = l->source < 0 ? sources_of(l->dest) : 0;
    ml->cControls = controls_of(found);
    strncpy(ml->szShortName, l->name, 15);
    strncpy(ml->szName, l->name, 63);
    ml->dwType = l->target;
    strcpy(ml->szPname, "Mixer (stand-in)");
    return MMSYSERR_NOERROR;
}

EXPORT int mixerGetLineControls(int object, MIXERLINECONTROLS *mlc, uint32_t flags)
{
    int err = resolve((uint32_t)object, flags), line = -1, n = 0;
    if (err)
        return err;
    if ((flags & 0xF) != MIXER_GETLINECONTROLSF_ALL)
        return MMSYSERR_NOTSUPPORTED;
    for (int i = 0; i < NLINES; i++)
        if (line_id(i) == mlc->dwLineID)
            line = i;
    if (line < 0)
        return MIXERR_INVALLINE;
    if (mlc->cControls != controls_of(line) || mlc->cbmxctrl < (int)sizeof(MIXERCONTROL) || !mlc->pamxctrl)
        return MMSYSERR_INVALPARAM;
    for (int i = 0; i < NCONTROLS; i++) {
        if (controls[i].line != line)
            continue;
        MIXERCONTROL *mc = (MIXERCONTROL *)((char *)mlc->pamxctrl + n++ * mlc->cbmxctrl);
        memset(mc, 0, sizeof *mc);
        mc->cbStruct = sizeof *mc;
        mc->dwControlID = i + 1;
        mc->dwControlType = controls[i].type;
        strncpy(mc->szShortName, controls[i].name, 15);
        strncpy(mc->szName, controls[i].name, 63);
        if (controls[i].type == MUX) {
            mc->fdwControl = 3; /* UNIFORM | MULTIPLE */
            mc->cMultipleItems = sources_of(lines[line].dest);
            mc->Bounds[1] = 1;
        } else if (controls[i].type == MUTE) {
            mc->fdwControl = 1;
            mc->Bounds[1] = 1;
        } else {
            mc->Bounds[1] = 65535;
            mc->Metrics[0] = 192;
        }
    }
    return MMSYSERR_NOERROR;
}

static struct control *find_control(MIXERCONTROLDETAILS *d, int *channels)
{
    if (d->dwControlID < 1 || d->dwControlID > NCONTROLS)
        return NULL;
    struct control *c = &controls[d->dwControlID - 1];
    *channels = lines[c->line].channels;
    return c;
}

EXPORT int mixerGetControlDetails(int object, MIXERCONTROLDETAILS *d, uint32_t flags)
{
    int err = resolve((uint32_t)object, flags), channels;
    if (err)
        return err;
    struct control *c = find_control(d, &channels);
    if (!c)
        return MIXERR_INVALCONTROL;
    pthread_mutex_lock(&lock);
    if (c->type == MUX) {
        int dest = lines[c->line].dest, item = 0;
        for (int i = 0; i < NLINES; i++) {
            if (lines[i].dest != dest || lines[i].source < 0 || item >= (int)d->cMultipleItems)
                continue;
            if (flags & MIXER_GETCONTROLDETAILSF_LISTTEXT) {
                MIXERCONTROLDETAILS_LISTTEXT *t = (MIXERCONTROLDETAILS_LISTTEXT *)((char *)d->paDetails + item * d->cbDetails);
                memset(t, 0, sizeof *t);
                t->dwParam1 = line_id(i);
                t->dwParam2 = lines[i].type;
                strncpy(t->szName, lines[i].name, 63);
            } else {
                ((int32_t *)d->paDetails)[item] = c->values[0] == item;
            }
            item++;
        }
    } else if (flags & MIXER_GETCONTROLDETAILSF_LISTTEXT) {
        pthread_mutex_unlock(&lock);
        return MMSYSERR_INVALPARAM;
    } else {
        for (uint32_t ch = 0; ch < d->cChannels && ch < 2; ch++)
            ((int32_t *)d->paDetails)[ch] = c->values[ch < (uint32_t)channels ? ch : 0];
    }
    pthread_mutex_unlock(&lock);
    return MMSYSERR_NOERROR;
}

EXPORT int mixerSetControlDetails(int object, MIXERCONTROLDETAILS *d, uint32_t flags)
{
    int err = resolve((uint32_t)object, flags), channels;
    intptr_t windows[64];
    int handles[64], n = 0;
    if (err)
        return err;
    struct control *c = find_control(d, &channels);
    if (!c)
        return MIXERR_INVALCONTROL;
    pthread_mutex_lock(&lock);
    if (c->type == MUX) {
        for (uint32_t i = 0; i < d->cMultipleItems; i++)
            if (((int32_t *)d->paDetails)[i])
                c->values[0] = i;
    } else {
        for (int ch = 0; ch < channels; ch++)
            c->values[ch] = ((int32_t *)d->paDetails)[d->cChannels == 1 ? 0 : ch];
    }
    for (int i = 0; i < 64; i++)
        if (opened[i].handle && opened[i].window) {
            windows[n] = opened[i].window;
            handles[n++] = opened[i].handle;
        }
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < n; i++)
        post_message(windows[i], MM_MIXM_CONTROL_CHANGE, handles[i], d->dwControlID);
    return MMSYSERR_NOERROR;
}
