/*
 * Stand-in for Windows (kernel32, wtsapi32, advapi32, hid.dll, setupapi.dll, user32) so that the
 * project's Windows code runs unchanged under Mono on Linux. It answers only the entry points the
 * code calls. kernel32 is reached through LD_PRELOAD (Mono looks kernel32 imports up in
 * __Internal); the other DLL names through lib<name>.so links to this library.
 *
 * State lives in the folder named by KY_STUB_DIR (default /tmp/kystub):
 *   user, domain   the user logged on at the console session (1) and its domain; no file = nobody
 *   admin          present when that user is an administrator
 *   key.sock       the USB key's socket (stubs/key.py); no socket = key unplugged
 *   shm-<name>     backing files of named file mappings
 *   event-<name>   how often a named event was set
 *   mouse          SPI_GETMOUSE / SPI_SETMOUSE values
 *   log            what was asked: processes started, shutdown requested
 * A shutdown request is only recorded: nothing here shuts down or reboots this machine.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>
#include <dlfcn.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_TOKEN 1008
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define ERROR_OPERATION_ABORTED 995
#define ERROR_NOT_SUPPORTED 50
#define INVALID_HANDLE ((HANDLE)(intptr_t)-1)
#define REPORT_LEN 65
#define RING_LEN 32 /* input reports a HID handle buffers, as Windows' default */

/* ---- helpers ---- */

static const char *state_dir(void)
{
    const char *d = getenv("KY_STUB_DIR");
    return d && *d ? d : "/tmp/kystub";
}

static void state_path(char *out, size_t n, const char *name)
{
    snprintf(out, n, "%s/%s", state_dir(), name);
}

static int read_state(const char *name, char *buf, size_t n)
{
    char p[512];
    state_path(p, sizeof p, name);
    FILE *f = fopen(p, "r");
    if (!f)
        return 0;
    size_t len = fread(buf, 1, n - 1, f);
    fclose(f);
    buf[len] = 0;
    while (len && (buf[len - 1] == '\n' || buf[len - 1] == '\r' || buf[len - 1] == ' '))
        buf[--len] = 0;
    return len > 0;
}

static int state_exists(const char *name)
{
    char p[512];
    state_path(p, sizeof p, name);
    return access(p, F_OK) == 0;
}

static void record(const char *fmt, ...)
{
    char p[512];
    state_path(p, sizeof p, "log");
    FILE *f = fopen(p, "a");
    if (!f)
        return;
    va_list ap;
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    fclose(f);
}

static char *utf16_to_utf8(const WCHAR *s)
{
    if (!s)
        return NULL;
    size_t n = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        }
        if (c < 0x80) {
            *o++ = (char)c;
        } else if (c < 0x800) {
            *o++ = (char)(0xC0 | (c >> 6));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *o++ = (char)(0xE0 | (c >> 12));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else {
            *o++ = (char)(0xF0 | (c >> 18));
            *o++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = 0;
    return out;
}

static WCHAR *utf8_to_utf16(const char *s, size_t *chars)
{
    size_t n = strlen(s), k = 0;
    WCHAR *out = calloc(n + 1, sizeof(WCHAR));
    const unsigned char *u = (const unsigned char *)s;
    for (size_t i = 0; i < n;) {
        uint32_t c = u[i];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra == 3 ? 0x07 : extra == 2 ? 0x0F : extra == 1 ? 0x1F : 0x7F;
        for (i++; extra-- > 0 && i < n; i++)
            c = (c << 6) | (u[i] & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            out[k++] = (WCHAR)(0xD800 + (c >> 10));
            out[k++] = (WCHAR)(0xDC00 + (c & 0x3FF));
        } else {
            out[k++] = (WCHAR)c;
        }
    }
    out[k] = 0;
    if (chars)
        *chars = k;
    return out;
}

/* ---- handles ---- */

enum kind { H_FREE, H_TOKEN, H_MAPPING, H_EVENT, H_HID, H_PROCESS };

struct handle {
    enum kind kind;
    int fd;            /* HID: socket */
    int iface;         /* HID: interface number */
    pthread_t pump;    /* HID: moves the key's input reports from the socket into ring */
    unsigned char ring[RING_LEN][REPORT_LEN];
    int head, count;   /* HID: oldest report in ring, reports in ring */
    int busy;          /* HID: a ReadFile or WriteFile is under way */
    int users;         /* HID: calls inside ReadFile or WriteFile */
    int cancels;       /* HID: CancelIoEx calls so far */
    int gone, closing; /* HID: the key was pulled / CloseHandle was called */
    int admin;         /* TOKEN: user is an administrator */
    size_t size;       /* MAPPING: size */
    char name[512];    /* MAPPING / EVENT: backing file */
};

#define MAX_HANDLES 256
#define HANDLE_BASE 0x4000
static struct handle handles[MAX_HANDLES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t hid_changed = PTHREAD_COND_INITIALIZER; /* with lock: HID handle state */

static HANDLE new_handle(enum kind kind, struct handle **out)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (handles[i].kind == H_FREE) {
            memset(&handles[i], 0, sizeof handles[i]);
            handles[i].kind = kind;
            handles[i].fd = -1;
            pthread_mutex_unlock(&lock);
            if (out)
                *out = &handles[i];
            return (HANDLE)(intptr_t)(HANDLE_BASE + i * 4);
        }
    }
    pthread_mutex_unlock(&lock);
    return NULL;
}

