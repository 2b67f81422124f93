/*
 * Stand-in for Windows' Audio Compression Manager (msacm32.dll), for machines that lack it.
 * Two drivers: a PCM converter (rates, channel counts, 8/16/24/32-bit and float samples) and an
 * MPEG Layer-3 codec that hands encoding to LAME (libmp3lame) and decoding to libmpg123.
 * Only the functions that the library's AcmInterop declares are provided.
 */
#include "stubs.h"
#include <lame/lame.h>
#include <math.h>
#include <mpg123.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    int32_t cbStruct, fccType, fccComp;
    int16_t wMid, wPid;
    int32_t vdwACM, vdwDriver, fdwSupport, cFormatTags, cFilterTags;
    void *hicon;
    char szShortName[32], szLongName[128], szCopyright[80], szLicensing[128], szFeatures[512];
} ACMDRIVERDETAILS;

typedef struct {
    int32_t cbStruct, dwFormatTagIndex, dwFormatTag, cbFormatSize, fdwSupport, cStandardFormats;
    char szFormatTag[48];
} ACMFORMATTAGDETAILS;

typedef struct {
    int32_t cbStruct, dwFormatIndex, dwFormatTag, fdwSupport;
    void *pwfx;
    int32_t cbwfx;
    char szFormat[128];
} ACMFORMATDETAILS;

typedef struct {
    int32_t cbStruct, fdwStyle;
    void *hwndOwner, *pwfx;
    int32_t cbwfx;
    const char *pszTitle;
    char szFormatTag[48], szFormat[128];
    char *pszName;
    int32_t cchName, fdwEnum;
    void *pwfxEnum, *hInstance;
    const char *pszTemplateName;
    intptr_t lCustData;
    void *pfnHook;
} ACMFORMATCHOOSE;

typedef struct {
    int32_t cbStruct, fdwStatus;
    intptr_t dwUser;
    uint8_t *pbSrc;
    int32_t cbSrcLength, cbSrcLengthUsed;
    intptr_t dwSrcUser;
    uint8_t *pbDst;
    int32_t cbDstLength, cbDstLengthUsed;
    intptr_t dwDstUser;
    int32_t dwReservedDriver[10];
} ACMSTREAMHEADER;

typedef int (*driver_enum_cb)(int hadid, intptr_t inst, int support);
typedef int (*format_tag_enum_cb)(int hadid, ACMFORMATTAGDETAILS *d, intptr_t inst, int support);
typedef int (*format_enum_cb)(int hadid, ACMFORMATDETAILS *d, intptr_t inst, int support);

#define ACM_METRIC_MAX_SIZE_FORMAT 50
#define ACM_FORMATENUMF_WFORMATTAG 0x10000
#define ACM_FORMATENUMF_NCHANNELS 0x20000
#define ACM_FORMATENUMF_NSAMPLESPERSEC 0x40000
#define ACM_FORMATENUMF_WBITSPERSAMPLE 0x80000
#define ACM_FORMATENUMF_CONVERT 0x100000
#define ACM_FORMATENUMF_INPUT 0x800000
#define ACM_FORMATSUGGESTF_WFORMATTAG 0x10000
#define ACM_FORMATSUGGESTF_NCHANNELS 0x20000
#define ACM_FORMATSUGGESTF_NSAMPLESPERSEC 0x40000
#define ACM_FORMATSUGGESTF_WBITSPERSAMPLE 0x80000
#define ACM_STREAMOPENF_QUERY 1
#define ACM_STREAMSIZEF_SOURCE 0
#define ACM_STREAMCONVERTF_BLOCKALIGN 4
#define ACM_STREAMCONVERTF_START 0x10
#define ACM_STREAMCONVERTF_END 0x20
#define ACMSTREAMHEADER_STATUSF_DONE 0x10000
#define ACMSTREAMHEADER_STATUSF_PREPARED 0x20000
#define ACMDRIVERDETAILS_SUPPORTF_CODEC 1
#define ACMDRIVERDETAILS_SUPPORTF_CONVERTER 2

