/* Stand-in for the microphone (winmm.dll's waveIn functions), which can't be had here.
 * waveInOpen plays the 16-bit mono WAV named by the setting MYANBOARD_MIC; once started, it fills
 * the queued buffers in order, one every 100 ms, with the file's samples and silence after its end,
 * marking each done as a driver does. The event handle is never signalled: Recorder polls. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WHDR_INQUEUE 0x10
#define QUEUE 64

/* Recorder.WaveHeader's layout. */
typedef struct
{
    char *lpData;
    int32_t dwBufferLength, dwBytesRecorded;
    intptr_t dwUser;
    int32_t dwFlags, dwLoops;
    void *lpNext;
    intptr_t reserved;
} WAVEHDR;

typedef struct
{
    unsigned char *wav, *samples;
    size_t count, played;
    WAVEHDR *queue[QUEUE];
    int queued, running;
    pthread_t thread;
    pthread_mutex_t lock;
} Device;

static unsigned char *read_file(const char *path, long *size)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    *size = ftell(f);
    fseek(f, 0, SEEK_SET);
    unsigned char *data = malloc(*size > 0 ? *size : 1);
    if (fread(data, 1, *size, f) != (size_t)*size) { free(data); data = NULL; }
    fclose(f);
    return data;
}

int waveInOpen(Device **h, int device, void *format, void *callback, void *instance, int flags)
{
    const char *path = getenv("MYANBOARD_MIC");
    long size;
    unsigned char *wav = path ? read_file(path, &size) : NULL;
    if (!wav) return 2; /* MMSYSERR_BADDEVICEID */
    long at = 44;
    for (long i = 12; i + 8 <= size; i += 8 + *(int32_t *)(wav + i + 4))
        if (memcmp(wav + i, "data", 4) == 0) { at = i + 8; break; }
    Device *d = calloc(1, sizeof(Device));
    d->wav = wav;
    d->samples = wav + at;
    d->count = size > at ? (size - at) / 2 : 0;
    pthread_mutex_init(&d->lock, NULL);
    *h = d;
    return 0;
}

int waveInPrepareHeader(Device *d, WAVEHDR *h, int size) { h->dwFlags |= WHDR_PREPARED; return 0; }

int waveInUnprepareHeader(Device *d, WAVEHDR *h, int size) { h->dwFlags &= ~WHDR_PREPARED; return 0; }

int waveInAddBuffer(Device *d, WAVEHDR *h, int size)
{
    pthread_mutex_lock(&d->lock);
    int full = d->queued == QUEUE;
    if (!full)
    {
        h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
        h->dwBytesRecorded = 0;
        d->queue[d->queued++] = h;
    }
    pthread_mutex_unlock(&d->lock);
    return full ? 1 : 0;
}

/* Hands the oldest queued buffer back as done, filled with the next samples. */
static void finish_first(Device *d, int fill)
{
    WAVEHDR *h = d->queue[0];
    memmove(d->queue, d->queue + 1, --d->queued * sizeof(WAVEHDR *));
    if (fill)
    {
        size_t n = h->dwBufferLength / 2, left = d->played < d->count ? d->count - d->played : 0, take = n < left ? n : left;
        memcpy(h->lpData, d->samples + d->played * 2, take * 2);
        memset(h->lpData + take * 2, 0, (n - take) * 2);
        d->played += n;
        h->dwBytesRecorded = (int32_t)(n * 2);
    }
    __atomic_store_n(&h->dwFlags, (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE, __ATOMIC_RELEASE);
}

static void *play(void *arg)
{
    Device *d = arg;
    while (1)
    {
        usleep(100000);
        pthread_mutex_lock(&d->lock);
        int running = d->running;
        if (running && d->queued > 0) finish_first(d, 1);
        pthread_mutex_unlock(&d->lock);
        if (!running) return NULL;
    }
}

int waveInStart(Device *d)
{
    if (d->running) return 0;
    d->running = 1;
    return pthread_create(&d->thread, NULL, play, d) == 0 ? 0 : 1;
}

int waveInStop(Device *d)
{
    pthread_mutex_lock(&d->lock);
    int was = d->running;
    d->running = 0;
    pthread_mutex_unlock(&d->lock);
    if (was) pthread_join(d->thread, NULL);
    return 0;
}

int waveInReset(Device *d)
{
    waveInStop(d);
    pthread_mutex_lock(&d->lock);
    while (d->queued > 0) finish_first(d, 0);
    pthread_mutex_unlock(&d->lock);
    return 0;
}

int waveInClose(Device *d)
{
    pthread_mutex_destroy(&d->lock);
    free(d->wav);
    free(d);
    return 0;
}
