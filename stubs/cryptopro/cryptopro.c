/*
 * Stand-in for the CryptoPro CSP: the advapi32/crypt32 functions that garmenia's CryptoImport
 * declares and its code calls. The CSP and its key tokens (a device) can't be had here. This
 * library keeps each key container as a file in the folder named by the environment variable
 * CRYPTOPRO_STUB_CONTAINERS: the file name is the container's name, its content the container's
 * DER certificate. Errors are left in errno, which Mono returns from Marshal.GetLastWin32Error().
 * Build: gcc -shared -fPIC -o libcryptopro.so cryptopro.c (stubs/cryptopro/cryptopro.targets).
 */
#include <dirent.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef int BOOL;
typedef unsigned int DWORD;

#define CRYPT_VERIFYCONTEXT 0xF0000000u
#define PP_ENUMCONTAINERS 2
#define CRYPT_FIRST 1
#define AT_KEYEXCHANGE 1
#define AT_SIGNATURE 2
#define KP_CERTIFICATE 26
#define CERT_KEY_PROV_INFO_PROP_ID 2

#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define E_INVALIDARG ((int)0x80070057)
#define NTE_BAD_TYPE ((int)0x8009000A)
#define NTE_NO_KEY ((int)0x8009000D)
#define NTE_BAD_KEYSET ((int)0x80090016)
#define NTE_PROV_TYPE_NOT_DEF ((int)0x80090017)
#define CRYPT_E_ASN1_BADTAG ((int)0x8009310B)

typedef struct
{
    char *dir;
    char *container;
    char **names;
    int count;
    int next;
} PROV;

typedef struct
{
    char *path;
} KEY;

typedef struct
{
    DWORD dwCertEncodingType;
    unsigned char *pbCertEncoded;
    DWORD cbCertEncoded;
    void *pCertInfo;
    void *hCertStore;
    void *pKeyProvInfo;
} CERT_CONTEXT;

static BOOL fail(int code)
{
    errno = code;
    return 0;
}

static char *join(const char *dir, const char *name)
{
    char *path = malloc(strlen(dir) + strlen(name) + 2);
    sprintf(path, "%s/%s", dir, name);
    return path;
}

static int is_file(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISREG(st.st_mode);
}