enum { DRIVER_PCM = 1, DRIVER_MP3 = 2, DRIVER_COUNT = 2 };

static const int pcm_rates[] = {8000, 11025, 22050, 44100, 48000};
static const int mp3_rates[] = {8000, 11025, 12000, 16000, 22050, 24000, 32000, 44100, 48000};
static const int mpeg1_kbps[] = {32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320};
static const int mpeg2_kbps[] = {8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160};
#define N(a) ((int)(sizeof(a) / sizeof((a)[0])))
#define PCM_FORMATS (N(pcm_rates) * 2 * 2)
#define MP3_FORMATS (N(mp3_rates) * 2 * 14)

static int driver_tag(int driver)
{
    return driver == DRIVER_PCM ? WAVE_FORMAT_PCM : WAVE_FORMAT_MPEGLAYER3;
}

static int is_mpeg1(int rate)
{
    return rate >= 32000;
}

static void make_pcm(WAVEFORMATEX *w, int channels, int rate, int bits)
{
    w->wFormatTag = WAVE_FORMAT_PCM;
    w->nChannels = channels;
    w->nSamplesPerSec = rate;
    w->wBitsPerSample = bits;
    w->nBlockAlign = channels * bits / 8;
    w->nAvgBytesPerSec = rate * w->nBlockAlign;
    w->cbSize = 0;
}

static void make_mp3(MPEGLAYER3WAVEFORMAT *m, int channels, int rate, int kbps)
{
    m->wfx.wFormatTag = WAVE_FORMAT_MPEGLAYER3;
    m->wfx.nChannels = channels;
    m->wfx.nSamplesPerSec = rate;
    m->wfx.nAvgBytesPerSec = kbps * 125;
    m->wfx.nBlockAlign = 1;
    m->wfx.wBitsPerSample = 0;
    m->wfx.cbSize = 12;
    m->wID = 1;
    m->fdwFlags = 2;
    m->nBlockSize = (is_mpeg1(rate) ? 144000 : 72000) * kbps / rate;
    m->nFramesPerBlock = 1;
    m->nCodecDelay = 0;
}

/* The index-th standard format of a driver, in a buffer of at least 40 bytes. */
static void standard_format(int driver, int index, void *out)
{
    if (driver == DRIVER_PCM) {
        int channels = index % 2 + 1, bits = (index / 2) % 2 ? 16 : 8;
        make_pcm(out, channels, pcm_rates[index / 4], bits);
    } else {
        int rate = mp3_rates[index / 28], channels = (index / 14) % 2 + 1;
        make_mp3(out, channels, rate, (is_mpeg1(rate) ? mpeg1_kbps : mpeg2_kbps)[index % 14]);
    }
}

static int standard_count(int driver)
{
    return driver == DRIVER_PCM ? PCM_FORMATS : MP3_FORMATS;
}

static const char *channel_name(int channels, char *buf)
{
    if (channels == 1)
        return "Mono";
    if (channels == 2)
        return "Stereo";
    sprintf(buf, "%d Channels", channels);
    return buf;
}

static void format_name(const void *p, char *name)
{
    const WAVEFORMATEX *w = p;
    char ch[32];
    int rate = w->nSamplesPerSec;
    pcmfmt f;
    if (w->wFormatTag == WAVE_FORMAT_MPEGLAYER3)
        sprintf(name, "%d kBit/s, %d.%03d kHz, %s", w->nAvgBytesPerSec / 125, rate / 1000, rate % 1000,
                channel_name(w->nChannels, ch));
    else if (pcm_parse(p, &f) == 0)
        sprintf(name, "%d.%03d kHz, %d Bit%s, %s", rate / 1000, rate % 1000, f.bits, f.is_float ? " Float" : "",
                channel_name(f.channels, ch));
    else
        sprintf(name, "Format %d", (uint16_t)w->wFormatTag);
}

