/*
 * Part of the stand-ins for Windows' multimedia DLLs (see stubs.h): PCM sample conversion and
 * WAV file reading and writing, shared by the ACM stand-in and the device stand-ins.
 */
#include "stubs.h"
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <mpg123.h>

static const uint8_t subtype_pcm[16] = {1, 0, 0, 0, 0, 0, 0x10, 0, 0x80, 0, 0, 0xaa, 0, 0x38, 0x9b, 0x71};
static const uint8_t subtype_float[16] = {3, 0, 0, 0, 0, 0, 0x10, 0, 0x80, 0, 0, 0xaa, 0, 0x38, 0x9b, 0x71};

int pcm_parse(const void *p, pcmfmt *f)
{
    const WAVEFORMATEX *w = p;
    int tag = w->wFormatTag;
    if (tag == WAVE_FORMAT_EXTENSIBLE) {
        const WAVEFORMATEXTENSIBLE *e = p;
        if (memcmp(e->SubFormat, subtype_pcm, 16) == 0)
            tag = WAVE_FORMAT_PCM;
        else if (memcmp(e->SubFormat, subtype_float, 16) == 0)
            tag = WAVE_FORMAT_IEEE_FLOAT;
    }
    if (tag != WAVE_FORMAT_PCM && tag != WAVE_FORMAT_IEEE_FLOAT)
        return -1;
    f->is_float = tag == WAVE_FORMAT_IEEE_FLOAT;
    f->channels = w->nChannels;
    f->rate = w->nSamplesPerSec;
    f->bits = w->wBitsPerSample;
    f->block = w->nBlockAlign;
    if (f->channels < 1 || f->rate < 1 || f->block != f->channels * f->bits / 8)
        return -1;
    if (f->is_float ? f->bits != 32 : (f->bits != 8 && f->bits != 16 && f->bits != 24 && f->bits != 32))
        return -1;
    return 0;
}

int format_size(const void *p)
{
    const WAVEFORMATEX *w = p;
    return w->wFormatTag == WAVE_FORMAT_PCM ? 16 : 18 + (uint16_t)w->cbSize;
}

void pcm_decode(const pcmfmt *f, const uint8_t *in, int frames, float *out)
{
    int n = frames * f->channels;
    for (int i = 0; i < n; i++) {
        const uint8_t *s = in + i * (f->bits / 8);
        if (f->is_float) {
            memcpy(&out[i], s, 4);
        } else if (f->bits == 8) {
            out[i] = (s[0] - 128) / 128.0f;
        } else if (f->bits == 16) {
            out[i] = (int16_t)(s[0] | s[1] << 8) / 32768.0f;
        } else if (f->bits == 24) {
            int32_t v = (int32_t)((uint32_t)s[0] << 8 | (uint32_t)s[1] << 16 | (uint32_t)s[2] << 24);
            out[i] = (float)(v / 2147483648.0);
        } else {
            int32_t v;
            memcpy(&v, s, 4);
            out[i] = (float)(v / 2147483648.0);
        }
    }
}

static long clip(double v, long lo, long hi)
{
    v = floor(v + 0.5);
    return v < lo ? lo : v > hi ? hi : (long)v;
}

void pcm_encode(const pcmfmt *f, const float *in, int frames, uint8_t *out)
{
    int n = frames * f->channels;
    for (int i = 0; i < n; i++) {
        uint8_t *d = out + i * (f->bits / 8);
        if (f->is_float) {
            memcpy(d, &in[i], 4);
        } else if (f->bits == 8) {
            d[0] = (uint8_t)(clip(in[i] * 128.0, -128, 127) + 128);
        } else if (f->bits == 16) {
            long v = clip(in[i] * 32768.0, -32768, 32767);
            d[0] = v & 0xff;
            d[1] = (v >> 8) & 0xff;
        } else if (f->bits == 24) {
            long v = clip(in[i] * 8388608.0, -8388608, 8388607);
            d[0] = v & 0xff;
            d[1] = (v >> 8) & 0xff;
            d[2] = (v >> 16) & 0xff;
        } else {
            int32_t v = (int32_t)clip(in[i] * 2147483648.0, INT32_MIN, INT32_MAX);
            memcpy(d, &v, 4);
        }
    }
}

void pcm_remix(const float *in, int frames, int sch, float *out, int dch)
{
    for (int i = 0; i < frames; i++) {
        const float *s = in + (size_t)i * sch;
        float *d = out + (size_t)i * dch;
        if (dch == 1 && sch > 1) {
            float sum = 0;
            for (int c = 0; c < sch; c++)
                sum += s[c];
            d[0] = sum / sch;
        } else {
            for (int c = 0; c < dch; c++)
                d[c] = s[c % sch];
        }
    }
}

int pcm_interpolate(const float *in, int frames, int ch, double *pos, double step, int end, float *out, int maxout)
{
    int n = 0;
    while (n < maxout && (*pos + 1 < frames || (end && *pos < frames))) {
        int k = (int)*pos;
        double t = *pos - k;
        for (int c = 0; c < ch; c++) {
            float x0 = in[(size_t)k * ch + c];
            float x1 = k + 1 < frames ? in[(size_t)(k + 1) * ch + c] : x0;
            out[(size_t)n * ch + c] = (float)(x0 + (x1 - x0) * t);
        }
        n++;
        *pos += step;
    }
    return n;
}

