/* Stand-in for the Windows user32/gdi32 display and pointer calls that ctlwincs makes, answered from the X server of
 * $DISPLAY: a display device for each active RandR monitor, or for the screen where X reports none. stubs/env maps
 * user32.dll and gdi32.dll here under Mono; every other gdi32 name resolves to libgdiplus, which this library links. */
#include <X11/Xlib.h>
#include <X11/extensions/Xfixes.h>
#include <X11/extensions/Xrandr.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>

typedef uint16_t WCHAR;

typedef struct {
    uint32_t cb;
    WCHAR DeviceName[32];
    WCHAR DeviceString[128];
    uint32_t StateFlags;
} DISPLAY_DEVICEW;

typedef struct {
    WCHAR dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    uint32_t dmFields;
    int32_t dmPositionX, dmPositionY;
    uint32_t dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    WCHAR dmFormName[32];
    uint16_t dmLogPixels;
    uint32_t dmBitsPerPel, dmPelsWidth, dmPelsHeight;
} DEVMODEW;

typedef struct {
    int32_t cbSize, flags;
    void *hCursor;
    int32_t x, y;
} CURSORINFO;

typedef struct {
    int32_t fIcon, xHotspot, yHotspot;
    void *hbmMask, *hbmColor;
} ICONINFO;

#define DISPLAY_DEVICE_ATTACHED_TO_DESKTOP 0x1
#define DISPLAY_DEVICE_PRIMARY_DEVICE 0x4
#define ENUM_CURRENT_SETTINGS 0xFFFFFFFFu
#define DM_BITSPERPEL 0x40000
#define DM_PELSWIDTH 0x80000
#define DM_PELSHEIGHT 0x100000
#define DM_POSITION 0x20
#define CAPTUREBLT 0x40000000u
#define CURSOR_SHOWING 0x1
#define PixelFormat32bppARGB 0x26200A

static const char DEVICE_PREFIX[] = "\\\\.\\DISPLAY";

/* libgdiplus */
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, void **bitmap);
int GdipBitmapSetPixel(void *bitmap, int x, int y, uint32_t argb);
int GdipCloneImage(void *image, void **clone);
int GdipDisposeImage(void *image);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;

/* Opens the X display once, under lock; NULL where there is none. */
static Display *display(void) {
    if (!dpy && (dpy = XOpenDisplay(NULL))) {
        int ev, err, major = 6, minor = 0;
        if (XFixesQueryExtension(dpy, &ev, &err))
            XFixesQueryVersion(dpy, &major, &minor);
    }
    return dpy;
}

static void to_wide(WCHAR *dst, int size, const char *src) {
    int i;
    for (i = 0; i < size - 1 && src[i]; i++)
        dst[i] = (unsigned char)src[i];
    dst[i] = 0;
}

/* The 0-based index of a device name \\.\DISPLAYn; -1 for any other name. */
static int device_index(const WCHAR *name) {
    int i, n = 0;
    for (i = 0; name && DEVICE_PREFIX[i]; i++)
        if (name[i] != (unsigned char)DEVICE_PREFIX[i])
            return -1;
    for (; name && name[i] >= '0' && name[i] <= '9'; i++)
        n = n * 10 + name[i] - '0';
    return name && !name[i] && n > 0 ? n - 1 : -1;
}

/* The area and description of device index: the index-th active RandR monitor, or the screen where X reports no
 * monitor. Called under lock with the display open. */
static int device_area(int index, XRRMonitorInfo *area, char *desc, int size) {
    int screen = DefaultScreen(dpy), count = 0, ok = 0;
    XRRMonitorInfo *monitors = XRRGetMonitors(dpy, RootWindow(dpy, screen), True, &count);
    if (index >= 0 && index < count) {
        char *name = XGetAtomName(dpy, monitors[index].name);
        *area = monitors[index];
        snprintf(desc, size, "X11 monitor %s of %s", name ? name : "?", DisplayString(dpy));
        XFree(name);
        ok = 1;
    } else if (index == 0 && count <= 0) {
        area->x = area->y = 0;
        area->width = DisplayWidth(dpy, screen);
        area->height = DisplayHeight(dpy, screen);
        snprintf(desc, size, "X11 screen %d of %s", screen, DisplayString(dpy));
        ok = 1;
    }
    if (monitors)
        XRRFreeMonitors(monitors);
    return ok;
}

