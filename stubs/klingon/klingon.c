/*
 * Stand-in for klingon.dll, the maker's map renderer, which cannot be had.
 * It draws nothing of the map: a bitmap is made at the asked size and filled with the asked background
 * colour (through Mono's libgdiplus, so that System.Drawing's Image.FromHbitmap takes it), styles are
 * kept and removed by their ids, and every call answers a status as the renderer does (200 = OK).
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <stdio.h>

typedef struct {
    int error;
    int error2;
    char *description;
} StatusInfo;

/* libgdiplus (GDI+ of Mono) */
typedef struct {
    uint32_t GdiplusVersion;
    void *DebugEventCallback;
    int SuppressBackgroundThread;
    int SuppressExternalCodecs;
} GdiplusStartupInput;
extern int GdiplusStartup(uintptr_t *token, const GdiplusStartupInput *input, void *output);
extern int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, void **bitmap);
extern int GdipGetImageGraphicsContext(void *image, void **graphics);
extern int GdipGraphicsClear(void *graphics, uint32_t color);
extern int GdipDeleteGraphics(void *graphics);
extern int GdipDisposeImage(void *image);
#define PixelFormat32bppARGB 0x26200A

#define RESULT_OK 200
#define RESULT_STOPPED 205
#define RESULT_BAD_REQUEST 400
#define RESULT_INTERNAL_ERROR 500

/* a style starts with: uint32 styleID, byte type, uint32 length of the whole style */
#define STYLE_HEADER 9

typedef struct {
    uint32_t id;
    uint32_t length;
    unsigned char *data;
} Style;

static Style *styles = NULL;
static int styleCount = 0;
static unsigned char background[3] = { 255, 255, 255 };
static unsigned char renderMode = 3;
static uintptr_t gdiplusToken = 0;
static char message[256];

static StatusInfo status(int error, const char *description)
{
    StatusInfo info;
    info.error = error;
    info.error2 = 0;
    info.description = NULL;
    if (description != NULL) {
        snprintf(message, sizeof(message), "%s", description);
        info.description = message;
    }
    return info;
}

static int startGdiplus(void)
{
    GdiplusStartupInput input = { 1, NULL, 0, 0 };
    if (gdiplusToken != 0)
        return 0;
    return GdiplusStartup(&gdiplusToken, &input, NULL);
}

static uint32_t argb(unsigned char red, unsigned char green, unsigned char blue)
{
    return 0xFF000000u | ((uint32_t)red << 16) | ((uint32_t)green << 8) | blue;
}

static int findStyle(uint32_t id)
{
    int i;
    for (i = 0; i < styleCount; i++)
        if (styles[i].id == id)
            return i;
    return -1;
}

static void removeStyleAt(int index)
{
    free(styles[index].data);
    styles[index] = styles[--styleCount];
}

StatusInfo KlingonBorn(void)
{
    if (startGdiplus() != 0)
        return status(RESULT_INTERNAL_ERROR, "cannot start GDI+");
    return status(RESULT_OK, NULL);
}

StatusInfo KlingonKill(void)
{
    while (styleCount > 0)
        removeStyleAt(styleCount - 1);
    return status(RESULT_OK, NULL);
}

StatusInfo SetBGColor(unsigned char red, unsigned char green, unsigned char blue)
{
    background[0] = red;
    background[1] = green;
    background[2] = blue;
    return status(RESULT_OK, NULL);
}

StatusInfo SetRenderMode(unsigned char mode)
{
    if (mode < 1 || mode > 4)
        return status(RESULT_BAD_REQUEST, "unknown render mode");
    renderMode = mode;
    return status(RESULT_OK, NULL);
}

StatusInfo addStyle(int count, unsigned char *data)
{
    int i;
    if (count < 0 || (count > 0 && data == NULL))
        return status(RESULT_BAD_REQUEST, "no style data");
    for (i = 0; i < count; i++) {
        Style style;
        int existing;
        memcpy(&style.id, data, 4);
        memcpy(&style.length, data + 5, 4);
        if (style.length < STYLE_HEADER)
            return status(RESULT_BAD_REQUEST, "bad style data");
        style.data = malloc(style.length);
        if (style.data == NULL)
            return status(RESULT_INTERNAL_ERROR, "out of memory");
        memcpy(style.data, data, style.length);
        existing = findStyle(style.id);
        if (existing >= 0)
            removeStyleAt(existing);
        styles = realloc(styles, sizeof(Style) * (styleCount + 1));
        styles[styleCount++] = style;
        data += style.length;
    }
    return status(RESULT_OK, NULL);
}

StatusInfo remStyle(int id)
{
    char text[64];
    int index = findStyle((uint32_t)id);
    if (index < 0) {
        snprintf(text, sizeof(text), "style %d not found", id);
        return status(RESULT_BAD_REQUEST, text);
    }
    removeStyleAt(index);
    return status(RESULT_OK, NULL);
}

StatusInfo remAllStyles(void)
{
    return KlingonKill();
}

/* draws the background only: the map's entities are not drawn by this stand-in */
static int fill(void *image, uint32_t color)
{
    void *graphics = NULL;
    if (GdipGetImageGraphicsContext(image, &graphics) != 0)
        return -1;
    GdipGraphicsClear(graphics, color);
    GdipDeleteGraphics(graphics);
    return 0;
}

StatusInfo DrawMapToBmp(unsigned char *data, double pixelRatio, uint32_t entityCount, unsigned char *style, int stylesCount,
                        uint32_t width, uint32_t height, void **hBmp, int inPointers, unsigned char *stop,
                        unsigned char red, unsigned char green, unsigned char blue, unsigned char mode)
{
    void *bitmap = NULL;
    *hBmp = NULL;
    if (width == 0 || height == 0 || width > 32768 || height > 32768)
        return status(RESULT_BAD_REQUEST, "bad bitmap size");
    if (startGdiplus() != 0 || GdipCreateBitmapFromScan0((int)width, (int)height, 0, PixelFormat32bppARGB, NULL, &bitmap) != 0
        || fill(bitmap, argb(red, green, blue)) != 0) {
        if (bitmap != NULL)
            GdipDisposeImage(bitmap);
        return status(RESULT_INTERNAL_ERROR, "cannot create bitmap");
    }
    *hBmp = bitmap;
    if (stop != NULL && *stop)
        return status(RESULT_STOPPED, "drawing stopped");
    return status(RESULT_OK, NULL);
}

StatusInfo DrawMapToHandle(unsigned char *data, double pixelRatio, uint32_t entityCount, unsigned char *style, int stylesCount,
                           uint32_t width, uint32_t height, void *hdc, double angle, int inPointers, unsigned char *stop,
                           unsigned char mode)
{
    /* under Mono a Graphics' HDC is the GDI+ graphics itself */
    if (hdc == NULL)
        return status(RESULT_BAD_REQUEST, "no device context");
    GdipGraphicsClear(hdc, argb(background[0], background[1], background[2]));
    if (stop != NULL && *stop)
        return status(RESULT_STOPPED, "drawing stopped");
    return status(RESULT_OK, NULL);
}

void FreeHBmp(void *hBmp)
{
    if (hBmp != NULL)
        GdipDisposeImage(hBmp);
}

/* no text is drawn, so no text overlaps another */
StatusInfo overlapLineText(unsigned char *data, double pixelRatio, uint32_t entityCount, unsigned char *style, int stylesCount,
                           int boardWidth, int boardHeight, float boardRatio, float coeficient, int inPointers, unsigned char *stop)
{
    return status(RESULT_OK, NULL);
}