static const char *tag_name(int tag)
{
    return tag == WAVE_FORMAT_PCM ? "PCM" : tag == WAVE_FORMAT_MPEGLAYER3 ? "MPEG Layer-3" : NULL;
}

/* Whether a stream can convert src to dst, and which driver does it (0: none). */
static int converter_for(const void *src, const void *dst)
{
    const WAVEFORMATEX *s = src, *d = dst;
    pcmfmt ps, pd;
    int spcm = pcm_parse(src, &ps) == 0, dpcm = pcm_parse(dst, &pd) == 0;
    if (spcm && dpcm)
        return DRIVER_PCM;
    if (s->nChannels != d->nChannels || s->nSamplesPerSec != d->nSamplesPerSec || s->nChannels > 2)
        return 0;
    if (spcm && !ps.is_float && ps.bits == 16 && d->wFormatTag == WAVE_FORMAT_MPEGLAYER3)
        return DRIVER_MP3;
    if (dpcm && !pd.is_float && pd.bits == 16 && s->wFormatTag == WAVE_FORMAT_MPEGLAYER3)
        return DRIVER_MP3;
    return 0;
}

EXPORT int acmMetrics(void *hao, int metric, int *value)
{
    if (metric != ACM_METRIC_MAX_SIZE_FORMAT)
        return MMSYSERR_NOTSUPPORTED;
    *value = sizeof(WAVEFORMATEXTENSIBLE);
    return MMSYSERR_NOERROR;
}

static int driver_support(int driver)
{
    return driver == DRIVER_PCM ? ACMDRIVERDETAILS_SUPPORTF_CONVERTER : ACMDRIVERDETAILS_SUPPORTF_CODEC;
}

EXPORT int acmDriverEnum(driver_enum_cb cb, intptr_t inst, int flags)
{
    for (int d = 1; d <= DRIVER_COUNT; d++)
        if (!cb(d, inst, driver_support(d)))
            break;
    return MMSYSERR_NOERROR;
}

EXPORT int acmDriverDetails(int hadid, ACMDRIVERDETAILS *d, unsigned flags)
{
    if (hadid < 1 || hadid > DRIVER_COUNT)
        return MMSYSERR_INVALHANDLE;
    int size = d->cbStruct;
    memset(d, 0, sizeof *d);
    d->cbStruct = size;
    d->fccType = 0x63647561; /* 'audc' */
    d->vdwACM = 0x03320000;
    d->vdwDriver = 0x01000000;
    d->fdwSupport = driver_support(hadid);
    d->cFormatTags = 1;
    if (hadid == DRIVER_PCM) {
        strcpy(d->szShortName, "PCM Converter");
        strcpy(d->szLongName, "PCM sample rate, channel and sample size converter");
    } else {
        strcpy(d->szShortName, "MPEG Layer-3 Codec");
        strcpy(d->szLongName, "MPEG Layer-3 encoder (LAME) and decoder (mpg123)");
    }
    strcpy(d->szCopyright, "Stand-in driver");
    return MMSYSERR_NOERROR;
}

static void fill_tag(int driver, ACMFORMATTAGDETAILS *t)
{
    t->dwFormatTagIndex = 0;
    t->dwFormatTag = driver_tag(driver);
    t->cbFormatSize = driver == DRIVER_PCM ? 16 : sizeof(MPEGLAYER3WAVEFORMAT);
    t->fdwSupport = driver_support(driver);
    t->cStandardFormats = standard_count(driver);
    strcpy(t->szFormatTag, tag_name(t->dwFormatTag));
}

static int driver_valid(int had)
{
    return had == 0 || (had >= 1 && had <= DRIVER_COUNT);
}

EXPORT int acmFormatTagEnum(int had, ACMFORMATTAGDETAILS *t, format_tag_enum_cb cb, intptr_t inst, int flags)
{
    if (!driver_valid(had))
        return MMSYSERR_INVALHANDLE;
    for (int d = 1; d <= DRIVER_COUNT; d++) {
        if (had && had != d)
            continue;
        fill_tag(d, t);
        if (!cb(d, t, inst, t->fdwSupport))
            break;
    }
    return MMSYSERR_NOERROR;
}

