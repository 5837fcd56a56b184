/*
 * Stand-in for Windows-only native functions that Cpq.Cad calls through P/Invoke, for Mono on Linux:
 *   crypt32  CryptProtectData / CryptUnprotectData  (DPAPI; LibraryFolderEngine's saved secret)
 *   kernel32 LocalFree / AttachConsole
 *   cldapi   CfGetPlatformInfo / CfRegisterSyncRoot / CfUnregisterSyncRoot (Cloud Files; LibraryCfSyncRoot)
 * Built by .ci/run with the machine's cc into libcpqnative.so and mapped by the <dllmap> lines in
 * 002_CpqCad/App.config. Protect/unprotect encrypt with ChaCha20 under a random key of this user
 * ($XDG_CONFIG_HOME or ~/.config/PlatformaCPQ/dpapi.key, mode 0600); a checksum inside the cipher
 * text makes a wrong key or a damaged blob fail. Cloud Files: the sync root is a plain folder here.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { uint32_t cbData; uint8_t *pbData; } DATA_BLOB;
typedef struct { uint32_t BuildNumber, RevisionNumber, IntegrationNumber; } CF_PLATFORM_INFO;

#define S_OK 0
#define E_PATH_NOT_FOUND ((int32_t)0x80070003)
#define MAGIC "CPQ1"

static void mkdirs(const char *path, mode_t mode)
{
    char buf[4096];
    size_t n = strlen(path);
    if (n >= sizeof buf) return;
    memcpy(buf, path, n + 1);
    for (size_t i = 1; i <= n; i++) {
        if (buf[i] == '/' || buf[i] == 0) {
            char c = buf[i];
            buf[i] = 0;
            mkdir(buf, mode);
            buf[i] = c;
        }
    }
}

static int random_bytes(uint8_t *out, size_t n)
{
    int fd = open("/dev/urandom", O_RDONLY);
    if (fd < 0) return 0;
    size_t got = 0;
    while (got < n) {
        ssize_t r = read(fd, out + got, n - got);
        if (r <= 0) { close(fd); return 0; }
        got += (size_t)r;
    }
    close(fd);
    return 1;
}

/* This user's key: created once with 0600, read back afterwards. */
static int user_key(uint8_t key[32])
{
    char dir[4096], path[4200];
    const char *xdg = getenv("XDG_CONFIG_HOME"), *home = getenv("HOME");
    if (xdg && *xdg) snprintf(dir, sizeof dir, "%s/PlatformaCPQ", xdg);
    else if (home && *home) snprintf(dir, sizeof dir, "%s/.config/PlatformaCPQ", home);
    else return 0;
    mkdirs(dir, 0700);
    snprintf(path, sizeof path, "%s/dpapi.key", dir);

    int fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600);
    if (fd >= 0) {
        int ok = random_bytes(key, 32) && write(fd, key, 32) == 32;
        close(fd);
        if (!ok) { unlink(path); return 0; }
        return 1;
    }
    if (errno != EEXIST) return 0;
    fd = open(path, O_RDONLY);
    if (fd < 0) return 0;
    int ok = read(fd, key, 32) == 32;
    close(fd);
    return ok;
}

/* ChaCha20 (RFC 8439) keystream XOR. */
#define ROTL(a, b) (((a) << (b)) | ((a) >> (32 - (b))))
#define QR(a, b, c, d) (a += b, d ^= a, d = ROTL(d, 16), c += d, b ^= c, b = ROTL(b, 12), \
                        a += b, d ^= a, d = ROTL(d, 8), c += d, b ^= c, b = ROTL(b, 7))

static uint32_t le32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

static void chacha20_xor(const uint8_t key[32], const uint8_t nonce[12], uint8_t *data, size_t len)
{
    uint32_t st[16], x[16];
    st[0] = 0x61707865; st[1] = 0x3320646e; st[2] = 0x79622d32; st[3] = 0x6b206574;
    for (int i = 0; i < 8; i++) st[4 + i] = le32(key + 4 * i);
    st[12] = 1;
    for (int i = 0; i < 3; i++) st[13 + i] = le32(nonce + 4 * i);
    for (size_t off = 0; off < len; off += 64, st[12]++) {
        memcpy(x, st, sizeof x);
        for (int i = 0; i < 10; i++) {
            QR(x[0], x[4], x[8], x[12]); QR(x[1], x[5], x[9], x[13]);
            QR(x[2], x[6], x[10], x[14]); QR(x[3], x[7], x[11], x[15]);
            QR(x[0], x[5], x[10], x[15]); QR(x[1], x[6], x[11], x[12]);
            QR(x[2], x[7], x[8], x[13]); QR(x[3], x[4], x[9], x[14]);
        }
        for (size_t i = 0; i < 64 && off + i < len; i++) {
            uint32_t w = x[i / 4] + st[i / 4];
            data[off + i] ^= (uint8_t)(w >> (8 * (i % 4)));
        }
    }
}

