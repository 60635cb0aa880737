/*
 * Stand-in for the Windows API calls the three programs make through DllImport("kernel32.dll") and
 * DllImport("user32.dll"). It is not Windows: it answers as a desktop with no native windows does
 * (EnumWindows enumerates nothing, GetConsoleWindow returns 0), and RtlMoveMemory really moves memory.
 * The build compiles it with gcc into kernel32.dll.so and user32.dll.so beside each program; Mono
 * reaches them through the dllmap entries (os="!windows") in the programs' App.config.
 */
#include <stdint.h>
#include <string.h>

typedef int BOOL;
typedef void *HWND;
typedef BOOL (*ENUMPROC)(HWND hwnd, intptr_t lParam);

/* kernel32 */
static uint32_t error_mode;

HWND GetConsoleWindow(void) { return 0; }
BOOL AllocConsole(void) { return 1; }

uint32_t SetErrorMode(uint32_t mode)
{
    uint32_t previous = error_mode;
    error_mode = mode;
    return previous;
}

void RtlMoveMemory(void *dest, const void *src, size_t count) { memmove(dest, src, count); }

/* user32: no native windows exist, so nothing is enumerated and no handle is valid. */
BOOL EnumWindows(ENUMPROC proc, intptr_t lParam) { (void)proc; (void)lParam; return 1; }
BOOL EnumChildWindows(HWND parent, ENUMPROC proc, intptr_t lParam) { (void)parent; (void)proc; (void)lParam; return 1; }

uint32_t GetWindowThreadProcessId(HWND hwnd, uint32_t *processId)
{
    (void)hwnd;
    if (processId) *processId = 0;
    return 0;
}

BOOL IsWindowVisible(HWND hwnd) { (void)hwnd; return 0; }
BOOL IsWindow(HWND hwnd) { (void)hwnd; return 0; }
BOOL IsIconic(HWND hwnd) { (void)hwnd; return 0; }
BOOL ShowWindow(HWND hwnd, int cmdShow) { (void)hwnd; (void)cmdShow; return 0; }
BOOL SetForegroundWindow(HWND hwnd) { (void)hwnd; return 0; }
BOOL SetWindowPos(HWND hwnd, HWND after, int x, int y, int cx, int cy, uint32_t flags)
{
    (void)hwnd; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    return 0;
}
BOOL PostMessage(HWND hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    (void)hwnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}

static int empty_text(uint16_t *text, int max)
{
    if (text && max > 0) text[0] = 0;
    return 0;
}

int InternalGetWindowText(HWND hwnd, uint16_t *text, int max) { (void)hwnd; return empty_text(text, max); }
int GetClassName(HWND hwnd, uint16_t *text, int max) { (void)hwnd; return empty_text(text, max); }
