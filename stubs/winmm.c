/*
 * Stand-in for Windows' waveform-audio devices, their error texts and mmio's IO procedures
 * (Winmm.dll), for machines without winmm or a sound card. One output device plays the buffers
 * it is given in real time, at the format's byte rate, and writes what it plays to the WAV file
 * that the setting DALRETRO_WAVE_OUT_FILE names. One input device hears the WAV file that
 * DALRETRO_WAVE_IN_FILE names, converted to the opened format, then silence. Notifications go to
 * a callback function or, through Mono's XplatUI.PostMessage, to a window. The mixer and MCI parts
 * of Winmm.dll are in mixer.c and mci.c.
 */
#include "stubs.h"
#include <ctype.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WHDR_INQUEUE 0x10
#define WAVE_FORMAT_QUERY 1
#define WAVE_MAPPER (-1)
#define WOM_OPEN 0x3BB
#define WOM_CLOSE 0x3BC
#define WOM_DONE 0x3BD
#define WIM_OPEN 0x3BE
#define WIM_CLOSE 0x3BF
#define WIM_DATA 0x3C0
#define TIME_MS 1
#define TIME_SAMPLES 2
#define TIME_BYTES 4
#define MAX_DEVICES 16
#define MAX_QUEUE 64

typedef struct {
    int32_t wType, value, rest;
} MMTIME;

typedef struct {
    int16_t wMid, wPid;
    int32_t vDriverVersion;
    char szPname[32];
    int32_t dwFormats;
    int16_t wChannels, wReserved1;
    int32_t dwSupport;
} WAVEOUTCAPS;

typedef struct {
    int16_t wMid, wPid;
    int32_t vDriverVersion;
    char szPname[32];
    int32_t dwFormats;
    int16_t wChannels, wReserved1;
} WAVEINCAPS;

typedef void (*wave_callback)(intptr_t handle, int msg, intptr_t instance, void *param1, intptr_t param2);

/* ---- Mono ---- */

static void *mono_sym(const char *name)
{
    return dlsym(RTLD_DEFAULT, name);
}

/* Lets this native thread call into Mono for a moment, and leaves it GC-safe again. */
static void *mono_enter(void **stackdata)
{
    void *(*root)(void) = mono_sym("mono_get_root_domain");
    void *(*attach)(void *, void **) = mono_sym("mono_threads_attach_coop");
    return root && attach ? attach(root(), stackdata) : NULL;
}

static void mono_leave(void *cookie, void **stackdata)
{
    void (*detach)(void *, void **) = mono_sym("mono_threads_detach_coop");
    if (detach)
        detach(cookie, stackdata);
}

/* Messages wait here for the poster thread: Mono's XplatUI is not called from inside a P/Invoke. */
static struct posted {
    intptr_t hwnd, wparam, lparam;
    int msg;
    struct posted *next;
} *posts, **posts_end = &posts;
static pthread_mutex_t posts_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t posts_wake = PTHREAD_COND_INITIALIZER;
static int poster_running;

static void *resolve_post_method(void)
{
    void *(*image_loaded)(const char *) = mono_sym("mono_image_loaded");
    void *(*class_from_name)(void *, const char *, const char *) = mono_sym("mono_class_from_name");
    void *(*method_from_name)(void *, const char *, int) = mono_sym("mono_class_get_method_from_name");
    void *image = image_loaded ? image_loaded("System.Windows.Forms") : NULL;
    void *klass = image ? class_from_name(image, "System.Windows.Forms", "XplatUI") : NULL;
    return klass ? method_from_name(klass, "PostMessage", 4) : NULL;
}