static struct handle *get_handle(HANDLE h, enum kind kind)
{
    intptr_t v = (intptr_t)h - HANDLE_BASE;
    if (v < 0 || v % 4 || v / 4 >= MAX_HANDLES || handles[v / 4].kind != kind)
        return NULL;
    return &handles[v / 4];
}

BOOL CloseHandle(HANDLE h)
{
    intptr_t v = (intptr_t)h - HANDLE_BASE;
    if (v < 0 || v % 4 || v / 4 >= MAX_HANDLES || handles[v / 4].kind == H_FREE) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    struct handle *e = &handles[v / 4];
    if (e->kind == H_HID) {
        /* pending I/O on the handle is cancelled and waited for, as Windows does at cleanup */
        pthread_mutex_lock(&lock);
        e->closing = 1;
        pthread_cond_broadcast(&hid_changed);
        pthread_mutex_unlock(&lock);
        shutdown(e->fd, SHUT_RDWR);
        pthread_join(e->pump, NULL);
        pthread_mutex_lock(&lock);
        while (e->users)
            pthread_cond_wait(&hid_changed, &lock);
        pthread_mutex_unlock(&lock);
    }
    if (e->fd >= 0)
        close(e->fd);
    e->kind = H_FREE;
    return 1;
}

/* ---- sessions (wtsapi32, kernel32) ---- */

DWORD WTSGetActiveConsoleSessionId(void)
{
    return 1;
}

static int console_user(char *user, size_t n)
{
    return read_state("user", user, n);
}

BOOL WTSQueryUserToken(DWORD session, HANDLE *token)
{
    char user[256];
    if (session != 1 || !console_user(user, sizeof user)) {
        errno = ERROR_NO_TOKEN;
        return 0;
    }
    struct handle *e;
    *token = new_handle(H_TOKEN, &e);
    e->admin = state_exists("admin");
    return 1;
}

typedef struct {
    DWORD SessionId;
    WCHAR *pWinStationName;
    int State;
} WTS_SESSION_INFOW;

static WCHAR station_services[] = {'S', 'e', 'r', 'v', 'i', 'c', 'e', 's', 0};
static WCHAR station_console[] = {'C', 'o', 'n', 's', 'o', 'l', 'e', 0};

BOOL WTSEnumerateSessionsW(HANDLE server, DWORD reserved, DWORD version, WTS_SESSION_INFOW **info, DWORD *count)
{
    WTS_SESSION_INFOW *s = calloc(2, sizeof *s);
    s[0].SessionId = 0;
    s[0].pWinStationName = station_services;
    s[0].State = 4; /* WTSDisconnected */
    s[1].SessionId = 1;
    s[1].pWinStationName = station_console;
    s[1].State = 0; /* WTSActive */
    *info = s;
    *count = 2;
    return 1;
}

