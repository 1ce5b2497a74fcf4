/*
 * Stands in for Windows' user32 and gdi32: only the calls Win and TextField import, for Mono
 * through the dllmap in App.config. One game window answers as the foreground window, its place
 * and size taken from CODEX_GAME="x,y,w,h" (unset: no window is in front). GetWindowLong and
 * SetWindowLong keep each window's values; the DC calls keep which bitmap each DC holds.
 * UpdateLayeredWindow can't show anything here, so it writes the bitmap in its source DC as a
 * PNG to the file CODEX_FRAME names. Under Mono, Bitmap.GetHbitmap hands out a libgdiplus
 * GpBitmap clone, so that is what a bitmap handle is here.
 */
#include <dlfcn.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } CLSID;

#define GAME ((void *)0x6a6d)       /* the stand-in game window's handle */
#define STOCK ((void *)0x5b7c)      /* the 1x1 bitmap a new memory DC starts with */
#define MAX 64

static struct { void *hwnd; int index, value; } longs[MAX];
static struct { int used; void *bitmap; } dcs[MAX];   /* handle i + 1 is dcs[i] */
static void *bitmaps[MAX];                            /* bitmaps ever selected, to free on DeleteObject */

/* The game window from CODEX_GAME, or 0 when it is unset or unreadable. */
static int game(int *x, int *y, int *w, int *h) {
    const char *v = getenv("CODEX_GAME");
    return v && sscanf(v, "%d,%d,%d,%d", x, y, w, h) == 4;
}

void *GetForegroundWindow(void) {
    int x, y, w, h;
    return game(&x, &y, &w, &h) ? GAME : NULL;
}

int IsWindowVisible(void *hwnd) { return hwnd == GAME && GetForegroundWindow(); }

int IsIconic(void *hwnd) { return 0; }

int GetClientRect(void *hwnd, RECT *r) {
    int x, y, w, h;
    if (hwnd != GAME || !game(&x, &y, &w, &h)) return 0;
    r->left = r->top = 0;
    r->right = w;
    r->bottom = h;
    return 1;
}

int ClientToScreen(void *hwnd, POINT *p) {
    int x, y, w, h;
    if (hwnd != GAME || !game(&x, &y, &w, &h)) return 0;
    p->x += x;
    p->y += y;
    return 1;
}

int GetWindowLong(void *hwnd, int index) {
    for (int i = 0; i < MAX; i++)
        if (longs[i].hwnd == hwnd && longs[i].index == index) return longs[i].value;
    return 0;
}

/* Returns the value before, as Windows does; a full table drops the value. */
int SetWindowLong(void *hwnd, int index, int value) {
    int free = -1;
    for (int i = 0; i < MAX; i++) {
        if (longs[i].hwnd == hwnd && longs[i].index == index) {
            int old = longs[i].value;
            longs[i].value = value;
            return old;
        }
        if (!longs[i].hwnd && free < 0) free = i;
    }
    if (free >= 0) {
        longs[free].hwnd = hwnd;
        longs[free].index = index;
        longs[free].value = value;
    }
    return 0;
}

/* TextField's cue banner (Unicode, so the W name): no edit control takes the message here. */
intptr_t SendMessageW(void *hwnd, int msg, intptr_t w, const void *l) { return 0; }

static void *newdc(void *bitmap) {
    for (int i = 0; i < MAX; i++)
        if (!dcs[i].used) {
            dcs[i].used = 1;
            dcs[i].bitmap = bitmap;
            return (void *)(intptr_t)(i + 1);
        }
    return NULL;
}

static int dc(void *h) {
    intptr_t i = (intptr_t)h - 1;
    return i >= 0 && i < MAX && dcs[i].used ? (int)i : -1;
}

void *GetDC(void *hwnd) { return newdc(NULL); }

void *CreateCompatibleDC(void *other) { return newdc(STOCK); }

static int freedc(void *h) {
    int i = dc(h);
    if (i < 0) return 0;
    dcs[i].used = 0;
    return 1;
}

int ReleaseDC(void *hwnd, void *h) { return freedc(h); }

int DeleteDC(void *h) { return freedc(h); }

void *SelectObject(void *h, void *object) {
    int i = dc(h);
    if (i < 0) return NULL;
    void *old = dcs[i].bitmap;
    dcs[i].bitmap = object;
    int known = object == STOCK, free = -1;
    for (int b = 0; b < MAX; b++) {
        if (bitmaps[b] == object) known = 1;
        if (!bitmaps[b] && free < 0) free = b;
    }
    if (!known && free >= 0) bitmaps[free] = object;
    return old;
}

