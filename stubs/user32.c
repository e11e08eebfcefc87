/*
 * Stand-in for the Windows user32 functions that Rise's Native class imports. Mono on Linux has
 * no user32, so this is built to libuser32.so and found through LD_LIBRARY_PATH:
 *   gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c -lX11 -lXss
 * Window messages between processes and window raising are not emulated: Mono's own Show and
 * Activate raise the window. The idle time is read from the X server.
 */
#include <stdint.h>
#include <stdlib.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

static uint16_t *names[0x3FFF];
static unsigned count;

static int same(const uint16_t *a, const uint16_t *b)
{
    while (*a && *a == *b) { a++; b++; }
    return *a == *b;
}

/* One id from 0xC000 up per distinct name; the same name gets the same id again. */
unsigned RegisterWindowMessageW(const uint16_t *name)
{
    unsigned i, length = 0;
    for (i = 0; i < count; i++)
        if (same(names[i], name)) return 0xC000 + i;
    if (count == sizeof names / sizeof names[0]) return 0;
    while (name[length]) length++;
    names[count] = malloc((length + 1) * sizeof *name);
    if (!names[count]) return 0;
    for (i = 0; i <= length; i++) names[count][i] = name[i];
    return 0xC000 + count++;
}

int ShowWindowAsync(void *window, int command) { (void)window; (void)command; return 1; }
int SetForegroundWindow(void *window) { (void)window; return 1; }
int PostMessageW(void *window, unsigned message, uintptr_t wParam, intptr_t lParam)
{
    (void)window; (void)message; (void)wParam; (void)lParam;
    return 1;
}

/* The time of the last input in CLOCK_MONOTONIC_COARSE milliseconds, the clock behind Mono's
 * Environment.TickCount: now less the X server's idle time. */
int GetLastInputInfo(LASTINPUTINFO *info)
{
    static Display *display;
    XScreenSaverInfo *saver;
    struct timespec now;
    int event, error;
    if (!display) display = XOpenDisplay(NULL);
    if (!display || !XScreenSaverQueryExtension(display, &event, &error)) return 0;
    saver = XScreenSaverAllocInfo();
    if (!saver) return 0;
    XScreenSaverQueryInfo(display, DefaultRootWindow(display), saver);
    clock_gettime(CLOCK_MONOTONIC_COARSE, &now);
    info->dwTime = (uint32_t)((uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000 - saver->idle);
    XFree(saver);
    return 1;
}
