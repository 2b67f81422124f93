/*
 * Part of the stand-in for Winmm.dll (see winmm.c): MCI's command strings for the wave-audio
 * device. `play "<file>"` opens a WAV or MP3 file (decoded with mpg123) under its own name, and
 * the other commands address it by that name. Playing advances in real time at the file's own
 * rate and writes the samples to the output file of the waveOut stand-in (DALRETRO_WAVE_OUT_FILE).
 */
#include "stubs.h"
#include <ctype.h>
#include <stdarg.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

#define MCIERR_UNRECOGNIZED_KEYWORD 259
#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_MISSING_COMMAND_STRING 267
#define MCIERR_UNSUPPORTED_FUNCTION 274
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_OUTOFRANGE 282
#define MCIERR_INVALID_FILE 296
#define MAX_TOKENS 16

typedef struct {
    int used;
    char alias[1024];
    WAVEFORMATEX fmt;
    uint8_t *data;
    int len, pos, end;
    int playing, paused;
    int volume, left, right, speed;
    pthread_t thread;
    int has_thread;
    wavout *out;
} mci_device;

static mci_device mci[16];
static pthread_mutex_t mci_lock = PTHREAD_MUTEX_INITIALIZER;

static void *play_thread(void *arg)
{
    mci_device *d = arg;
    int slice = d->fmt.nAvgBytesPerSec / 100 / d->fmt.nBlockAlign * d->fmt.nBlockAlign;
    struct timespec ts = {0, 10000000};
    pthread_mutex_lock(&mci_lock);
    while (d->playing && d->pos < d->end) {
        int n = d->end - d->pos < slice ? d->end - d->pos : slice;
        pthread_mutex_unlock(&mci_lock);
        nanosleep(&ts, NULL);
        pthread_mutex_lock(&mci_lock);
        if (!d->playing)
            break;
        wavout_write(d->out, d->data + d->pos, n);
        d->pos += n;
    }
    if (d->pos >= d->end)
        d->playing = 0;
    pthread_mutex_unlock(&mci_lock);
    return NULL;
}

static int is_playing(mci_device *d)
{
    pthread_mutex_lock(&mci_lock);
    int playing = d->playing;
    pthread_mutex_unlock(&mci_lock);
    return playing;
}

/* Stops the playing thread; called without the lock. */
static void halt(mci_device *d)
{
    pthread_mutex_lock(&mci_lock);
    d->playing = 0;
    pthread_mutex_unlock(&mci_lock);
    if (d->has_thread) {
        pthread_join(d->thread, NULL);
        d->has_thread = 0;
    }
}

/* The whole frames that play in the given milliseconds, in bytes. */
static int bytes(mci_device *d, int ms)
{
    return (int)((int64_t)ms * d->fmt.nAvgBytesPerSec / 1000) / d->fmt.nBlockAlign * d->fmt.nBlockAlign;
}

/* Plays from a position in ms (the current one if negative) to an end in bytes (the file's if negative). */
static void start(mci_device *d, int from, int end)
{
    halt(d);
    if (from >= 0)
        d->pos = bytes(d, from);
    d->end = end >= 0 && end < d->len ? end : d->len;
    if (d->pos >= d->end)
        d->pos = 0;
    d->playing = 1;
    d->paused = 0;
    d->has_thread = pthread_create(&d->thread, NULL, play_thread, d) == 0;
}

static void close_device(mci_device *d)
{
    halt(d);
    wavout_close(d->out);
    free(d->data);
    d->used = 0;
}

static mci_device *find_device(const char *name)
{
    for (int i = 0; i < 16; i++)
        if (mci[i].used && strcasecmp(mci[i].alias, name) == 0)
            return &mci[i];
    return NULL;
}