int EnumDisplayDevicesW(const WCHAR *device, uint32_t index, DISPLAY_DEVICEW *dd, uint32_t flags) {
    char name[32], desc[128];
    XRRMonitorInfo area;
    int ok = 0;
    pthread_mutex_lock(&lock);
    if (!device && display() && device_area(index, &area, desc, sizeof desc)) {
        snprintf(name, sizeof name, "%s%u", DEVICE_PREFIX, index + 1);
        to_wide(dd->DeviceName, 32, name);
        to_wide(dd->DeviceString, 128, desc);
        dd->StateFlags = DISPLAY_DEVICE_ATTACHED_TO_DESKTOP | DISPLAY_DEVICE_PRIMARY_DEVICE;
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int EnumDisplaySettingsW(const WCHAR *device, uint32_t mode, DEVMODEW *dm) {
    char desc[128];
    XRRMonitorInfo area;
    int ok = 0;
    pthread_mutex_lock(&lock);
    if (mode == ENUM_CURRENT_SETTINGS && display() && device_area(device_index(device), &area, desc, sizeof desc)) {
        dm->dmFields = DM_BITSPERPEL | DM_PELSWIDTH | DM_PELSHEIGHT | DM_POSITION;
        dm->dmPositionX = area.x;
        dm->dmPositionY = area.y;
        dm->dmBitsPerPel = DefaultDepth(dpy, DefaultScreen(dpy));
        dm->dmPelsWidth = area.width;
        dm->dmPelsHeight = area.height;
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

void *GetDesktopWindow(void) {
    void *root = NULL;
    pthread_mutex_lock(&lock);
    if (display())
        root = (void *)RootWindow(dpy, DefaultScreen(dpy));
    pthread_mutex_unlock(&lock);
    return root;
}

/* libgdiplus's own BitBlt refuses CAPTUREBLT; X has no layered windows to capture anyway. */
int BitBlt(void *hdc, int x, int y, int width, int height, void *hdcSrc, int xSrc, int ySrc, uint32_t rop) {
    static int (*gdiplus_bitblt)(void *, int, int, int, int, void *, int, int, uint32_t);
    if (!gdiplus_bitblt)
        gdiplus_bitblt = dlsym(dlopen("libgdiplus.so.0", RTLD_NOW), "BitBlt");
    return gdiplus_bitblt(hdc, x, y, width, height, hdcSrc, xSrc, ySrc, rop & ~CAPTUREBLT);
}

static XFixesCursorImage *cursor_image(void) {
    XFixesCursorImage *image = NULL;
    pthread_mutex_lock(&lock);
    if (display())
        image = XFixesGetCursorImage(dpy);
    pthread_mutex_unlock(&lock);
    return image;
}

int GetCursorInfo(CURSORINFO *pci) {
    XFixesCursorImage *image = cursor_image();
    if (!image)
        return 0;
    pci->flags = CURSOR_SHOWING;
    pci->hCursor = (void *)(uintptr_t)image->cursor_serial;
    pci->x = image->x;
    pci->y = image->y;
    XFree(image);
    return 1;
}

/* The icon is a libgdiplus bitmap of the current cursor's ARGB pixels. */
void *CopyIcon(void *hIcon) {
    XFixesCursorImage *image = cursor_image();
    void *bitmap = NULL;
    int x, y;
    if (!image)
        return NULL;
    if (GdipCreateBitmapFromScan0(image->width, image->height, 0, PixelFormat32bppARGB, NULL, &bitmap) == 0)
        for (y = 0; y < image->height; y++)
            for (x = 0; x < image->width; x++)
                GdipBitmapSetPixel(bitmap, x, y, (uint32_t)image->pixels[y * image->width + x]);
    XFree(image);
    return bitmap;
}

/* A mask as large as the colour bitmap marks a colour cursor. Both bitmaps are new, the caller's to delete. */
int GetIconInfo(void *hIcon, ICONINFO *info) {
    XFixesCursorImage *image = cursor_image();
    void *mask = NULL, *color = NULL;
    int ok;
    if (!image)
        return 0;
    ok = GdipCreateBitmapFromScan0(image->width, image->height, 0, PixelFormat32bppARGB, NULL, &mask) == 0 &&
         GdipCloneImage(hIcon, &color) == 0;
    info->fIcon = 0;
    info->xHotspot = image->xhot;
    info->yHotspot = image->yhot;
    info->hbmMask = mask;
    info->hbmColor = color;
    XFree(image);
    return ok;
}

/* Icons and bitmaps here are libgdiplus bitmaps. */
int DestroyIcon(void *hIcon) {
    return GdipDisposeImage(hIcon) == 0;
}

int DeleteObject(void *hObject) {
    return GdipDisposeImage(hObject) == 0;
}
