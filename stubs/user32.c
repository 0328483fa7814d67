/*
 * Stand-in for Windows' user32.dll on an X display, built as libuser32.so so that the unchanged
 * helper runs under Mono. It exports only the functions that the helper's DllImports name.
 *
 * An HWND is the X window id. A window's class is its WM_CLASS, its process the _NET_WM_PID that
 * CreateWindowEx sets, and its GWL_STYLE and GWL_EXSTYLE stay in the properties _POND_STYLE and
 * _POND_EXSTYLE. Minimized is the style's WS_MINIMIZE flag, and the window stays mapped. Z-order
 * is X's stacking order. Monitors come from POND_MONITORS ("left,top,right,bottom;..."), by
 * default the whole screen. Mono binds an import without CharSet.Unicode to the A name, so those
 * are exported as A; the W functions take UTF-16, and class names are taken as ASCII. An X error
 * on a stale handle makes that call fail, never the process.
 */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <uchar.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define WS_MINIMIZE 0x20000000u
#define WS_VISIBLE 0x10000000u

typedef int BOOL;
typedef uintptr_t HWND;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;
typedef struct { uint32_t size; RECT monitor, work; uint32_t flags; char device[32]; } MONITORINFOEXA;
typedef BOOL (*WNDENUMPROC)(HWND window, intptr_t data);
typedef BOOL (*MONITORENUMPROC)(uintptr_t monitor, uintptr_t dc, RECT *rect, intptr_t data);

static Display *dpy;
static Window root;
static int failed;
static RECT monitors[16];
static int monitor_count;

static int on_error(Display *display, XErrorEvent *error) {
    failed = 1;
    return 0;
}

/* Opens the display on first use and clears the error flag for the call that follows. */
static int begin(void) {
    if (!dpy) {
        XInitThreads();
        if (!(dpy = XOpenDisplay(NULL))) return 0;
        XSetErrorHandler(on_error);
        root = DefaultRootWindow(dpy);
        for (const char *spec = getenv("POND_MONITORS"); spec && monitor_count < 16;) {
            RECT *m = &monitors[monitor_count];
            if (sscanf(spec, "%d,%d,%d,%d", &m->left, &m->top, &m->right, &m->bottom) == 4) monitor_count++;
            spec = strchr(spec, ';');
            if (spec) spec++;
        }
        if (!monitor_count) {
            monitors[0] = (RECT) {0, 0, DisplayWidth(dpy, DefaultScreen(dpy)), DisplayHeight(dpy, DefaultScreen(dpy))};
            monitor_count = 1;
        }
    }
    failed = 0;
    return 1;
}

/* Waits for the server, so that an error on a stale handle is seen as a failed call. */
static BOOL done(void) {
    XSync(dpy, False);
    return !failed;
}

static Atom atom(const char *name) {
    return XInternAtom(dpy, name, False);
}

static unsigned long get_long(Window window, const char *name) {
    Atom type;
    int format;
    unsigned long count, rest, value = 0;
    unsigned char *data = NULL;
    if (XGetWindowProperty(dpy, window, atom(name), 0, 1, False, XA_CARDINAL, &type, &format,
            &count, &rest, &data) == Success && data) {
        if (count) value = *(unsigned long *) data;
        XFree(data);
    }
    return value;
}

static void set_long(Window window, const char *name, unsigned long value) {
    XChangeProperty(dpy, window, atom(name), XA_CARDINAL, 32, PropModeReplace, (unsigned char *) &value, 1);
}

static void narrow(const char16_t *text, char *out, size_t size) {
    size_t i = 0;
    for (; text && text[i] && i + 1 < size; i++) out[i] = (char) text[i];
    out[i] = 0;
}

/* Children from the bottom of the stack to the top; the caller frees the list. */
static Window *children_of(Window window, unsigned *count) {
    Window unused, parent, *children = NULL;
    if (!XQueryTree(dpy, window, &unused, &parent, &children, count)) *count = 0;
    return children;
}

static Window parent_of(Window window) {
    Window unused, parent = 0, *children = NULL;
    unsigned count;
    if (window && XQueryTree(dpy, window, &unused, &parent, &children, &count) && children) XFree(children);
    return parent;
}

/* The top-level window that holds the window, 0 for the root or a stale handle. */
static Window top_of(Window window) {
    Window parent = 0;
    while (window && (parent = parent_of(window)) && parent != root) window = parent;
    return parent == root ? window : 0;
}

static int class_is(Window window, const char *name) {
    XClassHint hint = {NULL, NULL};
    int same = 0;
    if (XGetClassHint(dpy, window, &hint)) {
        same = !name || !strcmp(hint.res_class, name);
        XFree(hint.res_name);
        XFree(hint.res_class);
    }
    return same;
}

