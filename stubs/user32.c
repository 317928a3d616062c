/* Stand-in for Windows' user32.dll and kernel32.dll (the OS keyboard and window manager), built as
 * user32.dll.so and kernel32.dll.so. It exports the five functions src/Native.cs imports, plus
 * HoldKey and FocusWindowOf for the host. Here a window handle is its owner's process id; at start
 * the foreground window is this process's own. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <unistd.h>

static unsigned char held[256];
static uint32_t foreground;

__attribute__((constructor)) static void start(void) { foreground = (uint32_t)getpid(); }

/* Host: press (down != 0) or release a virtual key. */
void HoldKey(int vk, int down) { held[vk & 0xFF] = down != 0; }

/* Host: bring a window of the given process to the front; 0 leaves no foreground window. */
void FocusWindowOf(uint32_t pid) { foreground = pid; }

short GetAsyncKeyState(int vk) { return held[vk & 0xFF] ? (short)0x8000 : 0; }

void *GetForegroundWindow(void) { return (void *)(uintptr_t)foreground; }

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *processId)
{
    *processId = (uint32_t)(uintptr_t)hwnd;
    return hwnd ? 1 : 0;
}

/* A module already loaded in this process, by name; the name comes as UTF-16. */
void *GetModuleHandle(const uint16_t *moduleName)
{
    char name[260];
    size_t i = 0;
    for (; moduleName[i] && i < sizeof name - 1; i++) name[i] = (char)moduleName[i];
    name[i] = 0;
    return dlopen(name, RTLD_NOW | RTLD_NOLOAD);
}

void *GetProcAddress(void *module, const char *procName) { return dlsym(module, procName); }
