/*
 * Stand-in for Windows' winmm.dll: a plain wave output device for running the program under
 * Mono, where there is no Windows audio device. Only the entry points that NAudio's WaveOut
 * reaches are here. It offers two output devices; device -1 (the wave mapper) answers as
 * device 0. An opened device plays each written buffer in real time, appends its bytes as they
 * are to $WINMM_OUT/device<N>.raw (nothing is written when WINMM_OUT is not set) and then hands
 * the buffer back through the callback with WOM_DONE.
 * Built by src/Earful.csproj: gcc -shared -fPIC -o libwinmm.so winmm.c -lpthread
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MMSYSERR_BADDEVICEID 2
#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WHDR_INQUEUE 16
#define WOM_DONE 0x3BD
#define DEVICES 2

typedef struct header {
    char *data;
    uint32_t length, recorded;
    uintptr_t user;
    uint32_t flags, loops;
    struct header *next;
    uintptr_t reserved;
} header;

typedef void (*callback)(void *wave, uint32_t message, uintptr_t instance, header *h, uintptr_t reserved);

typedef struct {
    uint32_t bytes_per_second;
    callback done;
    uintptr_t instance;
    header *head, *tail;
    unsigned resets;
    int closing;
    FILE *out;
    pthread_mutex_t lock;
    pthread_cond_t wake;
} wave;

static const char *names[DEVICES] = { "Stand-in Speakers", "Stand-in Headphones" };

static int device_of(intptr_t id)
{
    if (id == -1)
        return 0;
    return id >= 0 && id < DEVICES ? (int)id : -1;
}

uint32_t waveOutGetNumDevs(void)
{
    return DEVICES;
}

uint32_t waveOutGetDevCaps(intptr_t id, unsigned char *caps, uint32_t size)
{
    int device = device_of(id);
    if (device < 0)
        return MMSYSERR_BADDEVICEID;
    memset(caps, 0, 100);
    strncpy((char *)caps + 8, names[device], 31);   /* name */
    caps[44] = 2;                                   /* channels */
    memcpy(caps + 68, "winmm stand-in", 14);        /* product GUID, one a device */
    caps[83] = (unsigned char)(device + 1);
    return 0;
}

static void hand_back(wave *w, header *h)
{
    h->flags = (h->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    w->done(w, WOM_DONE, w->instance, h, 0);
}

/* Plays the queue in real time: each buffer is recorded and handed back once its length has
   passed. No lock is held while calling back, since the callback writes the next buffer. */
static void *play(void *arg)
{
    wave *w = arg;
    struct timespec due;
    clock_gettime(CLOCK_MONOTONIC, &due);
    pthread_mutex_lock(&w->lock);
    while (!w->closing) {
        header *h = w->head;
        if (!h) {
            pthread_cond_wait(&w->wake, &w->lock);
            struct timespec now;
            clock_gettime(CLOCK_MONOTONIC, &now);
            if (now.tv_sec > due.tv_sec || (now.tv_sec == due.tv_sec && now.tv_nsec > due.tv_nsec))
                due = now;
            continue;
        }
        long long ns = due.tv_nsec + (long long)h->length * 1000000000LL / w->bytes_per_second;
        due.tv_sec += ns / 1000000000LL;
        due.tv_nsec = ns % 1000000000LL;
        unsigned resets = w->resets;
        while (!w->closing && w->resets == resets && pthread_cond_timedwait(&w->wake, &w->lock, &due) != ETIMEDOUT)
            ;
        if (w->closing || w->resets != resets) {
            clock_gettime(CLOCK_MONOTONIC, &due);
            continue;
        }
        w->head = h->next;
        if (!w->head)
            w->tail = NULL;
        if (w->out) {
            fwrite(h->data, 1, h->length, w->out);
            fflush(w->out);
        }
        pthread_mutex_unlock(&w->lock);
        hand_back(w, h);
        pthread_mutex_lock(&w->lock);
    }
    pthread_mutex_unlock(&w->lock);
    if (w->out)
        fclose(w->out);
    pthread_cond_destroy(&w->wake);
    pthread_mutex_destroy(&w->lock);
    free(w);
    return NULL;
}

uint32_t waveOutOpen(wave **handle, intptr_t id, const unsigned char *format, callback done, uintptr_t instance, uint32_t flags)
{
    int device = device_of(id);
    if (device < 0)
        return MMSYSERR_BADDEVICEID;
    wave *w = calloc(1, sizeof(wave));
    memcpy(&w->bytes_per_second, format + 8, 4);
    w->done = done;
    w->instance = instance;
    const char *folder = getenv("WINMM_OUT");
    if (folder && *folder) {
        char path[4096];
        snprintf(path, sizeof path, "%s/device%d.raw", folder, device);
        w->out = fopen(path, "ab");
    }
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&w->wake, &attr);
    pthread_mutex_init(&w->lock, NULL);
    pthread_t thread;
    pthread_create(&thread, NULL, play, w);
    pthread_detach(thread);
    *handle = w;
    return 0;
}

uint32_t waveOutPrepareHeader(wave *w, header *h, uint32_t size)
{
    h->flags |= WHDR_PREPARED;
    return 0;
}

uint32_t waveOutUnprepareHeader(wave *w, header *h, uint32_t size)
{
    h->flags &= ~WHDR_PREPARED;
    return 0;
}

uint32_t waveOutWrite(wave *w, header *h, uint32_t size)
{
    pthread_mutex_lock(&w->lock);
    h->flags = (h->flags & ~WHDR_DONE) | WHDR_INQUEUE;
    h->next = NULL;
    if (w->tail)
        w->tail->next = h;
    else
        w->head = h;
    w->tail = h;
    pthread_cond_signal(&w->wake);
    pthread_mutex_unlock(&w->lock);
    return 0;
}

/* Hands back every queued buffer at once, from the calling thread. */
uint32_t waveOutReset(wave *w)
{
    pthread_mutex_lock(&w->lock);
    header *h = w->head;
    w->head = w->tail = NULL;
    w->resets++;
    pthread_cond_signal(&w->wake);
    pthread_mutex_unlock(&w->lock);
    while (h) {
        header *next = h->next;
        hand_back(w, h);
        h = next;
    }
    return 0;
}

/* Does not wait for the playing thread, which frees the device when it sees the close. */
uint32_t waveOutClose(wave *w)
{
    pthread_mutex_lock(&w->lock);
    w->closing = 1;
    pthread_cond_signal(&w->wake);
    pthread_mutex_unlock(&w->lock);
    return 0;
}
