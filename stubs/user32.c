/* Stand-in for the Windows host's user32.dll under Mono on X11 (built into libuser32.so beside
 * the .exe, where Mono looks for "user32.dll"). Only the functions that the program imports, each
 * doing its work over X11:
 * - SetWindowsHookEx(WH_MOUSE_LL): every pointer button press and release that the X server sees
 *   (RECORD extension) reaches the callback on a thread of its own, as the Windows message and a
 *   MSLLHOOKSTRUCT. X has no way to swallow a click, so a non-zero return changes nothing.
 * - GetAsyncKeyState: bit 0x8000 while Shift, Ctrl, Alt (left or right) or Escape is down. X reports
 *   the events after the fact, so on the hook's thread the keyboard is the one recorded up to the
 *   event being delivered, as on Windows; elsewhere it is the X keyboard now.
 * - GetForegroundWindow / SetForegroundWindow / IsWindow / IsChild: a top-level window is named by
 *   its first child window where it has one, which is the number Mono gives a Form's Handle (Mono's
 *   client window inside its top-level window). With no window manager, the focus is the window that
 *   X gives it: one set by XSetInputFocus, or the top-level window under the pointer (PointerRoot).
 * - GetWindowThreadProcessId: the process of the X client that made the window (X-Resource
 *   extension); the answer is non-zero when the process is known, the thread is not told. */
#include <X11/Xlib.h>
#include <X11/Xproto.h>
#include <X11/keysym.h>
#include <X11/extensions/record.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef intptr_t (*HookProc)(int code, intptr_t wparam, intptr_t lparam);
typedef struct { int32_t x, y; uint32_t mouseData, flags, time; uintptr_t extra; } MouseHook;
typedef struct { HookProc proc; Display *data, *control; XRecordContext context; pthread_t thread; char keys[32]; } Hook;
static Hook *active;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int failed;
static int (*previous)(Display *, XErrorEvent *);

/* Errors on this library's own connection are noted; the others go to the handler before it (Mono's). */
static int on_error(Display *d, XErrorEvent *e) { if (d == dpy) { failed = 1; return 0; } return previous ? previous(d, e) : 0; }

static Display *open_display(void) {
    if (!dpy && (dpy = XOpenDisplay(NULL))) previous = XSetErrorHandler(on_error);
    failed = 0;
    return dpy;
}

static Window top_level(Window w) {
    Window root, parent, *children; unsigned int n;
    while (w && XQueryTree(dpy, w, &root, &parent, &children, &n)) {
        if (children) XFree(children);
        if (parent == root) return w;
        w = parent;
    }
    return 0;
}

static Window first_child(Window w) {
    Window root, parent, *children, child = w; unsigned int n;
    if (XQueryTree(dpy, w, &root, &parent, &children, &n) && children) { if (n) child = children[0]; XFree(children); }
    return child;
}

static void deliver(XPointer closure, XRecordInterceptData *d) {
    Hook *h = (Hook *)closure;
    if (d->category == XRecordFromServer) {
        xEvent *e = (xEvent *)d->data; int type = e->u.u.type & 0x7f, down = type == ButtonPress, b = e->u.u.detail;
        if (type == KeyPress || type == KeyRelease) {
            if (type == KeyPress) h->keys[b / 8] |= 1 << (b % 8); else h->keys[b / 8] &= ~(1 << (b % 8));
            XRecordFreeData(d);
            return;
        }
        intptr_t message = b == 1 ? (down ? 0x0201 : 0x0202) : b == 2 ? (down ? 0x0207 : 0x0208) : b == 3 ? (down ? 0x0204 : 0x0205)
            : b <= 5 ? (down ? 0x020A : 0) : b <= 7 ? (down ? 0x020E : 0) : (down ? 0x020B : 0x020C);
        uint32_t data = b >= 4 && b <= 7 ? (uint32_t)((b % 2 == 0 ? 120 : -120) << 16) : b > 7 ? (uint32_t)(b - 7) << 16 : 0;
        MouseHook info = { e->u.keyButtonPointer.rootX, e->u.keyButtonPointer.rootY, data, 0, e->u.keyButtonPointer.time, 0 };
        if (message) h->proc(0, message, (intptr_t)&info);
    }
    XRecordFreeData(d);
}

static void *record(void *arg) { Hook *h = arg; XRecordEnableContext(h->data, h->context, deliver, (XPointer)h); return NULL; }