BOOL WTSQuerySessionInformationW(HANDLE server, DWORD session, int infoClass, WCHAR **buffer, DWORD *bytes)
{
    char text[256] = "", user[256];
    if (session == 1 && infoClass == 5) /* WTSUserName */
        console_user(text, sizeof text);
    else if (session == 1 && infoClass == 7 && console_user(user, sizeof user)) /* WTSDomainName */
        read_state("domain", text, sizeof text);
    else if (infoClass != 5 && infoClass != 7) {
        errno = 87;
        return 0;
    }
    size_t n;
    *buffer = utf8_to_utf16(text, &n);
    *bytes = (DWORD)((n + 1) * sizeof(WCHAR));
    return 1;
}

void WTSFreeMemory(void *p)
{
    free(p);
}

/* ---- tokens and privileges (advapi32) ---- */

HANDLE GetCurrentProcess(void)
{
    return INVALID_HANDLE;
}

BOOL OpenProcessToken(HANDLE process, DWORD access, HANDLE *token)
{
    *token = new_handle(H_TOKEN, NULL);
    return 1;
}

BOOL LookupPrivilegeValue(const char *system, const char *name, int64_t *luid)
{
    int64_t v = 0;
    for (const char *p = name; *p; p++)
        v = v * 31 + (unsigned char)*p;
    *luid = v & 0x7FFFFFFF;
    return 1;
}

BOOL AdjustTokenPrivileges(HANDLE token, BOOL disableAll, void *state, DWORD len, void *prev, DWORD *retLen)
{
    errno = 0;
    return 1;
}

/* TOKEN_GROUPS of a user token: Users, and Administrators for an administrator. The SIDs are the
 * stand-in's own: pointers to their string form, which ConvertSidToStringSidW reads back. */
static const char sid_users[] = "S-1-5-32-545";
static const char sid_admins[] = "S-1-5-32-544";

typedef struct {
    const void *Sid;
    DWORD Attributes;
} SID_AND_ATTRIBUTES;

typedef struct {
    DWORD GroupCount;
    SID_AND_ATTRIBUTES Groups[2];
} TOKEN_GROUPS2;

BOOL GetTokenInformation(HANDLE token, int infoClass, void *info, DWORD len, DWORD *retLen)
{
    struct handle *e = get_handle(token, H_TOKEN);
    if (!e || infoClass != 2) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    *retLen = sizeof(TOKEN_GROUPS2);
    if (!info || len < sizeof(TOKEN_GROUPS2)) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    TOKEN_GROUPS2 *g = info;
    g->GroupCount = e->admin ? 2 : 1;
    g->Groups[0].Sid = sid_users;
    g->Groups[0].Attributes = 7;
    g->Groups[1].Sid = sid_admins;
    g->Groups[1].Attributes = 0x10; /* SE_GROUP_USE_FOR_DENY_ONLY, as in a UAC-filtered token */
    return 1;
}

BOOL ConvertSidToStringSidW(const void *sid, WCHAR **out)
{
    if (sid != sid_users && sid != sid_admins)
        return 0;
    *out = utf8_to_utf16(sid, NULL);
    return 1;
}

void *LocalFree(void *p)
{
    free(p);
    return NULL;
}

BOOL ConvertStringSecurityDescriptorToSecurityDescriptorW(const WCHAR *sddl, DWORD rev, void **sd, DWORD *size)
{
    *sd = utf16_to_utf8(sddl);
    return 1;
}

BOOL InitiateSystemShutdownExW(const WCHAR *machine, const WCHAR *message, DWORD timeout, BOOL force, BOOL reboot, DWORD reason)
{
    char *m = utf16_to_utf8(message);
    record("InitiateSystemShutdownEx: shutdown requested (message=%s, timeout=%u, force=%d, reboot=%d)",
           m ? m : "", timeout, force, reboot);
    free(m);
    return 1;
}

/* ---- processes ---- */

typedef struct {
    HANDLE hProcess;
    HANDLE hThread;
    int dwProcessId;
    int dwThreadId;
} PROCESS_INFORMATION;

