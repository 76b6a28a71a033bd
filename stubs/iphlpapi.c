/*
 * Stand-in for Windows' iphlpapi.dll, for Mono on Linux: only SendARP, the one import that
 * NetworkScanner makes. It answers from the kernel's ARP table (/proc/net/arp), complete
 * entries only; it sends no ARP request of its own.
 * Build: gcc -shared -fPIC -o stubs/bin/libiphlpapi.so stubs/iphlpapi.c
 */
#include <arpa/inet.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define NO_ERROR 0
#define ERROR_BAD_NET_NAME 67
#define ATF_COM 0x02

/* DestIP is the IPv4 address in network byte order; SrcIP is ignored. */
int SendARP(uint32_t DestIP, uint32_t SrcIP, unsigned char *pMacAddr, int *PhyAddrLen)
{
    struct in_addr dest = { DestIP };
    char wanted[INET_ADDRSTRLEN], ip[64], hw[64], line[256];
    unsigned int flags, type, mac[6];
    int found = 0;
    FILE *table = fopen("/proc/net/arp", "r");

    (void)SrcIP;
    if (table == NULL || pMacAddr == NULL || PhyAddrLen == NULL || *PhyAddrLen < 6)
    {
        if (table != NULL) fclose(table);
        return ERROR_BAD_NET_NAME;
    }
    inet_ntop(AF_INET, &dest, wanted, sizeof wanted);
    fgets(line, sizeof line, table); /* header */
    while (!found && fgets(line, sizeof line, table))
    {
        if (sscanf(line, "%63s 0x%x 0x%x %63s", ip, &type, &flags, hw) == 4
            && strcmp(ip, wanted) == 0 && (flags & ATF_COM)
            && sscanf(hw, "%x:%x:%x:%x:%x:%x", &mac[0], &mac[1], &mac[2], &mac[3], &mac[4], &mac[5]) == 6)
        {
            for (int i = 0; i < 6; i++) pMacAddr[i] = (unsigned char)mac[i];
            *PhyAddrLen = 6;
            found = 1;
        }
    }
    fclose(table);
    return found ? NO_ERROR : ERROR_BAD_NET_NAME;
}