static Window create_window(unsigned ex, const char *name, unsigned style, int x, int y, int width,
        int height, Window parent) {
    Window window = XCreateSimpleWindow(dpy, parent ? parent : root, x, y, width > 0 ? width : 1,
        height > 0 ? height : 1, 0, 0, WhitePixel(dpy, DefaultScreen(dpy)));
    XClassHint hint = {(char *) name, (char *) name};
    XSetClassHint(dpy, window, &hint);
    set_long(window, "_NET_WM_PID", (unsigned long) getpid());
    set_long(window, "_POND_STYLE", style);
    set_long(window, "_POND_EXSTYLE", ex);
    if (style & WS_VISIBLE) XMapWindow(dpy, window);
    return done() ? window : 0;
}

EXPORT HWND CreateWindowExW(uint32_t ex, const char16_t *cls, const char16_t *title, uint32_t style,
        int x, int y, int width, int height, HWND parent, HWND menu, void *instance, void *param) {
    char name[256];
    narrow(cls, name, sizeof name);
    return begin() ? create_window(ex, name, style, x, y, width, height, parent) : 0;
}

EXPORT BOOL DestroyWindow(HWND window) {
    if (!begin() || !window) return 0;
    XDestroyWindow(dpy, window);
    return done();
}

EXPORT BOOL IsWindow(HWND window) {
    XWindowAttributes attributes;
    return begin() && window && XGetWindowAttributes(dpy, window, &attributes);
}

/* Visible when the window and all its ancestors are mapped. */
EXPORT BOOL IsWindowVisible(HWND window) {
    XWindowAttributes attributes;
    return begin() && window && XGetWindowAttributes(dpy, window, &attributes) &&
        attributes.map_state == IsViewable;
}

EXPORT BOOL IsIconic(HWND window) {
    return begin() && window && (get_long(window, "_POND_STYLE") & WS_MINIMIZE) != 0;
}

EXPORT BOOL IsChild(HWND parent, HWND child) {
    if (!begin() || !parent) return 0;
    for (Window window = parent_of(child); window; window = parent_of(window))
        if (window == parent) return 1;
    return 0;
}

/* SW_HIDE unmaps; SW_SHOWNORMAL, SW_SHOWNOACTIVATE and SW_RESTORE also end a minimize. */
EXPORT BOOL ShowWindow(HWND window, int command) {
    BOOL was = IsWindowVisible(window);
    if (!begin() || !window) return 0;
    if (command == 0) {
        XUnmapWindow(dpy, window);
    } else {
        if (command == 1 || command == 4 || command == 9)
            set_long(window, "_POND_STYLE", get_long(window, "_POND_STYLE") & ~WS_MINIMIZE);
        XMapWindow(dpy, window);
    }
    done();
    return was;
}

EXPORT int GetClassNameW(HWND window, char16_t *out, int size) {
    XClassHint hint = {NULL, NULL};
    int length = 0;
    if (!begin() || !window || size <= 0 || !XGetClassHint(dpy, window, &hint)) return 0;
    for (; hint.res_class[length] && length + 1 < size; length++) out[length] = (unsigned char) hint.res_class[length];
    out[length] = 0;
    XFree(hint.res_name);
    XFree(hint.res_class);
    return length;
}

/* Direct children of the parent (top-level windows for 0), from the top of the stack down. The
   helper passes no title, so only the class is compared. */
EXPORT HWND FindWindowExW(HWND parent, HWND after, const char16_t *cls, const char16_t *title) {
    char name[256];
    unsigned count;
    HWND found = 0;
    if (!begin()) return 0;
    narrow(cls, name, sizeof name);
    Window *children = children_of(parent ? parent : root, &count);
    int index = (int) count - 1;
    if (after) {
        while (index >= 0 && children[index] != after) index--;
        index--;
    }
    for (; index >= 0 && !found; index--)
        if (class_is(children[index], cls ? name : NULL)) found = children[index];
    if (children) XFree(children);
    return found;
}

EXPORT HWND FindWindowW(const char16_t *cls, const char16_t *title) {
    return FindWindowExW(0, 0, cls, title);
}

/* Top-level windows, from the top of the stack down, until the callback returns false. */
EXPORT BOOL EnumWindows(WNDENUMPROC callback, intptr_t data) {
    unsigned count;
    if (!begin()) return 0;
    Window *children = children_of(root, &count);
    for (int index = (int) count - 1; index >= 0; index--)
        if (!callback(children[index], data)) break;
    if (children) XFree(children);
    return 1;
}

