/* Stand-in for the few user32.dll and gdi32.dll entry points that hum bal calls, for Mono on
   Linux/X11 where those Windows DLLs do not exist. App.config maps both DLL names to this
   library on every system but Windows. Each call does what this host really does:
   - AddFontMemResourceEx: Mono's GDI+ (libgdiplus) finds a font by its family name through
     fontconfig and draws it through Pango, so the font is written to a file, added to the
     process's fontconfig set, and GDI+'s Pango font map of installed fonts is told that the
     set has changed: what registering a memory font with the host's text drawing means here.
   - GetWindowLong / ShowScrollBar: an X11 window has no native scroll-bar styles to read or hide.
   - RedrawWindow: asks the X server to repaint the whole window (an Expose event).
   - SetCursorPos / mouse_event: move the pointer and press or release the left button through
     the XTest extension, as a real mouse would. */
#include <X11/Xlib.h>
#include <X11/extensions/XTest.h>
#include <dlfcn.h>
#include <fontconfig/fontconfig.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static Display *display;

static Display *x11(void) {
    if (!display) display = XOpenDisplay(NULL);
    return display;
}

void *AddFontMemResourceEx(void *data, uint32_t size, void *reserved, uint32_t *count) {
    if (!data || !size) return 0;
    /* FreeType reads the file whenever it draws, so the file stays; its name is made from the
       font's bytes, so every run of the program shares one copy of each font. */
    uint32_t hash = 2166136261u;
    for (uint32_t i = 0; i < size; i++) hash = (hash ^ ((unsigned char *)data)[i]) * 16777619u;
    char path[128];
    snprintf(path, sizeof path, "/tmp/winstub-fonts-%u", (unsigned)getuid());
    mkdir(path, 0700);
    snprintf(path + strlen(path), sizeof path - strlen(path), "/%08x-%u.ttf", hash, size);
    if (access(path, R_OK) != 0) {
        FILE *file = fopen(path, "wb");
        if (!file) return 0;
        size_t written = fwrite(data, 1, size, file);
        if (fclose(file) != 0 || written != size) return 0;
    }
    if (!FcConfigAppFontAddFile(NULL, (const FcChar8 *)path)) return 0;
    /* libgdiplus's installed font collection starts with a font set, a fontconfig
       configuration and its Pango font map, which keeps the fonts it saw first. */
    void *gdiplus = dlopen("libgdiplus.so.0", RTLD_LAZY | RTLD_NOLOAD);
    void *pango = dlopen("libpangoft2-1.0.so.0", RTLD_LAZY | RTLD_NOLOAD);
    int (*installed)(void ***) = gdiplus ? (int (*)(void ***))dlsym(gdiplus, "GdipNewInstalledFontCollection") : 0;
    void (*changed)(void *) = pango ? (void (*)(void *))dlsym(pango, "pango_fc_font_map_config_changed") : 0;
    void **collection = 0;
    if (installed && changed && installed(&collection) == 0 && collection && collection[2]) changed(collection[2]);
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
