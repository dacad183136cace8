/*
 * Stand-in for the part of Windows' ncrypt.dll (CNG key storage) that Wine lacks: ECDSA P-256 keys,
 * which .NET's ECDsa uses and Wine's own ncrypt refuses. It keeps keys in memory only and hands the
 * cryptography itself to Wine's bcrypt.dll, which has ECDSA P-256. Installed as a native DLL into the
 * Wine prefix by stubs/wine-prefix; a Windows machine has the real one.
 */
#include <windows.h>
#include <bcrypt.h>
#include <ncrypt.h>
#include <string.h>

/* Newer than the headers of Debian's mingw-w64. */
#ifndef NCRYPT_ECC_CURVE_NAME_PROPERTY
#define NCRYPT_ECC_CURVE_NAME_PROPERTY L"ECCCurveName"
#define BCRYPT_ECC_CURVE_NISTP256 L"nistP256"
#define NCRYPTBUFFER_ECC_CURVE_NAME 60
#endif

#define PROVIDER 1
#define KEY 2

struct prop { struct prop *next; WCHAR *name; DWORD size; BYTE data[]; };

struct object
{
    int type;
    BCRYPT_KEY_HANDLE key; /* set once the key is made or imported */
    struct prop *props;
};

static BCRYPT_ALG_HANDLE ecdsa;

static struct object *make(int type)
{
    struct object *o = HeapAlloc(GetProcessHeap(), HEAP_ZERO_MEMORY, sizeof(*o));
    if (o) o->type = type;
    return o;
}

static struct object *as(NCRYPT_HANDLE h, int type)
{
    struct object *o = (struct object *)h;
    return o && o->type == type ? o : NULL;
}

static SECURITY_STATUS status(NTSTATUS s)
{
    if (s == 0) return ERROR_SUCCESS;
    if (s == (NTSTATUS)0xC000A000) return NTE_BAD_SIGNATURE;  /* STATUS_INVALID_SIGNATURE */
    if (s == (NTSTATUS)0xC0000023) return NTE_BUFFER_TOO_SMALL;
    return NTE_INVALID_PARAMETER;
}

static BOOL open_ecdsa(void)
{
    return ecdsa || BCryptOpenAlgorithmProvider(&ecdsa, BCRYPT_ECDSA_P256_ALGORITHM, NULL, 0) == 0;
}

/* Answers a property: from the buffer the caller gave, with the size it needs when it gave none. */
static SECURITY_STATUS answer(const void *data, DWORD size, BYTE *out, DWORD room, DWORD *result)
{
    *result = size;
    if (!out) return ERROR_SUCCESS;
    if (room < size) return NTE_BUFFER_TOO_SMALL;
    memcpy(out, data, size);
    return ERROR_SUCCESS;
}

static DWORD wsize(const WCHAR *s) { return (lstrlenW(s) + 1) * sizeof(WCHAR); }

SECURITY_STATUS WINAPI NCryptOpenStorageProvider(NCRYPT_PROV_HANDLE *provider, LPCWSTR name, DWORD flags)
{
    struct object *o = make(PROVIDER);
    if (!o) return NTE_NO_MEMORY;
    *provider = (NCRYPT_PROV_HANDLE)o;
    return ERROR_SUCCESS;
}

SECURITY_STATUS WINAPI NCryptCreatePersistedKey(NCRYPT_PROV_HANDLE provider, NCRYPT_KEY_HANDLE *key, LPCWSTR algorithm,
                                                LPCWSTR name, DWORD spec, DWORD flags)
{
    struct object *o;
    if (!as(provider, PROVIDER)) return NTE_INVALID_HANDLE;
    if (lstrcmpW(algorithm, BCRYPT_ECDSA_P256_ALGORITHM) && lstrcmpW(algorithm, L"ECDSA")) return NTE_NOT_SUPPORTED;
    if (name) return NTE_NOT_SUPPORTED; /* only keys that live in memory */
    if (!(o = make(KEY))) return NTE_NO_MEMORY;
    *key = (NCRYPT_KEY_HANDLE)o;
    return ERROR_SUCCESS;
}

static const struct prop *find(const struct object *o, LPCWSTR name)
{
    for (const struct prop *p = o->props; p; p = p->next)
        if (!lstrcmpiW(p->name, name)) return p;
    return NULL;
}

