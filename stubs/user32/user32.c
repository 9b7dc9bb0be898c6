/*
 * STAND-IN for Windows' user32.dll, for running FistRunner under Mono on Linux/X11.
 * It is not user32: it exports only the entry points that src/NativeMethods.cs declares
 * and does their work on the X display ($DISPLAY) with Xlib and XTest.
 * Built by src/FistRunner.csproj into libuser32.so beside FistRunner.exe; Mono loads it
 * there for DllImport("user32.dll").
 *
 * - A window handle (HWND) is a top-level X window (a child of the root window).
 * - The foreground window is the one with the input focus, or the one under the pointer
 *   while the focus follows the pointer.
 * - Titles are _NET_WM_NAME (UTF-8) or WM_NAME, converted to and from UTF-16.
 * - Pointer, buttons and typed text go through XTest.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/extensions/XTest.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uintptr_t HWND;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef BOOL (*WNDENUMPROC)(HWND, intptr_t);
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

#define SW_MAXIMIZE 3
#define SW_MINIMIZE 6
#define KEYEVENTF_KEYUP 0x2
#define KEYEVENTF_UNICODE 0x4

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int x_error;
static XErrorHandler previous_handler;

/* Errors on our own connection (a closed window, say) become return values, not exits. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d != dpy && previous_handler) return previous_handler(d, e);
    x_error = e->error_code;
    return 0;
}

static Display *lock(void)
{
    pthread_mutex_lock(&mu);
    if (!dpy) dpy = XOpenDisplay(NULL);
    previous_handler = XSetErrorHandler(on_error);
    x_error = 0;
    return dpy;
}

static void unlock(void)
{
    if (dpy) XSync(dpy, False);
    XSetErrorHandler(previous_handler);
    pthread_mutex_unlock(&mu);
}

static Window root(void) { return DefaultRootWindow(dpy); }

static int attributes(Window w, XWindowAttributes *a)
{
    if (!w) return 0;
    x_error = 0;
    return XGetWindowAttributes(dpy, w, a) && !x_error;
}

/* Climbs from any window to its top-level ancestor; 0 for the root or a dead window. */
static Window top_level(Window w)
{
    Window r, parent, *kids;
    unsigned int n;
    while (w && w != root()) {
        x_error = 0;
        if (!XQueryTree(dpy, w, &r, &parent, &kids, &n) || x_error) return 0;
        if (kids) XFree(kids);
        if (parent == r) return w;
        w = parent;
    }
    return 0;
}

static Atom atom(const char *name) { return XInternAtom(dpy, name, False); }

/* WM_STATE IconicState marks a window this stand-in minimised: Windows still counts it visible. */
static long wm_state(Window w)
{
    Atom type;
    int format;
    unsigned long n, after;
    unsigned char *data = NULL;
    long state = 0;
    if (XGetWindowProperty(dpy, w, atom("WM_STATE"), 0, 2, False, AnyPropertyType, &type, &format, &n, &after, &data) == Success && data && n > 0 && format == 32)
        state = ((long *)data)[0];
    if (data) XFree(data);
    return state;
}

static void set_wm_state(Window w, long state)
{
    long data[2] = { state, None };
    XChangeProperty(dpy, w, atom("WM_STATE"), atom("WM_STATE"), 32, PropModeReplace, (unsigned char *)data, 2);
}

static int shown(Window w)
{
    XWindowAttributes a;
    return attributes(w, &a) && (a.map_state == IsViewable || wm_state(w) == IconicState);
}

/* ---- UTF-8 <-> UTF-16 ---- */

static int utf8_to_utf16(const unsigned char *s, uint16_t *out, int max)
{
    int n = 0;
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (out && n + 1 < max) { out[n] = 0xD800 | ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 | (c & 0x3FF); }
            n += 2;
        } else {
            if (out && n < max) out[n] = (uint16_t)c;
            n++;
        }
    }
    return n;
}