/* GW_HWNDNEXT (2) is the sibling below, GW_HWNDPREV (3) the sibling above. */
EXPORT HWND GetWindow(HWND window, unsigned command) {
    unsigned count;
    HWND found = 0;
    if (!begin() || !window || (command != 2 && command != 3)) return 0;
    Window *siblings = children_of(parent_of(window), &count);
    for (unsigned index = 0; index < count; index++) {
        if (siblings[index] != window) continue;
        if (command == 2 && index > 0) found = siblings[index - 1];
        if (command == 3 && index + 1 < count) found = siblings[index + 1];
    }
    if (siblings) XFree(siblings);
    return found;
}

/* GA_PARENT (1) gives the parent, the root standing for the desktop; GA_ROOT and GA_ROOTOWNER
   the top-level window. */
EXPORT HWND GetAncestor(HWND window, unsigned flags) {
    if (!begin() || !window) return 0;
    return flags == 1 ? parent_of(window) : top_of(window);
}

EXPORT HWND SetParent(HWND window, HWND parent) {
    XWindowAttributes attributes;
    if (!begin() || !window || !XGetWindowAttributes(dpy, window, &attributes)) return 0;
    Window previous = parent_of(window);
    XReparentWindow(dpy, window, parent ? parent : root, attributes.x, attributes.y);
    return done() ? previous : 0;
}

EXPORT BOOL GetWindowRect(HWND window, RECT *rect) {
    XWindowAttributes attributes;
    Window child;
    int x, y;
    if (!begin() || !window || !XGetWindowAttributes(dpy, window, &attributes) ||
            !XTranslateCoordinates(dpy, window, root, 0, 0, &x, &y, &child)) return 0;
    *rect = (RECT) {x, y, x + attributes.width, y + attributes.height};
    return 1;
}

/* HWND_BOTTOM (1) lowers; HWND_TOP, HWND_TOPMOST and HWND_NOTOPMOST raise, as no window here is
   topmost; any other window puts this one right below it. */
EXPORT BOOL SetWindowPos(HWND window, HWND after, int x, int y, int width, int height, unsigned flags) {
    XWindowChanges changes = {0};
    unsigned mask = 0;
    intptr_t place = (intptr_t) after;
    if (!begin() || !window) return 0;
    if (!(flags & 2)) { changes.x = x; changes.y = y; mask |= CWX | CWY; }
    if (!(flags & 1)) { changes.width = width > 0 ? width : 1; changes.height = height > 0 ? height : 1; mask |= CWWidth | CWHeight; }
    if (!(flags & 4)) {
        mask |= CWStackMode;
        changes.stack_mode = place == 1 ? Below : Above;
        if (place > 1) { changes.sibling = after; changes.stack_mode = Below; mask |= CWSibling; }
    }
    XConfigureWindow(dpy, window, mask, &changes);
    if (flags & 0x40) XMapWindow(dpy, window);
    if (flags & 0x80) XUnmapWindow(dpy, window);
    return done();
}

EXPORT int GetWindowLongA(HWND window, int index) {
    if (!begin() || !window || (index != -16 && index != -20)) return 0;
    return (int) get_long(window, index == -16 ? "_POND_STYLE" : "_POND_EXSTYLE");
}

EXPORT int SetWindowLongA(HWND window, int index, int value) {
    int previous = GetWindowLongA(window, index);
    if (!begin() || !window || (index != -16 && index != -20)) return 0;
    set_long(window, index == -16 ? "_POND_STYLE" : "_POND_EXSTYLE", (uint32_t) value);
    return done() ? previous : 0;
}

EXPORT uint32_t GetWindowThreadProcessId(HWND window, uint32_t *pid) {
    uint32_t owner = begin() && IsWindow(window) ? (uint32_t) get_long(window, "_NET_WM_PID") : 0;
    if (pid) *pid = owner;
    return owner;
}

/* The top-level window that has the input focus. */
EXPORT HWND GetForegroundWindow(void) {
    Window focus;
    int revert;
    if (!begin() || !XGetInputFocus(dpy, &focus, &revert) || focus == None || focus == PointerRoot) return 0;
    return top_of(focus);
}

/* Reads the pointer's position on the screen and its button state. */
static int query_pointer(POINT *point, unsigned *mask) {
    Window unused, child;
    int local_x, local_y;
    return begin() && XQueryPointer(dpy, root, &unused, &child, &point->x, &point->y, &local_x, &local_y, mask);
}

EXPORT BOOL GetCursorPos(POINT *point) {
    unsigned mask;
    return query_pointer(point, &mask);
}

