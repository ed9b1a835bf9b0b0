/*
 * Stands in for the few kernel32.dll functions the plugin imports, on Linux. Built by
 * Windows.csproj into a shared library named kernel32.dll, which .NET loads for
 * [DllImport("kernel32.dll")] from the application folder.
 *
 * Public API (Windows x64 signatures, SysV calling convention here):
 *   HANDLE GetCurrentProcess(void)                       pseudo-handle -1
 *   BOOL   ReadProcessMemory(h, addr, buf, size, *read)  own process only; FALSE when any byte of
 *   BOOL   WriteProcessMemory(h, addr, buf, size, *wr)   the range is unmapped or not readable
 *                                                        (not writable), *read = bytes copied
 *   SIZE_T VirtualQuery(addr, MEMORY_BASIC_INFORMATION*, len)   from /proc/self/maps; 0 past
 *                                                        the user address range
 *   HMODULE GetModuleHandleW(const UTF-16 *name)         lowest mapping of a file with that name
 *   void   GetCurrentThreadStackLimits(*low, *high)
 *   void  *RtlLookupFunctionEntry(pc, *imageBase, hist)  no unwind data here: NULL
 *   LANGID GetUserDefaultUILanguage(void)                env FMLLM_UI_LANGID (hex or decimal),
 *                                                        default 0x0409
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/uio.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

enum { MEM_COMMIT = 0x1000, MEM_RESERVE = 0x2000, MEM_FREE = 0x10000,
       MEM_PRIVATE = 0x20000, MEM_MAPPED = 0x40000, MEM_IMAGE = 0x1000000,
       PAGE_NOACCESS = 0x01, PAGE_READONLY = 0x02, PAGE_READWRITE = 0x04, PAGE_EXECUTE = 0x10,
       PAGE_EXECUTE_READ = 0x20, PAGE_EXECUTE_READWRITE = 0x40 };

/* MEMORY_BASIC_INFORMATION, 64-bit layout (48 bytes). */
typedef struct {
    uintptr_t BaseAddress, AllocationBase;
    uint32_t AllocationProtect; uint16_t PartitionId;
    size_t RegionSize;
    uint32_t State, Protect, Type;
} MBI;

#define USER_END 0x800000000000ULL

EXPORT intptr_t GetCurrentProcess(void) { return -1; }

/* Copies through the kernel, which reports an unmapped or protected page instead of faulting. */
static int Copy(int write, uintptr_t addr, void *buf, size_t size, size_t *done)
{
    size_t got = 0;
    while (got < size) {
        struct iovec l = { (char *)buf + got, size - got }, r = { (void *)(addr + got), size - got };
        ssize_t n = write ? process_vm_writev(getpid(), &l, 1, &r, 1, 0) : process_vm_readv(getpid(), &l, 1, &r, 1, 0);
        if (n <= 0) break;
        got += (size_t)n;
    }
    if (done) *done = got;
    return got == size;
}

EXPORT int ReadProcessMemory(intptr_t h, uintptr_t addr, void *buf, size_t size, size_t *read)
{
    (void)h;
    return Copy(0, addr, buf, size, read);
}

EXPORT int WriteProcessMemory(intptr_t h, uintptr_t addr, const void *buf, size_t size, size_t *written)
{
    (void)h;
    return Copy(1, addr, (void *)buf, size, written);
}

/* One line of /proc/self/maps. */
typedef struct { uintptr_t lo, hi; char perm[5]; unsigned long long off; char path[512]; } Map;

static int NextMap(FILE *f, Map *m)
{
    char line[1024];
    if (!fgets(line, sizeof line, f)) return 0;
    int at = 0;
    m->path[0] = 0;
    if (sscanf(line, "%lx-%lx %4s %llx %*s %*s %n", &m->lo, &m->hi, m->perm, &m->off, &at) < 4) return 0;
    if (at > 0) {
        char *p = line + at, *e = p + strlen(p);
        while (e > p && (e[-1] == '\n' || e[-1] == ' ')) *--e = 0;
        snprintf(m->path, sizeof m->path, "%s", p);
    }
    return 1;
}

static uint32_t Protect(const char *perm)
{
    int r = perm[0] == 'r', w = perm[1] == 'w', x = perm[2] == 'x';
    if (x) return w ? PAGE_EXECUTE_READWRITE : r ? PAGE_EXECUTE_READ : PAGE_EXECUTE;
    return w ? PAGE_READWRITE : r ? PAGE_READONLY : PAGE_NOACCESS;
}

