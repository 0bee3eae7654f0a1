/*
 * Stand-in for the packetcrypt announcement miner program (no proof of work).
 *
 * Built as walletannminer.exe (an ELF executable with that name), the child process that
 * SelnoTro.Miner.WSLAnnMiner starts with arguments "<miner id> <threads> <0|1 jit>".
 * Protocol: standard input first carries "GO" (a UTF-8 byte order mark before it is skipped),
 * then 112-byte requests (AnnMiner_Request_t); a request with work target 0 pauses. Each worker
 * thread writes whole 1024-byte announcements (see annstub.h) to standard output at a modest
 * pace while a request with a nonzero target is in force. The program exits when standard
 * input closes, or when standard output can no longer be written.
 */
#include <pthread.h>
#include <signal.h>
#include <stdio.h>
#include <unistd.h>
#include "annstub.h"

static pthread_mutex_t reqLock = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t outLock = PTHREAD_MUTEX_INITIALIZER;
static AnnMiner_Request_t current;   /* all zero: paused until the first request */
static uint32_t minerId, counter;
static int intervalMs;

static void write_all(const uint8_t *p, size_t n)
{
    while (n > 0) {
        ssize_t w = write(STDOUT_FILENO, p, n);
        if (w < 0 && errno == EINTR) continue;
        if (w <= 0) _exit(0); /* the wallet closed our output */
        p += w; n -= (size_t)w;
    }
}

static void *worker(void *arg)
{
    uint32_t index = (uint32_t)(uintptr_t)arg;
    uint8_t ann[ANN_SIZE];
    for (;;) {
        annstub_sleep_ms(intervalMs);
        pthread_mutex_lock(&reqLock);
        AnnMiner_Request_t req = current;
        uint32_t n = counter++;
        pthread_mutex_unlock(&reqLock);
        if (req.workTarget == 0) continue;
        annstub_make(ann, &req, minerId, n, index);
        pthread_mutex_lock(&outLock);
        write_all(ann, ANN_SIZE);
        pthread_mutex_unlock(&outLock);
    }
    return NULL;
}

/* Reads exactly n bytes; returns 0 at end of input (or on a partial last record). */
static int read_full(uint8_t *p, size_t n)
{
    while (n > 0) {
        ssize_t r = read(STDIN_FILENO, p, n);
        if (r < 0 && errno == EINTR) continue;
        if (r <= 0) return 0;
        p += r; n -= (size_t)r;
    }
    return 1;
}

int main(int argc, char **argv)
{
    if (argc < 3) {
        fprintf(stderr, "usage: %s <miner id> <threads> [<jit 0|1>]\n", argv[0]);
        return 2;
    }
    minerId = (uint32_t)strtoul(argv[1], NULL, 10);
    int threads = atoi(argv[2]);
    if (threads < 1) threads = 1;
    if (threads > 256) threads = 256;
    intervalMs = annstub_interval_ms();
    signal(SIGPIPE, SIG_IGN);

    /* handshake: wait for "GO" */
    uint8_t c, prev = 0;
    for (;;) {
        if (!read_full(&c, 1)) return 0;
        if (prev == 'G' && c == 'O') break;
        prev = c;
    }

    for (int i = 0; i < threads; i++) {
        pthread_t t;
        if (pthread_create(&t, NULL, worker, (void *)(uintptr_t)i) != 0) {
            perror("pthread_create");
            return 1;
        }
        pthread_detach(t);
    }

    AnnMiner_Request_t req;
    while (read_full((uint8_t *)&req, sizeof req)) {
        pthread_mutex_lock(&reqLock);
        current = req;
        pthread_mutex_unlock(&reqLock);
    }
    /* standard input closed: the wallet is done with us (a worker may be blocked writing to a
     * pipe nobody reads any more, so do not wait for it) */
    _exit(0);
}
