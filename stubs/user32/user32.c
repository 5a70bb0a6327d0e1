/* Stand-in for Windows' user32.dll GetLastInputInfo, built into libuser32.so beside the
 * assemblies, where Mono finds it for DllImport("user32.dll"). A headless machine has no input,
 * so the last input is the moment the library was loaded, on the clock of Environment.TickCount
 * (milliseconds of CLOCK_MONOTONIC). */
#include <stdint.h>
#include <time.h>

typedef struct
{
    uint32_t cbSize;
    uint32_t dwTime;
} LASTINPUTINFO;

static uint32_t sLoadTickCount;

static uint32_t TickCount(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000);
}

__attribute__((constructor)) static void Load(void)
{
    sLoadTickCount = TickCount();
}

int GetLastInputInfo(LASTINPUTINFO *plii)
{
    plii->dwTime = sLoadTickCount;
    return 1;
}
