/* Stand-in for the Windows API (user32, kernel32, shell32, shcore, dwmapi, winmm) on Linux.
 * Built by the build into libhubwin32.so beside ACServerHub.exe; Mono loads it through the
 * <dllmap> entries in ACServerHub.exe.config (src/App.config). It answers the entry points the
 * program calls as a Windows on which nothing optional is present, and does the real work where
 * Linux can: the client pid of a pipe, the process list, and the time of the last input. */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <dlfcn.h>
#include <time.h>

typedef int BOOL;
enum { FALSE, TRUE };
#define S_OK 0
#define E_INVALIDARG ((int)0x80070057)
#define ERROR_INVALID_PARAMETER 87

/* --- shell32 --- */

/* The taskbar identity has no meaning here; it is accepted. */
int SetCurrentProcessExplicitAppUserModelID(const uint16_t *app_id) { (void)app_id; return S_OK; }

/* No full-screen app, presentation or quiet time: QUNS_ACCEPTS_NOTIFICATIONS. */
int SHQueryUserNotificationState(int *state) { *state = 5; return S_OK; }

/* --- winmm --- */

/* No sound device is assumed; the sound is "played" without a sound. */
BOOL PlaySound(const uint16_t *sound, void *module, int flags) { (void)sound; (void)module; (void)flags; return TRUE; }

/* --- dwmapi --- */

/* Like a Windows 10 that doesn't know the dark title bar attribute; the window manager draws
 * the title bar here. */
int DwmSetWindowAttribute(void *hwnd, int attribute, const void *value, int size)
{
    (void)hwnd; (void)attribute; (void)value; (void)size;
    return E_INVALIDARG;
}

/* --- user32 ---
 * Mono's window handles are not something this library can act on; Mono's Windows Forms shows,
 * restores and activates its own windows. */

BOOL AllowSetForegroundWindow(int pid) { (void)pid; return TRUE; }
BOOL SetForegroundWindow(void *hwnd) { (void)hwnd; return FALSE; }
BOOL ShowWindow(void *hwnd, int command) { (void)hwnd; (void)command; return FALSE; }
BOOL IsIconic(void *hwnd) { (void)hwnd; return FALSE; }
/* No window of this library's knowing is in front. */
void *GetForegroundWindow(void) { return NULL; }
/* Nor under a point, nor above one: the player's full-screen controls then go by the pointer's moves over
 * their own windows and the picture. */
typedef struct { int x, y; } POINT;
void *WindowFromPoint(POINT point) { (void)point; return NULL; }
void *GetAncestor(void *hwnd, unsigned flags) { (void)hwnd; (void)flags; return NULL; }
/* X has no system-wide shortcut Windows could hand out here: every one is refused as a Windows
 * refuses a shortcut another program holds (ERROR_HOTKEY_ALREADY_REGISTERED). */
BOOL RegisterHotKey(void *hwnd, int id, unsigned modifiers, unsigned vk)
{
    (void)hwnd; (void)id; (void)modifiers; (void)vk;
    errno = 1409;
    return FALSE;
}
/* Nothing was registered, so there is nothing to drop (ERROR_HOTKEY_NOT_REGISTERED). */
BOOL UnregisterHotKey(void *hwnd, int id) { (void)hwnd; (void)id; errno = 1419; return FALSE; }

/* The display paths: there are none to list, and so no monitor's SDR white level to ask for
 * (ERROR_NOT_SUPPORTED, as for a device that has none). */
int GetDisplayConfigBufferSizes(unsigned flags, uint32_t *paths, uint32_t *modes) { (void)flags; *paths = 0; *modes = 0; return 0; }
int QueryDisplayConfig(unsigned flags, uint32_t *paths, void *path_info, uint32_t *modes, void *mode_info, void *topology)
{
    (void)flags; (void)path_info; (void)mode_info; (void)topology;
    *paths = 0; *modes = 0;
    return 0;
}
int DisplayConfigGetDeviceInfo(void *packet) { (void)packet; return 50; }