EXPORT int acmFormatTagDetails(int had, ACMFORMATTAGDETAILS *t, int flags)
{
    if (!driver_valid(had))
        return MMSYSERR_INVALHANDLE;
    for (int d = 1; d <= DRIVER_COUNT; d++)
        if ((!had || had == d) && driver_tag(d) == t->dwFormatTag) {
            fill_tag(d, t);
            return MMSYSERR_NOERROR;
        }
    return ACMERR_NOTPOSSIBLE;
}

EXPORT int acmFormatDetails(int had, ACMFORMATDETAILS *d, int flags)
{
    if (!d->pwfx)
        return MMSYSERR_INVALPARAM;
    const WAVEFORMATEX *w = d->pwfx;
    d->dwFormatTag = (uint16_t)w->wFormatTag;
    d->dwFormatIndex = 0;
    d->fdwSupport = driver_support(w->wFormatTag == WAVE_FORMAT_MPEGLAYER3 ? DRIVER_MP3 : DRIVER_PCM);
    format_name(w, d->szFormat);
    return MMSYSERR_NOERROR;
}

/* Whether the enumerated format w passes the enumeration's flags. */
static int format_matches(const WAVEFORMATEX *w, const WAVEFORMATEX *req, int flags)
{
    if ((flags & ACM_FORMATENUMF_WFORMATTAG) && w->wFormatTag != req->wFormatTag)
        return 0;
    if ((flags & ACM_FORMATENUMF_NCHANNELS) && w->nChannels != req->nChannels)
        return 0;
    if ((flags & ACM_FORMATENUMF_NSAMPLESPERSEC) && w->nSamplesPerSec != req->nSamplesPerSec)
        return 0;
    if ((flags & ACM_FORMATENUMF_WBITSPERSAMPLE) && w->wBitsPerSample != req->wBitsPerSample)
        return 0;
    if ((flags & ACM_FORMATENUMF_CONVERT) && !converter_for(req, w))
        return 0;
    return 1;
}

/* Calls back for every standard format that passes; the request is read before it is overwritten. */
static int enum_formats(int had, const void *pwfx, int cbwfx, int flags,
                        int (*found)(int driver, const void *format, void *ctx), void *ctx)
{
    uint8_t req[64] = {0};
    if (!driver_valid(had))
        return MMSYSERR_INVALHANDLE;
    if (flags & ACM_FORMATENUMF_CONVERT) {
        if (!pwfx)
            return MMSYSERR_INVALPARAM;
        memcpy(req, pwfx, format_size(pwfx) < 64 ? format_size(pwfx) : 64);
    } else if (pwfx) {
        const WAVEFORMATEX *r = pwfx;
        WAVEFORMATEX *q = (WAVEFORMATEX *)req;
        if (flags & ACM_FORMATENUMF_WFORMATTAG)
            q->wFormatTag = r->wFormatTag;
        if (flags & ACM_FORMATENUMF_NCHANNELS)
            q->nChannels = r->nChannels;
        if (flags & ACM_FORMATENUMF_NSAMPLESPERSEC)
            q->nSamplesPerSec = r->nSamplesPerSec;
        if (flags & ACM_FORMATENUMF_WBITSPERSAMPLE)
            q->wBitsPerSample = r->wBitsPerSample;
    }
    for (int d = 1; d <= DRIVER_COUNT; d++) {
        if (had && had != d)
            continue;
        for (int i = 0; i < standard_count(d); i++) {
            uint8_t fmt[64];
            standard_format(d, i, fmt);
            if (format_matches((WAVEFORMATEX *)fmt, (WAVEFORMATEX *)req, flags) && format_size(fmt) <= cbwfx)
                if (!found(d, fmt, ctx))
                    return MMSYSERR_NOERROR;
        }
    }
    return MMSYSERR_NOERROR;
}

struct enum_ctx {
    ACMFORMATDETAILS *details;
    format_enum_cb cb;
    intptr_t inst;
    int index;
};

