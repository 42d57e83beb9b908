/*
 * Stands in for user32.dll under Mono on X11: the functions the program imports, done with Xlib
 * on the display in $DISPLAY (XTEST injects input, XFIXES watches the clipboard and names the
 * cursor, RECORD feeds the low-level keyboard hook). Each part opens its own connection.
 */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/Xfixes.h>
#include <X11/extensions/record.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    int type;
    union
    {
        struct { int dx, dy; unsigned mouseData, dwFlags, time; intptr_t extra; } mi;
        struct { unsigned short wVk, wScan; unsigned dwFlags, time; intptr_t extra; } ki;
    };
} INPUT;
_Static_assert(sizeof(INPUT) == 40, "INPUT is 40 bytes with the union at 8");

typedef struct { int cbSize, flags; intptr_t hCursor; int x, y; } CURSORINFO;
typedef struct { int vk, scan, flags, time; intptr_t extra; } KBD;
typedef intptr_t (*HookProc)(int code, intptr_t w, KBD *l);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *inputDpy, *metricsDpy, *cursorDpy;
/* dwExtraInfo of the last injected event per X keycode and direction, and how many such events
   the hook has yet to see: it hands that extra back for them */
static intptr_t marks[256][2];
static int pending[256][2];

static Display *open_dpy(Display **d)
{
    pthread_mutex_lock(&lock);
    if (!*d)
    {
        XInitThreads();
        *d = XOpenDisplay(NULL);
    }
    pthread_mutex_unlock(&lock);
    return *d;
}

/* PC set-1 scan codes after E0 and their X keycodes (evdev + 8); plain scan codes are scan + 8 */
static const unsigned char extScan[][2] = {
    {0x1C, 104}, {0x1D, 105}, {0x35, 106}, {0x37, 107}, {0x38, 108}, {0x47, 110}, {0x48, 111},
    {0x49, 112}, {0x4B, 113}, {0x4D, 114}, {0x4F, 115}, {0x50, 116}, {0x51, 117}, {0x52, 118},
    {0x53, 119}, {0x5B, 133}, {0x5C, 134}, {0x5D, 135}};
#define LEN(a) (int)(sizeof(a) / sizeof(a[0]))

static int scan_to_keycode(int scan, int ext)
{
    for (int i = 0; ext && i < LEN(extScan); i++)
        if (extScan[i][0] == scan) return extScan[i][1];
    return !ext && scan >= 1 && scan <= 0x58 ? scan + 8 : 0;
}

static int keycode_to_scan(int kc, int *ext)
{
    *ext = 0;
    for (int i = 0; i < LEN(extScan); i++)
        if (extScan[i][1] == kc) { *ext = 1; return extScan[i][0]; }
    return kc >= 9 && kc <= 0x58 + 8 ? kc - 8 : 0;
}

/* Virtual keys outside the letter, digit, keypad-digit and F-key runs; for keysym -> vk the
   first match wins, so the left/right modifier keys come before the generic ones. */
static const struct { unsigned short vk; KeySym ks; } vkSyms[] = {
    {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0D, XK_Return}, {0xA0, XK_Shift_L}, {0xA1, XK_Shift_R},
    {0xA2, XK_Control_L}, {0xA3, XK_Control_R}, {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R},
    {0x10, XK_Shift_L}, {0x11, XK_Control_L}, {0x12, XK_Alt_L}, {0x13, XK_Pause},
    {0x14, XK_Caps_Lock}, {0x15, XK_Hangul}, {0x19, XK_Hangul_Hanja}, {0x1B, XK_Escape},
    {0x20, XK_space}, {0x21, XK_Prior}, {0x22, XK_Next}, {0x23, XK_End}, {0x24, XK_Home},
    {0x25, XK_Left}, {0x26, XK_Up}, {0x27, XK_Right}, {0x28, XK_Down}, {0x2C, XK_Print},
    {0x2D, XK_Insert}, {0x2E, XK_Delete}, {0x5B, XK_Super_L}, {0x5C, XK_Super_R}, {0x5D, XK_Menu},
    {0x6A, XK_KP_Multiply}, {0x6B, XK_KP_Add}, {0x6D, XK_KP_Subtract}, {0x6E, XK_KP_Decimal},
    {0x6F, XK_KP_Divide}, {0x90, XK_Num_Lock}, {0x91, XK_Scroll_Lock}, {0xBA, XK_semicolon},
    {0xBB, XK_equal}, {0xBC, XK_comma}, {0xBD, XK_minus}, {0xBE, XK_period}, {0xBF, XK_slash},
    {0xC0, XK_grave}, {0xDB, XK_bracketleft}, {0xDC, XK_backslash}, {0xDD, XK_bracketright},
    {0xDE, XK_apostrophe}, {0x0D, XK_KP_Enter}};

