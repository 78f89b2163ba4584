/*
 * user32.c - a stand-in for Windows' user32.dll, for running the program
 * under Mono on Linux/X11.  Mono loads the resulting libuser32.so for
 * [DllImport("user32.dll")] when it lies beside the calling assembly.
 * The calls are translated to the X server: input is injected through the
 * XTest extension, pointer/keyboard state is read with XQueryPointer and
 * XQueryKeymap, and the caption drag moves the top-level X window.
 *
 * Build: cc -shared -fPIC -O2 -o libuser32.so stubs/user32.c -lX11 -lXtst -lpthread
 */
#include <stdint.h>
#include <stdlib.h>
#include <pthread.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>

typedef struct { int x, y; } POINT;

static Display *display;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static intptr_t hook_counter;

/* Lock and return the shared display, opening it on first use.
 * Returns NULL (with the lock released) when no display can be opened. */
static Display *acquire(void)
{
    pthread_mutex_lock(&lock);
    if (!display)
        display = XOpenDisplay(NULL);
    if (!display)
        pthread_mutex_unlock(&lock);
    return display;
}

static void release(void)
{
    pthread_mutex_unlock(&lock);
}

static int ignore_error(Display *d, XErrorEvent *e)
{
    (void)d; (void)e;
    return 0;
}

/* ---- keyboard table (US layout) ---- */

/* Keys typing a printable character: VK code, unshifted and shifted char.
 * The unshifted char is also the key's X keysym (Latin-1 keysyms equal
 * their character codes). Letters and digits are handled separately. */
static const struct { unsigned char vk; char plain, shifted; } char_keys[] = {
    { 0x20, ' ', 0 },
    { 0xBA, ';', ':' }, { 0xBB, '=', '+' }, { 0xBC, ',', '<' },
    { 0xBD, '-', '_' }, { 0xBE, '.', '>' }, { 0xBF, '/', '?' },
    { 0xC0, '`', '~' }, { 0xDB, '[', '{' }, { 0xDC, '\\', '|' },
    { 0xDD, ']', '}' }, { 0xDE, '\'', '"' },
};

static const char shifted_digits[] = ")!@#$%^&*(";

/* Keys without a character. */
static const struct { unsigned char vk; KeySym sym; } other_keys[] = {
    { 0x08, XK_BackSpace }, { 0x09, XK_Tab }, { 0x0D, XK_Return },
    { 0x10, XK_Shift_L }, { 0x11, XK_Control_L }, { 0x12, XK_Alt_L },
    { 0x13, XK_Pause }, { 0x14, XK_Caps_Lock }, { 0x1B, XK_Escape },
    { 0x21, XK_Prior }, { 0x22, XK_Next }, { 0x23, XK_End },
    { 0x24, XK_Home }, { 0x25, XK_Left }, { 0x26, XK_Up },
    { 0x27, XK_Right }, { 0x28, XK_Down }, { 0x2D, XK_Insert },
    { 0x2E, XK_Delete }, { 0x5B, XK_Super_L }, { 0x5C, XK_Super_R },
    { 0xA0, XK_Shift_L }, { 0xA1, XK_Shift_R },
    { 0xA2, XK_Control_L }, { 0xA3, XK_Control_R },
    { 0xA4, XK_Alt_L }, { 0xA5, XK_Alt_R },
};

/* Windows virtual-key code -> X keysym; NoSymbol when unknown. */
static KeySym vk_to_keysym(int vk)
{
    size_t i;
    if (vk >= '0' && vk <= '9')
        return XK_0 + (vk - '0');
    if (vk >= 'A' && vk <= 'Z')
        return XK_a + (vk - 'A');
    if (vk >= 0x60 && vk <= 0x69)
        return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x7B)
        return XK_F1 + (vk - 0x70);
    for (i = 0; i < sizeof char_keys / sizeof char_keys[0]; i++)
        if (char_keys[i].vk == vk)
            return (KeySym)(unsigned char)char_keys[i].plain;
    for (i = 0; i < sizeof other_keys / sizeof other_keys[0]; i++)
        if (other_keys[i].vk == vk)
            return other_keys[i].sym;
    return NoSymbol;
}

