/*
 * Stand-in for the device configurator library that CommonConfigNativeOps
 * (src/CommonConfigNativeOps.cs) loads; used by the tests on Linux.
 *
 * It keeps a little state in memory and, after every exported call, writes
 * that state to "ConfiguratorState.txt" in the folder this library was loaded
 * from, so tests can see what reached it:
 *
 *     initialized=0|1
 *     terminated=none|plain|<reason number>
 *     ui_opens=<n>
 *     updates_notices=<n>
 *     update_count=<n>
 *     device=<vid> <pid>        (one line per kept device, decimal)
 *
 * Strings crossing the boundary are UTF-16 (uint16_t), not wchar_t.
 * Build: cc -Wall -shared -fPIC -o Configurator.dll configurator.c
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
#define MAX_DEVICES 32
#define PROFILE_COUNT 2
#define STATE_FILE "ConfiguratorState.txt"

enum term_state { TERM_NONE, TERM_PLAIN, TERM_REASON };

struct device {
    int vid;
    int pid;
    int selected; /* index into profile_names */
};

static const char *const profile_names[PROFILE_COUNT] = { "Default", "Alternate" };

static int initialized;
static enum term_state terminated = TERM_NONE;
static int term_reason;
static int ui_opens;
static int updates_notices;
static int update_count;
static struct device devices[MAX_DEVICES];
static int device_count;
static char ui_window; /* its address stands in for a window handle */

/* Writes the state file next to this library (via a temporary file and rename). */
static void write_state(void)
{
    Dl_info info;
    char path[4096], tmp[4100];
    const char *dir = "", *slash;
    size_t dir_len = 0;
    FILE *f;
    int i;

    /* Any address inside this library will do; a data one avoids a cast. */
    if (dladdr(&initialized, &info) && info.dli_fname
            && (slash = strrchr(info.dli_fname, '/')) != NULL) {
        dir = info.dli_fname;
        dir_len = (size_t)(slash - dir) + 1;
    }
    if (dir_len + sizeof STATE_FILE > sizeof path)
        return;
    memcpy(path, dir, dir_len);
    memcpy(path + dir_len, STATE_FILE, sizeof STATE_FILE);
    snprintf(tmp, sizeof tmp, "%s.tmp", path);

    f = fopen(tmp, "w");
    if (!f)
        return;
    fprintf(f, "initialized=%d\n", initialized);
    if (terminated == TERM_NONE)
        fprintf(f, "terminated=none\n");
    else if (terminated == TERM_PLAIN)
        fprintf(f, "terminated=plain\n");
    else
        fprintf(f, "terminated=%d\n", term_reason);
    fprintf(f, "ui_opens=%d\n", ui_opens);
    fprintf(f, "updates_notices=%d\n", updates_notices);
    fprintf(f, "update_count=%d\n", update_count);
    for (i = 0; i < device_count; i++)
        fprintf(f, "device=%d %d\n", devices[i].vid, devices[i].pid);
    if (fclose(f) == 0)
        rename(tmp, path);
    else
        remove(tmp);
}

static struct device *find_device(int pid)
{
    int i;

    for (i = 0; i < device_count; i++)
        if (devices[i].pid == pid)
            return &devices[i];
    return NULL;
}

/* Compares a NUL-terminated UTF-16 string with an ASCII one. */
static int u16_equals_ascii(const uint16_t *s, const char *a)
{
    while (*s && *a && *s == (unsigned char)*a) {
        s++;
        a++;
    }
    return *s == 0 && *a == 0;
}

EXPORT int ConfigInitialize(void)
{
    initialized = 1;
    terminated = TERM_NONE; /* a fresh initialise clears an earlier terminate */
    write_state();
    return 1;
}

EXPORT int ConfigTerminate(void)
{
    terminated = TERM_PLAIN;
    write_state();
    return 1;
}

EXPORT int ConfigTerminateWithReason(int reason)
{
    terminated = TERM_REASON;
    term_reason = reason;
    write_state();
    return 1;
}

EXPORT void *UIOpen(void)
{
    void *handle = (initialized && terminated == TERM_NONE) ? &ui_window : NULL;

    ui_opens++; /* every call counts, whether or not a handle is returned */
    write_state();
    return handle;
}

EXPORT void DeviceAdded(int vid, int pid)
{
    if (!find_device(pid) && device_count < MAX_DEVICES) {
        devices[device_count].vid = vid;
        devices[device_count].pid = pid;
        devices[device_count].selected = 0;
        device_count++;
    }
    write_state();
}

EXPORT void DeviceRemoved(int vid, int pid)
{
    struct device *d = find_device(pid); /* devices are keyed by pid alone */

    (void)vid;
    if (d) {
        *d = devices[device_count - 1];
        device_count--;
    }
    write_state();
}

EXPORT void GetDeviceProfiles(uint16_t *profileNames, uint32_t cbBufSize, int pid)
{
    struct device *d = find_device(pid);
    uint32_t n = 0;
    int i;
    const char *p;

    if (profileNames && cbBufSize > 0) {
        for (i = 0; d && i < PROFILE_COUNT; i++) {
            if (i > 0 && n < cbBufSize - 1)
                profileNames[n++] = '\n';
            for (p = profile_names[i]; *p && n < cbBufSize - 1; p++)
                profileNames[n++] = (unsigned char)*p;
            if (i == d->selected && n < cbBufSize - 1)
                profileNames[n++] = '\b';
        }
        profileNames[n] = 0;
    }
    write_state();
}

EXPORT void DeviceProfileSelected(int pid, const uint16_t *name)
{
    struct device *d = find_device(pid);
    int i;

    for (i = 0; d && name && i < PROFILE_COUNT; i++)
        if (u16_equals_ascii(name, profile_names[i]))
            d->selected = i;
    write_state();
}

EXPORT int RequestShutdown(void)
{
    write_state();
    return initialized ? 1 : 0;
}

EXPORT int UpdatesAvailable(void)
{
    updates_notices++;
    write_state();
    return 1;
}

EXPORT int UpdatesAvailableCount(int count)
{
    update_count = count;
    write_state();
    return 1;
}
