/*
 * Stand-in for the Windows DLLs the project's own code calls (kernel32, user32, mscoree), built
 * with gcc into libwinapi.so and reached through Mono <dllmap> entries in the programs' configs.
 * Each function does what Windows would do where this machine can:
 *  - SetConsoleCtrlHandler: the handlers run on their own thread on SIGINT (CTRL_C_EVENT) and
 *    SIGHUP (CTRL_CLOSE_EVENT), last added first, until one returns TRUE; if none does, the
 *    default action follows (the signal ends the process). CTRL_CLOSE always ends it.
 *  - GetStdHandle/GetFileType: the standard descriptors and their kind (disk, char, pipe).
 *  - GetConsoleWindow: a handle while the process has a controlling terminal, else NULL;
 *    ShowWindow records the visibility and answers the previous one.
 *  - GetWindowLong/SetWindowLong/SetLayeredWindowAttributes: window values kept per handle.
 *  - RegisterHotKey/UnregisterHotKey: registrations are recorded and checked as Windows does
 *    (one id per window, one key combination per process); X gives no global hotkeys here, so
 *    no WM_HOTKEY ever arrives.
 *  - MoveFileExW, CopyMemory: rename (copy across file systems when allowed), memmove.
 *  - StrongNameSignatureVerificationEx (mscoree): Mono's `sn -q -v <file>`.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

typedef int BOOL;
typedef BOOL (*HandlerRoutine)(int ctrlType);
extern char **environ;

#define CTRL_C_EVENT 0
#define CTRL_CLOSE_EVENT 2
#define MAX_ENTRIES 256

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* ---- kernel32: console control handlers ---- */

static HandlerRoutine handlers[MAX_ENTRIES];
static int handlerCount;
static int signalPipe[2] = { -1, -1 };

static void on_signal(int sig)
{
    unsigned char ev = sig == SIGHUP ? CTRL_CLOSE_EVENT : CTRL_C_EVENT;
    int saved = errno;
    (void)!write(signalPipe[1], &ev, 1);
    errno = saved;
}

static void *dispatch(void *unused)
{
    unsigned char ev;
    while (read(signalPipe[0], &ev, 1) == 1) {
        BOOL handled = 0;
        pthread_mutex_lock(&lock);
        int n = handlerCount;
        HandlerRoutine copy[MAX_ENTRIES];
        memcpy(copy, handlers, sizeof(HandlerRoutine) * n);
        pthread_mutex_unlock(&lock);
        for (int i = n - 1; i >= 0 && !handled; i--)
            handled = copy[i](ev);
        if (!handled || ev == CTRL_CLOSE_EVENT) {
            int sig = ev == CTRL_CLOSE_EVENT ? SIGHUP : SIGINT;
            signal(sig, SIG_DFL);
            raise(sig);
        }
    }
    return NULL;
}

