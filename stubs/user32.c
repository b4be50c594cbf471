/*
 * Stand-in for Windows' user32.dll, so that AppDownloads runs under Mono on Linux, where the real
 * library does not exist. It holds the user32 functions the program declares and gives plain
 * answers: a failure wherever the program has its own fallback (cursor, window and monitor
 * rectangles go to Cursor and Screen), no window found, nothing moved. RegisterWindowMessage gives
 * each name one stable id in the range of registered messages. Built as libuser32.so beside the
 * exe, where Mono finds it for "user32.dll".
 */
#include <stdint.h>
#include <stddef.h>

typedef struct { int32_t x, y; } point;
typedef struct { int32_t left, top, right, bottom; } rect;

/* FNV-1a over the UTF-16 name, folded into 0xC000..0xFFFF. */
uint32_t RegisterWindowMessage(const uint16_t *name)
{
    uint32_t hash = 2166136261u;
    if (name == NULL) return 0;
    for (; *name; name++) { hash ^= *name; hash *= 16777619u; }
    return 0xC000u + (hash % 0x4000u);
}

void *FindWindow(const uint16_t *class_name, const uint16_t *window_name) { (void)class_name; (void)window_name; return NULL; }
void *FindWindowEx(void *parent, void *after, const uint16_t *class_name, const uint16_t *window_name) { (void)parent; (void)after; (void)class_name; (void)window_name; return NULL; }
int32_t PostMessage(void *window, uint32_t message, intptr_t w, intptr_t l) { (void)window; (void)message; (void)w; (void)l; return 0; }
void *WindowFromPoint(point p) { (void)p; return NULL; }
void *GetAncestor(void *window, uint32_t flags) { (void)window; (void)flags; return NULL; }
void *GetForegroundWindow(void) { return NULL; }
int16_t GetAsyncKeyState(int32_t key) { (void)key; return 0; }
int32_t GetCursorPos(point *p) { (void)p; return 0; }
int32_t GetWindowRect(void *window, rect *r) { (void)window; (void)r; return 0; }
int32_t ClientToScreen(void *window, point *p) { (void)window; (void)p; return 0; }
int32_t SetWindowPos(void *window, void *after, int32_t x, int32_t y, int32_t cx, int32_t cy, uint32_t flags) { (void)window; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags; return 1; }
void *MonitorFromPoint(point p, uint32_t flags) { (void)p; (void)flags; return NULL; }
int32_t GetMonitorInfo(void *monitor, void *info) { (void)monitor; (void)info; return 0; }
int32_t IsWindowVisible(void *window) { (void)window; return 0; }
int32_t DestroyIcon(void *icon) { (void)icon; return 1; }
intptr_t GetWindowLongPtrW(void *window, int32_t index) { (void)window; (void)index; return 0; }
intptr_t SetWindowLongPtrW(void *window, int32_t index, intptr_t value) { (void)window; (void)index; (void)value; return 0; }
int32_t UpdateLayeredWindow(void *window, void *screen, point *p, void *size, void *source, point *sp, int32_t key, void *blend, int32_t flags) { (void)window; (void)screen; (void)p; (void)size; (void)source; (void)sp; (void)key; (void)blend; (void)flags; return 0; }
