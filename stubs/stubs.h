/*
 * Stand-ins for Windows' multimedia DLLs (Winmm.dll, msacm32.dll, avifil32.dll), built as shared
 * libraries so that the library's DllImport declarations find them under Mono.  Shared
 * declarations: the Win32 structures as AcmInterop.cs declares them (natural alignment on both
 * sides), error codes, and the PCM and WAV file helpers of pcm.c.
 */
#ifndef STUBS_H
#define STUBS_H

#include <stdint.h>
#include <stddef.h>

#define EXPORT __attribute__((visibility("default")))

#define MMSYSERR_NOERROR 0
#define MMSYSERR_ERROR 1
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_ALLOCATED 4
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NODRIVER 6
#define MMSYSERR_NOMEM 7
#define MMSYSERR_NOTSUPPORTED 8
#define MMSYSERR_BADERRNUM 9
#define MMSYSERR_INVALFLAG 10
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34
#define ACMERR_NOTPOSSIBLE 512
#define ACMERR_UNPREPARED 514

#define WAVE_FORMAT_PCM 1
#define WAVE_FORMAT_IEEE_FLOAT 3
#define WAVE_FORMAT_MPEGLAYER3 85
#define WAVE_FORMAT_EXTENSIBLE ((int16_t)0xFFFE)

typedef struct __attribute__((packed)) {
    int16_t wFormatTag;
    int16_t nChannels;
    int32_t nSamplesPerSec;
    int32_t nAvgBytesPerSec;
    int16_t nBlockAlign;
    int16_t wBitsPerSample;
    int16_t cbSize;
} WAVEFORMATEX;

typedef struct __attribute__((packed)) {
    WAVEFORMATEX Format;
    int16_t wValidBitsPerSample;
    int32_t dwChannelMask;
    uint8_t SubFormat[16];
} WAVEFORMATEXTENSIBLE;

typedef struct __attribute__((packed)) {
    WAVEFORMATEX wfx;
    int16_t wID;
    int32_t fdwFlags;
    int16_t nBlockSize;
    int16_t nFramesPerBlock;
    int16_t nCodecDelay;
} MPEGLAYER3WAVEFORMAT;

/* A linear PCM layout: integer samples of 8 (unsigned), 16, 24 or 32 bits, or 32-bit floats. */
typedef struct {
    int is_float;
    int channels;
    int rate;
    int bits;
    int block;
} pcmfmt;

/* Reads a PCM, IEEE float or WAVE_FORMAT_EXTENSIBLE (PCM or float) format; 0 when it is one. */
int pcm_parse(const void *wfx, pcmfmt *f);
/* Size in bytes of a whole format structure. */
int format_size(const void *wfx);
/* Samples to floats in -1..1 and back, frames * channels values. */
void pcm_decode(const pcmfmt *f, const uint8_t *in, int frames, float *out);
void pcm_encode(const pcmfmt *f, const float *in, int frames, uint8_t *out);
/* Maps frames of sch channels onto dch channels. */
void pcm_remix(const float *in, int frames, int sch, float *out, int dch);
/* Linear interpolation of frames at *pos, *pos + step, ...: at most maxout frames, while a next
   frame follows, or at the end while the position lies in the input. Returns the frames made. */
int pcm_interpolate(const float *in, int frames, int ch, double *pos, double step, int end, float *out, int maxout);
/* Converts a whole buffer from one PCM layout to another (channels, rate, bits); malloc'd result. */
uint8_t *pcm_convert(const pcmfmt *src, const uint8_t *in, int len, const pcmfmt *dst, int *outlen);

/* Reads a RIFF WAVE file: its format chunk and its data, both malloc'd. 0 on success. */
int wav_read(const char *path, uint8_t **fmt, int *fmtlen, uint8_t **data, int *datalen);
/* Decodes an MPEG audio file to 16-bit PCM with mpg123; fills a PCM WAVEFORMATEX. 0 on success. */
int mp3_read(const char *path, WAVEFORMATEX *fmt, uint8_t **data, int *datalen);

/* A WAV file that is written as it grows, its sizes kept right after every write. */
typedef struct wavout wavout;
wavout *wavout_open(const char *path, const void *fmt, int fmtlen);
void wavout_write(wavout *w, const void *data, int len);
void wavout_close(wavout *w);

/* Winmm.dll's own parts, shared by its files (winmm.c, mixer.c, mci.c). */
typedef struct wavehdr_tag {
    char *lpData;
    int32_t dwBufferLength;
    int32_t dwBytesRecorded;
    intptr_t dwUser;
    int32_t dwFlags;
    int32_t dwLoops;
    struct wavehdr_tag *lpNext;
    intptr_t reserved;
} WAVEHDR;

#define CALLBACK_TYPEMASK 0x70000
#define CALLBACK_NULL 0
#define CALLBACK_WINDOW 0x10000
#define CALLBACK_FUNCTION 0x30000

/* Delivers a window message to a Mono window from any thread, through Mono's internal
 * System.Windows.Forms.XplatUI.PostMessage called with Mono's embedding API (winmm.c). */
void post_message(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam);
/* The text of an MMSYSERR, WAVERR or MCIERR code; NULL for an unknown code. */
const char *error_text(int code);
/* The device id (0) of an open waveOut (in = 0) or waveIn (in = 1) handle, or -1. */
int wave_device_of(int handle, int in);
/* The path of a setting (an environment variable), or NULL. */
const char *setting(const char *name);
#define WAVE_OUT_FILE "DALRETRO_WAVE_OUT_FILE"
#define WAVE_IN_FILE "DALRETRO_WAVE_IN_FILE"

#endif