SECURITY_STATUS WINAPI NCryptSetProperty(NCRYPT_HANDLE object, LPCWSTR name, BYTE *value, DWORD size, DWORD flags)
{
    struct object *o = (struct object *)object;
    struct prop *p;
    if (!o) return NTE_INVALID_HANDLE;
    if (!lstrcmpiW(name, NCRYPT_ECC_CURVE_NAME_PROPERTY) && lstrcmpiW((const WCHAR *)value, BCRYPT_ECC_CURVE_NISTP256))
        return NTE_NOT_SUPPORTED;
    if (!lstrcmpiW(name, NCRYPT_LENGTH_PROPERTY) && size == sizeof(DWORD) && *(DWORD *)value != 256) return NTE_NOT_SUPPORTED;
    if (!(p = HeapAlloc(GetProcessHeap(), 0, sizeof(*p) + size))) return NTE_NO_MEMORY;
    p->name = HeapAlloc(GetProcessHeap(), 0, wsize(name));
    lstrcpyW(p->name, name);
    p->size = size;
    memcpy(p->data, value, size);
    p->next = o->props;
    o->props = p;
    return ERROR_SUCCESS;
}

SECURITY_STATUS WINAPI NCryptFinalizeKey(NCRYPT_KEY_HANDLE key, DWORD flags)
{
    struct object *o = as(key, KEY);
    NTSTATUS s;
    if (!o) return NTE_INVALID_HANDLE;
    if (o->key) return NTE_BAD_KEY_STATE;
    if (!open_ecdsa()) return NTE_NOT_SUPPORTED;
    if ((s = BCryptGenerateKeyPair(ecdsa, &o->key, 256, 0))) return status(s);
    return status(BCryptFinalizeKeyPair(o->key, 0));
}

/* The curve name a generic ECC blob comes with, when the caller says it in the parameter list. */
static BOOL named_p256(const NCryptBufferDesc *list)
{
    if (!list) return FALSE;
    for (ULONG i = 0; i < list->cBuffers; i++)
        if (list->pBuffers[i].BufferType == NCRYPTBUFFER_ECC_CURVE_NAME)
            return !lstrcmpiW(list->pBuffers[i].pvBuffer, BCRYPT_ECC_CURVE_NISTP256);
    return FALSE;
}

SECURITY_STATUS WINAPI NCryptImportKey(NCRYPT_PROV_HANDLE provider, NCRYPT_KEY_HANDLE wrap, LPCWSTR type,
                                       NCryptBufferDesc *list, NCRYPT_KEY_HANDLE *key, BYTE *data, DWORD size, DWORD flags)
{
    BCRYPT_ECCKEY_BLOB *blob = (BCRYPT_ECCKEY_BLOB *)data;
    BOOL private = !lstrcmpW(type, BCRYPT_ECCPRIVATE_BLOB);
    struct object *o;
    BYTE *copy;
    NTSTATUS s;
    if (!as(provider, PROVIDER)) return NTE_INVALID_HANDLE;
    if ((!private && lstrcmpW(type, BCRYPT_ECCPUBLIC_BLOB)) || size < sizeof(*blob) || blob->cbKey != 32) return NTE_NOT_SUPPORTED;
    if (!(copy = HeapAlloc(GetProcessHeap(), 0, size))) return NTE_NO_MEMORY;
    memcpy(copy, data, size);
    blob = (BCRYPT_ECCKEY_BLOB *)copy;
    /* A generic ECDSA blob names its curve in the parameter list; bcrypt takes P-256's own magic. */
    if (blob->dwMagic == BCRYPT_ECDSA_PUBLIC_GENERIC_MAGIC && named_p256(list)) blob->dwMagic = BCRYPT_ECDSA_PUBLIC_P256_MAGIC;
    if (blob->dwMagic == BCRYPT_ECDSA_PRIVATE_GENERIC_MAGIC && named_p256(list)) blob->dwMagic = BCRYPT_ECDSA_PRIVATE_P256_MAGIC;
    if (blob->dwMagic != (private ? BCRYPT_ECDSA_PRIVATE_P256_MAGIC : BCRYPT_ECDSA_PUBLIC_P256_MAGIC) || !open_ecdsa()
        || !(o = make(KEY)))
    {
        HeapFree(GetProcessHeap(), 0, copy);
        return NTE_NOT_SUPPORTED;
    }
    s = BCryptImportKeyPair(ecdsa, NULL, type, &o->key, copy, size, 0);
    HeapFree(GetProcessHeap(), 0, copy);
    if (s)
    {
        HeapFree(GetProcessHeap(), 0, o);
        return status(s);
    }
    *key = (NCRYPT_KEY_HANDLE)o;
    return ERROR_SUCCESS;
}

SECURITY_STATUS WINAPI NCryptExportKey(NCRYPT_KEY_HANDLE key, NCRYPT_KEY_HANDLE wrap, LPCWSTR type, NCryptBufferDesc *list,
                                       BYTE *out, DWORD room, DWORD *result, DWORD flags)
{
    struct object *o = as(key, KEY);
    ULONG size = 0;
    NTSTATUS s;
    if (!o || !o->key) return NTE_INVALID_HANDLE;
    if (lstrcmpW(type, BCRYPT_ECCPUBLIC_BLOB) && lstrcmpW(type, BCRYPT_ECCPRIVATE_BLOB)) return NTE_NOT_SUPPORTED;
    s = BCryptExportKey(o->key, NULL, type, out, out ? room : 0, &size, 0);
    *result = size;
    return status(s);
}