static int open_file(const char *path, mci_device **out)
{
    uint8_t *fmt = NULL, *data = NULL;
    int fmtlen = 0, len = 0;
    FILE *f = fopen(path, "rb");
    if (!f)
        return MCIERR_FILE_NOT_FOUND;
    fclose(f);
    mci_device *d = NULL;
    for (int i = 0; i < 16 && !d; i++)
        if (!mci[i].used)
            d = &mci[i];
    if (!d)
        return MCIERR_UNSUPPORTED_FUNCTION;
    memset(d, 0, sizeof *d);
    pcmfmt pf;
    if (wav_read(path, &fmt, &fmtlen, &data, &len) == 0) {
        if (pcm_parse(fmt, &pf) != 0) {
            free(fmt);
            free(data);
            return MCIERR_INVALID_FILE;
        }
        memcpy(&d->fmt, fmt, 16);
        free(fmt);
    } else if (mp3_read(path, &d->fmt, &data, &len) != 0 || len == 0) {
        free(data);
        return MCIERR_INVALID_FILE;
    }
    d->used = 1;
    snprintf(d->alias, sizeof d->alias, "%s", path);
    d->data = data;
    d->len = d->end = len / d->fmt.nBlockAlign * d->fmt.nBlockAlign;
    d->volume = d->left = d->right = d->speed = 1000;
    d->fmt.cbSize = 0;
    d->out = wavout_open(setting(WAVE_OUT_FILE), &d->fmt, 16);
    *out = d;
    return 0;
}

/* Splits a command into words; a quoted word loses its quotes. */
static int tokenize(const char *cmd, char *buf, char **tok)
{
    int n = 0;
    while (*cmd && n < MAX_TOKENS) {
        while (isspace((unsigned char)*cmd))
            cmd++;
        if (!*cmd)
            break;
        tok[n++] = buf;
        if (*cmd == '"') {
            for (cmd++; *cmd && *cmd != '"'; cmd++)
                *buf++ = *cmd;
            if (*cmd)
                cmd++;
        } else {
            while (*cmd && !isspace((unsigned char)*cmd))
                *buf++ = *cmd++;
        }
        *buf++ = 0;
    }
    return n;
}

static int is(const char *a, const char *b)
{
    return a && strcasecmp(a, b) == 0;
}

static int number(const char *s, int *v)
{
    char *end;
    if (!s)
        return 0;
    *v = (int)strtol(s, &end, 10);
    return *end == 0 && end != s;
}

static void answer(char *ret, int size, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    if (ret && size > 0)
        vsnprintf(ret, size, fmt, ap);
    va_end(ap);
}

static int ms(mci_device *d, int bytes)
{
    return (int)((int64_t)bytes * 1000 / d->fmt.nAvgBytesPerSec);
}

static int status(mci_device *d, char **tok, int n, char *ret, int size)
{
    int *v = NULL;
    if (n >= 1 && is(tok[0], "mode"))
        answer(ret, size, "%s", is_playing(d) ? "playing" : d->paused ? "paused" : "stopped");
    else if (n >= 1 && is(tok[0], "position"))
        answer(ret, size, "%d", ms(d, d->pos));
    else if (n >= 1 && is(tok[0], "length"))
        answer(ret, size, "%d", ms(d, d->len));
    else if (n >= 1 && is(tok[0], "devicename"))
        answer(ret, size, "%s", d->alias);
    else if (n >= 1 && is(tok[0], "volume"))
        v = &d->volume;
    else if (n >= 2 && is(tok[0], "left") && is(tok[1], "volume"))
        v = &d->left;
    else if (n >= 2 && is(tok[0], "right") && is(tok[1], "volume"))
        v = &d->right;
    else if (n >= 1 && is(tok[0], "speed"))
        v = &d->speed;
    else
        return MCIERR_UNRECOGNIZED_KEYWORD;
    if (v)
        answer(ret, size, "%d", *v);
    return 0;
}

static int set(mci_device *d, char **tok, int n)
{
    int value, *v = NULL, at = 1;
    if (n >= 3 && is(tok[0], "time") && is(tok[1], "format"))
        return is(tok[2], "ms") || is(tok[2], "milliseconds") ? 0 : MCIERR_UNSUPPORTED_FUNCTION;
    if (n >= 1 && is(tok[0], "volume"))
        v = &d->volume;
    else if (n >= 2 && is(tok[0], "left") && is(tok[1], "volume"))
        v = &d->left, at = 2;
    else if (n >= 2 && is(tok[0], "right") && is(tok[1], "volume"))
        v = &d->right, at = 2;
    else if (n >= 1 && is(tok[0], "speed"))
        v = &d->speed;
    else if (!(n >= 1 && is(tok[0], "position")))
        return MCIERR_UNRECOGNIZED_KEYWORD;
    if (!number(at < n ? tok[at] : NULL, &value) || value < 0)
        return MCIERR_OUTOFRANGE;
    if (v) {
        *v = value;
    } else {
        if (value > ms(d, d->len))
            return MCIERR_OUTOFRANGE;
        halt(d);
        d->pos = bytes(d, value);
    }
    return 0;
}

