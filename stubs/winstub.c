/* Stand-in for the few user32.dll and gdi32.dll entry points that hum bal calls, for Mono on
   Linux/X11 where those Windows DLLs do not exist. App.config maps both DLL names to this
   library on every system but Windows. Each call does what this host really does:
   - AddFontMemResourceEx: the font is already registered with GDI+ by PrivateFontCollection,
     which is all Mono draws text with, so this only reports the one font as installed.
   - GetWindowLong / ShowScrollBar: an X11 window has no native scroll-bar styles to read or hide.
   - RedrawWindow: asks the X server to repaint the whole window (an Expose event).
   - SetCursorPos / mouse_event: move the pointer and press or release the left button through
     the XTest extension, as a real mouse would. */
#include <X11/Xlib.h>
#include <X11/extensions/XTest.h>
#include <stdint.h>

static Display *display;

static Display *x11(void) {
    if (!display) display = XOpenDisplay(NULL);
    return display;
}

void *AddFontMemResourceEx(void *data, uint32_t size, void *reserved, uint32_t *count) {
    if (!data || !size) return 0;
    if (count) *count = 1;
    return data;
}

int32_t GetWindowLong(void *window, int32_t index) { return 0; }

int32_t ShowScrollBar(void *window, int32_t bar, int32_t show) { return 1; }

int32_t RedrawWindow(void *window, void *area, void *region, uint32_t flags) {
    Display *d = x11();
    if (!d || !window) return 0;
    XClearArea(d, (Window)(uintptr_t)window, 0, 0, 0, 0, True);
    XFlush(d);
    return 1;
}

int32_t SetCursorPos(int32_t x, int32_t y) {
    Display *d = x11();
    if (!d) return 0;
    XTestFakeMotionEvent(d, -1, x, y, CurrentTime);
    XFlush(d);
    return 1;
}

/* MOUSEEVENTF_MOVE with no offset only tells the window where the pointer already is: XTest's
   motion has done that. LEFTDOWN and LEFTUP press and release button 1. */
void mouse_event(uint32_t flags, uint32_t dx, uint32_t dy, uint32_t data, void *extra) {
    Display *d = x11();
    if (!d) return;
    if (flags & 0x0001) XTestFakeRelativeMotionEvent(d, (int)dx, (int)dy, CurrentTime);
    if (flags & 0x0002) XTestFakeButtonEvent(d, 1, True, CurrentTime);
    if (flags & 0x0004) XTestFakeButtonEvent(d, 1, False, CurrentTime);
    XFlush(d);
}