static int enum_found(int driver, const void *format, void *p)
{
    struct enum_ctx *c = p;
    ACMFORMATDETAILS *d = c->details;
    memcpy(d->pwfx, format, format_size(format));
    d->dwFormatIndex = c->index++;
    d->dwFormatTag = driver_tag(driver);
    d->fdwSupport = driver_support(driver);
    format_name(format, d->szFormat);
    return c->cb(driver, d, c->inst, d->fdwSupport);
}

EXPORT int acmFormatEnum(int had, ACMFORMATDETAILS *d, format_enum_cb cb, intptr_t inst, int flags)
{
    struct enum_ctx c = {d, cb, inst, 0};
    if (!d->pwfx)
        return MMSYSERR_INVALPARAM;
    return enum_formats(had, d->pwfx, d->cbwfx, flags, enum_found, &c);
}

struct choose_ctx {
    ACMFORMATCHOOSE *fc;
    int chosen;
};

static int choose_found(int driver, const void *format, void *p)
{
    struct choose_ctx *c = p;
    memcpy(c->fc->pwfx, format, format_size(format));
    strcpy(c->fc->szFormatTag, tag_name(driver_tag(driver)));
    format_name(format, c->fc->szFormat);
    c->chosen = 1;
    return 0;
}

/* On Windows a dialog; here the first format that the enumeration offers is chosen. */
EXPORT int acmFormatChoose(ACMFORMATCHOOSE *fc)
{
    struct choose_ctx c = {fc, 0};
    if (!fc->pwfx)
        return MMSYSERR_INVALPARAM;
    int err = enum_formats(0, fc->pwfxEnum, fc->cbwfx, fc->fdwEnum & ~ACM_FORMATENUMF_INPUT, choose_found, &c);
    return err ? err : c.chosen ? MMSYSERR_NOERROR : ACMERR_NOTPOSSIBLE;
}

static int standard_kbps(int channels, int rate)
{
    int kbps = is_mpeg1(rate) ? 128 : rate >= 16000 ? 64 : 32;
    return channels == 1 ? kbps / 2 : kbps;
}

static int is_mpeg_rate(int rate)
{
    for (int i = 0; i < N(mp3_rates); i++)
        if (mp3_rates[i] == rate)
            return 1;
    return 0;
}

EXPORT int acmFormatSuggest(void *had, const void *src, void *dst, int cbdst, int flags)
{
    const WAVEFORMATEX *s = src;
    WAVEFORMATEX *d = dst;
    pcmfmt ps;
    int spcm = pcm_parse(src, &ps) == 0;
    int tag = flags & ACM_FORMATSUGGESTF_WFORMATTAG ? d->wFormatTag : spcm ? WAVE_FORMAT_PCM : s->wFormatTag;
    int channels = flags & ACM_FORMATSUGGESTF_NCHANNELS ? d->nChannels : s->nChannels;
    int rate = flags & ACM_FORMATSUGGESTF_NSAMPLESPERSEC ? d->nSamplesPerSec : s->nSamplesPerSec;
    uint8_t out[64];
    if (!spcm && s->wFormatTag != WAVE_FORMAT_MPEGLAYER3)
        return ACMERR_NOTPOSSIBLE;
    if (channels < 1 || rate < 1)
        return MMSYSERR_INVALPARAM;
    if (tag == WAVE_FORMAT_PCM) {
        /* The same layout where the tag stays; 16 bits where another tag is asked for. */
        int bits = flags & ACM_FORMATSUGGESTF_WBITSPERSAMPLE ? d->wBitsPerSample
                   : spcm && !ps.is_float && ps.bits <= 16 && !(flags & ACM_FORMATSUGGESTF_WFORMATTAG) ? ps.bits
                                                                                                     : 16;
        if (bits != 8 && bits != 16)
            return ACMERR_NOTPOSSIBLE;
        make_pcm((WAVEFORMATEX *)out, channels, rate, bits);
    } else if (tag == WAVE_FORMAT_MPEGLAYER3) {
        if (channels > 2 || !is_mpeg_rate(rate) || (spcm && (ps.is_float || ps.bits != 16)))
            return ACMERR_NOTPOSSIBLE;
        make_mp3((MPEGLAYER3WAVEFORMAT *)out, channels, rate, standard_kbps(channels, rate));
    } else {
        return ACMERR_NOTPOSSIBLE;
    }
    if (format_size(out) > cbdst)
        return MMSYSERR_INVALPARAM;
    memcpy(dst, out, format_size(out));
    return MMSYSERR_NOERROR;
}