static void *gdiplus(const char *name) {
    static void *lib;
    if (!lib) lib = dlopen("libgdiplus.so.0", RTLD_NOW);
    return lib ? dlsym(lib, name) : NULL;
}

/* Frees a GetHbitmap clone; Windows refuses while it is still selected into a DC. */
int DeleteObject(void *object) {
    for (int i = 0; i < MAX; i++)
        if (dcs[i].used && dcs[i].bitmap == object) return 0;
    for (int b = 0; b < MAX; b++)
        if (bitmaps[b] == object) {
            int (*dispose)(void *) = (int (*)(void *))gdiplus("GdipDisposeImage");
            bitmaps[b] = NULL;
            return dispose && dispose(object) == 0;
        }
    return 0;
}

/* libgdiplus takes file names as UTF-16. */
static int utf16(const char *s, char *out, size_t size) {
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    char *in = (char *)s;
    size_t left = strlen(s) + 1;
    int ok = cd != (iconv_t)-1 && iconv(cd, &in, &left, &out, &size) != (size_t)-1;
    if (cd != (iconv_t)-1) iconv_close(cd);
    return ok;
}

/* Saves a premultiplied 32bpp bitmap (the contract of a per-pixel-alpha UpdateLayeredWindow) as
 * a PNG with straight alpha; libgdiplus' PNG encoder would write premultiplied values as they are. */
static int savepng(void *bitmap, const char *path) {
    static const CLSID png = { 0x557cf406, 0x1a04, 0x11d3, { 0x9a, 0x73, 0x00, 0x00, 0xf8, 0x1e, 0xf3, 0x2e } };
    /* libgdiplus' BitmapData has private fields after Windows' six: room for them */
    struct { uint32_t w, h; int32_t stride; int32_t format; uint8_t *scan0; uintptr_t reserved, more[16]; } data;
    int32_t rect[4] = { 0, 0, 0, 0 };
    void *copy = NULL;
    char wide[8192];
    int (*width)(void *, int32_t *) = gdiplus("GdipGetImageWidth");
    int (*height)(void *, int32_t *) = gdiplus("GdipGetImageHeight");
    int (*lock)(void *, int32_t *, int, int, void *) = gdiplus("GdipBitmapLockBits");
    int (*unlock)(void *, void *) = gdiplus("GdipBitmapUnlockBits");
    int (*create)(int, int, int, int, void *, void **) = gdiplus("GdipCreateBitmapFromScan0");
    int (*save)(void *, const void *, const CLSID *, const void *) = gdiplus("GdipSaveImageToFile");
    int (*dispose)(void *) = gdiplus("GdipDisposeImage");
    if (!dispose || !utf16(path, wide, sizeof wide) || width(bitmap, &rect[2]) || height(bitmap, &rect[3])
            || lock(bitmap, rect, 1, 0xe200b, &data))
        return 0;
    uint8_t *px = malloc((size_t)data.stride * data.h);
    for (uint32_t y = 0; px && y < data.h; y++)
        for (uint32_t x = 0; x < data.w * 4; x += 4) {
            uint8_t *from = data.scan0 + y * data.stride + x, *to = px + y * data.stride + x;
            for (int c = 0; c < 3; c++) to[c] = from[3] ? from[c] * 255 / from[3] : 0;
            to[3] = from[3];
        }
    int ok = px && create(data.w, data.h, data.stride, 0x26200a, px, &copy) == 0;
    ok = ok && save(copy, wide, &png, NULL) == 0;
    if (copy) dispose(copy);
    free(px);
    unlock(bitmap, &data);
    return ok;
}

/* Writes the source DC's bitmap to CODEX_FRAME, through a temp file so a reader never sees half. */
int UpdateLayeredWindow(void *hwnd, void *dst, POINT *pos, void *size, void *src, POINT *srcpos,
        uint32_t key, void *blend, uint32_t flags) {
    const char *path = getenv("CODEX_FRAME");
    char tmp[4096];
    int i = dc(src);
    if (i < 0 || !dcs[i].bitmap || dcs[i].bitmap == STOCK) return 0;
    if (!path) return 1;
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    return savepng(dcs[i].bitmap, tmp) && rename(tmp, path) == 0;
}
