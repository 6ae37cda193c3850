/* Stand-in for winmm.dll, the Windows audio device API that MusicPlayer in src/Plugin.cs plays through.
 * Built to libwinmm.dll.so, the name under which .NET finds DllImport("winmm.dll") on Linux.
 * The device plays the written buffers in order, in real time at the opened format's byte rate, and
 * only then marks each one done (WHDR_DONE). What it plays is appended, as the raw PCM it was given,
 * to the file that the environment variable WINMM_OUT names, when it is set. The callback event can't
 * be signalled from here; MusicPlayer's 20 ms wait polls instead. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

#define WHDR_DONE 1
#define QUEUE_SIZE 16

typedef struct {
    int16_t wFormatTag, nChannels;
    int32_t nSamplesPerSec, nAvgBytesPerSec;
    int16_t nBlockAlign, wBitsPerSample, cbSize;
} WaveFormat;

typedef struct {
    char *lpData;
    int32_t dwBufferLength, dwBytesRecorded;
    intptr_t dwUser;
    int32_t dwFlags, dwLoops;
    void *lpNext, *reserved;
} WaveHeader;

typedef struct {
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    WaveHeader *queue[QUEUE_SIZE];
    int head, count, resets, paused, closing;
    int byteRate;
    FILE *out;
} Device;

static void mark_done(WaveHeader *header)
{
    __atomic_or_fetch(&header->dwFlags, WHDR_DONE, __ATOMIC_SEQ_CST);
}

static void *play(void *arg)
{
    Device *device = arg;
    pthread_mutex_lock(&device->lock);
    for (;;) {
        while (!device->closing && (device->paused || device->count == 0))
            pthread_cond_wait(&device->wake, &device->lock);
        if (device->closing)
            break;
        WaveHeader *header = device->queue[device->head];
        int resets = device->resets;
        double seconds = (double)header->dwBufferLength / device->byteRate;
        struct timespec length = { (time_t)seconds, (long)((seconds - (time_t)seconds) * 1e9) };
        pthread_mutex_unlock(&device->lock);
        nanosleep(&length, NULL);
        pthread_mutex_lock(&device->lock);
        /* A reset while the buffer played has already returned it. */
        if (resets != device->resets)
            continue;
        if (device->out)
            fwrite(header->lpData, 1, header->dwBufferLength, device->out);
        device->head = (device->head + 1) % QUEUE_SIZE;
        device->count--;
        mark_done(header);
    }
    pthread_mutex_unlock(&device->lock);
    return NULL;
}

int waveOutOpen(Device **handle, int deviceId, const WaveFormat *format, void *callback, void *instance, int flags)
{
    Device *device = calloc(1, sizeof *device);
    const char *path = getenv("WINMM_OUT");
    pthread_mutex_init(&device->lock, NULL);
    pthread_cond_init(&device->wake, NULL);
    device->byteRate = format->nAvgBytesPerSec;
    device->out = path ? fopen(path, "ab") : NULL;
    pthread_create(&device->thread, NULL, play, device);
    *handle = device;
    return 0;
}

int waveOutPrepareHeader(Device *device, WaveHeader *header, int size)
{
    return 0;
}

int waveOutUnprepareHeader(Device *device, WaveHeader *header, int size)
{
    return 0;
}

int waveOutWrite(Device *device, WaveHeader *header, int size)
{
    pthread_mutex_lock(&device->lock);
    __atomic_and_fetch(&header->dwFlags, ~WHDR_DONE, __ATOMIC_SEQ_CST);
    device->queue[(device->head + device->count++) % QUEUE_SIZE] = header;
    pthread_cond_signal(&device->wake);
    pthread_mutex_unlock(&device->lock);
    return 0;
}

static int set_paused(Device *device, int paused)
{
    pthread_mutex_lock(&device->lock);
    device->paused = paused;
    pthread_cond_signal(&device->wake);
    pthread_mutex_unlock(&device->lock);
    return 0;
}

int waveOutPause(Device *device)
{
    return set_paused(device, 1);
}

int waveOutRestart(Device *device)
{
    return set_paused(device, 0);
}

int waveOutReset(Device *device)
{
    pthread_mutex_lock(&device->lock);
    for (; device->count > 0; device->count--) {
        mark_done(device->queue[device->head]);
        device->head = (device->head + 1) % QUEUE_SIZE;
    }
    device->resets++;
    pthread_mutex_unlock(&device->lock);
    return 0;
}

int waveOutClose(Device *device)
{
    pthread_mutex_lock(&device->lock);
    device->closing = 1;
    pthread_cond_signal(&device->wake);
    pthread_mutex_unlock(&device->lock);
    pthread_join(device->thread, NULL);
    if (device->out)
        fclose(device->out);
    pthread_mutex_destroy(&device->lock);
    pthread_cond_destroy(&device->wake);
    free(device);
    return 0;
}
