/* Stand-in for Wine's kernel32, preloaded (LD_PRELOAD) into Mono to run the launcher "as under
   Wine". Mono resolves the launcher's kernel32.dll imports from the process's own symbols; these two
   answer non-zero only for the names IsWine asks about, ntdll.dll and wine_get_version. */
#include <string.h>

static char ntdll;

void *GetModuleHandle(const char *name)
{
    return name && strcasecmp(name, "ntdll.dll") == 0 ? &ntdll : 0;
}

void *GetProcAddress(void *module, const char *name)
{
    return module == &ntdll && name && strcmp(name, "wine_get_version") == 0 ? (void *)&ntdll : 0;
}
