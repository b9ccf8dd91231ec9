/*
 * Stand-in for Windows' user32.dll, for running Folines where Windows is absent (Linux under Mono).
 * Built to stubs/libuser32.so and found through LD_LIBRARY_PATH. It covers only the calls Folines
 * makes:
 * - SystemParametersInfoW with SPI_SETDESKWALLPAPER: succeeds for a file that exists and prints the
 *   path it set; anything else fails.
 * - FindWindowW, FindWindowExW, EnumWindows and SendMessageTimeoutW over a plain desktop kept in the
 *   process: Progman holds SHELLDLL_DefView; once Progman receives 0x052C, a WorkerW holds
 *   SHELLDLL_DefView and an empty WorkerW follows it, as on Windows 10 and later.
 *
 * Build: gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>

#define SPI_SETDESKWALLPAPER 20
#define WM_SPAWN_WORKER 0x052C

typedef uint16_t wchar16;
typedef int (*enum_windows_proc)(intptr_t window, intptr_t parameter);

typedef struct {
    intptr_t handle;
    const char *class_name;
    const char *title;
    intptr_t parent;
} window;

enum { PROGMAN = 0x10010, DEFVIEW = 0x10020, WORKER_WITH_DEFVIEW = 0x10030, EMPTY_WORKER = 0x10040 };

/* Top-level windows come first in z-order; a child lists its parent. */
static window windows[4] = {
    { PROGMAN, "Progman", "Program Manager", 0 },
    { DEFVIEW, "SHELLDLL_DefView", "", PROGMAN },
};
static int window_count = 2;

/* UTF-16 to UTF-8, with surrogate pairs; returns 0 when the text does not fit. */
static int to_utf8(const wchar16 *text, char *out, size_t size)
{
    size_t used = 0;
    for (; *text; text++) {
        uint32_t code = *text;
        if (code >= 0xD800 && code <= 0xDBFF && text[1] >= 0xDC00 && text[1] <= 0xDFFF) {
            code = 0x10000 + ((code - 0xD800) << 10) + (*++text - 0xDC00);
        }
        char bytes[4];
        size_t count = code < 0x80 ? 1 : code < 0x800 ? 2 : code < 0x10000 ? 3 : 4;
        static const unsigned char lead[] = { 0, 0, 0xC0, 0xE0, 0xF0 };
        for (size_t index = count - 1; index > 0; index--, code >>= 6) {
            bytes[index] = (char)(0x80 | (code & 0x3F));
        }
        bytes[0] = (char)(lead[count] | code);
        if (used + count >= size) {
            return 0;
        }
        memcpy(out + used, bytes, count);
        used += count;
    }
    out[used] = '\0';
    return 1;
}

/* A null name matches any window. */
static int name_matches(const wchar16 *wanted, const char *name)
{
    char text[256];
    return wanted == NULL || (to_utf8(wanted, text, sizeof text) && strcmp(text, name) == 0);
}

static window *find(intptr_t handle)
{
    for (int index = 0; index < window_count; index++) {
        if (windows[index].handle == handle) {
            return &windows[index];
        }
    }
    return NULL;
}

int SystemParametersInfoW(unsigned action, unsigned parameter, void *value, unsigned update)
{
    char path[4096];
    struct stat info;
    (void)parameter;
    (void)update;
    if (action != SPI_SETDESKWALLPAPER || value == NULL || !to_utf8(value, path, sizeof path)
        || stat(path, &info) != 0 || !S_ISREG(info.st_mode)) {
        errno = 2; /* ERROR_FILE_NOT_FOUND */
        return 0;
    }
    printf("user32 stand-in: desktop wallpaper set to %s\n", path);
    fflush(stdout);
    return 1;
}

intptr_t FindWindowExW(intptr_t parent, intptr_t child_after, const wchar16 *class_name, const wchar16 *title)
{
    int index = 0;
    if (child_after != 0) {
        while (index < window_count && windows[index].handle != child_after) {
            index++;
        }
        index++;
    }
    for (; index < window_count; index++) {
        if (windows[index].parent == parent && name_matches(class_name, windows[index].class_name)
            && name_matches(title, windows[index].title)) {
            return windows[index].handle;
        }
    }
    return 0;
}

intptr_t FindWindowW(const wchar16 *class_name, const wchar16 *title)
{
    return FindWindowExW(0, 0, class_name, title);
}

int EnumWindows(enum_windows_proc callback, intptr_t parameter)
{
    for (int index = 0; index < window_count; index++) {
        if (windows[index].parent == 0 && !callback(windows[index].handle, parameter)) {
            break;
        }
    }
    return 1;
}

intptr_t SendMessageTimeoutW(intptr_t target, unsigned message, uintptr_t wparam, intptr_t lparam,
                             unsigned flags, unsigned timeout, uintptr_t *result)
{
    (void)wparam;
    (void)lparam;
    (void)flags;
    (void)timeout;
    if (find(target) == NULL) {
        errno = 1400; /* ERROR_INVALID_WINDOW_HANDLE */
        return 0;
    }
    if (target == PROGMAN && message == WM_SPAWN_WORKER && find(WORKER_WITH_DEFVIEW) == NULL) {
        memmove(&windows[2], &windows[0], 2 * sizeof(window));
        windows[0] = (window){ WORKER_WITH_DEFVIEW, "WorkerW", "", 0 };
        windows[1] = (window){ EMPTY_WORKER, "WorkerW", "", 0 };
        window_count = 4;
        find(DEFVIEW)->parent = WORKER_WITH_DEFVIEW;
    }
    if (result != NULL) {
        *result = 0;
    }
    return 1;
}
