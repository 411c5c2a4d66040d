/* Stand-in for fusion.dll's assembly cache: CreateAssemblyCache hands back an IAssemblyCache
   whose QueryAssemblyInfo answers with the path of <name>.dll in the folder that stands for
   the GAC, the folder "gac" beside this library. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <unistd.h>
#include "common.h"

typedef struct {
    int32_t cbAssemblyInfo;
    int32_t assemblyFlags;
    int64_t assemblySizeInKB;
    uint16_t *currentAssemblyPath;
    int32_t cchBuf;
} AssemblyInfo;

typedef struct AssemblyCache AssemblyCache;
typedef struct {
    int32_t (*QueryInterface)(AssemblyCache *, const void *, void **);
    uint32_t (*AddRef)(AssemblyCache *);
    uint32_t (*Release)(AssemblyCache *);
    void (*Reserved0)(AssemblyCache *);
    int32_t (*QueryAssemblyInfo)(AssemblyCache *, int32_t, const uint16_t *, AssemblyInfo *);
} AssemblyCacheVtbl;
struct AssemblyCache { const AssemblyCacheVtbl *vtbl; };

#define E_NOINTERFACE ((int32_t)0x80004002)
#define E_INSUFFICIENT_BUFFER ((int32_t)0x8007007A)
#define E_FILE_NOT_FOUND ((int32_t)0x80070002)

static int32_t QueryInterface(AssemblyCache *self, const void *iid, void **out)
{
    (void)iid;
    *out = self;
    return 0;
}
static uint32_t AddRef(AssemblyCache *self) { (void)self; return 1; }
static uint32_t Release(AssemblyCache *self) { (void)self; return 1; }
static void Reserved0(AssemblyCache *self) { (void)self; }

static int32_t QueryAssemblyInfo(AssemblyCache *self, int32_t flags, const uint16_t *name, AssemblyInfo *info)
{
    Dl_info dl;
    char path[4096], *slash;
    size_t n, i;
    (void)self; (void)flags;
    if (!dladdr((void *)QueryAssemblyInfo, &dl) || !dl.dli_fname) return E_FILE_NOT_FOUND;
    snprintf(path, sizeof path, "%s", dl.dli_fname);
    slash = strrchr(path, '/');
    n = slash ? (size_t)(slash - path + 1) : 0;
    n += (size_t)snprintf(path + n, sizeof path - n, "gac/");
    for (; name && *name && n < sizeof path - 5; name++) path[n++] = (char)*name; /* names are ASCII */
    snprintf(path + n, sizeof path - n, ".dll");
    n = strlen(path);
    if (access(path, R_OK) != 0) return E_FILE_NOT_FOUND;
    if (!info->currentAssemblyPath || info->cchBuf <= (int32_t)n) return E_INSUFFICIENT_BUFFER;
    for (i = 0; i <= n; i++) info->currentAssemblyPath[i] = (uint16_t)(unsigned char)path[i];
    return 0;
}

static const AssemblyCacheVtbl vtbl = { QueryInterface, AddRef, Release, Reserved0, QueryAssemblyInfo };
static AssemblyCache cache = { &vtbl };

int32_t CreateAssemblyCache(AssemblyCache **out, int32_t reserved)
{
    (void)reserved;
    *out = &cache;
    return 0;
}