/* LASTINPUTINFO: when the last key or mouse input came, in GetTickCount's milliseconds (Mono's
 * Environment.TickCount counts CLOCK_MONOTONIC). The X server knows how long it has gone without
 * input (the MIT-SCREEN-SAVER extension); libX11 and libXss are opened only when asked. */
struct last_input_info { uint32_t size, time; };
struct xss_info { unsigned long window; int state, kind; unsigned long til_or_since, idle, event_mask; };
BOOL GetLastInputInfo(struct last_input_info *info)
{
    static void *display;
    static void *(*alloc_info)(void);
    static int (*query)(void *, unsigned long, void *);
    static unsigned long root;
    static struct xss_info *xss;
    if (display == NULL) {
        void *x11 = dlopen("libX11.so.6", RTLD_LAZY), *ext = dlopen("libXss.so.1", RTLD_LAZY);
        void *(*open_display)(const char *) = x11 ? (void *(*)(const char *))dlsym(x11, "XOpenDisplay") : NULL;
        unsigned long (*root_of)(void *) = x11 ? (unsigned long (*)(void *))dlsym(x11, "XDefaultRootWindow") : NULL;
        alloc_info = ext ? (void *(*)(void))dlsym(ext, "XScreenSaverAllocInfo") : NULL;
        query = ext ? (int (*)(void *, unsigned long, void *))dlsym(ext, "XScreenSaverQueryInfo") : NULL;
        if (open_display == NULL || root_of == NULL || alloc_info == NULL || query == NULL
            || (display = open_display(NULL)) == NULL) return FALSE;
        root = root_of(display);
        xss = alloc_info();
    }
    if (!query(display, root, xss)) return FALSE;
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    info->time = (uint32_t)((uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000 - xss->idle);
    return TRUE;
}

/* --- shcore --- */

/* Every monitor at 100% scale. */
int GetDpiForMonitor(void *monitor, int type, unsigned *dpi_x, unsigned *dpi_y) { (void)monitor; (void)type; *dpi_x = *dpi_y = 96; return S_OK; }

/* --- kernel32 --- */

/* Under Mono a pipe handle is the fd of its Unix socket, so the kernel knows the peer. */
BOOL GetNamedPipeClientProcessId(intptr_t pipe, int *pid)
{
    struct ucred cred;
    socklen_t len = sizeof cred;
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &cred, &len) != 0) return FALSE;
    *pid = cred.pid;
    return TRUE;
}

/* A handle from OpenProcess or CreateToolhelp32Snapshot: a block that says what it is. */
struct handle { int snapshot; int pid; DIR *dir; };

void *OpenProcess(unsigned access, BOOL inherit, int pid)
{
    (void)access; (void)inherit;
    if (pid <= 0 || (kill(pid, 0) != 0 && errno != EPERM)) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    struct handle *h = calloc(1, sizeof *h);
    h->pid = pid;
    return h;
}

/* There is no power throttling to opt out of; the setting is taken. */
BOOL SetProcessInformation(void *process, int info_class, void *info, int size)
{
    (void)info_class; (void)info; (void)size;
    return process != NULL;
}

BOOL CloseHandle(struct handle *h)
{
    if (h == NULL || h == (void *)-1) return FALSE;
    if (h->dir) closedir(h->dir);
    free(h);
    return TRUE;
}

/* PROCESSENTRY32W, as PowerThrottling declares it. */
struct process_entry {
    uint32_t size, usage, pid;
    intptr_t heap;
    uint32_t module, threads, parent;
    int32_t priority;
    uint32_t flags;
    uint16_t exe[260];
};

/* Only TH32CS_SNAPPROCESS (2): the processes are read from /proc as the walk goes. */
void *CreateToolhelp32Snapshot(unsigned flags, unsigned pid)
{
    (void)pid;
    DIR *dir = flags == 2 ? opendir("/proc") : NULL;
    if (dir == NULL) return (void *)-1;
    struct handle *h = calloc(1, sizeof *h);
    h->snapshot = 1;
    h->dir = dir;
    return h;
}

