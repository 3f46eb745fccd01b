/* Stand-in for the two user32.dll entry points that Program declares, for machines other than Windows, where the
   build compiles it into libuser32.dll.so beside the program (Mono looks there before its own mapping of user32.dll).
   Posted messages travel as the X ClientMessage that Mono's Windows Forms reads as a posted message. */
#include <stdint.h>
#include <X11/Xlib.h>

/* The same number for the same name in every process: a hash of the name, folded into 0xC000..0xFFFF. */
unsigned int RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t hash = 2166136261u;
    for (; *name; name++) hash = (hash ^ *name) * 16777619u;
    return 0xC000 + hash % 0x4000;
}

/* Sends the posted message to window and to every window below it, each addressed to itself, so that every Form gets
   it once at its handle, whether the Form's X window is a child of the root or of a window manager's frame. */
static void post(Display *display, Window window, XEvent *event)
{
    Window root, parent, *children = NULL;
    unsigned int count = 0;
    event->xclient.window = window; event->xclient.data.l[0] = window;
    XSendEvent(display, window, False, NoEventMask, event);
    if (!XQueryTree(display, window, &root, &parent, &children, &count)) return;
    for (unsigned int i = 0; i < count; i++) post(display, children[i], event);
    if (children) XFree(children);
}

/* A window that closes during the walk is no fault of the caller's: Xlib's own handler would end the process. */
static int ignore(Display *display, XErrorEvent *error) { return 0; }

/* Only HWND_BROADCAST is posted to; nonzero when posted. */
int PostMessage(void *window, unsigned int message, void *wParam, void *lParam)
{
    Display *display = (intptr_t)window == 0xffff ? XOpenDisplay(NULL) : NULL;
    if (!display) return 0;
    XEvent event = { 0 };
    event.xclient.type = ClientMessage;
    event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    event.xclient.format = 32;
    event.xclient.data.l[1] = message; event.xclient.data.l[2] = (long)wParam; event.xclient.data.l[3] = (long)lParam;
    XErrorHandler previous = XSetErrorHandler(ignore);
    post(display, DefaultRootWindow(display), &event);
    XSync(display, False);
    XSetErrorHandler(previous);
    XCloseDisplay(display);
    return 1;
}