static char *utf16_to_utf8(const uint16_t *s)
{
    size_t len = 0;
    while (s[len]) len++;
    char *out = malloc(len * 3 + 1), *p = out;
    for (size_t i = 0; i < len; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* The title as malloc'd UTF-8: _NET_WM_NAME first, else WM_NAME; NULL when there is none. */
static char *title_utf8(Window w)
{
    Atom type;
    int format;
    unsigned long n, after;
    unsigned char *data = NULL;
    char *title = NULL;
    x_error = 0;
    if (XGetWindowProperty(dpy, w, atom("_NET_WM_NAME"), 0, 4096, False, atom("UTF8_STRING"), &type, &format, &n, &after, &data) == Success && data && !x_error) {
        title = strdup((char *)data);
    } else {
        XTextProperty tp;
        char **list;
        int count;
        if (!x_error && XGetWMName(dpy, w, &tp) && tp.value) {
            if (Xutf8TextPropertyToTextList(dpy, &tp, &list, &count) >= Success && count > 0) {
                title = strdup(list[0]);
                XFreeStringList(list);
            }
            XFree(tp.value);
        }
    }
    if (data) XFree(data);
    return title;
}

/* ---- windows ---- */

HWND GetForegroundWindow(void)
{
    Window w = 0, r, child;
    int revert, rx, ry, x, y;
    unsigned int mask;
    if (lock()) {
        XGetInputFocus(dpy, &w, &revert);
        if (w == None || w == PointerRoot || w == root()) {
            child = 0;
            XQueryPointer(dpy, root(), &r, &child, &rx, &ry, &x, &y, &mask);
            w = child;
        }
        w = top_level(w);
    }
    unlock();
    return w;
}

BOOL SetForegroundWindow(HWND h)
{
    XWindowAttributes a;
    BOOL ok = 0;
    if (lock() && attributes(h, &a) && a.map_state == IsViewable) {
        XRaiseWindow(dpy, h);
        XSetInputFocus(dpy, h, RevertToPointerRoot, CurrentTime);
        XSync(dpy, False);
        ok = !x_error;
    }
    unlock();
    return ok;
}

BOOL IsWindow(HWND h)
{
    XWindowAttributes a;
    BOOL ok = lock() && attributes(h, &a);
    unlock();
    return ok;
}

BOOL IsWindowVisible(HWND h)
{
    BOOL ok = lock() && shown(h);
    unlock();
    return ok;
}

/* Walks the root window's children from the top of the stack down, as Windows walks the Z order. */
BOOL EnumWindows(WNDENUMPROC proc, intptr_t lparam)
{
    Window r, parent, *kids = NULL, *copy = NULL;
    unsigned int n = 0;
    if (lock() && XQueryTree(dpy, root(), &r, &parent, &kids, &n) && n) {
        copy = malloc(n * sizeof(Window));
        memcpy(copy, kids, n * sizeof(Window));
    }
    if (kids) XFree(kids);
    unlock();
    /* The callback calls back into this library, so the lock is not held here. */
    while (copy && n-- > 0)
        if (!proc(copy[n], lparam)) break;
    free(copy);
    return 1;
}

int GetWindowTextLength(HWND h)
{
    int n = 0;
    if (lock() && h) {
        char *t = title_utf8(h);
        if (t) n = utf8_to_utf16((unsigned char *)t, NULL, 0);
        free(t);
    }
    unlock();
    return n;
}

int GetWindowText(HWND h, uint16_t *buffer, int max)
{
    int n = 0;
    if (max <= 0) return 0;
    buffer[0] = 0;
    if (lock() && h) {
        char *t = title_utf8(h);
        if (t) {
            n = utf8_to_utf16((unsigned char *)t, buffer, max - 1);
            if (n > max - 1) n = max - 1;
            buffer[n] = 0;
        }
        free(t);
    }
    unlock();
    return n;
}

BOOL SetWindowText(HWND h, const uint16_t *text)
{
    XWindowAttributes a;
    BOOL ok = 0;
    if (lock() && attributes(h, &a)) {
        char *t = utf16_to_utf8(text);
        XTextProperty tp;
        XChangeProperty(dpy, h, atom("_NET_WM_NAME"), atom("UTF8_STRING"), 8, PropModeReplace, (unsigned char *)t, strlen(t));
        if (Xutf8TextListToTextProperty(dpy, &t, 1, XStdICCTextStyle, &tp) >= Success) {
            XSetWMName(dpy, h, &tp);
            XFree(tp.value);
        }
        free(t);
        XSync(dpy, False);
        ok = !x_error;
    }
    unlock();
    return ok;
}

/* The outer rectangle, border included, in root coordinates (as Windows' GetWindowRect). */
static int outer_rect(Window w, RECT *rect, int *border)
{
    XWindowAttributes a;
    Window child;
    int x, y;
    if (!attributes(w, &a) || !XTranslateCoordinates(dpy, w, root(), 0, 0, &x, &y, &child)) return 0;
    *border = a.border_width;
    rect->left = x - a.border_width;
    rect->top = y - a.border_width;
    rect->right = x + a.width + a.border_width;
    rect->bottom = y + a.height + a.border_width;
    return 1;
}

static int move_outer(Window w, int x, int y, int width, int height)
{
    RECT r;
    int border;
    if (!outer_rect(w, &r, &border) || width <= 2 * border || height <= 2 * border) return 0;
    XMoveResizeWindow(dpy, w, x, y, width - 2 * border, height - 2 * border);
    XSync(dpy, False);
    return !x_error;
}

BOOL GetWindowRect(HWND h, RECT *rect)
{
    int border;
    BOOL ok = lock() && outer_rect(h, rect, &border);
    unlock();
    return ok;
}

BOOL MoveWindow(HWND h, int x, int y, int width, int height, BOOL repaint)
{
    (void)repaint;
    BOOL ok = lock() && move_outer(h, x, y, width, height);
    unlock();
    return ok;
}

/* Returns whether the window was shown before, as Windows does. The size before the first
 * maximise is kept in _FISTRUNNER_RESTORE so that a restore brings it back. */
BOOL ShowWindow(HWND h, int cmd)
{
    BOOL was = 0;
    if (lock() && shown(h)) was = 1;
    if (dpy && !x_error && h) {
        Atom keep = atom("_FISTRUNNER_RESTORE"), type;
        int format, border;
        unsigned long n, after;
        unsigned char *data = NULL;
        RECT r;
        if (cmd == SW_MINIMIZE) {
            set_wm_state(h, IconicState);
            XUnmapWindow(dpy, h);
        } else if (cmd == SW_MAXIMIZE) {
            /* A second maximise keeps the size kept by the first. */
            int kept = XGetWindowProperty(dpy, h, keep, 0, 4, False, XA_CARDINAL, &type, &format, &n, &after, &data) == Success && data && n == 4;
            if (data) XFree(data);
            if (!kept && outer_rect(h, &r, &border)) {
                long geometry[4] = { r.left, r.top, r.right - r.left, r.bottom - r.top };
                XChangeProperty(dpy, h, keep, XA_CARDINAL, 32, PropModeReplace, (unsigned char *)geometry, 4);
            }
            set_wm_state(h, NormalState);
            move_outer(h, 0, 0, DisplayWidth(dpy, DefaultScreen(dpy)), DisplayHeight(dpy, DefaultScreen(dpy)));
            XMapRaised(dpy, h);
        } else {
            if (XGetWindowProperty(dpy, h, keep, 0, 4, True, XA_CARDINAL, &type, &format, &n, &after, &data) == Success && data && n == 4) {
                long *g = (long *)data;
                move_outer(h, g[0], g[1], g[2], g[3]);
            }
            if (data) XFree(data);
            set_wm_state(h, NormalState);
            XMapRaised(dpy, h);
        }
    }
    unlock();
    return was;
}

/* ---- pointer ---- */

BOOL GetCursorPos(POINT *p)
{
    Window r, child;
    int rx = 0, ry = 0, x, y;
    unsigned int mask;
    BOOL ok = lock() && XQueryPointer(dpy, root(), &r, &child, &rx, &ry, &x, &y, &mask);
    p->x = rx;
    p->y = ry;
    unlock();
    return ok;
}

BOOL SetCursorPos(int x, int y)
{
    BOOL ok = lock() && XTestFakeMotionEvent(dpy, -1, x, y, CurrentTime);
    unlock();
    return ok;
}

/* The deepest window under the point; 0 over the bare root window. */
HWND WindowFromPoint(POINT p)
{
    Window w = 0, child;
    int x, y;
    if (lock()) {
        Window at = root();
        while (XTranslateCoordinates(dpy, root(), at, p.x, p.y, &x, &y, &child) && child) at = child;
        w = at == root() ? 0 : at;
    }
    unlock();
    return w;
}

/* FistRunner asks only for GA_ROOT, the top-level window that holds h. */
HWND GetAncestor(HWND h, unsigned int flags)
{
    Window w = 0;
    (void)flags;
    if (lock()) w = top_level(h);
    unlock();
    return w;
}

/* ---- keyboard ---- */

static KeySym vk_keysym(unsigned int vk)
{
    if ((vk >= '0' && vk <= '9')) return vk;
    if (vk >= 'A' && vk <= 'Z') return vk + ('a' - 'A');
    switch (vk) {
    case 0x08: return XK_BackSpace;
    case 0x09: return XK_Tab;
    case 0x0D: return XK_Return;
    case 0x10: return XK_Shift_L;
    case 0x11: return XK_Control_L;
    case 0x12: return XK_Alt_L;
    case 0x1B: return XK_Escape;
    case 0x20: return XK_space;
    }
    return NoSymbol;
}

static void press_keysym(KeySym ks, int down)
{
    KeyCode kc = ks == NoSymbol ? 0 : XKeysymToKeycode(dpy, ks);
    if (kc) XTestFakeKeyEvent(dpy, kc, down, CurrentTime);
}

/* The spare keycodes, with no keysyms or only characters borrowed earlier, lent in turn to
   characters that the keymap lacks (Japanese): one is remapped only after the others have been
   used, so a program that reads a key late still finds its character. held[] is what each holds. */
static KeyCode spare[256];
static KeySym held[256];
static int spares = -1, next;

static void find_spares(void)
{
    int min, max, per;
    spares = 0;
    XDisplayKeycodes(dpy, &min, &max);
    KeySym *map = XGetKeyboardMapping(dpy, min, max - min + 1, &per);
    for (int kc = max; kc >= min; kc--) {
        int empty = 1;
        for (int i = 0; i < per; i++) {
            KeySym ks = map[(kc - min) * per + i];
            /* A Unicode keysym beyond Latin-1 was lent by an earlier run on this display. */
            if (ks != NoSymbol && ks < 0x01000100) empty = 0;
        }
        if (empty) spare[spares++] = kc;
    }
    XFree(map);
}

static void type_unicode(uint32_t c, int down)
{
    KeySym ks = c == '\r' || c == '\n' ? XK_Return : c == '\t' ? XK_Tab : c < 0x100 ? c : 0x01000000 | c;
    KeyCode kc = XKeysymToKeycode(dpy, ks);
    if (spares < 0) find_spares();
    /* A lent keycode may since hold another character; this client's copy of the map is not refreshed. */
    for (int i = 0; i < spares; i++) if (spare[i] == kc) kc = 0;
    if (kc) {
        /* A character in the second column of its key (capitals, most symbols) needs Shift. */
        int shift = XkbKeycodeToKeysym(dpy, kc, 0, 0) != ks;
        if (shift && down) press_keysym(XK_Shift_L, 1);
        XTestFakeKeyEvent(dpy, kc, down, CurrentTime);
        if (shift && !down) press_keysym(XK_Shift_L, 0);
        return;
    }
    if (!spares) return;
    if (down) {
        next = (next + 1) % spares;
        kc = spare[next];
        held[kc] = ks;
        KeySym both[2] = { ks, ks };
        XChangeKeyboardMapping(dpy, kc, 2, both, 1);
        XSync(dpy, False);
        usleep(20000);
    }
    /* A key up goes to the keycode that its key down was lent, the latest first. */
    for (int i = 0; i < spares && !kc; i++) {
        KeyCode lent = spare[(next - i + spares) % spares];
        if (held[lent] == ks) kc = lent;
    }
    if (!kc) return;
    XTestFakeKeyEvent(dpy, kc, down, CurrentTime);
    XSync(dpy, False);
    /* Clients read the key through the mapping they hold; give them time before it changes again. */
    if (!down) usleep(20000);
}

void keybd_event(unsigned char vk, unsigned char scan, unsigned int flags, uintptr_t extra)
{
    (void)scan;
    (void)extra;
    if (lock()) press_keysym(vk_keysym(vk), !(flags & KEYEVENTF_KEYUP));
    unlock();
}

unsigned int SendInput(unsigned int count, INPUT *inputs, int size)
{
    static const unsigned int buttons[3] = { 1, 3, 2 }; /* left, right, middle */
    static uint32_t high[2]; /* pending high surrogate, for key up and key down */
    unsigned int done = 0;
    if (size != (int)sizeof(INPUT)) return 0;
    if (lock()) {
        for (; done < count; done++) {
            INPUT *in = &inputs[done];
            if (in->type == 0) {
                for (int b = 0; b < 3; b++) {
                    if (in->u.mi.dwFlags & (0x2u << (2 * b))) XTestFakeButtonEvent(dpy, buttons[b], True, CurrentTime);
                    if (in->u.mi.dwFlags & (0x4u << (2 * b))) XTestFakeButtonEvent(dpy, buttons[b], False, CurrentTime);
                }
            } else if (in->type == 1) {
                int down = !(in->u.ki.dwFlags & KEYEVENTF_KEYUP);
                uint32_t c = in->u.ki.wScan;
                if (!(in->u.ki.dwFlags & KEYEVENTF_UNICODE)) press_keysym(vk_keysym(in->u.ki.wVk), down);
                /* A high surrogate waits for its low one; the pair is typed as one character. */
                else if (c >= 0xD800 && c < 0xDC00) high[down] = c;
                else {
                    if (c >= 0xDC00 && c < 0xE000 && high[down]) c = 0x10000 + ((high[down] - 0xD800) << 10) + (c - 0xDC00);
                    high[down] = 0;
                    type_unicode(c, down);
                }
            }
            XSync(dpy, False);
        }
    }
    unlock();
    return done;
}
