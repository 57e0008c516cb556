/*
 * Stand-in for the Windows desktop (user32.dll), built as libuser32.so: only the functions that
 * the C# code imports. Every running process with a readable /proc/PID/exe owns one top-level
 * window whose handle is its PID. Each call that changes something prints one line to stdout.
 */
#include <dirent.h>
#include <stdarg.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

#define WM_CLOSE 0x0010
#define CURSOR_SHOWING 1
#define MAX_WINDOWS 4096

typedef int (*WNDENUMPROC)(intptr_t hwnd, intptr_t lparam);

typedef struct {
    int cbSize;
    int flags;
    intptr_t hCursor;
    int x, y;
} CURSORINFO;

/* The last ShowWindow command of each window. */
static struct { intptr_t hwnd; int cmd; } shown[MAX_WINDOWS];
static int shown_count;
static intptr_t foreground;


static void report(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    fputs("user32: ", stdout);
    vprintf(format, args);
    fputc('\n', stdout);
    fflush(stdout);
    va_end(args);
}

static int process_lives(intptr_t pid)
{
    char link[64], target[4096];
    snprintf(link, sizeof link, "/proc/%ld/exe", (long)pid);
    return pid > 0 && readlink(link, target, sizeof target) > 0;
}

static int *state_of(intptr_t hwnd)
{
    int i;
    for (i = 0; i < shown_count; i++)
        if (shown[i].hwnd == hwnd)
            return &shown[i].cmd;
    return NULL;
}

int EnumWindows(WNDENUMPROC callback, intptr_t lparam)
{
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    if (!proc)
        return 0;
    while ((entry = readdir(proc)) != NULL) {
        char *end;
        long pid = strtol(entry->d_name, &end, 10);
        if (*end || !process_lives(pid))
            continue;
        if (!callback((intptr_t)pid, lparam))
            break;
    }
    closedir(proc);
    return 1;
}

uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *process_id)
{
    if (process_id)
        *process_id = (uint32_t)hwnd;
    return (uint32_t)hwnd;
}

int IsWindowVisible(intptr_t hwnd)
{
    return process_lives(hwnd);
}

int IsIconic(intptr_t hwnd)
{
    int *cmd = state_of(hwnd);
    /* SW_SHOWMINIMIZED, SW_MINIMIZE, SW_SHOWMINNOACTIVE, SW_FORCEMINIMIZE */
    return cmd && (*cmd == 2 || *cmd == 6 || *cmd == 7 || *cmd == 11);
}

int ShowWindow(intptr_t hwnd, int cmd)
{
    int *state = state_of(hwnd);
    int was_visible = process_lives(hwnd);
    if (!state && shown_count < MAX_WINDOWS) {
        shown[shown_count].hwnd = hwnd;
        state = &shown[shown_count++].cmd;
    }
    if (state)
        *state = cmd;
    report("ShowWindow(%ld, %d)", (long)hwnd, cmd);
    return was_visible;
}

int SetForegroundWindow(intptr_t hwnd)
{
    foreground = hwnd;
    report("SetForegroundWindow(%ld)", (long)foreground);
    return 1;
}

int PostMessage(intptr_t hwnd, uint32_t msg, uintptr_t wparam, intptr_t lparam)
{
    report("PostMessage(%ld, 0x%x, %lu, %ld)", (long)hwnd, msg, (unsigned long)wparam, (long)lparam);
    if (msg == WM_CLOSE)
        return kill((pid_t)hwnd, SIGTERM) == 0;
    return 1;
}

void mouse_event(uint32_t flags, int32_t dx, int32_t dy, int32_t data, uintptr_t extra)
{
    report("mouse_event(0x%x, %d, %d, %d)", flags, dx, dy, data);
}

int SystemParametersInfo(uint32_t action, uint32_t param, void *pv_param, uint32_t win_ini)
{
    report("SystemParametersInfo(0x%x, %u)", action, param);
    return 1;
}

int GetCursorInfo(CURSORINFO *info)
{
    info->flags = CURSOR_SHOWING;
    return 1;
}
