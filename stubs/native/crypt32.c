/* Stands in for DPAPI's CryptProtectData and CryptUnprotectData from crypt32.dll, which AccountClient,
   AlrevioConnection and AlrevioBook use to guard their files. It PROTECTS NOTHING: both calls hand
   back a plain copy of the bytes, so a "protected" file holds its contents as they are. The copy is
   released with LocalFree from the kernel32 stand-in. Built as libcrypt32.dll.so for
   DllImport("crypt32.dll"). */
#include <stdlib.h>
#include <string.h>

typedef struct { int size; unsigned char *data; } Blob;

static int copy(const Blob *input, Blob *output)
{
    output->size = input->size;
    output->data = malloc(input->size ? input->size : 1);
    if (!output->data) return 0;
    memcpy(output->data, input->data, input->size);
    return 1;
}

int CryptProtectData(const Blob *input, const void *description, void *entropy, void *reserved,
                     void *prompt, int flags, Blob *output)
{ return copy(input, output); }

int CryptUnprotectData(const Blob *input, void *description, void *entropy, void *reserved,
                       void *prompt, int flags, Blob *output)
{ return copy(input, output); }
