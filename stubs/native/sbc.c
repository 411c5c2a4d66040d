/* Stand-in for sbc.exe, the backup client, as far as its managers call it back: the restore
   target folders, the granularity and the verify option, read from $ZALTETRA_DATA/sbc.ini
   ([SBC] DbPath, DbLogPath, Granularity, VerifyOption). */
#include "common.h"

static char *setting(const char *key)
{
    char file[4096], value[4096] = "";
    snprintf(file, sizeof file, "%s/sbc.ini", data_dir());
    ini_lookup(file, "SBC", key, value, sizeof value);
    return strdup(value); /* Mono frees the returned string */
}

static int number(const char *key)
{
    char *s = setting(key);
    int n = atoi(s);
    free(s);
    return n;
}

char *GetDbPath(void) { return setting("DbPath"); }
char *GetDbLogPath(void) { return setting("DbLogPath"); }
int GetGranularity(void) { return number("Granularity"); }
int GetVerifyOption(void) { return number("VerifyOption"); }
