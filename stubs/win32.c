// Stand-in for Windows on Linux: the Win32 calls the back end makes, built by the net10.0 build and laid
// beside the program as kernel32.dll.so, user32.dll.so and bthprops.cpl.so, the names Linux's loader
// looks for. Memory, CPU times and processes come from /proc; screens, remembered Classic Bluetooth
// devices and the answer a message box gets come from win32.txt in the world (the working folder).
// No windows are open. Struct layouts match the project's C# declarations exactly.
#include <ctype.h>
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;

static void widen(WCHAR *to, const char *from, int size) {
    int i = 0;
    for (const unsigned char *s = (const unsigned char *)from; *s && i < size - 1; i++) {
        if (*s < 0x80) to[i] = *s++;
        else if ((*s & 0xE0) == 0xC0 && s[1]) { to[i] = (WCHAR)((s[0] & 0x1F) << 6 | (s[1] & 0x3F)); s += 2; }
        else if ((*s & 0xF0) == 0xE0 && s[1] && s[2]) { to[i] = (WCHAR)((s[0] & 0x0F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F)); s += 3; }
        else { to[i] = '?'; s++; }
    }
    to[i] = 0;
}

/* Only ASCII is compared or shown, which is all that device names and the stand-in's log hold. */
static void narrow(char *to, const WCHAR *from, int size) {
    int i = 0;
    for (; from && from[i] && i < size - 1; i++) to[i] = from[i] < 0x80 ? (char)from[i] : '?';
    to[i] = 0;
}

/* ---- win32.txt ---- */

typedef struct { int w, h, hz; } Mode;
typedef struct { char device[32]; Mode now; int orientation, count; Mode modes[32]; } Screen;
typedef struct { uint64_t address; DWORD cod; BOOL connected, remembered, authenticated; char name[248]; } Device;

static Screen screens[8];
static Device devices[32];
static int screen_count, device_count, message_answer = 2 /* IDCANCEL */, loaded;

static void load(void) {
    if (loaded) return;
    loaded = 1;
    FILE *f = fopen("win32.txt", "r");
    if (!f) return;
    char line[512];
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *rest = line;
        if (!strncmp(line, "screen ", 7) && screen_count < 8) {
            Screen *s = &screens[screen_count++];
            int used = 0;
            sscanf(line + 7, "%31s %dx%d@%d %d%n", s->device, &s->now.w, &s->now.h, &s->now.hz, &s->orientation, &used);
            rest = line + 7 + used;
            Mode m;
            while (s->count < 32 && sscanf(rest, " %dx%d@%d%n", &m.w, &m.h, &m.hz, &used) == 3) {
                s->modes[s->count++] = m;
                rest += used;
            }
        } else if (!strncmp(line, "bluetooth ", 10) && device_count < 32) {
            Device *d = &devices[device_count++];
            char flags[8];
            int used = 0;
            unsigned long long address;
            sscanf(line + 10, "%llx %x %7s %n", &address, &d->cod, flags, &used);
            d->address = address;
            d->connected = strchr(flags, 'c') != NULL;
            d->remembered = strchr(flags, 'r') != NULL;
            d->authenticated = strchr(flags, 'a') != NULL;
            snprintf(d->name, sizeof d->name, "%s", line + 10 + used);
        } else if (!strncmp(line, "messagebox ", 11)) {
            message_answer = atoi(line + 11);
        }
    }
    fclose(f);
}

/* ---- kernel32 ---- */

/* Times in Windows' 100 ns units; Windows counts idle time inside kernel time. */
BOOL GetSystemTimes(uint64_t *idle, uint64_t *kernel, uint64_t *user) {
    unsigned long long u, n, s, i, w, irq, soft;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int got = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &i, &w, &irq, &soft);
    fclose(f);
    if (got != 7) return 0;
    uint64_t tick = 10000000ULL / (uint64_t)sysconf(_SC_CLK_TCK);
    *idle = (i + w) * tick;
    *kernel = (s + irq + soft + i + w) * tick;
    *user = (u + n) * tick;
    return 1;
}

typedef struct {
    DWORD dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m) {
    if (m->dwLength != sizeof *m) return 0;
    unsigned long long total = 0, avail = 0, swap = 0, swap_free = 0, value;
    char name[64];
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fscanf(f, "%63s %llu kB ", name, &value) == 2) {
        if (!strcmp(name, "MemTotal:")) total = value * 1024;
        else if (!strcmp(name, "MemAvailable:")) avail = value * 1024;
        else if (!strcmp(name, "SwapTotal:")) swap = value * 1024;
        else if (!strcmp(name, "SwapFree:")) swap_free = value * 1024;
    }
    fclose(f);
    if (!total) return 0;
    m->dwMemoryLoad = (DWORD)(100 - avail * 100 / total);
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    m->ullTotalPageFile = total + swap;
    m->ullAvailPageFile = avail + swap_free;
    m->ullTotalVirtual = 1ULL << 47;
    m->ullAvailVirtual = 1ULL << 47;
    m->ullAvailExtendedVirtual = 0;
    return 1;
}