/* A conversion stream: its formats, its codec state and the output that did not fit yet. */
typedef struct {
    int driver;
    uint8_t src[64], dst[64];
    pcmfmt ps, pd;
    /* PCM: partial source frame, and frames waiting for the resampler. */
    uint8_t carry[64];
    int ncarry;
    float *pending;
    int npending, cap_pending;
    double pos;
    int64_t frames_in, frames_out;
    lame_global_flags *lame;
    mpg123_handle *mpg;
    uint8_t *out;
    int nout, cap_out;
} stream;

static void out_append(stream *s, const void *data, int len)
{
    if (len <= 0)
        return;
    if (s->nout + len > s->cap_out) {
        s->cap_out = (s->nout + len) * 2;
        s->out = realloc(s->out, s->cap_out);
    }
    memcpy(s->out + s->nout, data, len);
    s->nout += len;
}

static void stream_reset(stream *s)
{
    s->ncarry = s->npending = s->nout = 0;
    s->pos = 0;
    s->frames_in = s->frames_out = 0;
    if (s->lame) {
        lame_close(s->lame);
        s->lame = NULL;
    }
    if (s->mpg) {
        mpg123_delete(s->mpg);
        s->mpg = NULL;
    }
}

static int codec_start(stream *s)
{
    const WAVEFORMATEX *src = (WAVEFORMATEX *)s->src, *dst = (WAVEFORMATEX *)s->dst;
    if (s->driver != DRIVER_MP3)
        return 0;
    if (dst->wFormatTag == WAVE_FORMAT_MPEGLAYER3) {
        s->lame = lame_init();
        lame_set_in_samplerate(s->lame, src->nSamplesPerSec);
        lame_set_out_samplerate(s->lame, dst->nSamplesPerSec);
        lame_set_num_channels(s->lame, src->nChannels);
        lame_set_mode(s->lame, src->nChannels == 1 ? MONO : JOINT_STEREO);
        lame_set_brate(s->lame, dst->nAvgBytesPerSec / 125);
        lame_set_bWriteVbrTag(s->lame, 0);
        lame_set_write_id3tag_automatic(s->lame, 0);
        return lame_init_params(s->lame) < 0 ? -1 : 0;
    }
    int err;
    mpg123_init();
    s->mpg = mpg123_new(NULL, &err);
    if (!s->mpg)
        return -1;
    mpg123_param(s->mpg, MPG123_ADD_FLAGS, MPG123_QUIET, 0);
    mpg123_format_none(s->mpg);
    mpg123_format(s->mpg, dst->nSamplesPerSec, dst->nChannels == 1 ? MPG123_MONO : MPG123_STEREO,
                  MPG123_ENC_SIGNED_16);
    return mpg123_open_feed(s->mpg) == MPG123_OK ? 0 : -1;
}

/* Resamples the pending frames into the output; at the end the last frames are flushed too, up to
 * the count of output frames that start within the whole input. */