void *SetWindowsHookEx(int id, HookProc proc, void *module, unsigned int thread) {
    if (id != 14) return NULL;
    Hook *h = calloc(1, sizeof *h); int major, minor;
    h->proc = proc; h->data = XOpenDisplay(NULL); h->control = XOpenDisplay(NULL);
    if (h->data && h->control && XRecordQueryVersion(h->control, &major, &minor)) {
        XRecordRange *range = XRecordAllocRange(); XRecordClientSpec clients = XRecordAllClients;
        range->device_events.first = KeyPress; range->device_events.last = ButtonRelease;
        h->context = XRecordCreateContext(h->control, 0, &clients, 1, &range, 1);
        XFree(range); XQueryKeymap(h->control, h->keys); XSync(h->control, False);
        if (h->context && pthread_create(&h->thread, NULL, record, h) == 0) return active = h;
    }
    if (h->data) XCloseDisplay(h->data);
    if (h->control) XCloseDisplay(h->control);
    free(h);
    return NULL;
}

int UnhookWindowsHookEx(void *hook) {
    Hook *h = hook;
    if (!h) return 0;
    if (h == active) active = NULL;
    XRecordDisableContext(h->control, h->context); XSync(h->control, False);
    pthread_join(h->thread, NULL);
    XRecordFreeContext(h->control, h->context);
    XCloseDisplay(h->data); XCloseDisplay(h->control); free(h);
    return 1;
}

intptr_t CallNextHookEx(void *hook, int code, intptr_t wparam, intptr_t lparam) { return 0; }

short GetAsyncKeyState(int key) {
    KeySym keys[2] = { key == 0x10 ? XK_Shift_L : key == 0x11 ? XK_Control_L : key == 0x12 ? XK_Alt_L : key == 0x1B ? XK_Escape : 0,
                       key == 0x10 ? XK_Shift_R : key == 0x11 ? XK_Control_R : key == 0x12 ? XK_Alt_R : 0 };
    char map[32]; short state = 0; Hook *h = active;
    int recorded = h && pthread_equal(pthread_self(), h->thread);
    if (recorded) memcpy(map, h->keys, sizeof map);
    pthread_mutex_lock(&lock);
    if (open_display() && (recorded || XQueryKeymap(dpy, map)))
        for (int i = 0; i < 2; i++) {
            KeyCode code = keys[i] ? XKeysymToKeycode(dpy, keys[i]) : 0;
            if (code && (map[code / 8] & (1 << (code % 8)))) state = (short)0x8000;
        }
    pthread_mutex_unlock(&lock);
    return state;
}

void *GetForegroundWindow(void) {
    Window focus = 0, top = 0, root, child; int revert, x, y, wx, wy; unsigned int mask;
    pthread_mutex_lock(&lock);
    if (open_display()) {
        XGetInputFocus(dpy, &focus, &revert);
        if (focus == PointerRoot && XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &x, &y, &wx, &wy, &mask)) focus = child;
        if (focus != None && focus != PointerRoot && (top = top_level(focus))) top = first_child(top);
    }
    pthread_mutex_unlock(&lock);
    return (void *)(uintptr_t)top;
}

int SetForegroundWindow(void *window) {
    int done = 0;
    pthread_mutex_lock(&lock);
    Window top = open_display() ? top_level((Window)(uintptr_t)window) : 0;
    if (top && !failed) {
        XRaiseWindow(dpy, top); XSetInputFocus(dpy, top, RevertToPointerRoot, CurrentTime); XSync(dpy, False);
        done = !failed;
    }
    pthread_mutex_unlock(&lock);
    return done;
}

int IsWindow(void *window) {
    XWindowAttributes attributes; int exists = 0;
    pthread_mutex_lock(&lock);
    if (window && open_display()) { exists = XGetWindowAttributes(dpy, (Window)(uintptr_t)window, &attributes) && !failed; }
    pthread_mutex_unlock(&lock);
    return exists;
}

int IsChild(void *parent, void *child) {
    Window w = (Window)(uintptr_t)child, root, up, *children; unsigned int n; int found = 0;
    pthread_mutex_lock(&lock);
    if (parent && open_display())
        while (w && !found && XQueryTree(dpy, w, &root, &up, &children, &n) && !failed) {
            if (children) XFree(children);
            found = up == (Window)(uintptr_t)parent;
            w = up == root ? 0 : up;
        }
    pthread_mutex_unlock(&lock);
    return found;
}

unsigned int GetWindowThreadProcessId(void *window, unsigned int *process) {
    XResClientIdSpec spec = { (XID)(uintptr_t)window, XRES_CLIENT_ID_PID_MASK }; XResClientIdValue *ids = NULL; long n = 0; pid_t pid = -1;
    pthread_mutex_lock(&lock);
    if (window && open_display() && XResQueryClientIds(dpy, 1, &spec, &n, &ids) == Success) {
        for (long i = 0; i < n && pid == -1; i++) pid = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(n, ids);
    }
    pthread_mutex_unlock(&lock);
    if (process) *process = pid == -1 ? 0 : (unsigned int)pid;
    return pid != -1;
}
