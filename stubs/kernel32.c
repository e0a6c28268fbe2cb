/* Stand-in for the Windows host's kernel32.dll under Mono (built into libkernel32.so beside the
 * .exe, where Mono looks for "kernel32.dll"). GetModuleHandle(NULL) gives the running program's
 * handle; another name gives that library's handle when it is loaded, else NULL. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

void *GetModuleHandle(const uint16_t *name) {
    char path[512]; size_t i = 0;
    if (!name) return dlopen(NULL, RTLD_LAZY);
    for (; name[i] && i < sizeof path - 1; i++) path[i] = (char)name[i];
    path[i] = 0;
    return dlopen(path, RTLD_LAZY | RTLD_NOLOAD);
}
