/* Stand-in for the Windows user32.dll and kernel32.dll functions that WindowTitleHookPlugin and the
   example host call: one stored window caption (UTF-16), GetModuleHandle answering for user32.dll
   with this library's own handle, and GetProcAddress over dlsym. Built with cc by the build. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>

static uint16_t caption[1024];

static int equals_ignore_case(const uint16_t *wide, const char *ascii)
{
    for (; *wide && *ascii; wide++, ascii++)
    {
        uint16_t a = *wide >= 'A' && *wide <= 'Z' ? *wide + 32 : *wide;
        if (a != (uint16_t)*ascii)
            return 0;
    }
    return *wide == 0 && *ascii == 0;
}

void *GetModuleHandle(const uint16_t *name)
{
    Dl_info info;
    if (name == NULL || !equals_ignore_case(name, "user32.dll") || !dladdr((void *)GetModuleHandle, &info))
        return NULL;
    return dlopen(info.dli_fname, RTLD_LAZY | RTLD_NOLOAD);
}

void *GetProcAddress(void *module, const char *name)
{
    return module == NULL ? NULL : dlsym(module, name);
}

int SetWindowTextW(void *window, const uint16_t *text)
{
    size_t length = 0;
    (void)window;
    while (text != NULL && text[length] && length < sizeof(caption) / sizeof(caption[0]) - 1)
    {
        caption[length] = text[length];
        length++;
    }
    caption[length] = 0;
    return 1;
}

int GetWindowTextW(void *window, uint16_t *buffer, int max)
{
    int length = 0;
    (void)window;
    while (length < max - 1 && caption[length])
    {
        buffer[length] = caption[length];
        length++;
    }
    if (max > 0)
        buffer[length] = 0;
    return length;
}