/* Only VK_LBUTTON (1) is read, from the pointer's first button. */
EXPORT int16_t GetAsyncKeyState(int key) {
    POINT point;
    unsigned mask;
    if (key != 1 || !query_pointer(&point, &mask)) return 0;
    return (mask & Button1Mask) ? (int16_t) 0x8000 : 0;
}

/* The deepest viewable window at the point. */
EXPORT HWND WindowFromPoint(POINT point) {
    Window window, child;
    int x, y;
    if (!begin()) return 0;
    for (window = root; XTranslateCoordinates(dpy, root, window, point.x, point.y, &x, &y, &child) && child;)
        window = child;
    return window == root ? 0 : window;
}

/* An HMONITOR is the monitor's index plus one. Flags 0, 1 and 2 give no monitor, the primary and
   the nearest monitor for a window that lies on none. */
EXPORT uintptr_t MonitorFromWindow(HWND window, unsigned flags) {
    RECT r;
    long best = 0, nearest = -1;
    uintptr_t found = 0, near = 1;
    if (!GetWindowRect(window, &r)) return flags ? 1 : 0;
    for (int index = 0; index < monitor_count; index++) {
        RECT *m = &monitors[index];
        long width = (r.right < m->right ? r.right : m->right) - (r.left > m->left ? r.left : m->left);
        long height = (r.bottom < m->bottom ? r.bottom : m->bottom) - (r.top > m->top ? r.top : m->top);
        long gap = (width < 0 ? -width : 0) + (height < 0 ? -height : 0);
        if (width > 0 && height > 0 && width * height > best) { best = width * height; found = index + 1; }
        if (nearest < 0 || gap < nearest) { nearest = gap; near = index + 1; }
    }
    return found ? found : flags == 2 ? near : flags == 1 ? 1 : 0;
}

/* Fills MONITORINFO, and the device name (\\.\DISPLAYn) too when the size is MONITORINFOEXA's. */
EXPORT BOOL GetMonitorInfoA(uintptr_t monitor, MONITORINFOEXA *info) {
    if (!begin() || monitor < 1 || monitor > (uintptr_t) monitor_count) return 0;
    info->monitor = info->work = monitors[monitor - 1];
    info->flags = monitor == 1;
    if (info->size >= sizeof(MONITORINFOEXA)) snprintf(info->device, sizeof info->device, "\\\\.\\DISPLAY%u", (unsigned) monitor);
    return 1;
}

EXPORT BOOL EnumDisplayMonitors(uintptr_t dc, RECT *clip, MONITORENUMPROC callback, intptr_t data) {
    if (!begin()) return 0;
    for (int index = 0; index < monitor_count; index++) {
        RECT rect = monitors[index];
        if (!callback(index + 1, 0, &rect, data)) break;
    }
    return 1;
}

/* The message goes as a _POND_MESSAGE client message to the process that created the window,
   which answers with _POND_REPLY to a window made for the call; 0 when no answer comes in time. */
EXPORT intptr_t SendMessageTimeoutA(HWND window, unsigned message, uintptr_t wparam, intptr_t lparam,
        unsigned flags, unsigned timeout, uintptr_t *result) {
    XEvent event = {0};
    struct timespec start, now;
    intptr_t answered = 0;
    if (!begin() || !window) return 0;
    Window reply = XCreateSimpleWindow(dpy, root, 0, 0, 1, 1, 0, 0, 0);
    event.xclient.type = ClientMessage;
    event.xclient.window = window;
    event.xclient.message_type = atom("_POND_MESSAGE");
    event.xclient.format = 32;
    event.xclient.data.l[0] = message;
    event.xclient.data.l[1] = (long) wparam;
    event.xclient.data.l[2] = lparam;
    event.xclient.data.l[3] = (long) reply;
    XSendEvent(dpy, window, False, 0, &event);
    clock_gettime(CLOCK_MONOTONIC, &start);
    for (now = start; done() && (now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000 < timeout;
            clock_gettime(CLOCK_MONOTONIC, &now)) {
        if (XCheckTypedWindowEvent(dpy, reply, ClientMessage, &event)) {
            if (result) *result = (uintptr_t) event.xclient.data.l[0];
            answered = 1;
            break;
        }
        usleep(5000);
    }
    XDestroyWindow(dpy, reply);
    XSync(dpy, False);
    return answered;
}

EXPORT BOOL SetProcessDPIAware(void) {
    return 1;
}

/* Every monitor here has one scale, so the context changes nothing. */
EXPORT intptr_t SetThreadDpiAwarenessContext(intptr_t context) {
    return -1;
}