SECURITY_STATUS WINAPI NCryptSignHash(NCRYPT_KEY_HANDLE key, void *padding, BYTE *hash, DWORD hash_size, BYTE *sig,
                                      DWORD sig_size, DWORD *result, DWORD flags)
{
    struct object *o = as(key, KEY);
    ULONG size = 0;
    NTSTATUS s;
    if (!o || !o->key) return NTE_INVALID_HANDLE;
    s = BCryptSignHash(o->key, NULL, hash, hash_size, sig, sig ? sig_size : 0, &size, 0);
    *result = size;
    return status(s);
}

SECURITY_STATUS WINAPI NCryptVerifySignature(NCRYPT_KEY_HANDLE key, void *padding, BYTE *hash, DWORD hash_size, BYTE *sig,
                                             DWORD sig_size, DWORD flags)
{
    struct object *o = as(key, KEY);
    if (!o || !o->key) return NTE_INVALID_HANDLE;
    return status(BCryptVerifySignature(o->key, NULL, hash, hash_size, sig, sig_size, 0));
}

SECURITY_STATUS WINAPI NCryptGetProperty(NCRYPT_HANDLE object, LPCWSTR name, BYTE *out, DWORD room, DWORD *result, DWORD flags)
{
    struct object *o = (struct object *)object;
    const struct prop *p;
    DWORD dword;
    if (!o) return NTE_INVALID_HANDLE;
    if ((p = find(o, name))) return answer(p->data, p->size, out, room, result);
    if (o->type == KEY)
    {
        if (!lstrcmpiW(name, NCRYPT_ALGORITHM_GROUP_PROPERTY)) return answer(NCRYPT_ECDSA_ALGORITHM_GROUP, wsize(NCRYPT_ECDSA_ALGORITHM_GROUP), out, room, result);
        if (!lstrcmpiW(name, NCRYPT_ALGORITHM_PROPERTY)) return answer(BCRYPT_ECDSA_P256_ALGORITHM, wsize(BCRYPT_ECDSA_P256_ALGORITHM), out, room, result);
        if (!lstrcmpiW(name, NCRYPT_ECC_CURVE_NAME_PROPERTY)) return answer(BCRYPT_ECC_CURVE_NISTP256, wsize(BCRYPT_ECC_CURVE_NISTP256), out, room, result);
        if (!lstrcmpiW(name, NCRYPT_LENGTH_PROPERTY)) return dword = 256, answer(&dword, sizeof(dword), out, room, result);
        if (!lstrcmpiW(name, NCRYPT_EXPORT_POLICY_PROPERTY)) return dword = NCRYPT_ALLOW_EXPORT_FLAG | NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG, answer(&dword, sizeof(dword), out, room, result);
        if (!lstrcmpiW(name, NCRYPT_KEY_USAGE_PROPERTY)) return dword = NCRYPT_ALLOW_SIGNING_FLAG, answer(&dword, sizeof(dword), out, room, result);
        if (!lstrcmpiW(name, NCRYPT_KEY_TYPE_PROPERTY)) return dword = 0, answer(&dword, sizeof(dword), out, room, result);
    }
    return NTE_NOT_FOUND;
}

SECURITY_STATUS WINAPI NCryptFreeObject(NCRYPT_HANDLE object)
{
    struct object *o = (struct object *)object;
    if (!o) return NTE_INVALID_HANDLE;
    if (o->key) BCryptDestroyKey(o->key);
    while (o->props)
    {
        struct prop *p = o->props;
        o->props = p->next;
        HeapFree(GetProcessHeap(), 0, p->name);
        HeapFree(GetProcessHeap(), 0, p);
    }
    o->type = 0;
    HeapFree(GetProcessHeap(), 0, o);
    return ERROR_SUCCESS;
}

SECURITY_STATUS WINAPI NCryptDeleteKey(NCRYPT_KEY_HANDLE key, DWORD flags)
{
    return NCryptFreeObject(key);
}

SECURITY_STATUS WINAPI NCryptIsAlgSupported(NCRYPT_PROV_HANDLE provider, LPCWSTR algorithm, DWORD flags)
{
    return lstrcmpW(algorithm, BCRYPT_ECDSA_P256_ALGORITHM) && lstrcmpW(algorithm, L"ECDSA") ? NTE_NOT_SUPPORTED : ERROR_SUCCESS;
}

SECURITY_STATUS WINAPI NCryptOpenKey(NCRYPT_PROV_HANDLE provider, NCRYPT_KEY_HANDLE *key, LPCWSTR name, DWORD spec, DWORD flags)
{
    return NTE_BAD_KEYSET;
}