/* Splits a Windows command line ("a b" quoted, "" inside quotes is a quote; 2n backslashes before a
 * quote are n backslashes, 2n+1 are n and a literal quote; other backslashes are literal) into argv. */
static int split_command_line(const char *line, char **argv, int max)
{
    int argc = 0;
    const char *p = line;
    while (*p && argc < max - 1) {
        while (*p == ' ')
            p++;
        if (!*p)
            break;
        char *arg = malloc(strlen(p) + 1), *o = arg;
        int quoted = 0;
        for (; *p && (quoted || *p != ' '); p++) {
            if (*p == '\\') {
                size_t n = strspn(p, "\\");
                for (size_t i = 0; i < (p[n] == '"' ? n / 2 : n); i++)
                    *o++ = '\\';
                if (p[n] == '"' && n % 2) {
                    *o++ = '"';
                    p += n;
                } else {
                    p += n - 1;
                }
            } else if (*p == '"') {
                if (quoted && p[1] == '"') {
                    *o++ = '"';
                    p++;
                } else {
                    quoted = !quoted;
                }
            } else {
                *o++ = *p;
            }
        }
        *o = 0;
        argv[argc++] = arg;
    }
    argv[argc] = NULL;
    return argc;
}

static int is_dotnet_exe(const char *path)
{
    char mz[2] = {0};
    int fd = open(path, O_RDONLY);
    if (fd < 0)
        return 0;
    int n = read(fd, mz, 2);
    close(fd);
    return n == 2 && mz[0] == 'M' && mz[1] == 'Z';
}

/* Starts the program for real (mono for a .NET exe) and returns its pid. Double fork, so the
 * program is not left as a zombie of the caller. */
BOOL CreateProcessAsUser(HANDLE token, const char *app, const char *cmdline, void *pa, void *ta, BOOL inherit,
                         DWORD flags, void *env, const char *dir, void *si, PROCESS_INFORMATION *pi)
{
    if (!get_handle(token, H_TOKEN)) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    char *argv[66];
    int argc = split_command_line(cmdline ? cmdline : "", argv + 1, 64);
    if (app) {
        if (argc == 0) {
            argc = 1;
            argv[2] = NULL;
        } else {
            free(argv[1]);
        }
        argv[1] = strdup(app);
    }
    if (argc == 0 || access(argv[1], F_OK) != 0) {
        errno = ERROR_FILE_NOT_FOUND;
        return 0;
    }
    char **args = argv + 1;
    if (is_dotnet_exe(argv[1])) {
        argv[0] = "mono";
        args = argv;
    }
    int pipefd[2];
    if (pipe(pipefd) != 0)
        return 0;
    pid_t mid = fork();
    if (mid == 0) {
        pid_t pid = fork();
        if (pid == 0) {
            close(pipefd[0]);
            close(pipefd[1]);
            setsid();
            execvp(args[0], args);
            _exit(127);
        }
        if (write(pipefd[1], &pid, sizeof pid) < 0)
            _exit(1);
        _exit(0);
    }
    close(pipefd[1]);
    pid_t pid = -1;
    if (read(pipefd[0], &pid, sizeof pid) != sizeof pid)
        pid = -1;
    close(pipefd[0]);
    waitpid(mid, NULL, 0);
    record("CreateProcessAsUser: pid=%d app=%s cmdline=%s", (int)pid, app ? app : "(null)", cmdline ? cmdline : "(null)");
    for (int i = 1; argv[i]; i++)
        free(argv[i]);
    if (pid <= 0)
        return 0;
    pi->hProcess = new_handle(H_PROCESS, NULL);
    pi->hThread = new_handle(H_PROCESS, NULL);
    pi->dwProcessId = pid;
    pi->dwThreadId = pid;
    return 1;
}

/* ---- named file mappings and events (kernel32) ---- */

static void object_file(char *out, size_t n, const char *prefix, const WCHAR *name)
{
    char *u = utf16_to_utf8(name);
    for (char *c = u; *c; c++)
        if (*c == '\\' || *c == '/')
            *c = '_';
    char file[256];
    snprintf(file, sizeof file, "%s-%s", prefix, u);
    free(u);
    state_path(out, n, file);
}

