/* Stand-in for Windows' kernel32: the calls that NativeMethods makes, done for real on Linux
   through /proc and process_vm_readv. Built as libkernel32.so, which Mono loads for "kernel32". */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/uio.h>
#include <unistd.h>

typedef struct {
    uintptr_t BaseAddress, AllocationBase;
    uint32_t AllocationProtect;
    size_t RegionSize;
    uint32_t State, Protect, Type;
} MemoryBasicInformation;

static int proc_path(char *path, size_t size, intptr_t pid, const char *name)
{
    return snprintf(path, size, "/proc/%ld/%s", (long)pid, name);
}

intptr_t OpenProcess(uint32_t access, int inherit, uint32_t pid)
{
    char path[64];
    struct stat info;
    (void)access; (void)inherit;
    proc_path(path, sizeof path, pid, "");
    return stat(path, &info) == 0 ? (intptr_t)pid : 0;
}

int CloseHandle(intptr_t handle) { return handle != 0; }

/* The creation time is boot time plus the start ticks, as a FILETIME: 100 ns since 1601. */
int GetProcessTimes(intptr_t process, int64_t *creation, int64_t *exit_time, int64_t *kernel,
                    int64_t *user)
{
    char path[64], line[256];
    unsigned long long start = 0, boot = 0;
    int found = 0;
    proc_path(path, sizeof path, process, "stat");
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    char buffer[1024];
    size_t length = fread(buffer, 1, sizeof buffer - 1, file);
    fclose(file);
    buffer[length] = 0;
    char *field = strrchr(buffer, ')');
    /* After the command name: state is field 3, start time field 22. */
    if (!field || sscanf(field + 2, "%*c %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s"
                         " %*s %*s %*s %*s %*s %llu", &start) != 1) return 0;
    file = fopen("/proc/stat", "r");
    if (!file) return 0;
    while (fgets(line, sizeof line, file))
        if (sscanf(line, "btime %llu", &boot) == 1) { found = 1; break; }
    fclose(file);
    if (!found) return 0;
    long ticks = sysconf(_SC_CLK_TCK);
    *creation = (int64_t)boot * 10000000 + (int64_t)(start / ticks) * 10000000
        + (int64_t)(start % ticks) * 10000000 / ticks + 116444736000000000LL;
    *exit_time = *kernel = *user = 0;
    return 1;
}

/* The mapping that holds the address, or the gap before the next mapping as MEM_FREE; 0 past
   the last mapping. */
size_t VirtualQueryEx(intptr_t process, uintptr_t address, MemoryBasicInformation *info,
                      size_t length)
{
    char path[64], line[512], perms[8];
    unsigned long long start, end, inode;
    uintptr_t previous = 0;
    size_t result = 0;
    if (length < sizeof *info) return 0;
    proc_path(path, sizeof path, process, "maps");
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    while (fgets(line, sizeof line, file)) {
        if (sscanf(line, "%llx-%llx %7s %*s %*s %llu", &start, &end, perms, &inode) != 4
            || address >= end) {
            previous = end;
            continue;
        }
        memset(info, 0, sizeof *info);
        if (address < start) {
            info->BaseAddress = previous;
            info->RegionSize = start - previous;
            info->State = 0x10000;   /* MEM_FREE */
            info->Protect = 0x01;    /* PAGE_NOACCESS */
        } else {
            int r = perms[0] == 'r', w = perms[1] == 'w', x = perms[2] == 'x';
            info->BaseAddress = info->AllocationBase = start;
            info->RegionSize = end - start;
            info->State = 0x1000;    /* MEM_COMMIT */
            info->Protect = x ? (w ? 0x40 : r ? 0x20 : 0x10) : (w ? 0x04 : r ? 0x02 : 0x01);
            info->AllocationProtect = info->Protect;
            info->Type = inode ? 0x40000 : 0x20000;   /* MEM_MAPPED or MEM_PRIVATE */
        }
        result = sizeof *info;
        break;
    }
    fclose(file);
    return result;
}

int ReadProcessMemory(intptr_t process, uintptr_t address, void *buffer, intptr_t size,
                      intptr_t *read)
{
    struct iovec local = { buffer, (size_t)size }, remote = { (void *)address, (size_t)size };
    ssize_t count = process_vm_readv((pid_t)process, &local, 1, &remote, 1, 0);
    if (read) *read = count > 0 ? count : 0;
    if (count == size) return 1;
    if (count >= 0) errno = EFAULT;
    return 0;
}