static int by_name(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

static void free_names(PROV *p)
{
    for (int i = 0; i < p->count; i++)
        free(p->names[i]);
    free(p->names);
    p->names = NULL;
    p->count = p->next = 0;
}

/* Reads the container files anew, in name order. */
static void list_containers(PROV *p)
{
    free_names(p);
    DIR *d = opendir(p->dir);
    if (!d)
        return;
    struct dirent *e;
    while ((e = readdir(d)) != NULL)
    {
        char *path = join(p->dir, e->d_name);
        if (is_file(path))
        {
            p->names = realloc(p->names, sizeof(char *) * (p->count + 1));
            p->names[p->count++] = strdup(e->d_name);
        }
        free(path);
    }
    closedir(d);
    qsort(p->names, p->count, sizeof(char *), by_name);
}

BOOL CryptAcquireContext(PROV **phProv, const char *container, const char *provider, DWORD provType, DWORD flags)
{
    struct stat st;
    const char *dir = getenv("CRYPTOPRO_STUB_CONTAINERS");
    if (!dir || stat(dir, &st) != 0 || !S_ISDIR(st.st_mode))
        return fail(NTE_PROV_TYPE_NOT_DEF);
    if (!(flags & CRYPT_VERIFYCONTEXT))
    {
        if (!container)
            return fail(NTE_BAD_KEYSET);
        char *path = join(dir, container);
        int found = is_file(path);
        free(path);
        if (!found)
            return fail(NTE_BAD_KEYSET);
    }
    PROV *p = calloc(1, sizeof(PROV));
    p->dir = strdup(dir);
    p->container = (flags & CRYPT_VERIFYCONTEXT) || !container ? NULL : strdup(container);
    *phProv = p;
    return 1;
}

/* PP_ENUMCONTAINERS: without a buffer, the size that the longest name needs; else the next name.
   As in the CSP, on success the length is set to the bytes written, and a buffer length shorter
   than the next name fails with ERROR_MORE_DATA. */
BOOL CryptGetProvParam(PROV *p, DWORD param, char *data, DWORD *len, DWORD flags)
{
    if (!p || !len)
        return fail(E_INVALIDARG);
    if (param != PP_ENUMCONTAINERS)
        return fail(NTE_BAD_TYPE);
    if ((flags & CRYPT_FIRST) || !p->names)
        list_containers(p);
    if (!data)
    {
        DWORD longest = 1;
        for (int i = 0; i < p->count; i++)
            if (strlen(p->names[i]) + 1 > longest)
                longest = strlen(p->names[i]) + 1;
        *len = longest;
        return 1;
    }
    if (p->next >= p->count)
        return fail(ERROR_NO_MORE_ITEMS);
    DWORD need = strlen(p->names[p->next]) + 1;
    if (*len < need)
    {
        *len = need;
        return fail(ERROR_MORE_DATA);
    }
    memcpy(data, p->names[p->next++], need);
    *len = need;
    return 1;
}

BOOL CryptReleaseContext(PROV *p, DWORD flags)
{
    if (!p)
        return fail(E_INVALIDARG);
    free_names(p);
    free(p->dir);
    free(p->container);
    free(p);
    return 1;
}

/* A container holds one key pair, which serves for signing and for key exchange. */
BOOL CryptGetUserKey(PROV *p, DWORD keySpec, KEY **phKey)
{
    if (!p)
        return fail(E_INVALIDARG);
    if (!p->container || (keySpec != AT_SIGNATURE && keySpec != AT_KEYEXCHANGE))
        return fail(NTE_NO_KEY);
    KEY *k = malloc(sizeof(KEY));
    k->path = join(p->dir, p->container);
    *phKey = k;
    return 1;
}

BOOL CryptGetKeyParam(KEY *k, DWORD param, unsigned char *data, DWORD *len, DWORD flags)
{
    if (!k || !len)
        return fail(E_INVALIDARG);
    if (param != KP_CERTIFICATE)
        return fail(NTE_BAD_TYPE);
    FILE *f = fopen(k->path, "rb");
    if (!f)
        return fail(NTE_BAD_KEYSET);
    fseek(f, 0, SEEK_END);
    DWORD size = (DWORD)ftell(f);
    if (!data || *len < size)
    {
        fclose(f);
        *len = size;
        return data ? fail(ERROR_MORE_DATA) : 1;
    }
    fseek(f, 0, SEEK_SET);
    size = (DWORD)fread(data, 1, size, f);
    fclose(f);
    *len = size;
    return 1;
}

BOOL CryptDestroyKey(KEY *k)
{
    if (!k)
        return fail(E_INVALIDARG);
    free(k->path);
    free(k);
    return 1;
}

/* Takes a copy of a DER certificate; anything that isn't an ASN.1 SEQUENCE is refused. */
CERT_CONTEXT *CertCreateCertificateContext(DWORD encoding, const unsigned char *encoded, DWORD length)
{
    if (!encoded || length < 2 || encoded[0] != 0x30)
    {
        errno = CRYPT_E_ASN1_BADTAG;
        return NULL;
    }
    CERT_CONTEXT *c = calloc(1, sizeof(CERT_CONTEXT));
    c->dwCertEncodingType = encoding;
    c->pbCertEncoded = malloc(length);
    memcpy(c->pbCertEncoded, encoded, length);
    c->cbCertEncoded = length;
    return c;
}

BOOL CertSetCertificateContextProperty(CERT_CONTEXT *c, int propId, int flags, void *data)
{
    if (!c || propId != CERT_KEY_PROV_INFO_PROP_ID)
        return fail(E_INVALIDARG);
    c->pKeyProvInfo = data;
    return 1;
}

BOOL CertFreeCertificateContext(CERT_CONTEXT *c)
{
    if (c)
    {
        free(c->pbCertEncoded);
        free(c);
    }
    return 1;
}