static void *poster_thread(void *arg)
{
    void *(*invoke)(void *, void *, void **, void **) = mono_sym("mono_runtime_invoke");
    void *method = NULL, *stackdata, *cookie;
    pthread_mutex_lock(&posts_lock);
    for (;;) {
        /* An idle poster ends, so that no thread of Mono's waits in here at shutdown. */
        struct timespec ts;
        clock_gettime(CLOCK_REALTIME, &ts);
        ts.tv_sec += 1;
        while (!posts && pthread_cond_timedwait(&posts_wake, &posts_lock, &ts) == 0)
            ;
        if (!posts) {
            poster_running = 0;
            pthread_mutex_unlock(&posts_lock);
            return NULL;
        }
        struct posted *p = posts;
        posts = p->next;
        if (!posts)
            posts_end = &posts;
        pthread_mutex_unlock(&posts_lock);
        void *args[4] = {&p->hwnd, &p->msg, &p->wparam, &p->lparam}, *exc = NULL;
        cookie = mono_enter(&stackdata);
        if (!method)
            method = resolve_post_method();
        if (method && invoke)
            invoke(method, NULL, args, &exc);
        mono_leave(cookie, &stackdata);
        free(p);
        pthread_mutex_lock(&posts_lock);
    }
    return NULL;
}

void post_message(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
    pthread_t poster;
    struct posted *p = calloc(1, sizeof *p);
    p->hwnd = hwnd;
    p->msg = msg;
    p->wparam = wparam;
    p->lparam = lparam;
    pthread_mutex_lock(&posts_lock);
    if (!poster_running) {
        poster_running = 1;
        pthread_create(&poster, NULL, poster_thread, NULL);
        pthread_detach(poster);
    }
    *posts_end = p;
    posts_end = &p->next;
    pthread_cond_signal(&posts_wake);
    pthread_mutex_unlock(&posts_lock);
}

const char *setting(const char *name)
{
    const char *v = getenv(name);
    return v && *v ? v : NULL;
}

/* ---- error texts ---- */

static const struct {
    int code;
    const char *text;
} errors[] = {
    {MMSYSERR_NOERROR, "The specified command was carried out."},
    {MMSYSERR_ERROR, "Undefined external error."},
    {MMSYSERR_BADDEVICEID, "A device ID has been used that is out of range for your system."},
    {MMSYSERR_ALLOCATED, "The specified device is already in use."},
    {MMSYSERR_INVALHANDLE, "The specified device handle is invalid."},
    {MMSYSERR_NODRIVER, "There is no driver installed on your system."},
    {MMSYSERR_NOMEM, "There is not enough memory available for this task."},
    {MMSYSERR_NOTSUPPORTED, "This function is not supported."},
    {MMSYSERR_INVALFLAG, "An invalid flag was passed to a system function."},
    {MMSYSERR_INVALPARAM, "An invalid parameter was passed to a system function."},
    {WAVERR_BADFORMAT, "The specified format is not supported or cannot be translated."},
    {WAVERR_STILLPLAYING, "Cannot perform this operation while media data is still playing."},
    {WAVERR_UNPREPARED, "The wave header was not prepared."},
    {259, "The specified command has an unrecognized keyword."},
    {261, "The specified command is not recognized."},
    {263, "The specified device is not open or is not recognized by MCI."},
    {267, "No command was specified."},
    {274, "The device cannot carry out this command."},
    {275, "Cannot find the specified file. Make sure the path and filename are correct."},
    {282, "The specified parameter is out of range for the specified command."},
    {296, "The specified file cannot be played on the specified MCI device."},
};

const char *error_text(int code)
{
    for (size_t i = 0; i < sizeof errors / sizeof errors[0]; i++)
        if (errors[i].code == code)
            return errors[i].text;
    return NULL;
}

EXPORT int waveOutGetErrorText(int code, char *text, int size)
{
    const char *t = error_text(code);
    if (!t)
        return MMSYSERR_BADERRNUM;
    if (text && size > 0) {
        strncpy(text, t, size - 1);
        text[size - 1] = 0;
    }
    return MMSYSERR_NOERROR;
}

/* ---- devices ---- */