uint8_t *pcm_convert(const pcmfmt *src, const uint8_t *in, int len, const pcmfmt *dst, int *outlen)
{
    int frames = len / src->block;
    double pos = 0;
    float *a = malloc(sizeof(float) * ((size_t)frames * src->channels + 1));
    float *b = malloc(sizeof(float) * ((size_t)frames * dst->channels + 1));
    pcm_decode(src, in, frames, a);
    pcm_remix(a, frames, src->channels, b, dst->channels);
    int outframes = (int)((int64_t)frames * dst->rate / src->rate);
    float *c = malloc(sizeof(float) * ((size_t)outframes * dst->channels + 1));
    outframes = pcm_interpolate(b, frames, dst->channels, &pos, (double)src->rate / dst->rate, 1, c, outframes);
    *outlen = outframes * dst->block;
    uint8_t *out = malloc(*outlen + 1);
    pcm_encode(dst, c, outframes, out);
    free(a);
    free(b);
    free(c);
    return out;
}

static uint32_t le32(const uint8_t *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

int wav_read(const char *path, uint8_t **fmt, int *fmtlen, uint8_t **data, int *datalen)
{
    FILE *f = fopen(path, "rb");
    uint8_t h[12], c[8];
    *fmt = *data = NULL;
    if (!f)
        return -1;
    if (fread(h, 1, 12, f) != 12 || memcmp(h, "RIFF", 4) || memcmp(h + 8, "WAVE", 4)) {
        fclose(f);
        return -1;
    }
    while (fread(c, 1, 8, f) == 8) {
        uint32_t size = le32(c + 4);
        uint8_t **dest = !memcmp(c, "fmt ", 4) ? fmt : !memcmp(c, "data", 4) ? data : NULL;
        if (dest && !*dest) {
            *dest = malloc(size + 1);
            size = fread(*dest, 1, size, f);
            if (dest == fmt)
                *fmtlen = size;
            else
                *datalen = size;
        } else if (fseek(f, size, SEEK_CUR)) {
            break;
        }
        if (size & 1)
            fseek(f, 1, SEEK_CUR);
    }
    fclose(f);
    if (*fmt && *data && *fmtlen >= 16)
        return 0;
    free(*fmt);
    free(*data);
    return -1;
}

int mp3_read(const char *path, WAVEFORMATEX *fmt, uint8_t **data, int *datalen)
{
    int err;
    long rate;
    int channels, enc;
    mpg123_init();
    mpg123_handle *mh = mpg123_new(NULL, &err);
    if (!mh)
        return -1;
    mpg123_param(mh, MPG123_ADD_FLAGS, MPG123_QUIET, 0);
    if (mpg123_open(mh, path) != MPG123_OK || mpg123_getformat(mh, &rate, &channels, &enc) != MPG123_OK) {
        mpg123_delete(mh);
        return -1;
    }
    mpg123_format_none(mh);
    mpg123_format(mh, rate, channels, MPG123_ENC_SIGNED_16);
    size_t cap = 1 << 16, len = 0, done;
    uint8_t *buf = malloc(cap);
    for (;;) {
        if (cap - len < 16384)
            buf = realloc(buf, cap *= 2);
        err = mpg123_read(mh, buf + len, cap - len, &done);
        len += done;
        if (err != MPG123_OK && err != MPG123_NEW_FORMAT && done == 0)
            break;
    }
    mpg123_close(mh);
    mpg123_delete(mh);
    fmt->wFormatTag = WAVE_FORMAT_PCM;
    fmt->nChannels = channels;
    fmt->nSamplesPerSec = rate;
    fmt->wBitsPerSample = 16;
    fmt->nBlockAlign = channels * 2;
    fmt->nAvgBytesPerSec = rate * channels * 2;
    fmt->cbSize = 0;
    *data = buf;
    *datalen = (int)len;
    return 0;
}

struct wavout {
    FILE *f;
    long data_size_at;
    uint32_t len;
};

static void put32(FILE *f, uint32_t v)
{
    uint8_t b[4] = {v & 0xff, (v >> 8) & 0xff, (v >> 16) & 0xff, v >> 24};
    fwrite(b, 1, 4, f);
}

static void wavout_sizes(wavout *w)
{
    fseek(w->f, 4, SEEK_SET);
    put32(w->f, (uint32_t)(w->data_size_at + 4 - 8 + w->len));
    fseek(w->f, w->data_size_at, SEEK_SET);
    put32(w->f, w->len);
    fseek(w->f, 0, SEEK_END);
    fflush(w->f);
}

wavout *wavout_open(const char *path, const void *fmt, int fmtlen)
{
    FILE *f = path && *path ? fopen(path, "wb") : NULL;
    if (!f)
        return NULL;
    wavout *w = calloc(1, sizeof *w);
    w->f = f;
    fwrite("RIFF\0\0\0\0WAVEfmt ", 1, 16, f);
    put32(f, fmtlen + (fmtlen & 1));
    fwrite(fmt, 1, fmtlen, f);
    if (fmtlen & 1)
        fputc(0, f);
    fwrite("data", 1, 4, f);
    w->data_size_at = ftell(f);
    put32(f, 0);
    wavout_sizes(w);
    return w;
}

void wavout_write(wavout *w, const void *data, int len)
{
    if (!w || len <= 0)
        return;
    fwrite(data, 1, len, w->f);
    w->len += len;
    wavout_sizes(w);
}

void wavout_close(wavout *w)
{
    if (!w)
        return;
    fclose(w->f);
    free(w);
}
