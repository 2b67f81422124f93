/*
 * Stand-in for Windows' AVI file library (avifil32.dll), for machines that lack it: AVIFileOpen
 * reads a file only through the mmio IO procedure that its name's "+" extension selects (installed
 * with Winmm.dll's mmioInstallIOProc), parses the RIFF 'AVI ' structure, and serves the audio
 * stream's format (its strf) and data (its chunks in 'movi') through the AVIStream functions.
 */
#include "stubs.h"
#include <ctype.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>

#define AVIERR_BADFORMAT ((int)0x80044066)
#define AVIERR_BADHANDLE ((int)0x8004406C)
#define AVIERR_FILEREAD ((int)0x8004406D)
#define AVIERR_FILEOPEN ((int)0x8004406F)
#define AVIERR_NODATA ((int)0x80044073)
#define MMIOM_READ 0
#define MMIOM_SEEK 2
#define MMIOM_OPEN 3
#define MMIOM_CLOSE 4
#define MMIO_TOUPPER 0x10
#define MMIO_FINDPROC 0x40000
#define MAX_FILES 16
#define FILE_HANDLE 0x2000

typedef struct {
    int32_t dwFlags;
    uint32_t fccIOProc;
    void *pIOProc;
    uint32_t wErrorRet;
    int32_t hTask, cchBuffer;
    char *pchBuffer, *pchNext, *pchEndRead, *pchEndWrite;
    int32_t lBufOffset, lDiskOffset;
    uint32_t adwInfo[3];
    uint32_t dwReserved1, dwReserved2;
    int32_t hmmio;
} MMIOINFO;

typedef int (*mmio_proc)(MMIOINFO *info, int msg, int lparam1, int lparam2);

uint32_t mmioStringToFOURCC(const char *sz, unsigned flags);
void *mmioInstallIOProc(uint32_t fcc, void *proc, int flags);

typedef struct {
    uint32_t fccType;
    uint32_t scale, rate, sample_size;
    uint8_t *format;
    int format_size;
    uint8_t *data;
    int data_size;
} avi_stream;

typedef struct {
    int used;
    avi_stream streams[8];
    int nstreams;
} avi_file;

static avi_file files[MAX_FILES];