typedef struct {
    int used, in, handle;
    uint8_t fmt[64];
    int block, avg;
    int cbtype;
    intptr_t cb, inst;
    WAVEHDR *queue[MAX_QUEUE];
    int nq, offset, running, quit;
    int64_t position;
    pthread_t thread;
    wavout *out;
    uint8_t *input;
    int input_len, input_pos;
} device;

static device devices[MAX_DEVICES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t wake = PTHREAD_COND_INITIALIZER;
static uint32_t out_volume = 0xFFFFFFFF;

static device *find(int handle, int in)
{
    for (int i = 0; i < MAX_DEVICES; i++)
        if (devices[i].used && devices[i].handle == handle && devices[i].in == in)
            return &devices[i];
    return NULL;
}

int wave_device_of(int handle, int in)
{
    pthread_mutex_lock(&lock);
    device *d = find(handle, in);
    pthread_mutex_unlock(&lock);
    return d ? 0 : -1;
}

/* A device id (0 or WAVE_MAPPER) or, as Windows allows, the handle of an open device. */
static int valid_id(int id, int in)
{
    return id == 0 || id == WAVE_MAPPER || wave_device_of(id, in) == 0;
}

static void notify(device *d, int msg, WAVEHDR *h)
{
    if (d->cbtype == CALLBACK_FUNCTION && d->cb)
        ((wave_callback)d->cb)(d->handle, msg, d->inst, h, 0);
    else if (d->cbtype == CALLBACK_WINDOW && d->cb)
        post_message(d->cb, msg, d->handle, (intptr_t)h);
}

static void sleep_bytes(device *d, int n)
{
    int64_t ns = (int64_t)n * 1000000000 / d->avg;
    struct timespec ts = {ns / 1000000000, ns % 1000000000};
    nanosleep(&ts, NULL);
}

static WAVEHDR *pop(device *d)
{
    WAVEHDR *h = d->queue[0];
    memmove(d->queue, d->queue + 1, sizeof(WAVEHDR *) * --d->nq);
    d->offset = 0;
    h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    return h;
}

/* Plays (output) or fills (input) the head buffer in slices of 10 ms, in real time. */
static void *device_thread(void *arg)
{
    device *d = arg;
    int slice = d->avg / 100 / d->block * d->block;
    uint8_t silence = ((WAVEFORMATEX *)d->fmt)->wBitsPerSample == 8 ? 0x80 : 0;
    if (slice < d->block)
        slice = d->block;
    pthread_mutex_lock(&lock);
    while (!d->quit) {
        if (d->nq == 0 || !d->running) {
            struct timespec ts;
            clock_gettime(CLOCK_REALTIME, &ts);
            ts.tv_nsec += 10000000;
            if (ts.tv_nsec >= 1000000000) {
                ts.tv_sec++;
                ts.tv_nsec -= 1000000000;
            }
            pthread_cond_timedwait(&wake, &lock, &ts);
            continue;
        }
        WAVEHDR *h = d->queue[0];
        int n = h->dwBufferLength - d->offset < slice ? h->dwBufferLength - d->offset : slice;
        pthread_mutex_unlock(&lock);
        sleep_bytes(d, n);
        pthread_mutex_lock(&lock);
        if (d->nq == 0 || d->queue[0] != h || !d->running)
            continue;
        if (d->in) {
            for (int i = 0; i < n; i++)
                h->lpData[d->offset + i] = d->input_pos < d->input_len ? d->input[d->input_pos++] : silence;
            h->dwBytesRecorded = d->offset + n;
        } else {
            wavout_write(d->out, h->lpData + d->offset, n);
        }
        d->offset += n;
        d->position += n;
        if (d->offset >= h->dwBufferLength) {
            pop(d);
            pthread_mutex_unlock(&lock);
            notify(d, d->in ? WIM_DATA : WOM_DONE, h);
            pthread_mutex_lock(&lock);
        }
    }
    pthread_mutex_unlock(&lock);
    return NULL;
}

static void load_input(device *d)
{
    uint8_t *fmt, *data;
    int fmtlen, len;
    pcmfmt src, dst;
    const char *path = setting(WAVE_IN_FILE);
    if (!path || wav_read(path, &fmt, &fmtlen, &data, &len) != 0)
        return;
    if (pcm_parse(fmt, &src) == 0 && pcm_parse(d->fmt, &dst) == 0)
        d->input = pcm_convert(&src, data, len, &dst, &d->input_len);
    free(fmt);
    free(data);
}

static int wave_open(int in, int *phandle, int id, const void *fmt, intptr_t cb, intptr_t inst, int flags)
{
    static int next_handle = 0x100;
    pcmfmt pf;
    if (!valid_id(id, in))
        return MMSYSERR_BADDEVICEID;
    if (!fmt || pcm_parse(fmt, &pf) != 0)
        return WAVERR_BADFORMAT;
    if (flags & WAVE_FORMAT_QUERY)
        return MMSYSERR_NOERROR;
    pthread_mutex_lock(&lock);
    device *d = NULL;
    for (int i = 0; i < MAX_DEVICES && !d; i++)
        if (!devices[i].used)
            d = &devices[i];
    if (!d) {
        pthread_mutex_unlock(&lock);
        return MMSYSERR_ALLOCATED;
    }
    memset(d, 0, sizeof *d);
    d->used = 1;
    d->in = in;
    d->handle = next_handle++;
    memcpy(d->fmt, fmt, format_size(fmt) < 64 ? format_size(fmt) : 64);
    d->block = pf.block;
    d->avg = pf.rate * pf.block;
    d->cbtype = flags & CALLBACK_TYPEMASK;
    d->cb = cb;
    d->inst = inst;
    d->running = !in;
    if (in)
        load_input(d);
    else
        d->out = wavout_open(setting(WAVE_OUT_FILE), fmt, format_size(fmt));
    *phandle = d->handle;
    pthread_create(&d->thread, NULL, device_thread, d);
    pthread_mutex_unlock(&lock);
    notify(d, in ? WIM_OPEN : WOM_OPEN, NULL);
    return MMSYSERR_NOERROR;
}

static int wave_close(int handle, int in)
{
    pthread_mutex_lock(&lock);
    device *d = find(handle, in);
    if (!d) {
        pthread_mutex_unlock(&lock);
        return MMSYSERR_INVALHANDLE;
    }
    if (d->nq > 0) {
        pthread_mutex_unlock(&lock);
        return WAVERR_STILLPLAYING;
    }
    pthread_mutex_unlock(&lock);
    notify(d, in ? WIM_CLOSE : WOM_CLOSE, NULL);
    pthread_mutex_lock(&lock);
    d->quit = 1;
    pthread_cond_broadcast(&wake);
    pthread_mutex_unlock(&lock);
    if (pthread_equal(pthread_self(), d->thread))
        pthread_detach(d->thread);
    else
        pthread_join(d->thread, NULL);
    pthread_mutex_lock(&lock);
    wavout_close(d->out);
    free(d->input);
    d->used = 0;
    pthread_mutex_unlock(&lock);
    return MMSYSERR_NOERROR;
}

static int prepare(int handle, int in, WAVEHDR *h, int on)
{
    pthread_mutex_lock(&lock);
    int err = !find(handle, in) ? MMSYSERR_INVALHANDLE : !h ? MMSYSERR_INVALPARAM
              : (h->dwFlags & WHDR_INQUEUE) ? WAVERR_STILLPLAYING : MMSYSERR_NOERROR;
    if (!err)
        h->dwFlags = on ? h->dwFlags | WHDR_PREPARED : h->dwFlags & ~WHDR_PREPARED;
    pthread_mutex_unlock(&lock);
    return err;
}

static int enqueue(int handle, int in, WAVEHDR *h)
{
    pthread_mutex_lock(&lock);
    device *d = find(handle, in);
    int err = !d ? MMSYSERR_INVALHANDLE : !h ? MMSYSERR_INVALPARAM : !(h->dwFlags & WHDR_PREPARED) ? WAVERR_UNPREPARED
              : (h->dwFlags & WHDR_INQUEUE) || d->nq == MAX_QUEUE ? WAVERR_STILLPLAYING : MMSYSERR_NOERROR;
    if (!err) {
        h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
        if (in)
            h->dwBytesRecorded = 0;
        d->queue[d->nq++] = h;
        pthread_cond_broadcast(&wake);
    }
    pthread_mutex_unlock(&lock);
    return err;
}

static int set_running(int handle, int in, int running)
{
    pthread_mutex_lock(&lock);
    device *d = find(handle, in);
    if (d) {
        d->running = running;
        pthread_cond_broadcast(&wake);
    }
    pthread_mutex_unlock(&lock);
    return d ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE;
}

/* Returns the queued buffers (all, or only a partly filled input buffer) as done. */
static int give_back(int handle, int in, int all)
{
    WAVEHDR *done[MAX_QUEUE];
    int n = 0;
    pthread_mutex_lock(&lock);
    device *d = find(handle, in);
    if (!d) {
        pthread_mutex_unlock(&lock);
        return MMSYSERR_INVALHANDLE;
    }
    d->running = !in && d->running;
    if (all) {
        while (d->nq > 0)
            done[n++] = pop(d);
        d->position = 0;
    } else if (d->nq > 0 && d->offset > 0) {
        done[n++] = pop(d);
    }
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < n; i++)
        notify(d, in ? WIM_DATA : WOM_DONE, done[i]);
    return MMSYSERR_NOERROR;
}