static KeySym vk_to_keysym(int vk)
{
    if (vk >= 0x41 && vk <= 0x5A) return XK_a + vk - 0x41;
    if (vk >= 0x30 && vk <= 0x39) return XK_0 + vk - 0x30;
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + vk - 0x60;
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + vk - 0x70;
    for (int i = 0; i < LEN(vkSyms); i++)
        if (vkSyms[i].vk == vk) return vkSyms[i].ks;
    return NoSymbol;
}

static int keysym_to_vk(KeySym ks)
{
    if (ks >= XK_a && ks <= XK_z) return 0x41 + ks - XK_a;
    if (ks >= XK_0 && ks <= XK_9) return 0x30 + ks - XK_0;
    if (ks >= XK_KP_0 && ks <= XK_KP_9) return 0x60 + ks - XK_KP_0;
    if (ks >= XK_F1 && ks <= XK_F24) return 0x70 + ks - XK_F1;
    for (int i = 0; i < LEN(vkSyms); i++)
        if (vkSyms[i].ks == ks) return vkSyms[i].vk;
    return 0;
}

static void *clipboard_watch(void *hwnd)
{
    Display *d = NULL;
    int evBase, errBase;
    if (!open_dpy(&d) || !XFixesQueryExtension(d, &evBase, &errBase)) return NULL;
    XFixesSelectSelectionInput(d, DefaultRootWindow(d), XInternAtom(d, "CLIPBOARD", False),
                               XFixesSetSelectionOwnerNotifyMask);
    /* Mono's X11 driver posts this ClientMessage to the hwnd, which is the form's client X window */
    XEvent e, m;
    memset(&m, 0, sizeof m);
    m.xclient.type = ClientMessage;
    m.xclient.window = (Window)hwnd;
    m.xclient.message_type = XInternAtom(d, "_SWF_PostMessageAtom", False);
    m.xclient.format = 32;
    m.xclient.data.l[0] = (long)hwnd;
    m.xclient.data.l[1] = 0x031D; /* WM_CLIPBOARDUPDATE */
    for (;;)
    {
        XNextEvent(d, &e);
        if (e.type == evBase + XFixesSelectionNotify)
        {
            XSendEvent(d, (Window)hwnd, False, 0, &m);
            XFlush(d);
        }
    }
}

int AddClipboardFormatListener(void *hwnd)
{
    pthread_t t;
    if (pthread_create(&t, NULL, clipboard_watch, hwnd)) return 0;
    pthread_detach(t);
    return 1;
}

int FlashWindow(void *hwnd, int invert)
{
    return 1;
}

int GetSystemMetrics(int i)
{
    Display *d = open_dpy(&metricsDpy);
    if (!d) return 0;
    if (i == 78) return DisplayWidth(d, DefaultScreen(d));  /* SM_CXVIRTUALSCREEN */
    if (i == 79) return DisplayHeight(d, DefaultScreen(d)); /* SM_CYVIRTUALSCREEN */
    return 0; /* the virtual screen's origin (76, 77) is 0,0 */
}

static void click(Display *d, int button, int down)
{
    XTestFakeButtonEvent(d, button, down, 0);
}

unsigned SendInput(unsigned n, INPUT *in, int size)
{
    static const unsigned bits[] = {0x2, 0x4, 0x8, 0x10, 0x20, 0x40};
    static const int buttons[] = {1, 1, 3, 3, 2, 2};
    Display *d = open_dpy(&inputDpy);
    unsigned done = 0;
    if (!d || size != sizeof(INPUT)) return 0;
    int scr = DefaultScreen(d);
    for (unsigned i = 0; i < n; i++, in++)
    {
        if (in->type == 0)
        {
            unsigned f = in->mi.dwFlags;
            int data = (int)in->mi.mouseData;
            if ((f & 0x8001) == 0x8001) /* MOVE | ABSOLUTE: 0..65535 over the virtual screen */
                XTestFakeMotionEvent(d, scr, (int)((long)in->mi.dx * DisplayWidth(d, scr) / 65536),
                                     (int)((long)in->mi.dy * DisplayHeight(d, scr) / 65536), 0);
            for (int k = 0; k < 6; k++)
                if (f & bits[k]) click(d, buttons[k], !(k & 1));
            if (f & 0x180) click(d, data == 2 ? 9 : 8, (f & 0x80) != 0); /* XDOWN / XUP */
            if ((f & 0x1800) && data) /* WHEEL / HWHEEL, 120 per notch */
            {
                int b = f & 0x800 ? (data > 0 ? 4 : 5) : (data > 0 ? 7 : 6);
                for (int k = abs(data) / 120 ? abs(data) / 120 : 1; k > 0; k--)
                {
                    click(d, b, 1);
                    click(d, b, 0);
                }
            }
            done++;
        }
        else if (in->type == 1)
        {
            unsigned f = in->ki.dwFlags;
            int down = !(f & 0x2);
            int kc = f & 0x8 ? scan_to_keycode(in->ki.wScan, f & 0x1)
                             : XKeysymToKeycode(d, vk_to_keysym(in->ki.wVk));
            if (kc <= 0 || kc > 255) continue;
            marks[kc][down] = in->ki.extra;
            __atomic_add_fetch(&pending[kc][down], 1, __ATOMIC_SEQ_CST);
            XTestFakeKeyEvent(d, kc, down, 0);
            done++;
        }
    }
    XSync(d, False);
    return done;
}