HANDLE OpenFileMappingW(DWORD access, BOOL inherit, const WCHAR *name)
{
    char p[512];
    object_file(p, sizeof p, "shm", name);
    struct stat st;
    if (stat(p, &st) != 0) {
        errno = ERROR_FILE_NOT_FOUND;
        return NULL;
    }
    struct handle *e;
    HANDLE h = new_handle(H_MAPPING, &e);
    snprintf(e->name, sizeof e->name, "%s", p);
    e->size = st.st_size;
    return h;
}

HANDLE CreateFileMappingW(HANDLE file, void *sa, DWORD protect, DWORD maxHi, DWORD maxLo, const WCHAR *name)
{
    char p[512];
    object_file(p, sizeof p, "shm", name);
    int fd = open(p, O_RDWR | O_CREAT, 0600);
    if (fd < 0)
        return NULL;
    struct stat st;
    fstat(fd, &st);
    if ((size_t)st.st_size < maxLo && ftruncate(fd, maxLo) != 0) {
        close(fd);
        return NULL;
    }
    close(fd);
    struct handle *e;
    HANDLE h = new_handle(H_MAPPING, &e);
    snprintf(e->name, sizeof e->name, "%s", p);
    e->size = maxLo > st.st_size ? maxLo : st.st_size;
    return h;
}

static struct {
    void *addr;
    size_t size;
} views[64];