static int get_position(int handle, int in, MMTIME *t)
{
    pthread_mutex_lock(&lock);
    device *d = find(handle, in);
    if (d) {
        if (t->wType == TIME_MS)
            t->value = (int32_t)(d->position * 1000 / d->avg);
        else if (t->wType == TIME_SAMPLES)
            t->value = (int32_t)(d->position / d->block);
        else {
            t->wType = TIME_BYTES;
            t->value = (int32_t)d->position;
        }
    }
    pthread_mutex_unlock(&lock);
    return d ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE;
}

EXPORT int waveOutGetNumDevs(void)
{
    return 1;
}

EXPORT int waveInGetNumDevs(void)
{
    return 1;
}

EXPORT int waveOutGetDevCaps(int id, WAVEOUTCAPS *caps, int size)
{
    if (!valid_id(id, 0))
        return MMSYSERR_BADDEVICEID;
    memset(caps, 0, sizeof *caps);
    strcpy(caps->szPname, "Wave Output (stand-in)");
    caps->vDriverVersion = 0x100;
    caps->dwFormats = 0xFFFFF;
    caps->wChannels = 2;
    caps->dwSupport = 0x4 | 0x8 | 0x20;
    return MMSYSERR_NOERROR;
}

EXPORT int waveInGetDevCaps(int id, WAVEINCAPS *caps, int size)
{
    if (!valid_id(id, 1))
        return MMSYSERR_BADDEVICEID;
    memset(caps, 0, sizeof *caps);
    strcpy(caps->szPname, "Wave Input (stand-in)");
    caps->vDriverVersion = 0x100;
    caps->dwFormats = 0xFFFFF;
    caps->wChannels = 2;
    return MMSYSERR_NOERROR;
}