/* X cursor names (theme and CSS) per system cursor id; LoadCursor's handle is the id itself */
static const struct { const char *names; int id; } cursors[] = {
    {" xterm text ibeam ", 32513}, {" watch wait ", 32514}, {" crosshair cross tcross ", 32515},
    {" bottom_right_corner top_left_corner nwse-resize size_fdiag ", 32642},
    {" bottom_left_corner top_right_corner nesw-resize size_bdiag ", 32643},
    {" sb_h_double_arrow ew-resize col-resize size_hor ", 32644},
    {" sb_v_double_arrow ns-resize row-resize size_ver ", 32645},
    {" fleur move all-scroll size_all ", 32646}, {" not-allowed crossed_circle circle ", 32648},
    {" hand1 hand2 pointer hand ", 32649}, {" left_ptr_watch progress ", 32650}};

intptr_t LoadCursor(void *inst, intptr_t id)
{
    return id;
}

int GetCursorInfo(CURSORINFO *ci)
{
    Display *d = open_dpy(&cursorDpy);
    Window root, child;
    int wx, wy;
    unsigned mask;
    char name[64];
    if (!d) return 0;
    XQueryPointer(d, DefaultRootWindow(d), &root, &child, &ci->x, &ci->y, &wx, &wy, &mask);
    ci->flags = 1;
    ci->hCursor = 32512; /* ARROW, also for names not listed */
    XFixesCursorImage *img = XFixesGetCursorImage(d);
    if (img && img->name)
    {
        snprintf(name, sizeof name, " %s ", img->name);
        for (int i = 0; i < LEN(cursors); i++)
            if (strstr(cursors[i].names, name)) ci->hCursor = cursors[i].id;
    }
    if (img) XFree(img);
    return 1;
}

typedef struct
{
    HookProc proc;
    Display *ctl, *data;
    XRecordContext ctx;
    pthread_t thread;
} Hook;

static void record_event(XPointer p, XRecordInterceptData *r)
{
    Hook *h = (Hook *)p;
    unsigned char *e = r->data;
    if (r->category == XRecordFromServer && ((e[0] & 0x7F) == KeyPress || (e[0] & 0x7F) == KeyRelease))
    {
        int up = (e[0] & 0x7F) == KeyRelease, kc = e[1], ext;
        KBD k;
        k.vk = keysym_to_vk(XkbKeycodeToKeysym(h->ctl, kc, 0, 0));
        k.scan = keycode_to_scan(kc, &ext);
        k.flags = ext | (up ? 0x80 : 0);
        memcpy(&k.time, e + 4, 4);
        k.extra = 0;
        if (__atomic_load_n(&pending[kc][!up], __ATOMIC_SEQ_CST) > 0)
        {
            __atomic_sub_fetch(&pending[kc][!up], 1, __ATOMIC_SEQ_CST);
            k.extra = marks[kc][!up];
        }
        h->proc(0, up ? 0x101 : 0x100, &k);
    }
    XRecordFreeData(r);
}

static void *record_loop(void *p)
{
    Hook *h = p;
    XRecordEnableContext(h->data, h->ctx, record_event, (XPointer)h);
    return NULL;
}

void *SetWindowsHookEx(int id, HookProc proc, void *mod, unsigned thread)
{
    Hook *h = calloc(1, sizeof(Hook));
    XRecordClientSpec all = XRecordAllClients;
    if (id != 13 || !open_dpy(&h->ctl) || !open_dpy(&h->data)) goto fail;
    XRecordRange *range = XRecordAllocRange();
    range->device_events.first = KeyPress;
    range->device_events.last = KeyRelease;
    h->proc = proc;
    h->ctx = XRecordCreateContext(h->ctl, 0, &all, 1, &range, 1);
    XFree(range);
    XSync(h->ctl, False);
    if (h->ctx && !pthread_create(&h->thread, NULL, record_loop, h)) return h;
fail:
    if (h->ctl) XCloseDisplay(h->ctl);
    if (h->data) XCloseDisplay(h->data);
    free(h);
    return NULL;
}

intptr_t CallNextHookEx(void *hook, int code, intptr_t w, intptr_t l)
{
    return 0;
}

int UnhookWindowsHookEx(void *hook)
{
    Hook *h = hook;
    XRecordDisableContext(h->ctl, h->ctx);
    XSync(h->ctl, False);
    pthread_join(h->thread, NULL);
    XRecordFreeContext(h->ctl, h->ctx);
    XCloseDisplay(h->ctl);
    XCloseDisplay(h->data);
    free(h);
    return 1;
}
