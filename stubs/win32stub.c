/* Stand-in for Windows, for Mono on Linux: the four functions that Security's machine ID calls,
 * GetAdaptersInfo (iphlpapi.dll), GetSystemInfo, LocalAlloc and LocalFree (kernel32.dll), answered
 * for this machine in the 32-bit Windows layouts that Security reads. Mono loads this library in
 * their place through the dllmap in Security.dll.config; Win32Stub.targets builds it with gcc. */
#define _GNU_SOURCE
#include <ifaddrs.h>
#include <net/if.h>
#include <net/if_arp.h>
#include <netpacket/packet.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>

#define ERROR_BUFFER_OVERFLOW 111
#define ERROR_NO_DATA 232
#define ADAPTER_INFO_SIZE 640
#define MIB_IF_TYPE_OTHER 1
#define MIB_IF_TYPE_ETHERNET 6
#define PROCESSOR_INTEL_PENTIUM 586

typedef struct
{
    uint16_t wProcessorArchitecture, wReserved;
    uint32_t dwPageSize, lpMinimumApplicationAddress, lpMaximumApplicationAddress, dwActiveProcessorMask;
    uint32_t dwNumberOfProcessors, dwProcessorType, dwAllocationGranularity;
    uint16_t wProcessorLevel, wProcessorRevision;
} SYSTEM_INFO;

/* Security turns pointers into 32-bit ints: the memory lies below 2 GB, zero-filled (LPTR),
 * behind a header that keeps its size for LocalFree. */
void *LocalAlloc(uint32_t flags, uint32_t bytes)
{
    size_t size = bytes + sizeof(size_t);
    int mapFlags = MAP_PRIVATE | MAP_ANONYMOUS;
#ifdef MAP_32BIT
    mapFlags |= MAP_32BIT;
#endif
    char *block = mmap((void *)0x10000000, size, PROT_READ | PROT_WRITE, mapFlags, -1, 0);

    if (block == MAP_FAILED)
        return NULL;
    if ((uintptr_t)block + size > 0x80000000u)
    {
        munmap(block, size);
        return NULL;
    }
    *(size_t *)block = size;
    return block + sizeof(size_t);
}

void *LocalFree(void *memory)
{
    char *block = (char *)memory - sizeof(size_t);

    munmap(block, *(size_t *)block);
    return NULL;
}

/* A numeric field of the first processor in /proc/cpuinfo */
static unsigned cpuinfo(const char *name)
{
    char line[512];
    size_t length = strlen(name);
    unsigned value = 0;
    FILE *file = fopen("/proc/cpuinfo", "r");

    if (file == NULL)
        return 0;
    while (fgets(line, sizeof line, file) && line[0] != '\n')
        if (strncmp(line, name, length) == 0 && (line[length] == '\t' || line[length] == ':'))
        {
            value = strtoul(strchr(line, ':') + 1, NULL, 0);
            break;
        }
    fclose(file);
    return value;
}

void GetSystemInfo(SYSTEM_INFO *info)
{
    memset(info, 0, sizeof *info);
#if defined(__i386__) || defined(__x86_64__)
    info->dwProcessorType = PROCESSOR_INTEL_PENTIUM;   /* as Windows tells a 32-bit process */
    info->wProcessorLevel = cpuinfo("cpu family");
    info->wProcessorRevision = cpuinfo("model") << 8 | cpuinfo("stepping");
#else
    info->dwProcessorType = cpuinfo("CPU part");
    info->wProcessorLevel = cpuinfo("CPU architecture");
    info->wProcessorRevision = cpuinfo("CPU variant") << 8 | cpuinfo("CPU revision");
#endif
}

static int isAdapter(struct ifaddrs *address)
{
    return address->ifa_addr != NULL && address->ifa_addr->sa_family == AF_PACKET
        && (address->ifa_flags & IFF_LOOPBACK) == 0;
}

/* One IP_ADAPTER_INFO record for each network interface but loopback, linked by Next */
uint32_t GetAdaptersInfo(unsigned char *buffer, int32_t *bufferLength)
{
    struct ifaddrs *list, *address;
    int count = 0;

    if (getifaddrs(&list) != 0)
        return ERROR_NO_DATA;
    for (address = list; address != NULL; address = address->ifa_next)
        count += isAdapter(address);
    if (count == 0 || buffer == NULL || *bufferLength < count * ADAPTER_INFO_SIZE)
    {
        freeifaddrs(list);
        if (count == 0)
            return ERROR_NO_DATA;
        *bufferLength = count * ADAPTER_INFO_SIZE;
        return ERROR_BUFFER_OVERFLOW;
    }
    memset(buffer, 0, count * ADAPTER_INFO_SIZE);
    for (address = list; address != NULL; address = address->ifa_next)
        if (isAdapter(address))
        {
            struct sockaddr_ll *link = (struct sockaddr_ll *)address->ifa_addr;

            strncpy((char *)buffer + 8, address->ifa_name, 259);
            *(uint32_t *)(buffer + 400) = link->sll_halen < 8 ? link->sll_halen : 8;
            memcpy(buffer + 404, link->sll_addr, 8);
            *(uint32_t *)(buffer + 412) = link->sll_ifindex;
            *(uint32_t *)(buffer + 416) = link->sll_hatype == ARPHRD_ETHER ? MIB_IF_TYPE_ETHERNET : MIB_IF_TYPE_OTHER;
            if (--count > 0)
                *(uint32_t *)buffer = (uint32_t)(uintptr_t)(buffer + ADAPTER_INFO_SIZE);
            buffer += ADAPTER_INFO_SIZE;
        }
    freeifaddrs(list);
    return 0;
}
