/* Stands in for the three kernel32.dll functions SolraZo calls, so its native boundary runs on Linux:
   LoadLibraryW and GetProcAddress (NativeEngine loads SolraZo.Engine.dll with them) and LocalFree
   (Dpapi releases what CryptProtectData/CryptUnprotectData hand back). Built twice, as
   libkernel32.so for DllImport("kernel32") and libkernel32.dll.so for DllImport("kernel32.dll"). */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

/* Takes a UTF-16 path, as CharSet.Unicode passes it, and opens the library at its UTF-8 form. */
void *LoadLibraryW(const uint16_t *path)
{
    size_t n = 0, i, o = 0;
    while (path[n]) n++;
    char *utf8 = malloc(n * 3 + 1);
    if (!utf8) return NULL;
    for (i = 0; i < n; i++) {
        uint32_t c = path[i];
        /* A surrogate pair joins into one code point outside the basic plane. */
        if (c >= 0xD800 && c < 0xDC00 && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80) utf8[o++] = (char)c;
        else if (c < 0x800) { utf8[o++] = (char)(0xC0 | c >> 6); utf8[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            utf8[o++] = (char)(0xE0 | c >> 12); utf8[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            utf8[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            utf8[o++] = (char)(0xF0 | c >> 18); utf8[o++] = (char)(0x80 | (c >> 12 & 0x3F));
            utf8[o++] = (char)(0x80 | (c >> 6 & 0x3F)); utf8[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    utf8[o] = 0;
    void *module = dlopen(utf8, RTLD_NOW | RTLD_LOCAL);
    free(utf8);
    return module;
}

void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }

/* Windows returns NULL when the memory was released. */
void *LocalFree(void *memory) { free(memory); return NULL; }
