/* Stand-in for Windows dxva2.dll (monitor configuration): one physical monitor per HMONITOR (same handle),
   brightness 0..100 kept in the file monitor<handle> under $SOLVEREN_DXVA2_DIR. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef struct { void *hPhysicalMonitor; uint16_t szPhysicalMonitorDescription[128]; } PHYSICAL_MONITOR;

/* 状态文件路径；目录由 stubs/env.sh 给出并建好，没有时读写都失败 */
static int path(void *h, char *p, char *tmp)
{
    const char *dir = getenv("SOLVEREN_DXVA2_DIR");
    if (!dir || !*dir) return 0;
    snprintf(p, 1100, "%s/monitor%lu", dir, (unsigned long)(uintptr_t)h);
    snprintf(tmp, 1100, "%s.tmp", p);
    return 1;
}

BOOL GetNumberOfPhysicalMonitorsFromHMONITOR(void *hmon, DWORD *n)
{
    if (!hmon || !n) return 0;
    *n = 1;
    return 1;
}

BOOL GetPhysicalMonitorsFromHMONITOR(void *hmon, DWORD n, PHYSICAL_MONITOR *a)
{
    const char *desc = "Generic PnP Monitor";
    if (!hmon || n < 1 || !a) return 0;
    a->hPhysicalMonitor = hmon;
    int i = 0;
    for (; desc[i]; i++) a->szPhysicalMonitorDescription[i] = desc[i];
    a->szPhysicalMonitorDescription[i] = 0;
    return 1;
}

BOOL DestroyPhysicalMonitors(DWORD n, PHYSICAL_MONITOR *a) { return 1; } /* 句柄即 HMONITOR，没有分配什么 */

BOOL GetMonitorBrightness(void *h, DWORD *min, DWORD *cur, DWORD *max)
{
    char p[1100], tmp[1100];
    unsigned v = 80; /* 无状态文件时的初始亮度 */
    if (!h || !min || !cur || !max || !path(h, p, tmp)) return 0;
    FILE *f = fopen(p, "r");
    if (f) {
        if (fscanf(f, "%u", &v) != 1 || v > 100) v = 80;
        fclose(f);
    }
    *min = 0, *cur = v, *max = 100;
    return 1;
}

BOOL SetMonitorBrightness(void *h, DWORD v)
{
    char p[1100], tmp[1100];
    if (!h || v > 100 || !path(h, p, tmp)) return 0;
    FILE *f = fopen(tmp, "w");
    if (!f) return 0;
    fprintf(f, "%u\n", v);
    return !fclose(f) && !rename(tmp, p);
}