BOOL Process32NextW(struct handle *h, struct process_entry *e)
{
    struct dirent *d;
    while ((d = readdir(h->dir)) != NULL) {
        if (!isdigit((unsigned char)d->d_name[0])) continue;
        char path[300], line[1024];
        snprintf(path, sizeof path, "/proc/%s/stat", d->d_name);
        FILE *f = fopen(path, "r");
        if (f == NULL) continue;  /* the process has ended since */
        size_t n = fread(line, 1, sizeof line - 1, f);
        fclose(f);
        line[n] = 0;
        /* "pid (name) state ppid ... num_threads" (fields 4 and 20); the name may hold spaces and parentheses. */
        char *open = strchr(line, '('), *close = strrchr(line, ')');
        int parent, threads;
        if (open == NULL || close == NULL
            || sscanf(close + 2, "%*s %d %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %d",
                      &parent, &threads) != 2) continue;
        e->pid = atoi(d->d_name);
        e->parent = parent;
        e->threads = threads;
        e->usage = e->module = e->flags = 0;
        e->heap = 0;
        e->priority = 8;
        int i = 0;
        for (char *c = open + 1; c < close && i < 259; c++) e->exe[i++] = (unsigned char)*c;
        e->exe[i] = 0;
        return TRUE;
    }
    return FALSE;
}

BOOL Process32FirstW(struct handle *h, struct process_entry *e)
{
    rewinddir(h->dir);
    return Process32NextW(h, e);
}

/* --- ole32 (also built as libole32.so: Mono's COM activation looks for it on LD_LIBRARY_PATH) ---
 * Only Windows' Remote Desktop control is registered, as on every Windows: its classes activate into an
 * object that answers IUnknown alone. Hosting it needs ActiveX, which Mono's Windows Forms lacks. */

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
struct com_object { const struct com_vtbl *vtbl; int refs; };
struct com_vtbl {
    int (*QueryInterface)(struct com_object *, const GUID *, void **);
    uint32_t (*AddRef)(struct com_object *);
    uint32_t (*Release)(struct com_object *);
};

static uint32_t com_add_ref(struct com_object *o) { return (uint32_t)__atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }
static uint32_t com_release(struct com_object *o)
{
    int left = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    if (left == 0) free(o);
    return (uint32_t)left;
}
static int com_query_interface(struct com_object *o, const GUID *iid, void **out)
{
    static const GUID iunknown = { 0, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
    if (memcmp(iid, &iunknown, sizeof iunknown) != 0) { *out = NULL; return (int)0x80004002; /* E_NOINTERFACE */ }
    com_add_ref(o);
    *out = o;
    return S_OK;
}
static const struct com_vtbl com_vtbl = { com_query_interface, com_add_ref, com_release };

/* The Remote Desktop control's classes (MsRdpClient...NotSafeForScripting, newest first). */
static const GUID rdp_classes[] = {
    { 0x3f859aa3, 0xc2d4, 0x4faa, { 0xb0, 0xe4, 0xfd, 0x0c, 0x9c, 0x4e, 0x5e, 0x3a } },
    { 0x1df7c823, 0xb2d4, 0x4b54, { 0x97, 0x5a, 0xf2, 0xac, 0x5d, 0x7c, 0xf8, 0xb8 } },
    { 0xa0c63c30, 0xf08d, 0x4ab4, { 0x90, 0x7c, 0x34, 0x90, 0x5d, 0x77, 0x0c, 0x7d } },
    { 0x8b918b82, 0x7985, 0x4c24, { 0x89, 0xdf, 0xc3, 0x3a, 0xd2, 0xbb, 0xfb, 0xcd } },
};

int CoCreateInstance(const GUID *clsid, void *outer, unsigned context, const GUID *iid, void **out)
{
    (void)outer; (void)context;
    *out = NULL;
    for (size_t i = 0; i < sizeof rdp_classes / sizeof *rdp_classes; i++) {
        if (memcmp(clsid, &rdp_classes[i], sizeof *clsid) != 0) continue;
        struct com_object *o = calloc(1, sizeof *o);
        o->vtbl = &com_vtbl;
        int hr = com_query_interface(o, iid, out);
        if (hr != S_OK) free(o);
        return hr;
    }
    return (int)0x80040154; /* REGDB_E_CLASSNOTREG */
}
