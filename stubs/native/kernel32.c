/* Stand-in for kernel32's GetPrivateProfileString: reads a key of an INI file section. */
#include "common.h"

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *file)
{
    if (size <= 0) return 0;
    if (!ini_lookup(file, section, key, ret, (size_t)size))
        snprintf(ret, (size_t)size, "%s", def ? def : "");
    return (int)strlen(ret);
}
