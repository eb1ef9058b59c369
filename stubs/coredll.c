/* Stand-in for the device's coredll.dll: exports only FindWindow, which returns the id of a
   top-level window on the X display whose title (_NET_WM_NAME, UTF-8) equals lpWindowName,
   else 0. lpClassName is not used. */
#include <X11/Xlib.h>
#include <pthread.h>
#include <string.h>

static Display *display;
static pthread_once_t displayOnce = PTHREAD_ONCE_INIT;

/* A window can vanish between XQueryTree and reading its title; that error is ignored. */
static int IgnoreError(Display *d, XErrorEvent *e)
{
    return 0;
}

static void OpenDisplay(void)
{
    XInitThreads();
    XSetErrorHandler(IgnoreError);
    display = XOpenDisplay(NULL);
}

unsigned long FindWindow(const char *lpClassName, const char *lpWindowName)
{
    Window root, parent, *children = NULL, found = 0;
    unsigned int count, i;
    pthread_once(&displayOnce, OpenDisplay);
    if (display == NULL)
    {
        return 0;
    }
    Atom atomName = XInternAtom(display, "_NET_WM_NAME", False);
    Atom atomUtf8 = XInternAtom(display, "UTF8_STRING", False);
    if (!XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count))
    {
        return 0;
    }
    for (i = 0; i < count && found == 0; i++)
    {
        Atom type;
        int format;
        unsigned long items, after;
        unsigned char *title = NULL;
        if (XGetWindowProperty(display, children[i], atomName, 0, 1024, False, atomUtf8, &type,
                               &format, &items, &after, &title) == Success && title != NULL)
        {
            if (strcmp((const char *)title, lpWindowName) == 0)
            {
                found = children[i];
            }
            XFree(title);
        }
    }
    if (children != NULL)
    {
        XFree(children);
    }
    return found;
}
