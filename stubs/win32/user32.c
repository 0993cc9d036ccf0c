/* Stand-in for the Windows user32 calls that KeyText, Snapshot and PumpPhone import, built as
 * libuser32.so: a US keyboard layout, and the foreground window and its client area answered
 * from the X display. */
#include <stdint.h>
#include <stdlib.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/XKBlib.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;

/* An X error answers that call with nothing instead of ending the process. */
static int ignore(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

static Display *display(void)
{
    static Display *d;
    if (!d && (d = XOpenDisplay(NULL))) XSetErrorHandler(ignore);
    return d;
}

int SetProcessDPIAware(void) { return 1; }

void *GetForegroundWindow(void)
{
    Display *d = display();
    Window focus;
    int revert;
    if (!d) return NULL;
    XGetInputFocus(d, &focus, &revert);
    /* No window has the focus: the whole screen stands for the game. */
    if (focus == None || focus == PointerRoot) focus = DefaultRootWindow(d);
    return (void *)focus;
}

uint32_t GetWindowThreadProcessId(void *window, uint32_t *pid)
{
    Display *d = display();
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    uint32_t found = 0;
    Atom property = d ? XInternAtom(d, "_NET_WM_PID", True) : None;
    if (property != None && window && XGetWindowProperty(d, (Window)window, property, 0, 1, False,
            XA_CARDINAL, &type, &format, &count, &after, &data) == Success && data && count == 1)
        found = (uint32_t)*(unsigned long *)data;
    if (data) XFree(data);
    if (pid) *pid = found;
    return found ? found : 1;
}

int GetClientRect(void *window, RECT *rect)
{
    Display *d = display();
    XWindowAttributes a;
    if (!d || !window || !XGetWindowAttributes(d, (Window)window, &a)) return 0;
    rect->left = rect->top = 0;
    rect->right = a.width;
    rect->bottom = a.height;
    return 1;
}

int ClientToScreen(void *window, POINT *point)
{
    Display *d = display();
    Window child;
    int x, y;
    if (!d || !window || !XTranslateCoordinates(d, (Window)window, DefaultRootWindow(d), point->x, point->y, &x, &y, &child)) return 0;
    point->x = x;
    point->y = y;
    return 1;
}

void *GetKeyboardLayout(uint32_t thread) { (void)thread; return (void *)0x04090409; }

uint32_t MapVirtualKeyEx(uint32_t code, uint32_t type, void *layout) { (void)type; (void)layout; return code; }

/* Only Caps Lock's toggle is answered, from the display's indicators. */
int16_t GetKeyState(int key)
{
    unsigned int state = 0;
    if (key == 0x14 && display()) XkbGetIndicatorState(display(), XkbUseCoreKbd, &state);
    return key == 0x14 ? (int16_t)(state & 1) : 0;
}

/* What a key types on a US layout: Shift, Caps Lock (letters only) and Ctrl (control characters). */
int ToUnicodeEx(uint32_t key, uint32_t scan, const uint8_t *state, uint16_t *text, int size, uint32_t flags, void *layout)
{
    static const char *digits = ")!@#$%^&*(";
    static const struct { uint32_t key; char plain, shifted; } oem[] = {
        {0xBA, ';', ':'}, {0xBB, '=', '+'}, {0xBC, ',', '<'}, {0xBD, '-', '_'}, {0xBE, '.', '>'}, {0xBF, '/', '?'},
        {0xC0, '`', '~'}, {0xDB, '[', '{'}, {0xDC, '\\', '|'}, {0xDD, ']', '}'}, {0xDE, '\'', '"'},
        {0x6A, '*', '*'}, {0x6B, '+', '+'}, {0x6D, '-', '-'}, {0x6E, '.', '.'}, {0x6F, '/', '/'}, {0x20, ' ', ' '},
    };
    int shift = state[0x10] & 0x80, control = state[0x11] & 0x80, alt = state[0x12] & 0x80, caps = state[0x14] & 1;
    uint16_t c = 0;
    unsigned i;
    (void)scan; (void)flags; (void)layout;
    if (size < 1) return 0;
    /* Ctrl with Alt is AltGr, which a US layout leaves empty. */
    if (control && alt) return 0;
    if (key >= 'A' && key <= 'Z') c = control ? (uint16_t)(key - 'A' + 1) : (uint16_t)((!shift != !caps) ? key : key + 32);
    else if (control) return 0;
    else if (key >= '0' && key <= '9') c = (uint16_t)(shift ? digits[key - '0'] : key);
    else if (key >= 0x60 && key <= 0x69) c = (uint16_t)('0' + key - 0x60);
    else for (i = 0; i < sizeof oem / sizeof oem[0]; i++) if (oem[i].key == key) c = (uint16_t)(shift ? oem[i].shifted : oem[i].plain);
    if (!c) return 0;
    text[0] = c;
    return 1;
}
