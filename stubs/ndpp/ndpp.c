/*
 * Stand-in for ndpp.dll, the reader of encrypted algorithm packages (NDP), with the members that
 * BuddyOperation.PackageHandling.NativeMethods declares, for a package format of its own. Where the
 * declaration and its caller (AlgorithmCollection.DecryptAlgorithm) disagree, it follows the caller:
 * getNDPMetaData writes the metadata pointer into its second argument and returns the length.
 *
 * Package format (integers are 32-bit little-endian):
 *   offset  size  field
 *   0       4     magic "NDP1"
 *   4       4     product id (1 = IP-Granite)
 *   8       4     app id (4 = custom algorithm, 5 = WinBuddy custom algorithm)
 *   12      4     flags: bit 0 set = the payload is encrypted with a password
 *   16      4     M = metadata length in bytes
 *   20      4     P = payload length in bytes
 *   24      16    salt (any bytes; ignored when not encrypted)
 *   40      32    check value (zeros when not encrypted)
 *   72      M     metadata: the algorithm's XML, a <CustomAlgorithm> root, plain text, no NUL
 *   72+M    P     payload: a tar archive, XORed with the keystream when encrypted
 *   The file ends there (its size is exactly 72 + M + P).
 * Encryption, with the password's bytes as the caller passes them (no terminating NUL):
 *   K          = SHA-256(salt || password)
 *   check      = SHA-256(K || "check")
 *   keystream  = SHA-256(K || uint32le(0)) || SHA-256(K || uint32le(1)) || ...
 *   payload[j] = tar[j] XOR keystream[j]
 *
 * getNDPData writes the tar into a new file ndp-XXXXXX.tar in the work path and hands back its path.
 * A handle lives as long as the process (no release function is declared).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define NDP_HEADER_SIZE 72
#define NDP_FLAG_ENCRYPTED 1
#define NDP_OK 0
#define NCRYPT_ERR_DATAFILE_NULL 0x4001 /* no work path, or the data file could not be written */
#define NCRYPT_ERR_ENCFILE_NULL 0x4002  /* no package */
#define NDP_ERR_PASSWORD 0x4003         /* password missing or wrong */

typedef struct
{
    uint32_t product_id, app_id, flags;
    uint8_t salt[16], check[32];
    char *metadata;        /* NUL-terminated copy */
    uint32_t metadata_length;
    uint8_t *payload;
    uint32_t payload_length;
    char *work_path, *password, *data_file;
} ndp_t;

/* #region SHA-256 (FIPS 180-4) */
typedef struct
{
    uint32_t h[8];
    uint8_t block[64];
    uint64_t length;
    size_t used;
} sha256_t;

static const uint32_t K256[64] = {
    0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
    0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
    0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
    0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
    0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
    0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
    0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
    0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2};

#define ROR(x, n) (((x) >> (n)) | ((x) << (32 - (n))))

static void sha256_block(sha256_t *s)
{
    uint32_t w[64], v[8], t1, t2;
    int i;
    for (i = 0; i < 16; ++i)
        w[i] = (uint32_t)s->block[4 * i] << 24 | (uint32_t)s->block[4 * i + 1] << 16 |
               (uint32_t)s->block[4 * i + 2] << 8 | s->block[4 * i + 3];
    for (; i < 64; ++i)
        w[i] = w[i - 16] + (ROR(w[i - 15], 7) ^ ROR(w[i - 15], 18) ^ (w[i - 15] >> 3)) + w[i - 7] +
               (ROR(w[i - 2], 17) ^ ROR(w[i - 2], 19) ^ (w[i - 2] >> 10));
    memcpy(v, s->h, sizeof(v));
    for (i = 0; i < 64; ++i)
    {
        t1 = v[7] + (ROR(v[4], 6) ^ ROR(v[4], 11) ^ ROR(v[4], 25)) + ((v[4] & v[5]) ^ (~v[4] & v[6])) + K256[i] + w[i];
        t2 = (ROR(v[0], 2) ^ ROR(v[0], 13) ^ ROR(v[0], 22)) + ((v[0] & v[1]) ^ (v[0] & v[2]) ^ (v[1] & v[2]));
        memmove(v + 1, v, 7 * sizeof(uint32_t));
        v[4] += t1;
        v[0] = t1 + t2;
    }
    for (i = 0; i < 8; ++i)
        s->h[i] += v[i];
}

