/* Stand-in for Windows kernel32.dll: SetThreadExecutionState (per thread; keeps and returns the previous state). */
#include <stdint.h>

static __thread uint32_t state = 0x80000000; /* ES_CONTINUOUS */

/* 带 ES_CONTINUOUS 的调用替换持续状态，不带的只是一次性重置计时，状态不变 */
uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t prev = state;
    if (flags & 0x80000000) state = flags;
    return prev;
}
