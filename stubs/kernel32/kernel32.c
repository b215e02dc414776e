/* Stand-in for the two Kernel32.dll calls the pages make (Windows only): QueryPerformanceCounter and
   GetTickCount, from the monotonic clock. Built into src/bin/libKernel32.so, which src/bin/Backend.dll.config
   maps kernel32.dll to. */
#include <stdint.h>
#include <time.h>

int QueryPerformanceCounter(int64_t *ticks)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    *ticks = (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
    return 1;
}

uint32_t GetTickCount(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000);
}
