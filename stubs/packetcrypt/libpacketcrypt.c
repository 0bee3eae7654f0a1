/*
 * Stand-in for the packetcrypt announcement miner library (no proof of work).
 *
 * Built as libpacketcrypt.so; exports the five functions SelnoTro.Miner.AnnMiner imports with
 * [DllImport("packetcrypt", Cdecl)]. Each AnnMiner_run call (one per worker thread index,
 * blocking) makes announcements from the request last given to AnnMiner_start at a modest pace
 * and hands each to the callback, until *stopRequested becomes nonzero (1 pause, 2 exit).
 * A request with work target 0 makes no announcements. See annstub.h for their content.
 */
#include <pthread.h>
#include "annstub.h"

#define EXPORT __attribute__((visibility("default")))

typedef void (*AnnMiner_Callback)(void *ctx, uint8_t *ann);

typedef struct {
    uint32_t minerId;
    int threads;
    void *ctx;
    AnnMiner_Callback cb;
    pthread_mutex_t lock;
    AnnMiner_Request_t req;
    uint32_t counter;
    int intervalMs;
} AnnMiner_t;

EXPORT void sodium_init(void) {}

EXPORT void *AnnMiner_create(uint32_t minerId, int threads, int enable_jit, void *ctx,
                             AnnMiner_Callback cb)
{
    (void)enable_jit;
    AnnMiner_t *m = calloc(1, sizeof *m);
    if (!m) return NULL;
    m->minerId = minerId;
    m->threads = threads;
    m->ctx = ctx;
    m->cb = cb;
    m->intervalMs = annstub_interval_ms();
    pthread_mutex_init(&m->lock, NULL);
    return m;
}

EXPORT void AnnMiner_start(void *miner, const AnnMiner_Request_t *req, int version)
{
    (void)version;
    AnnMiner_t *m = miner;
    if (!m || !req) return;
    pthread_mutex_lock(&m->lock);
    m->req = *req;
    pthread_mutex_unlock(&m->lock);
}

static int stopped(int *stopRequested)
{
    return __atomic_load_n(stopRequested, __ATOMIC_ACQUIRE) != 0;
}

EXPORT void AnnMiner_run(void *miner, int index, int *stopRequested)
{
    AnnMiner_t *m = miner;
    if (!m || !stopRequested) return;
    uint8_t ann[ANN_SIZE];
    while (!stopped(stopRequested)) {
        /* wait one interval in short slices so pause/exit is seen within ~10 ms */
        for (int waited = 0; waited < m->intervalMs; waited += 10) {
            if (stopped(stopRequested)) return;
            annstub_sleep_ms(m->intervalMs - waited < 10 ? m->intervalMs - waited : 10);
        }
        if (stopped(stopRequested)) return;
        pthread_mutex_lock(&m->lock);
        AnnMiner_Request_t req = m->req;
        uint32_t counter = m->counter++;
        pthread_mutex_unlock(&m->lock);
        if (req.workTarget == 0) continue;
        annstub_make(ann, &req, m->minerId, counter, (uint32_t)index);
        if (m->cb) m->cb(m->ctx, ann);
    }
}

EXPORT void AnnMiner_free(void *miner)
{
    AnnMiner_t *m = miner;
    if (!m) return;
    pthread_mutex_destroy(&m->lock);
    free(m);
}