static uint64_t fnv1a(const uint8_t *p, size_t n)
{
    uint64_t h = 1469598103934665603ULL;
    for (size_t i = 0; i < n; i++) { h ^= p[i]; h *= 1099511628211ULL; }
    return h;
}

/* Blob: "CPQ1" | nonce[12] | ChaCha20(plain | fnv1a64(plain)). */
int CryptProtectData(DATA_BLOB *in, const uint16_t *descr, void *entropy, void *reserved,
                     void *prompt, uint32_t flags, DATA_BLOB *out)
{
    uint8_t key[32];
    (void)descr; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    if (!in || !out || !user_key(key)) { errno = EACCES; return 0; }
    size_t n = in->cbData, total = 4 + 12 + n + 8;
    uint8_t *buf = malloc(total);
    if (!buf) return 0;
    memcpy(buf, MAGIC, 4);
    if (!random_bytes(buf + 4, 12)) { free(buf); return 0; }
    memcpy(buf + 16, in->pbData, n);
    uint64_t sum = fnv1a(in->pbData, n);
    memcpy(buf + 16 + n, &sum, 8);
    chacha20_xor(key, buf + 4, buf + 16, n + 8);
    out->cbData = (uint32_t)total;
    out->pbData = buf;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *in, void *descrOut, void *entropy, void *reserved,
                       void *prompt, uint32_t flags, DATA_BLOB *out)
{
    uint8_t key[32];
    (void)descrOut; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    if (!in || !out || in->cbData < 24 || memcmp(in->pbData, MAGIC, 4) != 0) { errno = EINVAL; return 0; }
    if (!user_key(key)) { errno = EACCES; return 0; }
    size_t n = in->cbData - 24;
    uint8_t *buf = malloc(n + 8);
    if (!buf) return 0;
    memcpy(buf, in->pbData + 16, n + 8);
    chacha20_xor(key, in->pbData + 4, buf, n + 8);
    uint64_t sum;
    memcpy(&sum, buf + n, 8);
    if (sum != fnv1a(buf, n)) { free(buf); errno = EINVAL; return 0; }
    out->cbData = (uint32_t)n;
    out->pbData = buf;
    return 1;
}

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}

int AttachConsole(int processId)
{
    (void)processId;
    return 1; /* a Linux process keeps the console it was started from */
}

int32_t CfGetPlatformInfo(CF_PLATFORM_INFO *info)
{
    if (!info) return E_PATH_NOT_FOUND;
    info->BuildNumber = 1; /* this stand-in's own numbers */
    info->RevisionNumber = 0;
    info->IntegrationNumber = 0;
    return S_OK;
}

/* UTF-16 (what Mono passes for LPWStr) to UTF-8. */
static int utf8_path(const uint16_t *w, char *out, size_t cap)
{
    size_t o = 0;
    if (!w) return 0;
    for (; *w; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00); w++; }
        if (o + 4 >= cap) return 0;
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xF0 | c >> 18); out[o++] = (char)(0x80 | (c >> 12 & 0x3F)); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
    return 1;
}

/* The sync root is a plain folder: make sure it exists. */
int32_t CfRegisterSyncRoot(const uint16_t *syncRootPath, const void *registration, const void *policies, int32_t flags)
{
    char path[4096];
    struct stat st;
    (void)registration; (void)policies; (void)flags;
    if (!utf8_path(syncRootPath, path, sizeof path)) return E_PATH_NOT_FOUND;
    mkdirs(path, 0755);
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode) ? S_OK : E_PATH_NOT_FOUND;
}

int32_t CfUnregisterSyncRoot(const uint16_t *syncRootPath)
{
    (void)syncRootPath;
    return S_OK;
}