void *MapViewOfFile(HANDLE map, DWORD access, DWORD offHi, DWORD offLo, size_t bytes)
{
    struct handle *e = get_handle(map, H_MAPPING);
    if (!e) {
        errno = ERROR_INVALID_HANDLE;
        return NULL;
    }
    size_t size = bytes ? bytes : e->size;
    int fd = open(e->name, O_RDWR);
    if (fd < 0)
        return NULL;
    void *addr = mmap(NULL, size, PROT_READ | PROT_WRITE, MAP_SHARED, fd, offLo);
    close(fd);
    if (addr == MAP_FAILED)
        return NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 64; i++) {
        if (!views[i].addr) {
            views[i].addr = addr;
            views[i].size = size;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return addr;
}

BOOL UnmapViewOfFile(void *addr)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 64; i++) {
        if (views[i].addr == addr) {
            munmap(addr, views[i].size);
            views[i].addr = NULL;
            pthread_mutex_unlock(&lock);
            return 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return 0;
}

HANDLE CreateEventW(void *sa, BOOL manualReset, BOOL initialState, const WCHAR *name)
{
    struct handle *e;
    HANDLE h = new_handle(H_EVENT, &e);
    object_file(e->name, sizeof e->name, "event", name);
    return h;
}

BOOL SetEvent(HANDLE h)
{
    struct handle *e = get_handle(h, H_EVENT);
    if (!e) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    long n = 0;
    FILE *f = fopen(e->name, "r");
    if (f) {
        if (fscanf(f, "%ld", &n) != 1)
            n = 0;
        fclose(f);
    }
    f = fopen(e->name, "w");
    if (!f)
        return 0;
    fprintf(f, "%ld\n", n + 1);
    fclose(f);
    return 1;
}

/* ---- the USB key (setupapi, hid, kernel32 file calls) ---- */
/* Two HID interfaces of VID 0x5131 / PID 0x2007; present while the key's socket exists. A handle
 * opened on an interface is a connection to the socket that first sends the interface number;
 * reports go both ways as fixed 65-byte blocks (report id + 64 bytes). As on Windows, every open
 * handle gets each input report in its own ring of RING_LEN (the oldest dropped when it is full),
 * and the handles are synchronous: one ReadFile or WriteFile at a time on a handle, so a WriteFile
 * waits while a ReadFile on the same handle is pending. Overlapped I/O is not stood in for. */

static const char *hid_path_prefix = "\\\\?\\hid#vid_5131&pid_2007&mi_0";

typedef struct {
    DWORD cbSize;
    unsigned char guid[16];
    DWORD Flags;
    uintptr_t Reserved;
} SP_DEVICE_INTERFACE_DATA;

static int key_present(void)
{
    char p[512];
    struct stat st;
    state_path(p, sizeof p, "key.sock");
    return stat(p, &st) == 0 && S_ISSOCK(st.st_mode);
}

void HidD_GetHidGuid(unsigned char *guid)
{
    static const unsigned char hid[16] = {0xb2, 0x55, 0x1e, 0x4d, 0x6f, 0xf1, 0xcf, 0x11,
                                          0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30};
    memcpy(guid, hid, 16);
}

HANDLE SetupDiGetClassDevs(const void *guid, const void *enumerator, HANDLE parent, DWORD flags)
{
    return (HANDLE)(intptr_t)(key_present() ? 0x2 : 0x1);
}

BOOL SetupDiEnumDeviceInterfaces(HANDLE set, void *devInfo, const void *guid, DWORD index, SP_DEVICE_INTERFACE_DATA *data)
{
    if ((intptr_t)set != 0x2 || index > 1) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    memcpy(data->guid, guid, 16);
    data->Flags = 1;
    data->Reserved = index;
    return 1;
}

BOOL SetupDiGetDeviceInterfaceDetailW(HANDLE set, SP_DEVICE_INTERFACE_DATA *data, void *detail, DWORD size, DWORD *required, void *devInfo)
{
    char path[128];
    snprintf(path, sizeof path, "%s%d#7&ky&0&000%d#{4d1e55b2-f16f-11cf-88cb-001111000030}",
             hid_path_prefix, (int)data->Reserved, (int)data->Reserved);
    size_t n;
    WCHAR *w = utf8_to_utf16(path, &n);
    DWORD need = (DWORD)(4 + (n + 1) * sizeof(WCHAR));
    if (required)
        *required = need;
    if (!detail || size < need) {
        free(w);
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy((char *)detail + 4, w, (n + 1) * sizeof(WCHAR));
    free(w);
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(HANDLE set)
{
    return 1;
}

static void *hid_pump(void *arg)
{
    struct handle *e = arg;
    unsigned char report[REPORT_LEN];
    while (recv(e->fd, report, REPORT_LEN, MSG_WAITALL) == REPORT_LEN) {
        pthread_mutex_lock(&lock);
        if (e->count == RING_LEN) {
            e->head = (e->head + 1) % RING_LEN;
            e->count--;
        }
        memcpy(e->ring[(e->head + e->count++) % RING_LEN], report, REPORT_LEN);
        pthread_cond_broadcast(&hid_changed);
        pthread_mutex_unlock(&lock);
    }
    pthread_mutex_lock(&lock);
    e->gone = 1;
    pthread_cond_broadcast(&hid_changed);
    pthread_mutex_unlock(&lock);
    return NULL;
}

/* With lock held: waits for the handle's turn (synchronous I/O is serialized). 0: handle closed. */
static int hid_begin(struct handle *e)
{
    e->users++;
    while (e->busy && !e->closing)
        pthread_cond_wait(&hid_changed, &lock);
    if (e->closing) {
        e->users--;
        pthread_cond_broadcast(&hid_changed);
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    e->busy = 1;
    return 1;
}

static void hid_end(struct handle *e)
{
    e->busy = 0;
    e->users--;
    pthread_cond_broadcast(&hid_changed);
}

HANDLE CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *sa, DWORD disposition, DWORD flags, HANDLE templ)
{
    char *path = utf16_to_utf8(name);
    size_t plen = strlen(hid_path_prefix);
    int iface = strncmp(path, hid_path_prefix, plen) == 0 ? path[plen] - '0' : -1;
    free(path);
    if (iface < 0 || iface > 1) {
        errno = ERROR_FILE_NOT_FOUND;
        return INVALID_HANDLE;
    }
    if (flags & 0x40000000) { /* FILE_FLAG_OVERLAPPED */
        errno = ERROR_NOT_SUPPORTED;
        return INVALID_HANDLE;
    }
    struct sockaddr_un addr = {.sun_family = AF_UNIX};
    state_path(addr.sun_path, sizeof addr.sun_path, "key.sock");
    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    unsigned char hello = (unsigned char)iface;
    if (fd < 0 || connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0 || send(fd, &hello, 1, MSG_NOSIGNAL) != 1) {
        if (fd >= 0)
            close(fd);
        errno = ERROR_DEVICE_NOT_CONNECTED;
        return INVALID_HANDLE;
    }
    struct handle *e;
    HANDLE h = new_handle(H_HID, &e);
    e->fd = fd;
    e->iface = iface;
    pthread_create(&e->pump, NULL, hid_pump, e);
    return h;
}

typedef struct {
    DWORD Size;
    uint16_t VendorID;
    uint16_t ProductID;
    uint16_t VersionNumber;
} HIDD_ATTRIBUTES;

BOOL HidD_GetAttributes(HANDLE h, HIDD_ATTRIBUTES *attr)
{
    if (!get_handle(h, H_HID))
        return 0;
    attr->VendorID = 0x5131;
    attr->ProductID = 0x2007;
    attr->VersionNumber = 0x0100;
    return 1;
}

BOOL HidD_GetSerialNumberString(HANDLE h, void *buffer, DWORD len)
{
    size_t n;
    WCHAR *w = utf8_to_utf16("KY0001", &n);
    if (!get_handle(h, H_HID) || len < (n + 1) * sizeof(WCHAR)) {
        free(w);
        return 0;
    }
    memcpy(buffer, w, (n + 1) * sizeof(WCHAR));
    free(w);
    return 1;
}

BOOL HidD_GetPreparsedData(HANDLE h, intptr_t *data)
{
    struct handle *e = get_handle(h, H_HID);
    if (!e)
        return 0;
    *data = 0x100 + e->iface;
    return 1;
}

BOOL HidD_FreePreparsedData(intptr_t data)
{
    return 1;
}

typedef struct {
    uint16_t Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
    uint16_t Reserved[17];
    uint16_t Counts[10];
} HIDP_CAPS;

int HidP_GetCaps(intptr_t data, HIDP_CAPS *caps)
{
    memset(caps, 0, sizeof *caps);
    caps->UsagePage = data == 0x100 ? 0xFF00 : 0xFF01;
    caps->Usage = data == 0x100 ? 0x0001 : 0x0002;
    caps->InputReportByteLength = REPORT_LEN;
    caps->OutputReportByteLength = REPORT_LEN;
    return 0x00110000; /* HIDP_STATUS_SUCCESS */
}

BOOL ReadFile(HANDLE h, void *buffer, DWORD len, DWORD *read, void *overlapped)
{
    struct handle *e = get_handle(h, H_HID);
    *read = 0;
    if (!e) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    pthread_mutex_lock(&lock);
    if (!hid_begin(e)) {
        pthread_mutex_unlock(&lock);
        return 0;
    }
    int cancels = e->cancels, ok = 0;
    while (!e->count && !e->gone && !e->closing && e->cancels == cancels)
        pthread_cond_wait(&hid_changed, &lock);
    if (e->count) {
        *read = len < REPORT_LEN ? len : REPORT_LEN;
        memcpy(buffer, e->ring[e->head], *read);
        e->head = (e->head + 1) % RING_LEN;
        e->count--;
        ok = 1;
    } else {
        errno = e->gone ? ERROR_DEVICE_NOT_CONNECTED : ERROR_OPERATION_ABORTED;
    }
    hid_end(e);
    pthread_mutex_unlock(&lock);
    return ok;
}

BOOL WriteFile(HANDLE h, const void *buffer, DWORD len, DWORD *written, void *overlapped)
{
    struct handle *e = get_handle(h, H_HID);
    *written = 0;
    if (!e) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (len != REPORT_LEN) {
        errno = 87; /* ERROR_INVALID_PARAMETER: not one output report */
        return 0;
    }
    pthread_mutex_lock(&lock);
    int ok = hid_begin(e);
    pthread_mutex_unlock(&lock);
    if (!ok)
        return 0;
    if (send(e->fd, buffer, len, MSG_NOSIGNAL) == (ssize_t)len)
        *written = len;
    else
        errno = ERROR_DEVICE_NOT_CONNECTED;
    pthread_mutex_lock(&lock);
    hid_end(e);
    pthread_mutex_unlock(&lock);
    return *written == len;
}

/* Cancels the ReadFile pending on the handle; the handle stays usable. */
BOOL CancelIoEx(HANDLE h, void *overlapped)
{
    struct handle *e = get_handle(h, H_HID);
    if (!e)
        return 0;
    pthread_mutex_lock(&lock);
    e->cancels++;
    pthread_cond_broadcast(&hid_changed);
    pthread_mutex_unlock(&lock);
    return 1;
}

/* ---- user32: the foreground window from X11, SendMessage, mouse parameters ---- */

#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/extensions/XRes.h>

static Display *display;

static int ignore_x_error(Display *d, XErrorEvent *e)
{
    return 0;
}

/* The X window that has the input focus. */
HANDLE GetForegroundWindow(void)
{
    pthread_mutex_lock(&lock);
    if (!display)
        display = XOpenDisplay(NULL);
    Window focus = 0;
    int revert;
    if (display)
        XGetInputFocus(display, &focus, &revert);
    pthread_mutex_unlock(&lock);
    return focus > PointerRoot && focus != DefaultRootWindow(display) ? (HANDLE)(uintptr_t)focus : NULL;
}

/* The pid of the X client that owns the window (X-Resource extension), else _NET_WM_PID of the
 * window or its nearest ancestor that has one. */
DWORD GetWindowThreadProcessId(HANDLE hwnd, DWORD *pid)
{
    DWORD found = 0;
    pthread_mutex_lock(&lock);
    if (display && hwnd) {
        XErrorHandler old = XSetErrorHandler(ignore_x_error);
        Atom wm_pid = XInternAtom(display, "_NET_WM_PID", False);
        Window w = (Window)(uintptr_t)hwnd, root, parent, *children;
        unsigned int n;
        XResClientIdSpec spec = {.client = w, .mask = XRES_CLIENT_ID_PID_MASK};
        XResClientIdValue *ids = NULL;
        long count_ids = 0;
        if (XResQueryClientIds(display, 1, &spec, &count_ids, &ids) == Success) {
            for (long i = 0; i < count_ids && !found; i++) {
                pid_t owner = XResGetClientPid(&ids[i]);
                found = owner > 0 ? (DWORD)owner : 0;
            }
            XResClientIdsDestroy(count_ids, ids);
        }
        while (w && !found) {
            Atom type;
            int format;
            unsigned long count, after;
            unsigned char *data = NULL;
            if (XGetWindowProperty(display, w, wm_pid, 0, 1, False, XA_CARDINAL, &type, &format, &count, &after, &data) == Success &&
                data && count == 1) {
                found = (DWORD) * (unsigned long *)data;
            }
            if (data)
                XFree(data);
            if (found || !XQueryTree(display, w, &root, &parent, &children, &n))
                break;
            if (children)
                XFree(children);
            w = parent == root ? 0 : parent;
        }
        XSync(display, False);
        XSetErrorHandler(old);
    }
    pthread_mutex_unlock(&lock);
    if (pid)
        *pid = found;
    return found;
}

/* Window messages (KyRichTextBox's WM_SETREDRAW) have no receiver here. */
intptr_t SendMessage(HANDLE hwnd, int msg, intptr_t wParam, intptr_t lParam)
{
    return 0;
}

/* SPI_GETMOUSE / SPI_SETMOUSE: the three mouse values, kept in the state folder (Windows' defaults
 * 6 10 1 until set). */
BOOL SystemParametersInfo(int action, int param, int *values, int winIni)
{
    char p[512], text[64];
    state_path(p, sizeof p, "mouse");
    if (action == 3) {
        if (!read_state("mouse", text, sizeof text) || sscanf(text, "%d %d %d", &values[0], &values[1], &values[2]) != 3) {
            values[0] = 6;
            values[1] = 10;
            values[2] = 1;
        }
        return 1;
    }
    if (action == 4) {
        FILE *f = fopen(p, "w");
        if (!f)
            return 0;
        fprintf(f, "%d %d %d\n", values[0], values[1], values[2]);
        fclose(f);
        return 1;
    }
    errno = 87;
    return 0;
}
