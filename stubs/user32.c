/* STAND-IN, not the real thing: the four user32.dll functions that
   win-context-reader calls, for machines without Windows. Built into
   libuser32.so, which Mono loads for [DllImport("user32.dll")] from beside
   the exe. It answers from the desktop file that UIA_DESKTOP names (see
   UIAutomation.cs), by a plain scan of its text for the attributes. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static char *desktop;   /* the whole file, read once; "" when there is none */

static const char *Desktop(void)
{
    if (!desktop) {
        const char *path = getenv("UIA_DESKTOP");
        FILE *file = path ? fopen(path, "rb") : NULL;
        long size = 0;
        if (file && fseek(file, 0, SEEK_END) == 0) { size = ftell(file); rewind(file); }
        desktop = calloc(size > 0 ? size + 1 : 1, 1);
        if (file) {
            if (size > 0 && fread(desktop, 1, size, file) != (size_t)size) desktop[0] = 0;
            fclose(file);
        }
    }
    return desktop;
}

/* A quoted attribute value, "..." or '...': hex 0x... or decimal. */
static intptr_t Handle(const char *value)
{
    value++;
    if (value[0] == '0' && (value[1] == 'x' || value[1] == 'X')) return (intptr_t)strtoll(value + 2, NULL, 16);
    return (intptr_t)strtoll(value, NULL, 10);
}

/* The start tag that holds NativeWindowHandle="h": its '<' and its '>'. */
static const char *Window(intptr_t h, const char **end)
{
    const char *key = "NativeWindowHandle=";
    const char *at, *start;
    if (h == 0) return NULL;
    for (at = strstr(Desktop(), key); at; at = strstr(at + 1, key)) {
        if (Handle(at + strlen(key)) != h) continue;
        for (start = at; start > desktop && *start != '<'; start--) { }
        *end = strchr(at, '>');
        return start;
    }
    return NULL;
}

int IsWindow(intptr_t h)
{
    const char *end;
    return Window(h, &end) != NULL;
}

int IsIconic(intptr_t h)
{
    const char *end, *start = Window(h, &end);
    const char *state = start ? strstr(start, "WindowVisualState=") : NULL;
    return state != NULL && (end == NULL || state < end) && strncmp(state + 19, "Minimized", 9) == 0;
}

intptr_t GetForegroundWindow(void)
{
    const char *key = "ForegroundWindow=";
    const char *at = strstr(Desktop(), key);
    return at ? Handle(at + strlen(key)) : 0;
}

/* The stand-in's windows are all top-level. */
intptr_t GetAncestor(intptr_t h, unsigned int flags)
{
    return IsWindow(h) ? h : 0;
}