static void pcm_run(stream *s, int end)
{
    int ch = s->pd.channels;
    double step = (double)s->ps.rate / s->pd.rate;
    int maxout = (int)((s->npending + 2) / step) + 2;
    int64_t total = (s->frames_in * s->pd.rate + s->ps.rate - 1) / s->ps.rate;
    if (end && total - s->frames_out < maxout)
        maxout = (int)(total - s->frames_out);
    float *f = malloc(sizeof(float) * (size_t)maxout * ch);
    uint8_t *b = malloc((size_t)maxout * s->pd.block);
    int n = pcm_interpolate(s->pending, s->npending, ch, &s->pos, step, end, f, maxout);
    s->frames_out += n;
    pcm_encode(&s->pd, f, n, b);
    out_append(s, b, n * s->pd.block);
    int used = (int)s->pos < s->npending ? (int)s->pos : s->npending;
    memmove(s->pending, s->pending + (size_t)used * ch, sizeof(float) * (size_t)(s->npending - used) * ch);
    s->npending -= used;
    s->pos -= used;
    free(f);
    free(b);
}

static void pcm_feed(stream *s, const uint8_t *in, int len, int end)
{
    int sb = s->ps.block;
    uint8_t *all = malloc(s->ncarry + len + 1);
    memcpy(all, s->carry, s->ncarry);
    memcpy(all + s->ncarry, in, len);
    int total = s->ncarry + len, frames = total / sb;
    s->ncarry = total - frames * sb;
    memcpy(s->carry, all + frames * sb, s->ncarry);
    float *a = malloc(sizeof(float) * ((size_t)frames * s->ps.channels + 1));
    pcm_decode(&s->ps, all, frames, a);
    if (s->npending + frames > s->cap_pending) {
        s->cap_pending = (s->npending + frames) * 2 + 16;
        s->pending = realloc(s->pending, sizeof(float) * (size_t)s->cap_pending * s->pd.channels);
    }
    pcm_remix(a, frames, s->ps.channels, s->pending + (size_t)s->npending * s->pd.channels, s->pd.channels);
    s->npending += frames;
    s->frames_in += frames;
    if (s->ps.rate == s->pd.rate) {
        uint8_t *b = malloc((size_t)s->npending * s->pd.block + 1);
        pcm_encode(&s->pd, s->pending, s->npending, b);
        out_append(s, b, s->npending * s->pd.block);
        s->npending = 0;
        free(b);
    } else {
        pcm_run(s, end);
    }
    free(a);
    free(all);
}

static void mp3_encode(stream *s, const uint8_t *in, int len, int end)
{
    int ch = s->ps.channels, frames = len / s->ps.block;
    int cap = frames + frames / 4 + 7200;
    uint8_t *buf = malloc(cap);
    int n = ch == 2 ? lame_encode_buffer_interleaved(s->lame, (short *)in, frames, buf, cap)
                    : lame_encode_buffer(s->lame, (const short *)in, (const short *)in, frames, buf, cap);
    out_append(s, buf, n);
    if (end) {
        n = lame_encode_flush(s->lame, buf, cap);
        out_append(s, buf, n);
    }
    free(buf);
}

static void mp3_decode(stream *s, const uint8_t *in, int len)
{
    uint8_t buf[16384];
    size_t done;
    int err;
    if (len > 0)
        mpg123_feed(s->mpg, in, len);
    do {
        err = mpg123_read(s->mpg, buf, sizeof buf, &done);
        out_append(s, buf, (int)done);
    } while (err == MPG123_OK || err == MPG123_NEW_FORMAT || done > 0);
}

EXPORT int acmStreamOpen(stream **phas, int had, const void *src, const void *dst, void *filter, void *callback,
                         intptr_t inst, int flags)
{
    if (!src || !dst)
        return MMSYSERR_INVALPARAM;
    int driver = converter_for(src, dst);
    if (!driver || format_size(src) > 64 || format_size(dst) > 64)
        return ACMERR_NOTPOSSIBLE;
    if (flags & ACM_STREAMOPENF_QUERY)
        return MMSYSERR_NOERROR;
    stream *s = calloc(1, sizeof *s);
    s->driver = driver;
    memcpy(s->src, src, format_size(src));
    memcpy(s->dst, dst, format_size(dst));
    if (pcm_parse(src, &s->ps) != 0)
        pcm_parse(dst, &s->ps);
    if (pcm_parse(dst, &s->pd) != 0)
        s->pd = s->ps;
    if (codec_start(s) != 0) {
        stream_reset(s);
        free(s);
        return ACMERR_NOTPOSSIBLE;
    }
    *phas = s;
    return MMSYSERR_NOERROR;
}

