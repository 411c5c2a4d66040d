/* Shared helpers of the C stand-ins for the backup client's native parts. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <strings.h>

/* The folder of the stand-ins' data files: $ZALTETRA_DATA, else /var/lib/zaltetra. */
static const char *data_dir(void)
{
    const char *dir = getenv("ZALTETRA_DATA");
    return (dir && *dir) ? dir : "/var/lib/zaltetra";
}

/* Writes a NUL-terminated UTF-16 string to f as UTF-8. */
static void put_utf16(FILE *f, const uint16_t *s)
{
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++;
        }
        if (c < 0x80) fputc((int)c, f);
        else if (c < 0x800) { fputc(0xC0 | (c >> 6), f); fputc(0x80 | (c & 0x3F), f); }
        else if (c < 0x10000) { fputc(0xE0 | (c >> 12), f); fputc(0x80 | ((c >> 6) & 0x3F), f); fputc(0x80 | (c & 0x3F), f); }
        else { fputc(0xF0 | (c >> 18), f); fputc(0x80 | ((c >> 12) & 0x3F), f); fputc(0x80 | ((c >> 6) & 0x3F), f); fputc(0x80 | (c & 0x3F), f); }
    }
}

/* Strips blanks at both ends, in place. */
static char *trim(char *s)
{
    char *e;
    while (*s == ' ' || *s == '\t') s++;
    e = s + strlen(s);
    while (e > s && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\r' || e[-1] == '\n')) *--e = '\0';
    return s;
}

/* Looks key up in section of an INI file; copies its value to out. Returns 1 when found. */
static int ini_lookup(const char *file, const char *section, const char *key, char *out, size_t size)
{
    char line[4096], current[256] = "";
    FILE *f = fopen(file, "r");
    int found = 0;
    if (!f) return 0;
    while (!found && fgets(line, sizeof line, f)) {
        char *l = trim(line), *eq;
        if (*l == '[') {
            char *end = strchr(l, ']');
            if (end) *end = '\0';
            snprintf(current, sizeof current, "%s", trim(l + 1));
        } else if (*l && *l != ';' && *l != '#' && (eq = strchr(l, '=')) != NULL) {
            *eq = '\0';
            if ((!section || strcasecmp(current, section) == 0) && strcasecmp(trim(l), key) == 0) {
                snprintf(out, size, "%s", trim(eq + 1));
                found = 1;
            }
        }
    }
    fclose(f);
    return found;
}