typedef struct {
    DWORD dwSize, cntUsage, th32ProcessID;
    uintptr_t th32DefaultHeapID;
    DWORD th32ModuleID, cntThreads, th32ParentProcessID;
    int32_t pcPriClassBase;
    DWORD dwFlags;
    WCHAR szExeFile[260];
} PROCESSENTRY32W;

typedef struct { int count, next; PROCESSENTRY32W *list; } Snapshot;

/* Every process in /proc/<pid>/stat: "pid (name) state ppid ...", where the name may hold spaces. */
void *CreateToolhelp32Snapshot(DWORD flags, DWORD pid) {
    DIR *proc = opendir("/proc");
    if (!proc) return (void *)-1;
    Snapshot *s = calloc(1, sizeof *s);
    int room = 0;
    for (struct dirent *e; (e = readdir(proc));) {
        if (!isdigit((unsigned char)e->d_name[0])) continue;
        char path[64], text[1024];
        snprintf(path, sizeof path, "/proc/%s/stat", e->d_name);
        FILE *f = fopen(path, "r");
        if (!f) continue;
        size_t n = fread(text, 1, sizeof text - 1, f);
        fclose(f);
        text[n] = 0;
        char *open = strchr(text, '('), *close = strrchr(text, ')');
        if (!open || !close) continue;
        *close = 0;
        PROCESSENTRY32W p = { .dwSize = sizeof p, .th32ProcessID = (DWORD)atoi(text) };
        int threads = 0;
        sscanf(close + 2, "%*c %u %*d %*d %*d %*d %*u %*u %*u %*u %*u %*u %*u %*d %*d %*d %*d %d", &p.th32ParentProcessID, &threads);
        p.cntThreads = (DWORD)threads;
        widen(p.szExeFile, open + 1, 260);
        if (s->count == room) s->list = realloc(s->list, (room = room ? room * 2 : 256) * sizeof p);
        s->list[s->count++] = p;
    }
    closedir(proc);
    return s;
}

BOOL Process32NextW(Snapshot *s, PROCESSENTRY32W *e) {
    if (e->dwSize != sizeof *e || s->next >= s->count) return 0;
    *e = s->list[s->next++];
    return 1;
}

BOOL Process32FirstW(Snapshot *s, PROCESSENTRY32W *e) {
    s->next = 0;
    return Process32NextW(s, e);
}

BOOL CloseHandle(Snapshot *s) {
    if (!s || s == (void *)-1) return 0;
    free(s->list);
    free(s);
    return 1;
}

/* ---- user32: screens, side by side from left to right, the first one main ---- */

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { DWORD cbSize; RECT rcMonitor, rcWork; DWORD dwFlags; WCHAR szDevice[32]; } MONITORINFOEXW;
typedef BOOL (*MonitorProc)(intptr_t monitor, intptr_t dc, RECT *rect, intptr_t data);

static int turned(const Screen *s) { return s->orientation == 1 || s->orientation == 3; }

static RECT bounds(int index) {
    RECT r = { 0, 0, 0, 0 };
    for (int i = 0; i <= index; i++) {
        const Screen *s = &screens[i];
        r.left = r.right;
        r.right = r.left + (turned(s) ? s->now.h : s->now.w);
        r.bottom = turned(s) ? s->now.w : s->now.h;
    }
    return r;
}

BOOL EnumDisplayMonitors(intptr_t dc, RECT *clip, MonitorProc proc, intptr_t data) {
    pthread_mutex_lock(&gate);
    load();
    int count = screen_count;
    pthread_mutex_unlock(&gate);
    for (int i = 0; i < count; i++) {
        RECT r = bounds(i);
        if (!proc(i + 1, dc, &r, data)) break;
    }
    return 1;
}

BOOL GetMonitorInfoW(intptr_t monitor, MONITORINFOEXW *mi) {
    pthread_mutex_lock(&gate);
    load();
    int i = (int)monitor - 1, ok = i >= 0 && i < screen_count && (mi->cbSize == 40 || mi->cbSize == sizeof *mi);
    if (ok) {
        mi->rcMonitor = mi->rcWork = bounds(i);
        mi->rcWork.bottom -= 48; /* the taskbar */
        mi->dwFlags = i == 0;
        if (mi->cbSize == sizeof *mi) widen(mi->szDevice, screens[i].device, 32);
    }
    pthread_mutex_unlock(&gate);
    return ok;
}

