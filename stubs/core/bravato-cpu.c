/* Stand-in for a mining core's bravato.dll (ABI 100), which on Windows drives a miner on the GPU.
   Built with gcc as an ELF library named bravato.dll and loaded by the Client's --adapter-host through
   the Windows-API stand-in. It mines nothing: each thread ("device") hashes an 80-byte header with
   FNV-1a on the CPU, and the measured rate goes to the host's callback table every second. It tries
   the pool given with -o over TCP and writes connect and failure lines to the miner log, which the
   Client watches. Options: -o pool, -u user, --threads N. Built with -DSTANDALONE it is the core's
   command-line program and prints the rate instead. */
#include <errno.h>
#include <netdb.h>
#include <stdarg.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

typedef void (*IntFn)(void *, int);
typedef void (*FloatFn)(void *, float);
typedef void (*DoubleFn)(void *, double);
typedef void (*GpuFloatFn)(void *, int, float);

static volatile int running;
static int threads = 1;
static double scale = 1;
static char pool[256], user[256], logpath[1024];
static void *host;
static uint64_t counts[64];
static pthread_t workers[64], reporter, connector;
static pthread_mutex_t loglock = PTHREAD_MUTEX_INITIALIZER;

static void utf8(const uint16_t *s, char *out, size_t size) {
    size_t n = 0;
    for (; s && *s && n + 4 < size; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 63); out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
    }
    out[n] = 0;
}

static void note(const char *format, ...) {
    char stamp[32]; time_t now = time(NULL); strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
    pthread_mutex_lock(&loglock);
    FILE *f = logpath[0] ? fopen(logpath, "a") : stdout;
    if (f) { va_list a; va_start(a, format); fprintf(f, "[%s] ", stamp); vfprintf(f, format, a); va_end(a); fputc('\n', f); if (f != stdout) fclose(f); else fflush(f); }
    pthread_mutex_unlock(&loglock);
}

/* Reads "-o", "-u" and "--threads" from the command line, quotes removed. */
static void options(char *line) {
    char *words[128]; int n = 0;
    for (char *p = line; *p && n < 128;) {
        while (*p == ' ') p++;
        if (!*p) break;
        char quote = *p == '"' ? *p++ : ' ';
        words[n++] = p;
        while (*p && *p != quote) p++;
        if (*p) *p++ = 0;
    }
    for (int i = 0; i + 1 < n; i++) {
        if (!strcmp(words[i], "-o")) snprintf(pool, sizeof pool, "%s", words[i + 1]);
        if (!strcmp(words[i], "-u")) snprintf(user, sizeof user, "%s", words[i + 1]);
        if (!strcmp(words[i], "--threads")) threads = atoi(words[i + 1]);
    }
    if (threads < 1) threads = 1;
    if (threads > 64) threads = 64;
}

static void *work(void *arg) {
    int id = (int)(intptr_t)arg; unsigned char header[80] = {0};
    memcpy(header, user, strnlen(user, 64));
    for (uint32_t nonce = 0; running; nonce++) {
        memcpy(header + 76, &nonce, 4); header[75] = id;
        uint64_t h = 1469598103934665603ULL;
        for (int i = 0; i < 80; i++) h = (h ^ header[i]) * 1099511628211ULL;
        header[64] = (unsigned char)h;
        __atomic_add_fetch(&counts[id], 1, __ATOMIC_RELAXED);
    }
    return NULL;
}

#define SLOT(i) ((*(void ***)host)[i])

/* Every second: the rate of each thread over the last second, in the coin's unit. */
static void *report(void *arg) {
    uint64_t last[64] = {0}; struct timespec a, b; clock_gettime(CLOCK_MONOTONIC, &a); int ticks = 0;
    while (running) {
        sleep(1); clock_gettime(CLOCK_MONOTONIC, &b);
        double seconds = (b.tv_sec - a.tv_sec) + (b.tv_nsec - a.tv_nsec) / 1e9, total = 0; a = b;
        if (host) ((IntFn)SLOT(7))(host, threads);
        for (int i = 0; i < threads; i++) {
            uint64_t now = __atomic_load_n(&counts[i], __ATOMIC_RELAXED); double rate = (now - last[i]) / seconds / scale; last[i] = now; total += rate;
            if (host) ((GpuFloatFn)SLOT(11))(host, i, (float)rate);
        }
        if (host) { ((DoubleFn)SLOT(9))(host, (double)time(NULL)); ((FloatFn)SLOT(10))(host, (float)total); }
        if (!host || ++ticks % 30 == 0) note("speed %.2f (%d threads)", total, threads);
    }
    return NULL;
}

