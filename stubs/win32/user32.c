/* Stand-in for Windows user32.dll: the functions src/ calls, backed by the X server of $DISPLAY
   (no window manager: the root's children are the top-level windows; HWND = X window id). */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/scrnsaver.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HWND;
typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { DWORD cbSize, dwTime; } LASTINPUTINFO;
typedef BOOL (*WNDENUMPROC)(HWND, intptr_t);
#define W ((Window)(uintptr_t)h)

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int (*prev_handler)(Display *, XErrorEvent *);

/* 本连接上的 X 错误（窗口已消失等）只让调用失败，其余交给原来的处理器 */
static int on_error(Display *d, XErrorEvent *e) { return d == dpy ? 0 : prev_handler(d, e); }

static Display *lock(void)
{
    pthread_mutex_lock(&mu);
    if (!dpy && (dpy = XOpenDisplay(NULL))) prev_handler = XSetErrorHandler(on_error);
    return dpy;
}
static void unlock(void) { if (dpy) XSync(dpy, False); pthread_mutex_unlock(&mu); }

static int attrs(Display *d, HWND h, XWindowAttributes *a) { return d && h && XGetWindowAttributes(d, W, a); }

BOOL GetLastInputInfo(LASTINPUTINFO *p)
{
    XScreenSaverInfo si;
    struct timespec ts;
    Display *d = lock();
    /* Mono 的 Environment.TickCount 用 CLOCK_MONOTONIC_COARSE（毫秒，截到 32 位） */
    int ok = d && p && p->cbSize == sizeof *p && XScreenSaverQueryInfo(d, DefaultRootWindow(d), &si)
             && !clock_gettime(CLOCK_MONOTONIC_COARSE, &ts);
    if (ok) p->dwTime = (DWORD)(ts.tv_sec * 1000ULL + ts.tv_nsec / 1000000 - si.idle);
    unlock();
    return ok;
}

void *MonitorFromPoint(POINT pt, DWORD flags)
{
    Display *d = lock();
    int in = d && pt.x >= 0 && pt.y >= 0 && pt.x < DisplayWidth(d, DefaultScreen(d)) && pt.y < DisplayHeight(d, DefaultScreen(d));
    void *m = d && (in || flags) ? (void *)(intptr_t)(DefaultScreen(d) + 1) : NULL; /* flags 0 = MONITOR_DEFAULTTONULL */
    unlock();
    return m;
}

BOOL EnumWindows(WNDENUMPROC cb, intptr_t lp)
{
    Window r, p, *c = NULL;
    unsigned n = 0;
    Display *d = lock();
    int ok = d && XQueryTree(d, DefaultRootWindow(d), &r, &p, &c, &n);
    unlock();
    if (ok) /* 自上而下（Z 序），回调返回 0 即停 */
        for (unsigned i = n; i-- > 0 && cb((HWND)(uintptr_t)c[i], lp);) ;
    if (c) XFree(c);
    return ok;
}

DWORD GetWindowThreadProcessId(HWND h, DWORD *pid)
{
    XResClientIdSpec spec = { (XID)(uintptr_t)h, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long n = 0;
    pid_t p = -1;
    Display *d = lock();
    if (d && h && XResQueryClientIds(d, 1, &spec, &n, &ids) == Success)
        for (long i = 0; i < n && p < 0; i++) p = XResGetClientPid(&ids[i]);
    if (ids) XResClientIdsDestroy(n, ids);
    unlock();
    if (p < 0) return 0;
    if (pid) *pid = (DWORD)p;
    return (DWORD)p; /* 线程 id：用主线程（= pid） */
}

BOOL IsWindowVisible(HWND h)
{
    XWindowAttributes a;
    Display *d = lock();
    int v = attrs(d, h, &a) && a.map_state == IsViewable;
    unlock();
    return v;
}

/* 窗口名（_NET_WM_NAME，否则 WM_NAME）的 UTF-8 */
static char *name_utf8(Display *d, HWND h)
{
    Atom t;
    int f;
    unsigned long n, rest;
    unsigned char *s = NULL;
    XTextProperty tp;
    char **list;
    int cnt;
    if (XGetWindowProperty(d, W, XInternAtom(d, "_NET_WM_NAME", False), 0, 4096, False,
                           XInternAtom(d, "UTF8_STRING", False), &t, &f, &n, &rest, &s) == Success && s && f == 8) {
        char *r = strdup((char *)s);
        XFree(s);
        return r;
    }
    if (s) XFree(s);
    if (!XGetWMName(d, W, &tp)) return NULL;
    char *r = NULL;
    if (Xutf8TextPropertyToTextList(d, &tp, &list, &cnt) >= Success && cnt > 0) {
        r = strdup(list[0]);
        XFreeStringList(list);
    }
    XFree(tp.value);
    return r;
}

int GetWindowTextW(HWND h, uint16_t *buf, int max)
{
    int k = 0;
    Display *d = lock();
    char *s = d && h && max > 0 ? name_utf8(d, h) : NULL;
    unlock();
    for (unsigned char *u = (unsigned char *)s; u && *u && k < max - 1;) {
        uint32_t c = *u++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        for (; more && (*u & 0xC0) == 0x80; more--) c = c << 6 | (*u++ & 0x3F);
        if (c >= 0x10000) {
            if (k + 2 > max - 1) break;
            c -= 0x10000;
            buf[k++] = 0xD800 | c >> 10;
            c = 0xDC00 | (c & 0x3FF);
        }
        buf[k++] = c;
    }
    if (max > 0) buf[k] = 0;
    free(s);
    return k;
}

BOOL GetWindowRect(HWND h, RECT *r)
{
    XWindowAttributes a;
    Window child;
    int x, y;
    Display *d = lock();
    int ok = attrs(d, h, &a) && XTranslateCoordinates(d, W, a.root, 0, 0, &x, &y, &child);
    if (ok) *r = (RECT){ x, y, x + a.width, y + a.height };
    unlock();
    return ok;
}

/* src 只以 SWP_NOZORDER | SWP_NOACTIVATE 调用：移动并改大小，Z 序不动 */
BOOL SetWindowPos(HWND h, HWND after, int x, int y, int cx, int cy, unsigned flags)
{
    XWindowAttributes a;
    Display *d = lock();
    int ok = attrs(d, h, &a);
    if (ok) XMoveResizeWindow(d, W, x, y, cx > 0 ? cx : 1, cy > 0 ? cy : 1);
    unlock();
    return ok;
}

/* SW_HIDE 0 = 取消映射，其余 = 映射；返回先前是否可见 */
BOOL ShowWindow(HWND h, int cmd)
{
    XWindowAttributes a;
    Display *d = lock();
    int was = attrs(d, h, &a) && a.map_state != IsUnmapped;
    if (d && h) cmd ? XMapWindow(d, W) : XUnmapWindow(d, W);
    unlock();
    return was;
}

BOOL SetForegroundWindow(HWND h)
{
    XWindowAttributes a;
    Display *d = lock();
    int ok = attrs(d, h, &a);
    if (ok) XRaiseWindow(d, W);
    if (ok && a.map_state == IsViewable) XSetInputFocus(d, W, RevertToParent, CurrentTime);
    unlock();
    return ok;
}

/* X 上没有提示横幅之类的窗口消息：一律答 0 */
intptr_t SendMessageW(HWND h, unsigned msg, uintptr_t wp, intptr_t lp) { return 0; }