EXPORT int waveOutOpen(int *phwo, int id, const void *fmt, intptr_t cb, intptr_t inst, int flags)
{
    return wave_open(0, phwo, id, fmt, cb, inst, flags);
}

EXPORT int waveInOpen(int *phwi, int id, const void *fmt, intptr_t cb, intptr_t inst, int flags)
{
    return wave_open(1, phwi, id, fmt, cb, inst, flags);
}

EXPORT int waveOutClose(int h) { return wave_close(h, 0); }
EXPORT int waveInClose(int h) { return wave_close(h, 1); }
EXPORT int waveOutPrepareHeader(int h, WAVEHDR *hdr, int size) { return prepare(h, 0, hdr, 1); }
EXPORT int waveInPrepareHeader(int h, WAVEHDR *hdr, int size) { return prepare(h, 1, hdr, 1); }
EXPORT int waveOutUnprepareHeader(int h, WAVEHDR *hdr, int size) { return prepare(h, 0, hdr, 0); }
EXPORT int waveInUnprepareHeader(int h, WAVEHDR *hdr, int size) { return prepare(h, 1, hdr, 0); }
EXPORT int waveOutWrite(int h, WAVEHDR *hdr, int size) { return enqueue(h, 0, hdr); }
EXPORT int waveInAddBuffer(int h, WAVEHDR *hdr, int size) { return enqueue(h, 1, hdr); }
EXPORT int waveOutPause(int h) { return set_running(h, 0, 0); }
EXPORT int waveOutRestart(int h) { return set_running(h, 0, 1); }
EXPORT int waveInStart(int h) { return set_running(h, 1, 1); }
EXPORT int waveInStop(int h) { return give_back(h, 1, 0); }
EXPORT int waveOutReset(int h) { return give_back(h, 0, 1); }
EXPORT int waveInReset(int h) { return give_back(h, 1, 1); }
EXPORT int waveOutGetPosition(int h, MMTIME *t, int size) { return get_position(h, 0, t); }
EXPORT int waveInGetPosition(int h, MMTIME *t, int size) { return get_position(h, 1, t); }

