/*
 * Stand-in for the packetcrypt announcement miner library/program (no proof of work).
 *
 * Shared by libpacketcrypt.c and walletannminer.c: the 112-byte request the wallet sends
 * (SelnoTro.Miner.AnnMiner.AnnMiner_Request_t, packed) and how a 1024-byte announcement is
 * made from it. Nothing here hashes for work; announcements only carry the request's fields.
 *
 * Announcement layout (all integers in machine byte order, as the wallet reads them with
 * BitConverter):
 *   0..3     miner id
 *   4..7     counter (per miner, never repeats while the miner lives)
 *   8..11    work target (BatchBuilder reads the work bits here)
 *   12..15   parent block height (BatchBuilder and AnnUploader read it here)
 *   16..119  request bytes 8..111: parent block hash, signing key, content type,
 *            content length, content hash
 *   120..123 worker thread index
 *   124..1023 filler from a xorshift generator seeded with an FNV-1a hash of bytes 0..123
 */
#ifndef ANNSTUB_H
#define ANNSTUB_H

#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <errno.h>

#define ANN_SIZE 1024
#define REQ_SIZE 112

typedef struct __attribute__((packed)) {
    uint32_t workTarget;
    uint32_t parentBlockHeight;
    uint8_t parentBlockHash[32];
    uint8_t signingKey[32];
    uint32_t contentType;
    uint32_t contentLen;
    uint8_t contentHash[32];
} AnnMiner_Request_t;

_Static_assert(sizeof(AnnMiner_Request_t) == REQ_SIZE, "request must be 112 bytes");

static void annstub_make(uint8_t ann[ANN_SIZE], const AnnMiner_Request_t *req,
                         uint32_t minerId, uint32_t counter, uint32_t index)
{
    memcpy(ann + 0, &minerId, 4);
    memcpy(ann + 4, &counter, 4);
    memcpy(ann + 8, &req->workTarget, 4);
    memcpy(ann + 12, &req->parentBlockHeight, 4);
    memcpy(ann + 16, (const uint8_t *)req + 8, REQ_SIZE - 8);
    memcpy(ann + 120, &index, 4);

    uint64_t h = 0xcbf29ce484222325ULL; /* FNV-1a 64 */
    for (int i = 0; i < 124; i++) { h ^= ann[i]; h *= 0x100000001b3ULL; }
    if (h == 0) h = 1;
    for (int i = 124; i < ANN_SIZE; i++) {
        h ^= h >> 12; h ^= h << 25; h ^= h >> 27; /* xorshift64* */
        ann[i] = (uint8_t)((h * 0x2545F4914F6CDD1DULL) >> 56);
    }
}

/* Milliseconds between two announcements of one worker thread: 1000 / rate, where the rate
 * (announcements per second per thread) comes from PACKETCRYPT_STUB_RATE, default 4. */
static int annstub_interval_ms(void)
{
    const char *s = getenv("PACKETCRYPT_STUB_RATE");
    double rate = s ? atof(s) : 4.0;
    if (!(rate > 0)) rate = 4.0;
    if (rate > 1000) rate = 1000;
    return (int)(1000.0 / rate);
}

static void annstub_sleep_ms(int ms)
{
    struct timespec ts = { ms / 1000, (long)(ms % 1000) * 1000000L };
    while (nanosleep(&ts, &ts) != 0 && errno == EINTR) {}
}

#endif
