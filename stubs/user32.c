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

/* Only HWND_BROADCAST is posted to: every top-level window on the display gets the message, addressed to its first
   child, which is the handle of a Form. */
int PostMessage(void *window, unsigned int message, void *wParam, void *lParam)
{
    Display *display = (intptr_t)window == 0xffff ? XOpenDisplay(NULL) : NULL;
    if (!display) return 0;
    Window root, parent, *tops = NULL, *children;
    unsigned int count = 0, inner;
    XQueryTree(display, DefaultRootWindow(display), &root, &parent, &tops, &count);
    XEvent event = { 0 };
    event.xclient.type = ClientMessage;
    event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    event.xclient.format = 32;
    event.xclient.data.l[1] = message; event.xclient.data.l[2] = (long)wParam; event.xclient.data.l[3] = (long)lParam;
    for (unsigned int i = 0; i < count; i++)
        if (XQueryTree(display, tops[i], &root, &parent, &children, &inner) && children) {
            if (inner) {
                event.xclient.window = tops[i]; event.xclient.data.l[0] = children[0];
                XSendEvent(display, tops[i], False, NoEventMask, &event);
            }
            XFree(children);
        }
    if (tops) XFree(tops);
    XCloseDisplay(display);
    return 1;
}