static void sha256_init(sha256_t *s)
{
    static const uint32_t h0[8] = {0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a,
                                   0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19};
    memcpy(s->h, h0, sizeof(h0));
    s->length = 0;
    s->used = 0;
}

static void sha256_update(sha256_t *s, const void *data, size_t n)
{
    const uint8_t *p = data;
    s->length += n;
    while (n--)
    {
        s->block[s->used++] = *p++;
        if (s->used == 64)
        {
            sha256_block(s);
            s->used = 0;
        }
    }
}

static void sha256_final(sha256_t *s, uint8_t out[32])
{
    uint64_t bits = s->length * 8;
    uint8_t pad = 0x80, len[8];
    int i;
    sha256_update(s, &pad, 1);
    pad = 0;
    while (s->used != 56)
        sha256_update(s, &pad, 1);
    for (i = 0; i < 8; ++i)
        len[i] = (uint8_t)(bits >> (56 - 8 * i));
    sha256_update(s, len, 8);
    for (i = 0; i < 32; ++i)
        out[i] = (uint8_t)(s->h[i / 4] >> (24 - 8 * (i % 4)));
}
/* #endregion */

/* #region Reading a package */
static uint32_t le32(const uint8_t *p)
{
    return (uint32_t)p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24;
}

/* Reads the whole file; NULL unless it is a well-formed package */
static uint8_t *read_package(const char *filename, long *size)
{
    FILE *f = filename ? fopen(filename, "rb") : NULL;
    uint8_t *buffer = NULL;
    if (!f)
        return NULL;
    if (fseek(f, 0, SEEK_END) == 0 && (*size = ftell(f)) >= NDP_HEADER_SIZE && fseek(f, 0, SEEK_SET) == 0 &&
        (buffer = malloc(*size)) && fread(buffer, 1, *size, f) == (size_t)*size &&
        memcmp(buffer, "NDP1", 4) == 0 &&
        (uint64_t)NDP_HEADER_SIZE + le32(buffer + 16) + le32(buffer + 20) == (uint64_t)*size)
    {
        fclose(f);
        return buffer;
    }
    free(buffer);
    fclose(f);
    return NULL;
}

static char *copy_string(const char *s)
{
    return s ? strdup(s) : NULL;
}
/* #endregion */

/* #region Exports */
int isFileAnNDPFile(const char *filename)
{
    long size;
    uint8_t *buffer = read_package(filename, &size);
    free(buffer);
    return buffer ? 1 : 0;
}

void *loadNDPFromFile(const char *filename)
{
    long size;
    uint8_t *buffer = read_package(filename, &size);
    ndp_t *ndp = buffer ? calloc(1, sizeof(ndp_t)) : NULL;
    if (!ndp)
    {
        free(buffer);
        return NULL;
    }
    ndp->product_id = le32(buffer + 4);
    ndp->app_id = le32(buffer + 8);
    ndp->flags = le32(buffer + 12);
    ndp->metadata_length = le32(buffer + 16);
    ndp->payload_length = le32(buffer + 20);
    memcpy(ndp->salt, buffer + 24, 16);
    memcpy(ndp->check, buffer + 40, 32);
    ndp->metadata = malloc(ndp->metadata_length + 1);
    ndp->payload = malloc(ndp->payload_length + 1);
    memcpy(ndp->metadata, buffer + NDP_HEADER_SIZE, ndp->metadata_length);
    ndp->metadata[ndp->metadata_length] = '\0';
    memcpy(ndp->payload, buffer + NDP_HEADER_SIZE + ndp->metadata_length, ndp->payload_length);
    free(buffer);
    return ndp;
}

