/* The GDI+ stream calls that Debian's libgdiplus leaves unimplemented, for the image tests on
   Linux. Gdi.cs compiles this when the tests start, linked against libgdiplus, which does all the
   rest. Each call goes through a temporary file and libgdiplus's own file calls: the IStream is
   read or written through its vtable, where slot 3 is Read and slot 4 is Write.
   LockBits and UnlockBits are also kept here: libgdiplus's BitmapData runs on past GDI+'s six
   fields with private ones that its UnlockBits reads back, so each lock gets a block of its own,
   kept beside the bitmap, and the caller gets only the six fields. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef int32_t (*Transfer)(void *stream, void *buffer, uint32_t count, uint32_t *done);
enum { Ok = 0, Win32Error = 7 };

int GdipLoadImageFromFile(const uint16_t *path, void **image);
int GdipSaveImageToFile(void *image, const uint16_t *path, const void *clsid, const void *params);

static Transfer Slot(void *stream, int slot) { return (*(Transfer **)stream)[slot]; }

/* A new temporary file, its name in UTF-8 and in UTF-16 as GDI+ takes paths. */
static void TempFile(char *name, uint16_t *wide)
{
    strcpy(name, "/tmp/gdiplus-XXXXXX");
    close(mkstemp(name));
    for (int i = 0; (wide[i] = (unsigned char)name[i]) != 0; i++) ;
}

int GdipLoadImageFromStream(void *stream, void **image)
{
    char name[32], buffer[65536];
    uint16_t wide[32];
    uint32_t done;
    TempFile(name, wide);
    FILE *f = fopen(name, "wb");
    while (Slot(stream, 3)(stream, buffer, sizeof buffer, &done) >= 0 && done > 0) fwrite(buffer, 1, done, f);
    fclose(f);
    int status = GdipLoadImageFromFile(wide, image);
    unlink(name);
    return status;
}

int GdipCreateBitmapFromStream(void *stream, void **bitmap) { return GdipLoadImageFromStream(stream, bitmap); }

int GdipSaveImageToStream(void *image, void *stream, const void *clsid, const void *params)
{
    char name[32], buffer[65536];
    uint16_t wide[32];
    uint32_t done;
    size_t n;
    TempFile(name, wide);
    int status = GdipSaveImageToFile(image, wide, clsid, params);
    FILE *f = fopen(name, "rb");
    while (status == Ok && (n = fread(buffer, 1, sizeof buffer, f)) > 0)
        if (Slot(stream, 4)(stream, buffer, (uint32_t)n, &done) < 0) status = Win32Error;
    fclose(f);
    unlink(name);
    return status;
}

int GdipImageForceValidation(void *image) { return Ok; }

typedef int (*LockBits)(void *bitmap, const void *rect, unsigned flags, int format, void *data);
typedef int (*UnlockBits)(void *bitmap, void *data);

/* Width, height, stride, pixel format, scan0 and reserved. */
enum { Fields = 16 + 2 * sizeof(void *), Locks = 64 };
static struct { void *bitmap, *block; } locks[Locks];

static void *Real(const char *name) { return dlsym(dlopen("libgdiplus.so.0", RTLD_LAZY), name); }

int GdipBitmapLockBits(void *bitmap, const void *rect, unsigned flags, int format, void *data)
{
    LockBits lock = (LockBits)Real("GdipBitmapLockBits");
    for (int i = 0; i < Locks; i++)
        if (!locks[i].bitmap)
        {
            void *block = calloc(1, 256);
            int status = lock(bitmap, rect, flags, format, block);
            if (status != Ok) { free(block); return status; }
            locks[i].bitmap = bitmap;
            locks[i].block = block;
            memcpy(data, block, Fields);
            return Ok;
        }
    return lock(bitmap, rect, flags, format, data);
}

int GdipBitmapUnlockBits(void *bitmap, void *data)
{
    for (int i = 0; i < Locks; i++)
        if (locks[i].bitmap == bitmap)
        {
            void *block = locks[i].block;
            locks[i].bitmap = NULL;
            int status = ((UnlockBits)Real("GdipBitmapUnlockBits"))(bitmap, block);
            free(block);
            return status;
        }
    return ((UnlockBits)Real("GdipBitmapUnlockBits"))(bitmap, data);
}
