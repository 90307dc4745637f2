/* Stand-in for the two functions that Counter.cs imports from Windows' kernel32: the
   high-resolution counter, here CLOCK_MONOTONIC in nanoseconds. Built as libkernel32.so beside
   the exe, where Mono finds it for DllImport("kernel32"). */
#include <stdint.h>
#include <time.h>

int QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000;
    return 1;
}

int QueryPerformanceCounter(int64_t *count)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    *count = (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
    return 1;
}
