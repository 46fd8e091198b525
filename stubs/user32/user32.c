/* Stand-in for the user32 functions this project calls (README, "Stand-ins"), over X11, built into
 * libuser32.dll.so, the name .NET probes for user32.dll on Linux. An HWND is an X window id. */
#include <X11/Xlib.h>
#include <pthread.h>
#include <stdint.h>

typedef struct { int32_t left, top, right, bottom; } RECT;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;

/* A window that is gone answers BadWindow: the call then fails instead of ending the process. */
static int ignore_error(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

static Display *open_display(void)
{
    if (!display) {
        XSetErrorHandler(ignore_error);
        display = XOpenDisplay(NULL);
    }
    return display;
}

/* SM_CXSCREEN (0) and SM_CYSCREEN (1): the size of the default screen. */
int GetSystemMetrics(int index)
{
    int value = 0;
    pthread_mutex_lock(&lock);
    Display *d = open_display();
    if (d && index == 0) value = DisplayWidth(d, DefaultScreen(d));
    if (d && index == 1) value = DisplayHeight(d, DefaultScreen(d));
    pthread_mutex_unlock(&lock);
    return value;
}

int IsWindow(uintptr_t hwnd)
{
    XWindowAttributes attributes;
    pthread_mutex_lock(&lock);
    Display *d = open_display();
    int exists = d && hwnd && XGetWindowAttributes(d, (Window)hwnd, &attributes);
    pthread_mutex_unlock(&lock);
    return exists;
}

/* The window's rectangle in screen coordinates. */
int GetWindowRect(uintptr_t hwnd, RECT *rect)
{
    XWindowAttributes attributes;
    Window child;
    int x, y, ok;
    pthread_mutex_lock(&lock);
    Display *d = open_display();
    ok = d && hwnd && XGetWindowAttributes(d, (Window)hwnd, &attributes)
        && XTranslateCoordinates(d, (Window)hwnd, attributes.root, 0, 0, &x, &y, &child);
    if (ok) {
        rect->left = x;
        rect->top = y;
        rect->right = x + attributes.width;
        rect->bottom = y + attributes.height;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}