EXPORT int acmStreamSize(stream *s, int cbInput, int *output, int flags)
{
    if (!s)
        return MMSYSERR_INVALHANDLE;
    const WAVEFORMATEX *src = (WAVEFORMATEX *)s->src, *dst = (WAVEFORMATEX *)s->dst;
    int64_t n;
    if (flags != ACM_STREAMSIZEF_SOURCE)
        return MMSYSERR_NOTSUPPORTED;
    if (s->driver == DRIVER_PCM)
        n = ((int64_t)cbInput / s->ps.block + 2) * s->pd.rate / s->ps.rate + 2;
    else if (dst->wFormatTag == WAVE_FORMAT_MPEGLAYER3)
        n = (int64_t)cbInput / s->ps.block * 5 / 4 + 7200;
    else
        n = ((int64_t)cbInput * dst->nAvgBytesPerSec / src->nAvgBytesPerSec * 5 / 4 + 4 * 1152 * dst->nBlockAlign);
    *output = (int)(s->driver == DRIVER_PCM ? n * s->pd.block : n);
    return MMSYSERR_NOERROR;
}

EXPORT int acmStreamPrepareHeader(stream *s, ACMSTREAMHEADER *h, int flags)
{
    if (!s)
        return MMSYSERR_INVALHANDLE;
    h->fdwStatus = (h->fdwStatus & ~ACMSTREAMHEADER_STATUSF_DONE) | ACMSTREAMHEADER_STATUSF_PREPARED;
    return MMSYSERR_NOERROR;
}

EXPORT int acmStreamConvert(stream *s, ACMSTREAMHEADER *h, int flags)
{
    if (!s)
        return MMSYSERR_INVALHANDLE;
    if (!(h->fdwStatus & ACMSTREAMHEADER_STATUSF_PREPARED))
        return ACMERR_UNPREPARED;
    int end = flags & ACM_STREAMCONVERTF_END, len = h->cbSrcLength;
    if (flags & ACM_STREAMCONVERTF_START) {
        stream_reset(s);
        if (codec_start(s) != 0)
            return ACMERR_NOTPOSSIBLE;
    }
    if (s->driver == DRIVER_PCM || ((WAVEFORMATEX *)s->dst)->wFormatTag == WAVE_FORMAT_MPEGLAYER3)
        if (flags & ACM_STREAMCONVERTF_BLOCKALIGN)
            len -= len % s->ps.block;
    if (s->driver == DRIVER_PCM)
        pcm_feed(s, h->pbSrc, len, end);
    else if (s->lame)
        mp3_encode(s, h->pbSrc, len, end);
    else
        mp3_decode(s, h->pbSrc, len);
    int n = s->nout < h->cbDstLength ? s->nout : h->cbDstLength;
    memcpy(h->pbDst, s->out, n);
    memmove(s->out, s->out + n, s->nout - n);
    s->nout -= n;
    h->cbSrcLengthUsed = len;
    h->cbDstLengthUsed = n;
    h->fdwStatus |= ACMSTREAMHEADER_STATUSF_DONE;
    return MMSYSERR_NOERROR;
}

EXPORT int acmStreamUnprepareHeader(stream *s, ACMSTREAMHEADER *h, int flags)
{
    if (!s)
        return MMSYSERR_INVALHANDLE;
    h->fdwStatus &= ~(ACMSTREAMHEADER_STATUSF_PREPARED | ACMSTREAMHEADER_STATUSF_DONE);
    return MMSYSERR_NOERROR;
}

EXPORT int acmStreamClose(stream *s, int flags)
{
    if (!s)
        return MMSYSERR_INVALHANDLE;
    stream_reset(s);
    free(s->pending);
    free(s->out);
    free(s);
    return MMSYSERR_NOERROR;
}