/* A file some mapping of which is executable is a loaded module (image); the lowest mapping is its base. */
static uintptr_t ModuleBase(const char *path, int *isImage)
{
    FILE *f = fopen("/proc/self/maps", "r");
    Map m; uintptr_t base = 0; *isImage = 0;
    if (!f) return 0;
    while (NextMap(f, &m))
        if (strcmp(m.path, path) == 0) {
            if (!base || m.lo < base) base = m.lo;
            if (m.perm[2] == 'x') *isImage = 1;
        }
    fclose(f);
    return base;
}

EXPORT size_t VirtualQuery(uintptr_t addr, MBI *mbi, size_t len)
{
    if (!mbi || len < sizeof(MBI) || addr >= USER_END) return 0;
    FILE *f = fopen("/proc/self/maps", "r");
    if (!f) return 0;
    uintptr_t page = addr & ~(uintptr_t)0xFFF, next = USER_END;
    Map m; int found = 0;
    while (NextMap(f, &m)) {
        if (m.lo > page) { next = m.lo; break; }
        if (page < m.hi) { found = 1; break; }
    }
    fclose(f);
    memset(mbi, 0, sizeof *mbi);
    mbi->BaseAddress = page;
    if (!found) {                     /* a gap between mappings */
        mbi->RegionSize = (next < USER_END ? next : USER_END) - page;
        mbi->State = MEM_FREE;
        mbi->Protect = PAGE_NOACCESS;
        return sizeof *mbi;
    }
    mbi->RegionSize = m.hi - page;
    mbi->AllocationBase = m.lo;
    int file = m.path[0] == '/', image = 0;
    if (file) { uintptr_t b = ModuleBase(m.path, &image); if (image) mbi->AllocationBase = b; }
    mbi->Type = !file ? (strcmp(m.path, "[vdso]") == 0 ? MEM_IMAGE : MEM_PRIVATE) : image ? MEM_IMAGE : MEM_MAPPED;
    /* ---p (reserved, guard) and the kernel's [vvar] pages: reserved, no access, so scanners skip them. */
    if (strncmp(m.perm, "---", 3) == 0 || strncmp(m.path, "[vvar", 5) == 0) {
        mbi->State = MEM_RESERVE;
        mbi->AllocationProtect = PAGE_NOACCESS;
        return sizeof *mbi;
    }
    mbi->State = MEM_COMMIT;
    mbi->Protect = mbi->AllocationProtect = Protect(m.perm);
    return sizeof *mbi;
}

EXPORT uintptr_t GetModuleHandleW(const uint16_t *name)
{
    if (!name) return 0;
    char want[256]; size_t n = 0;
    for (; name[n] && n < sizeof want - 1; n++) want[n] = name[n] < 0x80 ? (char)name[n] : '?';
    want[n] = 0;
    FILE *f = fopen("/proc/self/maps", "r");
    Map m; uintptr_t base = 0;
    if (!f) return 0;
    while (NextMap(f, &m)) {
        const char *slash = strrchr(m.path, '/');
        if (m.path[0] == '/' && strcasecmp(slash + 1, want) == 0 && (!base || m.lo < base)) base = m.lo;
    }
    fclose(f);
    return base;
}

EXPORT void GetCurrentThreadStackLimits(uintptr_t *low, uintptr_t *high)
{
    pthread_attr_t a; void *lo = 0; size_t size = 0;
    if (pthread_getattr_np(pthread_self(), &a) == 0) {
        pthread_attr_getstack(&a, &lo, &size);
        pthread_attr_destroy(&a);
    }
    if (low) *low = (uintptr_t)lo;
    if (high) *high = (uintptr_t)lo + size;
}

EXPORT void *RtlLookupFunctionEntry(uint64_t pc, uint64_t *imageBase, void *history)
{
    (void)pc; (void)history;
    if (imageBase) *imageBase = 0;
    return NULL;
}

EXPORT uint16_t GetUserDefaultUILanguage(void)
{
    const char *s = getenv("FMLLM_UI_LANGID");
    if (s && *s) { char *e; unsigned long v = strtoul(s, &e, 0); if (*e == 0 && v > 0 && v <= 0xFFFF) return (uint16_t)v; }
    return 0x0409;
}