static uint32_t le32(const uint8_t *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

/* Reads n bytes at offset through the IO procedure, whose buffer address must fit in 32 bits. */
static int io_read(mmio_proc proc, MMIOINFO *info, uint8_t *low, int offset, uint8_t *out, int n)
{
    const int chunk = 65536;
    if (proc(info, MMIOM_SEEK, offset, 0) != offset)
        return -1;
    for (int done = 0; done < n; done += chunk) {
        int k = n - done < chunk ? n - done : chunk;
        if (proc(info, MMIOM_READ, (int)(intptr_t)low, k) != k)
            return -1;
        memcpy(out + done, low, k);
    }
    return 0;
}

static void append(avi_stream *s, const uint8_t *p, int n)
{
    s->data = realloc(s->data, s->data_size + n + 1);
    memcpy(s->data + s->data_size, p, n);
    s->data_size += n;
}

/* Walks the chunks of a list: stream headers and formats in 'hdrl', data chunks in 'movi'. */
static void walk(avi_file *f, const uint8_t *p, int size, int in_movi)
{
    for (int at = 0; at + 8 <= size;) {
        uint32_t len = le32(p + at + 4);
        const uint8_t *body = p + at + 8;
        if (len > (uint32_t)(size - at - 8))
            len = size - at - 8;
        if (!memcmp(p + at, "LIST", 4) && len >= 4) {
            walk(f, body + 4, len - 4, in_movi || !memcmp(body, "movi", 4));
        } else if (!memcmp(p + at, "strh", 4) && len >= 48 && f->nstreams < 8) {
            avi_stream *s = &f->streams[f->nstreams++];
            s->fccType = le32(body);
            s->scale = le32(body + 20);
            s->rate = le32(body + 24);
            s->sample_size = le32(body + 44);
        } else if (!memcmp(p + at, "strf", 4) && f->nstreams > 0 && !f->streams[f->nstreams - 1].format) {
            avi_stream *s = &f->streams[f->nstreams - 1];
            s->format = malloc(len + 1);
            memcpy(s->format, body, len);
            s->format_size = len;
        } else if (in_movi && isdigit(p[at]) && isdigit(p[at + 1])) {
            int index = (p[at] - '0') * 10 + (p[at + 1] - '0');
            if (index < f->nstreams)
                append(&f->streams[index], body, len);
        }
        at += 8 + len + (len & 1);
    }
}

static avi_file *file_of(int handle)
{
    int i = handle - FILE_HANDLE;
    return i >= 0 && i < MAX_FILES && files[i].used ? &files[i] : NULL;
}

static avi_stream *stream_of(void *pavi)
{
    intptr_t h = (intptr_t)pavi;
    avi_file *f = file_of((int)(h >> 8));
    return f && (h & 0xFF) < f->nstreams ? &f->streams[h & 0xFF] : NULL;
}

EXPORT void AVIFileInit(void)
{
}

EXPORT void AVIFileExit(void)
{
}

/* A buffer that lies wholly below 2 GB, since the IO procedure takes its address as a signed 32-bit
 * int: asked for at low addresses, not over another mapping where the system can say so. */
static uint8_t *low_buffer(size_t size)
{
    int flags = MAP_PRIVATE | MAP_ANONYMOUS;
#ifdef MAP_FIXED_NOREPLACE
    flags |= MAP_FIXED_NOREPLACE;
#endif
    for (uintptr_t hint = 0x10000000; hint < 0x80000000u; hint += 0x10000000) {
        uint8_t *p = mmap((void *)hint, size, PROT_READ | PROT_WRITE, flags, -1, 0);
        if (p == MAP_FAILED)
            continue;
        if ((uintptr_t)p + size <= 0x80000000u)
            return p;
        munmap(p, size);
    }
    return MAP_FAILED;
}

EXPORT int AVIFileOpen(int *ppfile, const char *name, int mode, void *handler)
{
    const char *plus = name ? strrchr(name, '+') : NULL, *dot = name ? strrchr(name, '.') : NULL;
    char ext[8] = {0};
    if (!plus || !dot || dot > plus || plus - dot - 1 > 4)
        return AVIERR_FILEOPEN;
    memcpy(ext, dot + 1, plus - dot - 1);
    uint32_t fcc = mmioStringToFOURCC(ext, MMIO_TOUPPER);
    mmio_proc proc = mmioInstallIOProc(fcc, NULL, MMIO_FINDPROC);
    if (!proc)
        return AVIERR_FILEOPEN;

    MMIOINFO info;
    memset(&info, 0, sizeof info);
    info.fccIOProc = fcc;
    uint8_t *low = low_buffer(65536);
    if (low == MAP_FAILED)
        return AVIERR_FILEREAD;
    int err = 0;
    uint8_t head[12], *riff = NULL;
    avi_file *f = NULL;
    if (proc(&info, MMIOM_OPEN, 0, 0) != 0) {
        err = AVIERR_FILEOPEN;
    } else {
        if (io_read(proc, &info, low, 0, head, 12) != 0 || memcmp(head, "RIFF", 4) || memcmp(head + 8, "AVI ", 4)) {
            err = AVIERR_BADFORMAT;
        } else {
            int size = (int)le32(head + 4) - 4;
            riff = malloc(size > 0 ? size : 1);
            if (size <= 0 || io_read(proc, &info, low, 12, riff, size) != 0)
                err = AVIERR_FILEREAD;
            for (int i = 0; i < MAX_FILES && !err && !f; i++)
                if (!files[i].used)
                    f = &files[i];
            if (!err && !f)
                err = AVIERR_FILEOPEN;
            if (!err) {
                memset(f, 0, sizeof *f);
                f->used = 1;
                walk(f, riff, size, 0);
                *ppfile = FILE_HANDLE + (int)(f - files);
            }
        }
        proc(&info, MMIOM_CLOSE, 0, 0);
    }
    free(riff);
    munmap(low, 65536);
    return err;
}

EXPORT int AVIFileGetStream(int pfile, void **ppavi, uint32_t fccType, int index)
{
    avi_file *f = file_of(pfile);
    *ppavi = NULL;
    if (!f)
        return AVIERR_BADHANDLE;
    for (int i = 0; i < f->nstreams; i++)
        if ((!fccType || f->streams[i].fccType == fccType) && f->streams[i].format && index-- == 0) {
            *ppavi = (void *)(intptr_t)(pfile << 8 | i);
            return 0;
        }
    return AVIERR_NODATA;
}

EXPORT int AVIStreamReadFormat(void *pavi, int pos, void *format, int *size)
{
    avi_stream *s = stream_of(pavi);
    if (!s)
        return AVIERR_BADHANDLE;
    if (format)
        memcpy(format, s->format, *size < s->format_size ? *size : s->format_size);
    *size = s->format_size;
    return 0;
}

static int sample_size(avi_stream *s)
{
    return s->sample_size ? (int)s->sample_size : 1;
}

EXPORT int AVIStreamLength(void *pavi)
{
    avi_stream *s = stream_of(pavi);
    return s ? s->data_size / sample_size(s) : -1;
}

EXPORT int AVIStreamRead(void *pavi, int start, int samples, void *buffer, int cb, int *bytes, int *read)
{
    avi_stream *s = stream_of(pavi);
    if (!s)
        return AVIERR_BADHANDLE;
    int size = sample_size(s), length = s->data_size / size;
    if (start < 0 || start > length)
        return AVIERR_BADFORMAT;
    if (samples > length - start)
        samples = length - start;
    if (buffer && samples > cb / size)
        samples = cb / size;
    if (buffer)
        memcpy(buffer, s->data + (size_t)start * size, (size_t)samples * size);
    if (bytes)
        *bytes = samples * size;
    if (read)
        *read = samples;
    return 0;
}

EXPORT int AVIStreamTimeToSample(void *pavi, int time)
{
    avi_stream *s = stream_of(pavi);
    return s && s->scale ? (int)((int64_t)time * s->rate / ((int64_t)s->scale * 1000)) : -1;
}

EXPORT int AVIStreamSampleToTime(void *pavi, int sample)
{
    avi_stream *s = stream_of(pavi);
    return s && s->rate ? (int)((int64_t)sample * s->scale * 1000 / s->rate) : -1;
}

/* Releases a stream, whose format and data its file holds until AVIFileRelease. */
EXPORT int AVIStreamRelease(void *pavi)
{
    return stream_of(pavi) ? 0 : AVIERR_BADHANDLE;
}

/* Releases a file with its streams. */
EXPORT int AVIFileRelease(int handle)
{
    avi_file *f = file_of(handle);
    if (!f)
        return 0;
    for (int i = 0; i < f->nstreams; i++) {
        free(f->streams[i].format);
        free(f->streams[i].data);
    }
    f->used = 0;
    return 0;
}
