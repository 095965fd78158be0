/* Stand-in for the two Windows font calls the installer makes, gdi32's AddFontResourceW and
 * user32's SendMessageTimeout. start.sh builds it as a shared library and maps both DLLs to it
 * with a Mono dllmap in Valnorio.exe.config. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>

/* Returns 1 when the font file exists and can be read, else 0. Mono passes the path as UTF-16. */
int AddFontResourceW(const uint16_t *name)
{
    char path[4096] = { 0 };
    size_t in_left = 0;
    while (name[in_left])
    {
        in_left++;
    }
    in_left *= 2;
    size_t out_left = sizeof path - 1;
    char *in = (char *)name;
    char *out = path;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    size_t done = iconv(cd, &in, &in_left, &out, &out_left);
    iconv_close(cd);
    FILE *f = done == (size_t)-1 ? NULL : fopen(path, "rb");
    if (!f)
    {
        return 0;
    }
    int ok = fgetc(f) != EOF;
    fclose(f);
    return ok;
}

/* There are no other windows to tell: the broadcast succeeds. */
intptr_t SendMessageTimeout(void *hwnd, uint32_t msg, uintptr_t wparam, intptr_t lparam,
    uint32_t flags, uint32_t timeout, uintptr_t *result)
{
    *result = 0;
    return 1;
}