BOOL SetConsoleCtrlHandler(HandlerRoutine routine, BOOL add)
{
    BOOL ok = 1;
    pthread_mutex_lock(&lock);
    if (signalPipe[0] < 0) {
        pthread_t t;
        if (pipe(signalPipe) != 0 || pthread_create(&t, NULL, dispatch, NULL) != 0) {
            pthread_mutex_unlock(&lock);
            return 0;
        }
        pthread_detach(t);
        struct sigaction sa = { 0 };
        sa.sa_handler = on_signal;
        sa.sa_flags = SA_RESTART;
        sigaction(SIGINT, &sa, NULL);
        sigaction(SIGHUP, &sa, NULL);
    }
    if (add) {
        if (handlerCount < MAX_ENTRIES) handlers[handlerCount++] = routine;
        else { ok = 0; errno = ENOMEM; }
    } else {
        int i = handlerCount - 1;
        while (i >= 0 && handlers[i] != routine) i--;
        if (i < 0) { ok = 0; errno = EINVAL; }
        else { memmove(&handlers[i], &handlers[i + 1], sizeof(HandlerRoutine) * (handlerCount - i - 1)); handlerCount--; }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* ---- kernel32: standard handles and console window ---- */

/* A handle is the descriptor + 1, so that stdin is not NULL; -1 is INVALID_HANDLE_VALUE. */
intptr_t GetStdHandle(int std)
{
    int fd = std == -10 ? 0 : std == -11 ? 1 : std == -12 ? 2 : -1;
    if (fd < 0 || fcntl(fd, F_GETFD) < 0) return fd < 0 ? -1 : 0;
    return fd + 1;
}

int GetFileType(intptr_t handle)
{
    struct stat st;
    if (handle <= 0 || fstat((int)handle - 1, &st) != 0) return 0;   /* FILE_TYPE_UNKNOWN */
    if (S_ISREG(st.st_mode)) return 1;                                /* FILE_TYPE_DISK */
    if (S_ISCHR(st.st_mode)) return 2;                                /* FILE_TYPE_CHAR */
    if (S_ISFIFO(st.st_mode) || S_ISSOCK(st.st_mode)) return 3;       /* FILE_TYPE_PIPE */
    return 0;
}

#define CONSOLE_WINDOW ((intptr_t)0x7fff0001)

intptr_t GetConsoleWindow(void)
{
    int fd = open("/dev/tty", O_RDONLY | O_NOCTTY);
    if (fd < 0) return 0;
    close(fd);
    return CONSOLE_WINDOW;
}

/* ---- user32: per-window values ---- */

static struct { intptr_t hwnd; int index; int value; } windowLongs[MAX_ENTRIES];
static int windowLongCount;

static int *window_long(intptr_t hwnd, int index)
{
    for (int i = 0; i < windowLongCount; i++)
        if (windowLongs[i].hwnd == hwnd && windowLongs[i].index == index) return &windowLongs[i].value;
    if (windowLongCount == MAX_ENTRIES) return NULL;
    windowLongs[windowLongCount].hwnd = hwnd;
    windowLongs[windowLongCount].index = index;
    windowLongs[windowLongCount].value = 0;
    return &windowLongs[windowLongCount++].value;
}

#define GWL_STYLE (-16)
#define WS_VISIBLE 0x10000000

/* Answers whether the window was visible before; SW_HIDE (0) hides, the other commands show. */
BOOL ShowWindow(intptr_t hwnd, int cmdShow)
{
    if (hwnd == 0) return 0;
    pthread_mutex_lock(&lock);
    int *style = window_long(hwnd, GWL_STYLE);
    if (style && hwnd == CONSOLE_WINDOW && *style == 0) *style = WS_VISIBLE;   /* a terminal starts shown */
    BOOL was = style && (*style & WS_VISIBLE);
    if (style) *style = cmdShow == 0 ? (*style & ~WS_VISIBLE) : (*style | WS_VISIBLE);
    pthread_mutex_unlock(&lock);
    return was;
}

int GetWindowLong(intptr_t hwnd, int index)
{
    pthread_mutex_lock(&lock);
    int *v = window_long(hwnd, index);
    int r = v ? *v : 0;
    pthread_mutex_unlock(&lock);
    return r;
}

int SetWindowLong(intptr_t hwnd, int index, int newValue)
{
    pthread_mutex_lock(&lock);
    int *v = window_long(hwnd, index);
    int old = 0;
    if (v) { old = *v; *v = newValue; }
    pthread_mutex_unlock(&lock);
    return old;
}

#define GWL_EXSTYLE (-20)
#define WS_EX_LAYERED 0x80000
#define GWL_LAYERED_ALPHA 0x7fff0002   /* our own slot for the alpha a layered window was given */

/* Windows fails this call on a window without WS_EX_LAYERED. */
BOOL SetLayeredWindowAttributes(intptr_t hwnd, unsigned int colorKey, unsigned char alpha, unsigned int flags)
{
    if (!(GetWindowLong(hwnd, GWL_EXSTYLE) & WS_EX_LAYERED)) { errno = EINVAL; return 0; }
    if (flags & 2) SetWindowLong(hwnd, GWL_LAYERED_ALPHA, alpha);   /* LWA_ALPHA */
    return 1;
}

/* ---- user32: hotkeys ---- */

static struct { intptr_t hwnd; int id; unsigned int mods; unsigned int vk; } hotkeys[MAX_ENTRIES];
static int hotkeyCount;

BOOL RegisterHotKey(intptr_t hwnd, int id, unsigned int modifiers, unsigned int vk)
{
    unsigned int mods = modifiers & 0xF;   /* MOD_NOREPEAT does not make a combination distinct */
    BOOL ok = 1;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < hotkeyCount && ok; i++)
        if ((hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) || (hotkeys[i].mods == mods && hotkeys[i].vk == vk))
            ok = 0;
    if (ok && hotkeyCount == MAX_ENTRIES) ok = 0;
    if (ok) {
        hotkeys[hotkeyCount].hwnd = hwnd; hotkeys[hotkeyCount].id = id;
        hotkeys[hotkeyCount].mods = mods; hotkeys[hotkeyCount].vk = vk;
        hotkeyCount++;
    } else errno = EEXIST;   /* ERROR_HOTKEY_ALREADY_REGISTERED */
    pthread_mutex_unlock(&lock);
    return ok;
}

BOOL UnregisterHotKey(intptr_t hwnd, int id)
{
    BOOL ok = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < hotkeyCount; i++)
        if (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) {
            hotkeys[i] = hotkeys[--hotkeyCount];
            ok = 1;
            break;
        }
    if (!ok) errno = ENOENT;   /* ERROR_HOTKEY_NOT_REGISTERED */
    pthread_mutex_unlock(&lock);
    return ok;
}