EXPORT int waveOutSetVolume(int id, uint32_t volume)
{
    if (!valid_id(id, 0))
        return MMSYSERR_INVALHANDLE;
    out_volume = volume;
    return MMSYSERR_NOERROR;
}

EXPORT int waveOutGetVolume(int id, uint32_t *volume)
{
    if (!valid_id(id, 0))
        return MMSYSERR_INVALHANDLE;
    *volume = out_volume;
    return MMSYSERR_NOERROR;
}

/* ---- mmio IO procedures ---- */

#define MMIO_TOUPPER 0x10
#define MMIO_INSTALLPROC 0x10000
#define MMIO_REMOVEPROC 0x20000
#define MMIO_FINDPROC 0x40000

/* Installed procedures, the newest last: a search finds the newest first. */
static struct {
    uint32_t fcc;
    void *proc;
} io_procs[16];
static int n_io_procs;

EXPORT uint32_t mmioStringToFOURCC(const char *sz, unsigned flags)
{
    uint8_t c[4] = {' ', ' ', ' ', ' '};
    for (int i = 0; i < 4 && sz && sz[i]; i++)
        c[i] = flags & MMIO_TOUPPER ? toupper((unsigned char)sz[i]) : sz[i];
    return c[0] | c[1] << 8 | c[2] << 16 | (uint32_t)c[3] << 24;
}

EXPORT void *mmioInstallIOProc(uint32_t fcc, void *proc, int flags)
{
    void *result = NULL;
    pthread_mutex_lock(&lock);
    if (flags & MMIO_INSTALLPROC) {
        if (proc && n_io_procs < 16) {
            io_procs[n_io_procs].fcc = fcc;
            result = io_procs[n_io_procs++].proc = proc;
        }
    } else {
        for (int i = n_io_procs - 1; i >= 0 && !result; i--) {
            if (io_procs[i].fcc != fcc || (proc && proc != io_procs[i].proc))
                continue;
            result = io_procs[i].proc;
            if (flags & MMIO_REMOVEPROC)
                memmove(io_procs + i, io_procs + i + 1, sizeof io_procs[0] * (--n_io_procs - i));
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}