/* Windows VkKeyScanW for a US layout: low byte VK, high byte 1 if Shift. */
short VkKeyScanW(unsigned short ch)
{
    size_t i;
    if (ch == '\n' || ch == '\r')
        return 0x0D;
    if (ch == '\t')
        return 0x09;
    if (ch >= 'a' && ch <= 'z')
        return (short)(ch - 'a' + 'A');
    if (ch >= 'A' && ch <= 'Z')
        return (short)(0x100 | ch);
    if (ch >= '0' && ch <= '9')
        return (short)ch;
    for (i = 0; i < 10; i++)
        if (ch == (unsigned char)shifted_digits[i])
            return (short)(0x100 | ('0' + i));
    for (i = 0; i < sizeof char_keys / sizeof char_keys[0]; i++) {
        if (ch == (unsigned char)char_keys[i].plain)
            return char_keys[i].vk;
        if (char_keys[i].shifted && ch == (unsigned char)char_keys[i].shifted)
            return (short)(0x100 | char_keys[i].vk);
    }
    return -1;
}

void keybd_event(unsigned char vk, unsigned char scan, unsigned int flags, uintptr_t extra)
{
    KeySym sym = vk_to_keysym(vk);
    KeyCode code;
    Display *d;
    (void)scan; (void)extra;
    if (sym == NoSymbol || !(d = acquire()))
        return;
    code = XKeysymToKeycode(d, sym);
    if (code) {
        XTestFakeKeyEvent(d, code, (flags & 0x2) ? False : True, CurrentTime);
        XFlush(d);
    }
    release();
}

static int key_is_down(Display *d, const char keys[32], KeySym sym)
{
    KeyCode code = XKeysymToKeycode(d, sym);
    return code && (keys[code / 8] & (1 << (code % 8)));
}

short GetAsyncKeyState(int vk)
{
    Display *d;
    int down = 0;
    if (!(d = acquire()))
        return 0;
    KeySym sym = vk_to_keysym(vk);
    char keys[32];
    if (sym != NoSymbol) {
        XQueryKeymap(d, keys);
        down = key_is_down(d, keys, sym);
        /* the generic Shift/Control/Alt codes mean either side */
        if (vk == 0x10) down = down || key_is_down(d, keys, XK_Shift_R);
        if (vk == 0x11) down = down || key_is_down(d, keys, XK_Control_R);
        if (vk == 0x12) down = down || key_is_down(d, keys, XK_Alt_R);
    }
    release();
    return down ? (short)0x8000 : 0;
}

/* ---- mouse ---- */

int SetCursorPos(int x, int y)
{
    Display *d = acquire();
    if (!d)
        return 0;
    XTestFakeMotionEvent(d, DefaultScreen(d), x, y, CurrentTime);
    XFlush(d);
    release();
    return 1;
}

int GetCursorPos(POINT *p)
{
    Window root, child;
    int rx = 0, ry = 0, wx, wy;
    unsigned int mask;
    Display *d;
    if (!p || !(d = acquire()))
        return 0;
    XQueryPointer(d, DefaultRootWindow(d), &root, &child, &rx, &ry, &wx, &wy, &mask);
    release();
    p->x = rx;
    p->y = ry;
    return 1;
}

static void click(Display *d, unsigned int button, int times)
{
    while (times-- > 0) {
        XTestFakeButtonEvent(d, button, True, CurrentTime);
        XTestFakeButtonEvent(d, button, False, CurrentTime);
    }
}

