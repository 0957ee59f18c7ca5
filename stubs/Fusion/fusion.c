/* A plain stand-in for Fusion.dll, Windows' assembly cache library, so that UG runs under Mono:
 * it is no part of Windows. Built into libFusion.so beside UG.exe, where Mono finds
 * DllImport("Fusion.dll"). CreateAssemblyCache hands out an IAssemblyCache whose
 * UninstallAssembly removes an assembly from Mono's GAC, $MONO_GAC_PREFIX/lib/mono/gac
 * (/usr/lib/mono/gac when MONO_GAC_PREFIX is unset). Its other methods return E_NOTIMPL. */
#define _XOPEN_SOURCE 500
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int32_t HRESULT;
#define S_OK ((HRESULT)0)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)

#define DISPOSITION_UNINSTALLED 1
#define DISPOSITION_ALREADY_UNINSTALLED 3

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xc0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IAssemblyCache = {0xe707dcde, 0xd1cd, 0x11d2, {0xba, 0xb9, 0x00, 0xc0, 0x4f, 0x8e, 0xce, 0xae}};

typedef struct AssemblyCache AssemblyCache;

/* The slots in UG's order, after IUnknown's three. */
typedef struct {
    HRESULT (*QueryInterface)(AssemblyCache *self, const GUID *iid, void **object);
    uint32_t (*AddRef)(AssemblyCache *self);
    uint32_t (*Release)(AssemblyCache *self);
    HRESULT (*UninstallAssembly)(AssemblyCache *self, uint32_t flags, const uint16_t *name, void *reserved, uint32_t *disposition);
    HRESULT (*QueryAssemblyInfo)(AssemblyCache *self, uint32_t flags, const uint16_t *name, void *info);
    HRESULT (*CreateAssemblyCacheItem)(AssemblyCache *self, uint32_t flags, void *reserved, void **item, const uint16_t *name);
    HRESULT (*CreateAssemblyScavenger)(AssemblyCache *self, void **scavenger);
    HRESULT (*InstallAssembly)(AssemblyCache *self, uint32_t flags, const uint16_t *path, void *reserved);
} AssemblyCacheVtbl;

struct AssemblyCache {
    const AssemblyCacheVtbl *vtbl;
    uint32_t references;
};

static HRESULT QueryInterface(AssemblyCache *self, const GUID *iid, void **object)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) != 0 && memcmp(iid, &IID_IAssemblyCache, sizeof(GUID)) != 0) {
        *object = NULL;
        return E_NOINTERFACE;
    }
    self->references++;
    *object = self;
    return S_OK;
}

static uint32_t AddRef(AssemblyCache *self)
{
    return ++self->references;
}

static uint32_t Release(AssemblyCache *self)
{
    uint32_t references = --self->references;
    if (references == 0)
        free(self);
    return references;
}

static int RemoveEntry(const char *path, const struct stat *status, int type, struct FTW *walk)
{
    return remove(path);
}

/* The display name "Name, Version=..., Culture=..., PublicKeyToken=..." names the folder
 * <gac>/<Name>/<Version>_<Culture, empty for neutral>_<PublicKeyToken>. Other fields are ignored. */
static HRESULT UninstallAssembly(AssemblyCache *self, uint32_t flags, const uint16_t *name, void *reserved, uint32_t *disposition)
{
    char text[1024], folder[4096], *field, *rest;
    const char *simpleName, *version = "", *culture = "", *token = "", *prefix = getenv("MONO_GAC_PREFIX");
    size_t i;
    struct stat status;

    for (i = 0; name[i] != 0 && i < sizeof(text) - 1; i++)
        text[i] = name[i] < 128 ? (char)name[i] : '?';
    text[i] = 0;
    simpleName = strtok_r(text, ",", &rest);
    if (simpleName == NULL)
        simpleName = "";
    simpleName += strspn(simpleName, " ");
    while ((field = strtok_r(NULL, ",", &rest)) != NULL) {
        char *value = strchr(field, '=');
        if (value == NULL)
            continue;
        *value++ = 0;
        field += strspn(field, " ");
        if (strcasecmp(field, "Version") == 0)
            version = value;
        else if (strcasecmp(field, "Culture") == 0)
            culture = strcasecmp(value, "neutral") == 0 ? "" : value;
        else if (strcasecmp(field, "PublicKeyToken") == 0)
            token = value;
    }
    snprintf(folder, sizeof(folder), "%s/lib/mono/gac/%s/%s_%s_%s", prefix != NULL ? prefix : "/usr", simpleName, version, culture, token);
    if (stat(folder, &status) != 0 || !S_ISDIR(status.st_mode)) {
        *disposition = DISPOSITION_ALREADY_UNINSTALLED;
        return S_OK;
    }
    nftw(folder, RemoveEntry, 16, FTW_DEPTH | FTW_PHYS);
    /* The name's folder goes too once its last version is gone. */
    *strrchr(folder, '/') = 0;
    rmdir(folder);
    *disposition = DISPOSITION_UNINSTALLED;
    return S_OK;
}

static HRESULT QueryAssemblyInfo(AssemblyCache *self, uint32_t flags, const uint16_t *name, void *info)
{
    return E_NOTIMPL;
}

static HRESULT CreateAssemblyCacheItem(AssemblyCache *self, uint32_t flags, void *reserved, void **item, const uint16_t *name)
{
    return E_NOTIMPL;
}

static HRESULT CreateAssemblyScavenger(AssemblyCache *self, void **scavenger)
{
    return E_NOTIMPL;
}

static HRESULT InstallAssembly(AssemblyCache *self, uint32_t flags, const uint16_t *path, void *reserved)
{
    return E_NOTIMPL;
}

static const AssemblyCacheVtbl Vtbl = {
    QueryInterface, AddRef, Release,
    UninstallAssembly, QueryAssemblyInfo, CreateAssemblyCacheItem, CreateAssemblyScavenger, InstallAssembly
};

HRESULT CreateAssemblyCache(AssemblyCache **cache, uint32_t reserved)
{
    *cache = malloc(sizeof(AssemblyCache));
    if (*cache == NULL)
        return E_OUTOFMEMORY;
    (*cache)->vtbl = &Vtbl;
    (*cache)->references = 1;
    return S_OK;
}