/* Keeps a TCP connection to the pool open, retrying every 10 seconds, and logs each change. */
static void *connect_pool(void *arg) {
    char address[256]; const char *start = strstr(pool, "://"); snprintf(address, sizeof address, "%s", start ? start + 3 : pool);
    char *port = strrchr(address, ':');
    if (!port) { note("invalid pool address %s", address); return NULL; }
    *port++ = 0;
    while (running) {
        struct addrinfo hints = {0}, *found = NULL; hints.ai_family = AF_INET; hints.ai_socktype = SOCK_STREAM;
        int s = -1, error = EHOSTUNREACH;
        if (getaddrinfo(address, port, &hints, &found) == 0) { s = socket(AF_INET, SOCK_STREAM, 0); if (connect(s, found->ai_addr, found->ai_addrlen) != 0) { error = errno; close(s); s = -1; } freeaddrinfo(found); }
        if (s < 0) note("failed to connect to %s:%s: %s", address, port, strerror(error));
        else {
            struct timeval wait = {1, 0}; char buffer[512]; setsockopt(s, SOL_SOCKET, SO_RCVTIMEO, &wait, sizeof wait);
            note("connected to pool %s:%s", address, port);
            while (running) { ssize_t n = recv(s, buffer, sizeof buffer, 0); if (n == 0 || (n < 0 && errno != EAGAIN && errno != EWOULDBLOCK && errno != EINTR)) break; }
            close(s);
            if (running) note("disconnected from %s:%s", address, port);
        }
        for (int i = 0; i < 100 && running; i++) usleep(100000);
    }
    return NULL;
}

int dllGetVer(void) { return 100; }

unsigned char dllStartMiner(unsigned char kind, unsigned char mode, const uint16_t *command, const uint16_t *exe, const uint16_t *wallet, const uint16_t *log, const uint16_t *unit, unsigned char option, void *callback) {
    if (running) return 0;
    char line[4096], units[32];
    utf8(command, line, sizeof line); utf8(log, logpath, sizeof logpath); utf8(unit, units, sizeof units);
    scale = units[0] == 'K' ? 1e3 : units[0] == 'M' ? 1e6 : units[0] == 'G' ? 1e9 : units[0] == 'T' ? 1e12 : 1;
    note("bravato-cpu stand-in core: %s", line);
    threads = 1; pool[0] = user[0] = 0; options(line); host = callback; running = 1;
    memset(counts, 0, sizeof counts);
    for (int i = 0; i < threads; i++) pthread_create(&workers[i], NULL, work, (void *)(intptr_t)i);
    pthread_create(&reporter, NULL, report, NULL);
    if (pool[0]) pthread_create(&connector, NULL, connect_pool, NULL);
    return 1;
}

unsigned char dllStopMiner(void) {
    if (!running) return 1;
    running = 0;
    for (int i = 0; i < threads; i++) pthread_join(workers[i], NULL);
    pthread_join(reporter, NULL);
    if (pool[0]) pthread_join(connector, NULL);
    note("stopped");
    return 1;
}

unsigned char dllResumeMiner(void) { return running; }

unsigned char dllGetMoreAddParams(unsigned char mode, unsigned char kind, unsigned char enabled, uint16_t **buffer, int capacity) { return 0; }

unsigned char dllGetGpuName(int i, uint16_t *buffer, int capacity) {
    char name[64]; int n = snprintf(name, sizeof name, "CPU hash thread %d", i);
    if (!running || i < 0 || i >= threads || capacity <= n) return 0;
    for (int k = 0; k <= n; k++) buffer[k] = (unsigned char)name[k];
    return 1;
}

unsigned char dllGetGpuMemoryTemperature(int i, int *temperature) { return 0; }

#ifdef STANDALONE
int main(int argc, char **argv) {
    uint16_t command[4096]; int n = 0;
    for (int i = 1; i < argc; i++) { if (i > 1) command[n++] = ' '; for (char *p = argv[i]; *p && n < 4000; p++) command[n++] = (unsigned char)*p; }
    command[n] = 0;
    uint16_t empty[1] = {0}, unit[] = {'H', '/', 's', 0};
    dllStartMiner(2, 0, command, empty, empty, empty, unit, 100, NULL);
    while (running) pause();
    return 0;
}
#endif
