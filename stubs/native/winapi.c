/* Stand-in for the Windows API calls the project makes (kernel32, user32, gdi32), for Mono on
 * Linux, mapped in by the dllmap entries of ConvertReports.exe.config and
 * CalbeTro.Platform.DotNet.dll.config. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

static void copy_out(char *out, int size, const char *value, int *len)
{
    *len = (int)strlen(value);
    if (*len > size - 1) *len = size - 1;
    if (size > 0) { memcpy(out, value, *len); out[*len] = '\0'; }
}

/* Reads key in [section] of an INI file; a bare file name is looked for in the folder named by
 * WINDIR. Returns the number of characters copied, as Windows does. */
int GetPrivateProfileString(const char *section, const char *key, const char *def, char *out, int size, const char *file)
{
    char path[4096], line[4096];
    int in_section = 0, len = 0;
    FILE *f;
    if (strchr(file, '/') || strchr(file, '\\') || !getenv("WINDIR"))
        snprintf(path, sizeof path, "%s", file);
    else
        snprintf(path, sizeof path, "%s/%s", getenv("WINDIR"), file);
    f = fopen(path, "r");
    if (f) {
        while (fgets(line, sizeof line, f)) {
            char *s = trim(line), *eq;
            if (*s == '[') {
                char *close = strchr(s, ']');
                if (close) *close = '\0';
                in_section = strcasecmp(trim(s + 1), section) == 0;
            } else if (in_section && (eq = strchr(s, '=')) != NULL) {
                *eq = '\0';
                if (strcasecmp(trim(s), key) == 0) {
                    copy_out(out, size, trim(eq + 1), &len);
                    fclose(f);
                    return len;
                }
            }
        }
        fclose(f);
    }
    copy_out(out, size, def ? def : "", &len);
    return len;
}