static int play(mci_device *d, char **tok, int n)
{
    int from = -1, to = -1, wait = 0;
    for (int i = 0; i < n; i++) {
        if (is(tok[i], "from") && number(i + 1 < n ? tok[i + 1] : NULL, &from))
            i++;
        else if (is(tok[i], "to") && number(i + 1 < n ? tok[i + 1] : NULL, &to))
            i++;
        else if (is(tok[i], "wait"))
            wait = 1;
        else if (!is(tok[i], "notify"))
            return MCIERR_UNRECOGNIZED_KEYWORD;
    }
    if (from > ms(d, d->len))
        return MCIERR_OUTOFRANGE;
    if (!is_playing(d) || from >= 0 || to >= 0)
        start(d, from, to >= 0 ? bytes(d, to) : -1);
    while (wait && is_playing(d))
        usleep(5000);
    return 0;
}

static int command(const char *cmd, char *ret, int size)
{
    char buf[4096], *tok[MAX_TOKENS];
    if (!cmd || strlen(cmd) >= sizeof buf)
        return MCIERR_MISSING_COMMAND_STRING;
    int n = tokenize(cmd, buf, tok);
    if (n == 0)
        return MCIERR_MISSING_COMMAND_STRING;
    const char *verb = tok[0];
    if (!is(verb, "play") && !is(verb, "pause") && !is(verb, "resume") && !is(verb, "stop") && !is(verb, "close") &&
        !is(verb, "status") && !is(verb, "set") && !is(verb, "record"))
        return MCIERR_UNRECOGNIZED_COMMAND;
    if (n < 2)
        return MCIERR_INVALID_DEVICE_NAME;
    if (is(verb, "close") && is(tok[1], "all")) {
        for (int i = 0; i < 16; i++)
            if (mci[i].used)
                close_device(&mci[i]);
        return 0;
    }
    mci_device *d = find_device(tok[1]);
    if (!d && is(verb, "play")) {
        int err = open_file(tok[1], &d);
        if (err)
            return err;
    }
    if (!d)
        return MCIERR_INVALID_DEVICE_NAME;
    char **rest = tok + 2;
    int nrest = n - 2;
    if (nrest > 0 && is(rest[nrest - 1], "wait") && !is(verb, "play"))
        nrest--;
    if (is(verb, "play"))
        return play(d, rest, nrest);
    if (is(verb, "status"))
        return status(d, rest, nrest, ret, size);
    if (is(verb, "set"))
        return set(d, rest, nrest);
    if (is(verb, "record"))
        return MCIERR_UNSUPPORTED_FUNCTION;
    if (nrest > 0)
        return MCIERR_UNRECOGNIZED_KEYWORD;
    if (is(verb, "close")) {
        close_device(d);
    } else if (is(verb, "resume")) {
        if (d->paused)
            start(d, -1, d->end);
    } else {
        int playing = is_playing(d);
        halt(d);
        d->paused = is(verb, "pause") && playing;
        if (is(verb, "stop"))
            d->paused = 0;
    }
    return 0;
}

EXPORT int mciSendString(const char *cmd, char *ret, int size, intptr_t callback)
{
    static pthread_mutex_t commands = PTHREAD_MUTEX_INITIALIZER;
    if (ret && size > 0)
        *ret = 0;
    pthread_mutex_lock(&commands);
    int err = command(cmd, ret, size);
    pthread_mutex_unlock(&commands);
    return err;
}

EXPORT int mciGetErrorString(int code, char *text, int size)
{
    const char *t = error_text(code);
    if (text && size > 0) {
        snprintf(text, size, "%s", t ? t : "");
    }
    return t != NULL;
}