void mouse_event(unsigned int flags, int dx, int dy, int data, uintptr_t extra)
{
    Display *d;
    int notches = abs(data) / 120;
    (void)dx; (void)dy; (void)extra;
    if (!(d = acquire()))
        return;
    if (flags & 0x02) XTestFakeButtonEvent(d, 1, True, CurrentTime);
    if (flags & 0x04) XTestFakeButtonEvent(d, 1, False, CurrentTime);
    if (flags & 0x08) XTestFakeButtonEvent(d, 3, True, CurrentTime);
    if (flags & 0x10) XTestFakeButtonEvent(d, 3, False, CurrentTime);
    if (flags & 0x20) XTestFakeButtonEvent(d, 2, True, CurrentTime);
    if (flags & 0x40) XTestFakeButtonEvent(d, 2, False, CurrentTime);
    if (flags & 0x800) click(d, data >= 0 ? 4 : 5, notches);
    XFlush(d);
    release();
}

/* ---- windows ---- */

/* WM_NCLBUTTONDOWN with HT_CAPTION: move the window's top-level X window
 * with the pointer until the left button is released, as Windows' modal
 * move loop does. Other messages are ignored. */
int SendMessage(void *hWnd, int msg, int wParam, int lParam)
{
    Display *d;
    Window w = (Window)(uintptr_t)hWnd, top = 0, root, parent, child, *kids;
    unsigned int nkids, mask;
    int x0 = 0, y0 = 0, px = 0, py = 0, rx, ry, wx, wy, lastx, lasty;
    XWindowAttributes attr;
    XErrorHandler previous;
    (void)lParam;

    if (msg != 0xA1 || wParam != 2 || !w || !(d = acquire()))
        return 0;
    /* a stale window id must not reach the program's own error handler */
    XSync(d, False);
    previous = XSetErrorHandler(ignore_error);
    while (XQueryTree(d, w, &root, &parent, &kids, &nkids)) {
        if (kids)
            XFree(kids);
        if (!parent || parent == root) {
            top = w;
            break;
        }
        w = parent;
    }
    if (top && XGetWindowAttributes(d, top, &attr)) {
        x0 = attr.x;
        y0 = attr.y;
    } else {
        top = 0;
    }
    XSync(d, False);
    XSetErrorHandler(previous);
    if (top)
        XQueryPointer(d, DefaultRootWindow(d), &root, &child, &px, &py, &wx, &wy, &mask);
    release();
    if (!top)
        return 0;

    lastx = px;
    lasty = py;
    for (;;) {
        if (!(d = acquire()))
            return 0;
        if (!XQueryPointer(d, DefaultRootWindow(d), &root, &child, &rx, &ry, &wx, &wy, &mask)
            || !(mask & Button1Mask)) {
            release();
            break;
        }
        if (rx != lastx || ry != lasty) {
            XMoveWindow(d, top, x0 + rx - px, y0 + ry - py);
            XFlush(d);
            lastx = rx;
            lasty = ry;
        }
        release();
        usleep(10000);
    }
    return 0;
}

int ReleaseCapture(void) { return 1; }
int ShowWindow(void *hWnd, int nCmdShow) { (void)hWnd; (void)nCmdShow; return 1; }
int SetForegroundWindow(void *hWnd) { (void)hWnd; return 1; }

/* ---- hooks and hot keys: accepted, never fire ---- */

void *SetWindowsHookEx(int idHook, void *proc, void *hMod, unsigned int threadId)
{
    intptr_t h;
    (void)idHook; (void)proc; (void)hMod; (void)threadId;
    pthread_mutex_lock(&lock);
    h = ++hook_counter;
    pthread_mutex_unlock(&lock);
    return (void *)h;
}

int UnhookWindowsHookEx(void *h) { (void)h; return 1; }

intptr_t CallNextHookEx(void *h, int nCode, intptr_t wParam, intptr_t lParam)
{
    (void)h; (void)nCode; (void)wParam; (void)lParam;
    return 0;
}

int RegisterHotKey(void *hWnd, int id, unsigned int mods, unsigned int vk)
{
    (void)hWnd; (void)id; (void)mods; (void)vk;
    return 1;
}

int UnregisterHotKey(void *hWnd, int id) { (void)hWnd; (void)id; return 1; }
