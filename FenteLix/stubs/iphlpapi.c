/* Stand-in for Windows' iphlpapi.dll: GetBestInterface looks the destination up in this machine's
 * routing table (/proc/net/route): the longest matching prefix, then the lowest metric. */
#include <stdio.h>
#include <net/if.h>

/* dest is in network byte order, as /proc/net/route prints its addresses. */
int GetBestInterface(unsigned int dest, unsigned int *index)
{
    char line[512], iface[IF_NAMESIZE + 1], best[IF_NAMESIZE + 1] = "";
    unsigned int destination, gateway, flags, refcnt, use, metric, mask;
    unsigned int bestMetric = 0, prefix, bestPrefix = 0;
    FILE *routes = fopen("/proc/net/route", "r");
    if (routes == NULL)
        return 1;
    fgets(line, sizeof line, routes);
    while (fgets(line, sizeof line, routes)) {
        if (sscanf(line, "%16s %x %x %x %u %u %u %x", iface, &destination, &gateway, &flags, &refcnt, &use, &metric, &mask) != 8)
            continue;
        if (!(flags & 1) || (dest & mask) != destination)
            continue;
        prefix = __builtin_popcount(mask);
        if (best[0] == 0 || prefix > bestPrefix || (prefix == bestPrefix && metric < bestMetric)) {
            snprintf(best, sizeof best, "%s", iface);
            bestPrefix = prefix;
            bestMetric = metric;
        }
    }
    fclose(routes);
    if (best[0] == 0)
        return 1;
    *index = if_nametoindex(best);
    return *index == 0;
}