typedef struct { DWORD cb; WCHAR DeviceName[32], DeviceString[128]; DWORD StateFlags; WCHAR DeviceID[128], DeviceKey[128]; } DISPLAY_DEVICEW;

BOOL EnumDisplayDevicesW(const WCHAR *device, DWORD index, DISPLAY_DEVICEW *dd, DWORD flags) {
    pthread_mutex_lock(&gate);
    load();
    BOOL ok = !device && index < (DWORD)screen_count && dd->cb == sizeof *dd;
    if (ok) {
        widen(dd->DeviceName, screens[index].device, 32);
        widen(dd->DeviceString, "Stand-in display adapter", 128);
        dd->StateFlags = 1 /* ATTACHED_TO_DESKTOP */ | (index == 0 ? 4 /* PRIMARY_DEVICE */ : 0);
    }
    pthread_mutex_unlock(&gate);
    return ok;
}

typedef struct {
    WCHAR dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    DWORD dmFields;
    int32_t dmPositionX, dmPositionY;
    DWORD dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    WCHAR dmFormName[32];
    uint16_t dmLogPixels;
    DWORD dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    DWORD dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
} DEVMODEW;

static Screen *find_screen(const WCHAR *device) {
    char name[32];
    narrow(name, device, 32);
    for (int i = 0; i < screen_count; i++)
        if (!strcmp(screens[i].device, name)) return &screens[i];
    return NULL;
}

/* The current settings are the turned size; the modes are listed as the screen offers them, unturned. */
BOOL EnumDisplaySettingsW(const WCHAR *device, DWORD mode, DEVMODEW *dm) {
    pthread_mutex_lock(&gate);
    load();
    Screen *s = find_screen(device);
    int current = mode == (DWORD)-1 || mode == (DWORD)-2;
    BOOL ok = s && dm->dmSize == sizeof *dm && (current || mode < (DWORD)s->count);
    if (ok) {
        Mode m = current ? s->now : s->modes[mode];
        int turn = current && turned(s);
        widen(dm->dmDeviceName, s->device, 32);
        dm->dmFields = 0x80 | 0x40000 | 0x80000 | 0x100000 | 0x400000;
        dm->dmDisplayOrientation = current ? (DWORD)s->orientation : 0;
        dm->dmBitsPerPel = 32;
        dm->dmPelsWidth = (DWORD)(turn ? m.h : m.w);
        dm->dmPelsHeight = (DWORD)(turn ? m.w : m.h);
        dm->dmDisplayFrequency = (DWORD)m.hz;
    }
    pthread_mutex_unlock(&gate);
    return ok;
}

/* DISP_CHANGE_SUCCESSFUL for a mode the screen offers, in any turn; else BADMODE, or BADPARAM for no such screen. */
int32_t ChangeDisplaySettingsExW(const WCHAR *device, DEVMODEW *dm, intptr_t window, DWORD flags, void *param) {
    pthread_mutex_lock(&gate);
    load();
    Screen *s = find_screen(device);
    int32_t result = -5; /* DISP_CHANGE_BADPARAM */
    if (s && dm && dm->dmSize == sizeof *dm && dm->dmDisplayOrientation < 4) {
        int turn = dm->dmDisplayOrientation == 1 || dm->dmDisplayOrientation == 3;
        Mode want = { (int)(turn ? dm->dmPelsHeight : dm->dmPelsWidth), (int)(turn ? dm->dmPelsWidth : dm->dmPelsHeight), (int)dm->dmDisplayFrequency };
        result = -2; /* DISP_CHANGE_BADMODE */
        for (int i = 0; i < s->count; i++)
            if (s->modes[i].w == want.w && s->modes[i].h == want.h && s->modes[i].hz == want.hz) {
                s->now = want;
                s->orientation = (int)dm->dmDisplayOrientation;
                result = 0;
            }
    }
    pthread_mutex_unlock(&gate);
    return result;
}

int32_t MessageBoxW(intptr_t window, const WCHAR *text, const WCHAR *caption, DWORD type) {
    char shown[1024], title[128];
    narrow(shown, text, sizeof shown);
    narrow(title, caption, sizeof title);
    pthread_mutex_lock(&gate);
    load();
    int answer = message_answer;
    pthread_mutex_unlock(&gate);
    fprintf(stderr, "MessageBoxW: [%s] %s -> %d\n", title, shown, answer);
    return answer;
}

