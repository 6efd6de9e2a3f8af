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

/* Window captions, kept per window handle. */
#define MAX_WINDOWS 64
static struct { void *hwnd; char *text; } captions[MAX_WINDOWS];

int SetWindowText(void *hwnd, const char *text)
{
    int i, free_slot = -1;
    for (i = 0; i < MAX_WINDOWS; i++) {
        if (captions[i].hwnd == hwnd) break;
        if (!captions[i].hwnd && free_slot < 0) free_slot = i;
    }
    if (i == MAX_WINDOWS) {
        if (free_slot < 0) return 0;
        i = free_slot;
        captions[i].hwnd = hwnd;
    }
    free(captions[i].text);
    captions[i].text = strdup(text ? text : "");
    return 1;
}

int GetWindowText(void *hwnd, char *out, int count)
{
    int i, len = 0;
    for (i = 0; i < MAX_WINDOWS; i++)
        if (captions[i].hwnd == hwnd) {
            copy_out(out, count, captions[i].text, &len);
            return len;
        }
    copy_out(out, count, "", &len);
    return 0;
}

/* The device context is the stand-in's memory surface: width, height, then width * height
 * colours, row by row. Returns the colour set, or -1 outside the surface. */
int SetPixel(int *surface, int x, int y, int color)
{
    if (x < 0 || y < 0 || x >= surface[0] || y >= surface[1]) return -1;
    surface[2 + y * surface[0] + x] = color;
    return color;
}
