/* Stand-in for vss.dll, the backup client's log: each message one line, info on standard
   output, trace, warnings and errors on standard error, flushed. */
#include "common.h"

static void line16(FILE *f, const char *prefix, const uint16_t *msg)
{
    fputs(prefix, f);
    put_utf16(f, msg);
    fputc('\n', f);
    fflush(f);
}

static void line8(FILE *f, const char *prefix, const char *msg)
{
    fprintf(f, "%s%s\n", prefix, msg ? msg : "");
    fflush(f);
}

void SQLTrace(const uint16_t *msg) { line16(stderr, "TRACE: ", msg); }
void SQLInfo(const uint16_t *msg) { line16(stdout, "", msg); }
void SQLWarning(const char *msg) { line8(stderr, "WARNING: ", msg); }

void ESTrace(const uint16_t *msg) { line16(stderr, "TRACE: ", msg); }
void ESInfo(const uint16_t *msg) { line16(stdout, "", msg); }
void ESWarning(const char *msg) { line8(stderr, "WARNING: ", msg); }

void ESError(const char *msg, int type)
{
    fprintf(stderr, "ERROR (%s): %s\n", type == 1 ? "PowerShell" : type == 2 ? "EWS" : "sbc_es", msg ? msg : "");
    fflush(stderr);
}