int getNDPProductID(ndp_t *ndp)
{
    return ndp ? (int)ndp->product_id : -1;
}

int getNDPAppID(ndp_t *ndp)
{
    return ndp ? (int)ndp->app_id : -1;
}

int setNDPWorkPath(ndp_t *ndp, const char *work_path)
{
    if (!ndp)
        return NCRYPT_ERR_ENCFILE_NULL;
    free(ndp->work_path);
    ndp->work_path = copy_string(work_path);
    return work_path ? NDP_OK : NCRYPT_ERR_DATAFILE_NULL;
}

/* The metadata pointer goes into *metadata (the caller reads it as the string); returns its length */
intptr_t getNDPMetaData(ndp_t *ndp, const char **metadata)
{
    if (!ndp || !metadata)
        return 0;
    *metadata = ndp->metadata;
    return ndp->metadata_length;
}

void setNDPPassword(ndp_t *ndp, const char *password)
{
    if (!ndp)
        return;
    free(ndp->password);
    ndp->password = copy_string(password);
}

/* Writes the tar into a new file in the work path, whose path goes into *extracted_file.
 * The progress function is not called (the caller passes none). */
int getNDPData(ndp_t *ndp, const char **extracted_file, void *progress)
{
    uint8_t key[32], digest[32], counter[4];
    sha256_t s;
    uint32_t j;
    char *path;
    FILE *f;
    int fd;
    (void)progress;

    if (!ndp || !extracted_file)
        return NCRYPT_ERR_ENCFILE_NULL;
    if (!ndp->work_path || !*ndp->work_path)
        return NCRYPT_ERR_DATAFILE_NULL;

    if (ndp->flags & NDP_FLAG_ENCRYPTED)
    {
        if (!ndp->password)
            return NDP_ERR_PASSWORD;
        sha256_init(&s);
        sha256_update(&s, ndp->salt, 16);
        sha256_update(&s, ndp->password, strlen(ndp->password));
        sha256_final(&s, key);
        sha256_init(&s);
        sha256_update(&s, key, 32);
        sha256_update(&s, "check", 5);
        sha256_final(&s, digest);
        if (memcmp(digest, ndp->check, 32) != 0)
            return NDP_ERR_PASSWORD;
    }

    path = malloc(strlen(ndp->work_path) + 20);
    sprintf(path, "%s/ndp-XXXXXX.tar", ndp->work_path);
    if ((fd = mkstemps(path, 4)) < 0 || !(f = fdopen(fd, "wb")))
    {
        if (fd >= 0)
            close(fd);
        free(path);
        return NCRYPT_ERR_DATAFILE_NULL;
    }
    for (j = 0; j < ndp->payload_length; ++j)
    {
        uint8_t byte = ndp->payload[j];
        if (ndp->flags & NDP_FLAG_ENCRYPTED)
        {
            if (j % 32 == 0)
            {
                counter[0] = (uint8_t)(j / 32);
                counter[1] = (uint8_t)(j / 32 >> 8);
                counter[2] = (uint8_t)(j / 32 >> 16);
                counter[3] = (uint8_t)(j / 32 >> 24);
                sha256_init(&s);
                sha256_update(&s, key, 32);
                sha256_update(&s, counter, 4);
                sha256_final(&s, digest);
            }
            byte ^= digest[j % 32];
        }
        fputc(byte, f);
    }
    if (fclose(f) != 0)
    {
        unlink(path);
        free(path);
        return NCRYPT_ERR_DATAFILE_NULL;
    }
    free(ndp->data_file);
    ndp->data_file = path;
    *extracted_file = path;
    return NDP_OK;
}
/* #endregion */