typedef BOOL (*WindowProc)(intptr_t window, intptr_t data);

BOOL EnumWindows(WindowProc proc, intptr_t data) { return 1; }

BOOL IsWindowVisible(intptr_t window) { return 0; }

DWORD GetWindowThreadProcessId(intptr_t window, DWORD *pid) { return 0; }

/* ---- bthprops.cpl: remembered Classic devices ---- */

typedef struct { uint16_t year, month, day_of_week, day, hour, minute, second, ms; } SYSTEMTIME;
typedef struct {
    DWORD dwSize;
    uint64_t Address;
    DWORD ulClassofDevice;
    BOOL fConnected, fRemembered, fAuthenticated;
    SYSTEMTIME stLastSeen, stLastUsed;
    WCHAR szName[248];
} BLUETOOTH_DEVICE_INFO;
typedef struct {
    DWORD dwSize;
    BOOL fReturnAuthenticated, fReturnRemembered, fReturnUnknown, fReturnConnected, fIssueInquiry;
    uint8_t cTimeoutMultiplier;
    intptr_t hRadio;
} BLUETOOTH_DEVICE_SEARCH_PARAMS;
typedef struct { BLUETOOTH_DEVICE_SEARCH_PARAMS params; int next; } Search;

static void describe(const Device *d, BLUETOOTH_DEVICE_INFO *info) {
    info->Address = d->address;
    info->ulClassofDevice = d->cod;
    info->fConnected = d->connected;
    info->fRemembered = d->remembered;
    info->fAuthenticated = d->authenticated;
    widen(info->szName, d->name, 248);
}

BOOL BluetoothFindNextDevice(Search *h, BLUETOOTH_DEVICE_INFO *info) {
    if (!h || info->dwSize != sizeof *info) return 0;
    pthread_mutex_lock(&gate);
    load();
    BOOL found = 0;
    while (!found && h->next < device_count) {
        const Device *d = &devices[h->next++];
        found = (h->params.fReturnAuthenticated && d->authenticated) || (h->params.fReturnRemembered && d->remembered) ||
                (h->params.fReturnConnected && d->connected) || h->params.fReturnUnknown;
        if (found) describe(d, info);
    }
    pthread_mutex_unlock(&gate);
    return found;
}

void *BluetoothFindFirstDevice(BLUETOOTH_DEVICE_SEARCH_PARAMS *params, BLUETOOTH_DEVICE_INFO *info) {
    if (params->dwSize != sizeof *params) return NULL;
    Search *h = calloc(1, sizeof *h);
    h->params = *params;
    if (BluetoothFindNextDevice(h, info)) return h;
    free(h);
    return NULL;
}

BOOL BluetoothFindDeviceClose(Search *h) {
    free(h);
    return h != NULL;
}

static Device *find_device(uint64_t address) {
    load();
    for (int i = 0; i < device_count; i++)
        if (devices[i].address == address) return &devices[i];
    return NULL;
}

DWORD BluetoothGetDeviceInfo(intptr_t radio, BLUETOOTH_DEVICE_INFO *info) {
    if (info->dwSize != sizeof *info) return 87; /* ERROR_INVALID_PARAMETER */
    pthread_mutex_lock(&gate);
    Device *d = find_device(info->Address);
    if (d) describe(d, info);
    pthread_mutex_unlock(&gate);
    return d ? 0 : 1168; /* ERROR_NOT_FOUND */
}

/* A device offers the services of its class: audio ones for major class 4, HID for peripherals (5).
   Switching one it offers connects or disconnects the device; the rest are refused, and said so. */
DWORD BluetoothSetServiceState(intptr_t radio, BLUETOOTH_DEVICE_INFO *info, const uint8_t *service, DWORD flags) {
    uint32_t short_id = (uint32_t)service[0] | (uint32_t)service[1] << 8 | (uint32_t)service[2] << 16 | (uint32_t)service[3] << 24;
    pthread_mutex_lock(&gate);
    Device *d = find_device(info->Address);
    DWORD major = d ? (d->cod >> 8) & 0x1F : 0, result = d ? 1060 /* ERROR_SERVICE_DOES_NOT_EXIST */ : 1168;
    if (d && ((major == 4 && (short_id == 0x110b || short_id == 0x111e || short_id == 0x1108 || short_id == 0x110e)) ||
              (major == 5 && short_id == 0x1124))) {
        d->connected = (flags & 1) != 0;
        result = 0;
    } else if (d) {
        fprintf(stderr, "bthprops: %s refused service %04x\n", d->name, short_id);
    }
    pthread_mutex_unlock(&gate);
    return result;
}