/* ---- kernel32: files and memory ---- */

/* Mono hands LPWStr strings over as UTF-16; the file system wants UTF-8. */
static char *utf8(const uint16_t *w)
{
    if (!w) return NULL;
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) { c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00); }
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}

static int copy_file(const char *from, const char *to)
{
    int in = open(from, O_RDONLY), out = -1, ok = 0;
    struct stat st;
    if (in >= 0 && fstat(in, &st) == 0 && (out = open(to, O_WRONLY | O_CREAT | O_TRUNC, st.st_mode & 0777)) >= 0) {
        char buf[65536];
        ssize_t r;
        ok = 1;
        while (ok && (r = read(in, buf, sizeof buf)) > 0) ok = write(out, buf, r) == r;
        if (r < 0) ok = 0;
    }
    if (in >= 0) close(in);
    if (out >= 0) close(out);
    return ok;
}

#define MOVEFILE_REPLACE_EXISTING 1
#define MOVEFILE_COPY_ALLOWED 2
#define MOVEFILE_DELAY_UNTIL_REBOOT 4

BOOL MoveFileExW(const uint16_t *existing, const uint16_t *newName, unsigned int flags)
{
    /* Moves at the next boot are kept by Windows in the registry; nothing here keeps them. */
    if (flags & MOVEFILE_DELAY_UNTIL_REBOOT) { errno = EACCES; return 0; }
    char *from = utf8(existing), *to = utf8(newName);
    BOOL ok = 0;
    struct stat st;
    if (!from) errno = EINVAL;
    else if (!to) ok = unlink(from) == 0;
    else if (!(flags & MOVEFILE_REPLACE_EXISTING) && lstat(to, &st) == 0) errno = EEXIST;
    else if (rename(from, to) == 0) ok = 1;
    else if (errno == EXDEV && (flags & MOVEFILE_COPY_ALLOWED)) ok = copy_file(from, to) && unlink(from) == 0;
    free(from);
    free(to);
    return ok;
}

void CopyMemory(void *dest, const void *src, uint32_t count)
{
    memmove(dest, src, count);
}

/* ---- mscoree: strong-name check ---- */

BOOL StrongNameSignatureVerificationEx(const uint16_t *path, unsigned char forceVerification, unsigned char *wasVerified)
{
    char *file = utf8(path);
    if (!file) return 0;
    char *argv[] = { "sn", "-q", "-v", file, NULL };
    pid_t pid;
    int status = -1;
    posix_spawn_file_actions_t fa;
    posix_spawn_file_actions_init(&fa);
    posix_spawn_file_actions_addopen(&fa, 1, "/dev/null", O_WRONLY, 0);
    int spawned = posix_spawnp(&pid, "sn", &fa, NULL, argv, environ) == 0;
    posix_spawn_file_actions_destroy(&fa);
    if (spawned) while (waitpid(pid, &status, 0) < 0 && errno == EINTR) {}
    free(file);
    BOOL ok = spawned && WIFEXITED(status) && WEXITSTATUS(status) == 0;
    if (wasVerified) *wasVerified = ok;
    return ok;
}
