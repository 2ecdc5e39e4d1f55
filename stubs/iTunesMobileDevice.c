/*
 * Stand-in for Apple's mobile device driver (iTunesMobileDevice.dll and the MobileDevice
 * library it loads), built as libiTunesMobileDevice.so. No phone is attached: each device is a
 * folder under the folder that the environment variable IPHONE_STANDIN_DEVICES names, and every
 * value comes from there (see README.md, "Fake devices"). Only the functions that the project's
 * C# code calls are here.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include "cfobject.h"

#define MAX_DEVICES 64
#define MAX_CONNECTIONS 1024
#define ERR_GENERAL (-402653183)
#define ERR_PAIRING_DIALOG (-402653158)
#define ERR_PASSCODE_LOCKED (-402653156)
#define ERR_SERVICE_PROHIBITED (-402653150)
#define ERR_NO_SUCH_SERVICE (-402653134)

typedef struct device {
    char name[256];
    int normal;        /* seen in normal mode by the notification thread */
    int restorable;    /* seen in recovery mode by the restorable-device thread */
} device;

typedef struct service {
    device *dev;
    char name[128];
} service;

typedef struct connection {
    device *dev;
    char service[128];
    unsigned char *in, *out;
    size_t in_length, out_length, out_position;
    int closed;
    pthread_mutex_t lock;
} connection;

static device devices[MAX_DEVICES];
static int device_count;
static connection *connections[MAX_CONNECTIONS];
static int connection_count;
static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;

/* ---------- the device folders ---------- */

static const char *root_folder(void)
{
    const char *root = getenv("IPHONE_STANDIN_DEVICES");
    return root != NULL ? root : "devices";
}

static void device_path(const device *dev, const char *file, char *path, size_t size)
{
    snprintf(path, size, "%s/%s%s%s", root_folder(), dev->name, file[0] ? "/" : "", file);
}

static int device_has(const device *dev, const char *file)
{
    char path[4096];
    struct stat info;
    device_path(dev, file, path, sizeof path);
    return stat(path, &info) == 0;
}

static char *read_file(const char *path, size_t *length)
{
    FILE *file = fopen(path, "rb");
    char *bytes;
    long size;
    if (file == NULL)
        return NULL;
    fseek(file, 0, SEEK_END);
    size = ftell(file);
    fseek(file, 0, SEEK_SET);
    bytes = malloc(size + 1);
    if (fread(bytes, 1, size, file) != (size_t)size)
        size = 0;
    bytes[size] = '\0';
    fclose(file);
    if (length != NULL)
        *length = size;
    return bytes;
}

static char *read_device_file(const device *dev, const char *file, size_t *length)
{
    char path[4096];
    device_path(dev, file, path, sizeof path);
    return read_file(path, length);
}

static void write_device_file(const device *dev, const char *file, const char *bytes, size_t length)
{
    char path[4096];
    FILE *out;
    device_path(dev, file, path, sizeof path);
    out = fopen(path, "wb");
    if (out != NULL) {
        fwrite(bytes, 1, length, out);
        fclose(out);
    }
}

static int in_recovery(const device *dev)
{
    char *mode = read_device_file(dev, "mode", NULL);
    int recovery = mode != NULL && strncmp(mode, "recovery", 8) == 0;
    free(mode);
    return recovery;
}

/* A property value typed from its text: a whole number, true/false, or a string. */
static plist_t typed_value(const char *text)
{
    char *end = NULL;
    long long number;
    if (strcmp(text, "true") == 0 || strcmp(text, "false") == 0)
        return plist_new_bool(text[0] == 't');
    number = strtoll(text, &end, 0);
    if (*text != '\0' && *end == '\0' && (text[0] != '0' || text[1] == '\0' || text[1] == 'x'))
        return plist_new_uint((uint64_t)number);
    return plist_new_string(text);
}

/* The value of "domain/key" (domain NULL for none) from the properties file; key NULL gives the
 * whole domain as a dictionary. NULL when there is none. */
static plist_t device_property(const device *dev, const char *domain, const char *key)
{
    char *text = read_device_file(dev, "properties", NULL), *line, *save = NULL;
    plist_t found = NULL, whole = key == NULL ? plist_new_dict() : NULL;
    size_t domain_length = domain != NULL ? strlen(domain) : 0;

    if (domain != NULL && key != NULL && strcmp(domain, "com.apple.mobile.backup") == 0 && strcmp(key, "WillEncrypt") == 0) {
        free(text);
        return plist_new_bool(device_has(dev, "backup_password"));
    }
    for (line = text == NULL ? NULL : strtok_r(text, "\r\n", &save); line != NULL; line = strtok_r(NULL, "\r\n", &save)) {
        char *equals = strchr(line, '='), *name = line, *slash;
        if (equals == NULL || line[0] == '#')
            continue;
        *equals = '\0';
        slash = strchr(line, '/');
        if (domain == NULL) {
            if (slash != NULL)
                continue;
        } else {
            if (slash == NULL || (size_t)(slash - line) != domain_length || strncmp(line, domain, domain_length) != 0)
                continue;
            name = slash + 1;
        }
        if (whole != NULL) {
            plist_dict_set_item(whole, name, typed_value(equals + 1));
        } else if (strcmp(name, key) == 0) {
            plist_free(found);
            found = typed_value(equals + 1);
        }
    }
    free(text);
    if (whole != NULL && plist_dict_get_size(whole) == 0) {
        plist_free(whole);
        return NULL;
    }
    return whole != NULL ? whole : found;
}

static void set_device_property(const device *dev, const char *key, const char *value)
{
    size_t length = 0;
    char *text = read_device_file(dev, "properties", &length);
    size_t key_length = strlen(key), size = length + key_length + strlen(value) + 4;
    char *result = calloc(1, size), *line, *save = NULL;
    for (line = text == NULL ? NULL : strtok_r(text, "\r\n", &save); line != NULL; line = strtok_r(NULL, "\r\n", &save)) {
        if (strncmp(line, key, key_length) == 0 && line[key_length] == '=')
            continue;
        strcat(result, line);
        strcat(result, "\n");
    }
    strcat(result, key);
    strcat(result, "=");
    strcat(result, value);
    strcat(result, "\n");
    write_device_file(dev, "properties", result, strlen(result));
    free(text);
    free(result);
}

static device *find_device(const char *name)
{
    int i;
    device *dev = NULL;
    pthread_mutex_lock(&table_lock);
    for (i = 0; i < device_count && dev == NULL; i++)
        if (strcmp(devices[i].name, name) == 0)
            dev = &devices[i];
    if (dev == NULL && device_count < MAX_DEVICES) {
        dev = &devices[device_count++];
        snprintf(dev->name, sizeof dev->name, "%s", name);
    }
    pthread_mutex_unlock(&table_lock);
    return dev;
}

/* ---------- loading ---------- */

/* Loading succeeds when the UTF-16 path the C# hands over names an existing file, as a loader would. */
static int utf16_file_exists(const uint16_t *path)
{
    char narrow[4096];
    size_t i;
    struct stat info;
    if (path == NULL)
        return 0;
    for (i = 0; path[i] != 0 && i < sizeof narrow - 1; i++)
        narrow[i] = path[i] == '\\' ? '/' : (char)path[i];
    narrow[i] = '\0';
    return stat(narrow, &info) == 0 && S_ISREG(info.st_mode);
}

int32_t LoadiTunesMobileDevice(const uint16_t *mobile_device_path, const uint16_t *cf_dll_path, const uint16_t *cf_folder, const uint16_t *log_path)
{
    (void)cf_dll_path; (void)cf_folder; (void)log_path;
    return utf16_file_exists(mobile_device_path);
}

void *kCFBooleanFalse(void) { return cfs_false_slot(); }

int AMSInitialize(void)
{
    return 0;
}

/* ---------- device notifications ---------- */

typedef struct __attribute__((packed)) notification_info {
    device *dev;
    int32_t message;
} notification_info;

typedef void (*device_callback)(notification_info *info);
typedef void (*restorable_callback)(void *device, int32_t event, void *context);

static device_callback subscriber;
static restorable_callback restorable_subscriber;
static void *restorable_context;
static volatile int watching;
static pthread_t watcher;

typedef struct delivery {
    notification_info info;    /* for the device subscriber (info.dev set), or */
    device *restorable;        /* a restorable device that came */
    volatile int done;
} delivery;

static void *deliver_on_thread(void *argument)
{
    delivery *what = argument;
    device_callback to_subscriber = subscriber;
    restorable_callback to_restorable = restorable_subscriber;
    if (what->info.dev != NULL && to_subscriber != NULL)
        to_subscriber(&what->info);
    else if (what->restorable != NULL && to_restorable != NULL)
        to_restorable(what->restorable, 0, restorable_context);
    what->done = 1;
    return NULL;
}

/* Each call into the program runs on a short-lived thread, waited for here: Mono waits at exit
 * for every thread that has run managed code. Once Mono shuts down it lets no thread in, so
 * nothing is called then, and a call not done when watching stops is left behind. */
static void deliver(notification_info *info, device *restorable)
{
    static int (*runtime_ending)(void);
    delivery *what;
    pthread_t thread;
    if (runtime_ending == NULL)
        runtime_ending = (int (*)(void))dlsym(RTLD_DEFAULT, "mono_runtime_is_shutting_down");
    if (!watching || (runtime_ending != NULL && runtime_ending()))
        return;
    what = calloc(1, sizeof *what);
    if (info != NULL)
        what->info = *info;
    what->restorable = restorable;
    if (pthread_create(&thread, NULL, deliver_on_thread, what) != 0) {
        free(what);
        return;
    }
    while (!what->done && watching)
        usleep(1000);
    if (what->done) {
        pthread_join(thread, NULL);
        free(what);
    } else {
        pthread_detach(thread);
    }
}

static void scan_devices(void)
{
    DIR *folder = opendir(root_folder());
    struct dirent *entry;
    int i, count;
    if (folder != NULL) {
        while ((entry = readdir(folder)) != NULL)
            if (entry->d_name[0] != '.' && entry->d_type == DT_DIR)
                find_device(entry->d_name);
        closedir(folder);
    }
    pthread_mutex_lock(&table_lock);
    count = device_count;
    pthread_mutex_unlock(&table_lock);
    for (i = 0; i < count; i++) {
        device *dev = &devices[i];
        int present = device_has(dev, ""), recovery = present && in_recovery(dev);
        int normal = present && !recovery;
        if (subscriber != NULL && normal != dev->normal) {
            notification_info info = { dev, normal ? 1 : 2 };
            dev->normal = normal;
            deliver(&info, NULL);
        }
        if (restorable_subscriber != NULL && recovery != dev->restorable) {
            dev->restorable = recovery;
            if (recovery)
                deliver(NULL, dev);
        }
    }
}

static void *watch_devices(void *unused)
{
    (void)unused;
    while (watching) {
        scan_devices();
        usleep(100 * 1000);
    }
    return NULL;
}

static void start_watching(void)
{
    if (!watching) {
        watching = 1;
        pthread_create(&watcher, NULL, watch_devices, NULL);
    }
}

/* Mono unloads this library at exit: the watcher stops first. */
__attribute__((destructor)) static void stop_watching(void)
{
    if (watching && !pthread_equal(pthread_self(), watcher)) {
        watching = 0;
        pthread_join(watcher, NULL);
    }
}

int AMDeviceNotificationSubscribe(device_callback callback, uint32_t unused1, uint32_t unused2, uint32_t unused3, void **notification)
{
    (void)unused1; (void)unused2; (void)unused3;
    subscriber = callback;
    *notification = &subscriber;
    cfs_runloop_hold(1);
    start_watching();
    return 0;
}

int AMDeviceNotificationUnsubscribe(void *notification)
{
    int i;
    (void)notification;
    if (subscriber == NULL)
        return ERR_GENERAL;
    subscriber = NULL;
    for (i = 0; i < device_count; i++)
        devices[i].normal = 0;
    if (restorable_subscriber == NULL && watching) {
        watching = 0;
        pthread_join(watcher, NULL);
    }
    cfs_runloop_hold(-1);
    return 0;
}

int32_t AMRestorableDeviceRegisterForNotifications(restorable_callback callback, void *context, void *error)
{
    int i;
    (void)error;
    restorable_context = context;
    restorable_subscriber = callback;
    for (i = 0; i < device_count; i++)
        devices[i].restorable = 0;
    start_watching();
    return 0;
}

/* ---------- device sessions and values ---------- */

int AMDeviceConnect(device *dev) { return device_has(dev, "") ? 0 : ERR_GENERAL; }
int AMDeviceDisconnect(device *dev) { (void)dev; return 0; }
int AMDeviceStartSession(device *dev) { return device_has(dev, "") ? 0 : ERR_GENERAL; }
int AMDeviceStopSession(device *dev) { (void)dev; return 0; }
int AMDeviceIsPaired(device *dev) { return device_has(dev, "untrusted") ? 0 : 1; }
int AMDevicePair(device *dev) { return device_has(dev, "untrusted") ? ERR_PAIRING_DIALOG : 0; }
int AMDeviceValidatePairing(device *dev) { return device_has(dev, "locked") ? ERR_PASSCODE_LOCKED : 0; }
int32_t AMDeviceGetInterfaceType(device *dev) { return device_has(dev, "wireless") ? 2 : 1; }

void *AMDeviceCopyValue(device *dev, void *domain, void *key)
{
    char *domain_name = (uint32_t)(uintptr_t)domain == 0 ? NULL : cfs_cstring(domain);
    char *key_name = key == NULL ? NULL : cfs_cstring(key);
    void *value = NULL;
    if (key_name != NULL || domain_name != NULL)
        value = cfs_wrap(device_property(dev, domain_name, key_name));
    free(domain_name);
    free(key_name);
    return value;
}

int AMDeviceSetValue(device *dev, uint32_t domain, void *key, void *value)
{
    char *key_name = cfs_cstring(key), *text = cfs_cstring(value);
    (void)domain;
    if (key_name == NULL || text == NULL) {
        free(key_name);
        free(text);
        return ERR_GENERAL;
    }
    set_device_property(dev, key_name, text);
    free(key_name);
    free(text);
    return 0;
}

void *AMDeviceCopyDeviceIdentifier(device *dev)
{
    return cfs_wrap(device_property(dev, NULL, "UniqueDeviceID"));
}

int AMDeviceLookupApplications(device *dev, void *options, void **result)
{
    plist_t apps = NULL, found = plist_new_dict(), wanted = plist_dict_get_item(cfs_node(options), "ApplicationType");
    char *type = NULL;
    size_t length = 0;
    char *bytes = read_device_file(dev, "apps.plist", &length);
    if (bytes != NULL)
        plist_from_memory(bytes, (uint32_t)length, &apps);
    if (wanted != NULL)
        plist_get_string_val(wanted, &type);
    if (apps != NULL && plist_get_node_type(apps) == PLIST_DICT) {
        plist_dict_iter iter = NULL;
        char *id = NULL;
        plist_t app = NULL;
        plist_dict_new_iter(apps, &iter);
        for (plist_dict_next_item(apps, iter, &id, &app); app != NULL; plist_dict_next_item(apps, iter, &id, &app)) {
            plist_t app_type = plist_dict_get_item(app, "ApplicationType");
            if (type == NULL || (app_type != NULL && plist_string_val_compare(app_type, type) == 0))
                plist_dict_set_item(found, id, plist_copy(app));
            free(id);
            id = NULL;
        }
        free(iter);
    }
    plist_free(apps);
    free(bytes);
    free(type);
    *result = cfs_wrap(found);
    return 0;
}

int32_t AMSChangeBackupPassword(void *udid, void *old_password, void *new_password, void *unused)
{
    char *id = cfs_cstring(udid), *old_text = cfs_cstring(old_password), *new_text = cfs_cstring(new_password);
    int32_t result = ERR_GENERAL;
    int i;
    (void)unused;
    scan_devices();
    for (i = 0; i < device_count && id != NULL; i++) {
        plist_t device_id = device_property(&devices[i], NULL, "UniqueDeviceID");
        int same = device_id != NULL && plist_string_val_compare(device_id, id) == 0;
        plist_free(device_id);
        if (same) {
            char *stored = read_device_file(&devices[i], "backup_password", NULL);
            if (strcmp(stored != NULL ? stored : "", old_text != NULL ? old_text : "") == 0) {
                char path[4096];
                if (new_text != NULL) {
                    write_device_file(&devices[i], "backup_password", new_text, strlen(new_text));
                } else {
                    device_path(&devices[i], "backup_password", path, sizeof path);
                    unlink(path);
                }
                result = 0;
            }
            free(stored);
            break;
        }
    }
    free(id);
    free(old_text);
    free(new_text);
    return result;
}

int32_t AMDeviceEnterRecovery(device *dev)
{
    if (!device_has(dev, ""))
        return ERR_GENERAL;
    write_device_file(dev, "mode", "recovery\n", 9);
    return 0;
}

/* ---------- services and connections ---------- */

static int service_allowed(const device *dev, const char *name)
{
    if (strcmp(name, "com.apple.afc2") == 0)
        return device_has(dev, "jailbroken") ? 0 : ERR_SERVICE_PROHIBITED;
    if (strcmp(name, "com.apple.afc") == 0 || strcmp(name, "com.apple.mobilesync") == 0
        || strcmp(name, "com.apple.mobile.file_relay") == 0 || strcmp(name, "com.apple.mobile.notification_proxy") == 0)
        return device_has(dev, "") ? 0 : ERR_GENERAL;
    return ERR_NO_SUCH_SERVICE;
}

/* Each service start is appended to the device's services.log ("start" or "secure", the name). */
static void log_service(const device *dev, const char *how, const char *name)
{
    char path[4096];
    FILE *log;
    device_path(dev, "services.log", path, sizeof path);
    log = fopen(path, "a");
    if (log != NULL) {
        fprintf(log, "%s %s\n", how, name);
        fclose(log);
    }
}

static int64_t new_connection(device *dev, const char *name)
{
    connection *conn = calloc(1, sizeof *conn);
    int64_t id;
    conn->dev = dev;
    snprintf(conn->service, sizeof conn->service, "%s", name);
    pthread_mutex_init(&conn->lock, NULL);
    pthread_mutex_lock(&table_lock);
    id = connection_count < MAX_CONNECTIONS - 1 ? ++connection_count : 0;
    if (id != 0)
        connections[id] = conn;
    pthread_mutex_unlock(&table_lock);
    return id;
}

static connection *find_connection(int64_t id)
{
    return id > 0 && id <= connection_count ? connections[id] : NULL;
}

int AMDeviceStartService(device *dev, void *name, service **handle, void *unknown)
{
    char *text = cfs_cstring(name);
    int result = text == NULL ? ERR_NO_SUCH_SERVICE : service_allowed(dev, text);
    (void)unknown;
    if (text != NULL)
        log_service(dev, "start", text);
    if (result == 0) {
        service *started = calloc(1, sizeof *started);
        started->dev = dev;
        snprintf(started->name, sizeof started->name, "%s", text);
        *handle = started;
    }
    free(text);
    return result;
}

int64_t AMDServiceConnectionCreate(service *started, void *unknown1, void *unknown2)
{
    (void)unknown1; (void)unknown2;
    return started == NULL ? 0 : new_connection(started->dev, started->name);
}

int AMDeviceSecureStartService(device *dev, void *name, void *unknown, int64_t *connection_id)
{
    char *text = cfs_cstring(name);
    int result = text == NULL ? ERR_NO_SUCH_SERVICE : service_allowed(dev, text);
    (void)unknown;
    if (text != NULL)
        log_service(dev, "secure", text);
    if (result == 0)
        *connection_id = new_connection(dev, text);
    free(text);
    return result;
}

/* Socket numbers handed out are the connection id plus this. */
#define SOCKET_BASE 1000

int64_t AMDServiceConnectionGetSocket(int64_t id)
{
    return find_connection(id) != NULL ? id + SOCKET_BASE : 0;
}

int64_t AMDServiceConnectionGetSecureIOContext(int64_t id)
{
    return find_connection(id) != NULL ? 0 : -1;
}

int AMDServiceConnectionInvalidate(void *id)
{
    connection *conn = find_connection((int64_t)(intptr_t)id);
    if (conn != NULL)
        conn->closed = 1;
    return 0;
}

static void queue_bytes(connection *conn, const void *bytes, size_t length)
{
    conn->out = realloc(conn->out, conn->out_length + length);
    memcpy(conn->out + conn->out_length, bytes, length);
    conn->out_length += length;
}

static void queue_message(connection *conn, plist_t message, int binary)
{
    char *bytes = NULL;
    uint32_t length = 0;
    unsigned char header[4];
    if (binary)
        plist_to_bin(message, &bytes, &length);
    else
        plist_to_xml(message, &bytes, &length);
    header[0] = length >> 24; header[1] = length >> 16; header[2] = length >> 8; header[3] = length;
    queue_bytes(conn, header, 4);
    queue_bytes(conn, bytes, length);
    free(bytes);
    plist_free(message);
}

static plist_t string_array(const char *first, const char *second)
{
    plist_t array = plist_new_array();
    plist_array_append_item(array, plist_new_string(first));
    if (second != NULL)
        plist_array_append_item(array, plist_new_string(second));
    return array;
}

static char *array_string(plist_t array, uint32_t index)
{
    char *text = NULL;
    plist_t item = array != NULL && plist_get_node_type(array) == PLIST_ARRAY ? plist_array_get_item(array, index) : NULL;
    if (item != NULL && plist_get_node_type(item) == PLIST_STRING)
        plist_get_string_val(item, &text);
    return text;
}

static plist_t read_records(connection *conn, const char *domain)
{
    char file[512];
    size_t length = 0;
    char *bytes;
    plist_t records = NULL;
    snprintf(file, sizeof file, "sync/%s.plist", domain);
    bytes = read_device_file(conn->dev, file, &length);
    if (bytes != NULL)
        plist_from_memory(bytes, (uint32_t)length, &records);
    free(bytes);
    return records != NULL && plist_get_node_type(records) == PLIST_DICT ? records : plist_new_dict();
}

static void write_records(connection *conn, const char *domain, plist_t records)
{
    char file[512], folder[4096];
    char *bytes = NULL;
    uint32_t length = 0;
    device_path(conn->dev, "sync", folder, sizeof folder);
    mkdir(folder, 0755);
    snprintf(file, sizeof file, "sync/%s.plist", domain);
    plist_to_xml(records, &bytes, &length);
    write_device_file(conn->dev, file, bytes, length);
    free(bytes);
}

/* mobilesync: each request array gets one framed array reply naming what it answers. */
static void mobilesync_message(connection *conn, plist_t request, int binary)
{
    char *name = array_string(request, 0), *domain = array_string(request, 1);
    plist_t reply;
    if (name == NULL) {
        reply = string_array("SDMessageError", "not a sync message");
    } else if (strcmp(name, "DLMessageVersionExchange") == 0) {
        reply = string_array("DLMessageDeviceReady", NULL);
    } else if (strcmp(name, "SDMessageSyncDataClassWithDevice") == 0) {
        char *anchor = array_string(request, 2);
        reply = string_array("SDMessageSyncDataClassWithComputer", domain);
        plist_array_append_item(reply, plist_new_string(anchor != NULL ? anchor : "---"));
        plist_array_append_item(reply, plist_new_string(anchor != NULL ? anchor : "---"));
        free(anchor);
    } else if (strcmp(name, "SDMessageGetAllRecordsFromDevice") == 0 || strcmp(name, "SDMessageGetChangesFromDevice") == 0) {
        reply = string_array("SDMessageProcessChanges", domain);
        plist_array_append_item(reply, read_records(conn, domain != NULL ? domain : ""));
        plist_array_append_item(reply, plist_new_bool(0));
    } else if (strcmp(name, "SDMessageAcknowledgeChangesFromDevice") == 0) {
        reply = string_array("SDMessageDeviceReadyToReceiveChanges", domain);
    } else if (strcmp(name, "SDMessageProcessChanges") == 0) {
        plist_t records = read_records(conn, domain != NULL ? domain : "");
        plist_t changes = plist_array_get_item(request, 2);
        if (changes != NULL && plist_get_node_type(changes) == PLIST_DICT)
            plist_dict_merge(&records, changes);
        write_records(conn, domain != NULL ? domain : "", records);
        plist_free(records);
        reply = string_array("SDMessageRemapRecordIdentifiers", domain);
        plist_array_append_item(reply, plist_new_dict());
    } else if (strcmp(name, "DLMessagePing") == 0) {
        reply = string_array("DLMessagePing", "ready");
    } else if (strcmp(name, "SDMessageFinishSessionOnDevice") == 0 || strcmp(name, "SDMessageDeviceFinishedSession") == 0) {
        reply = string_array("SDMessageDeviceFinishedSession", domain);
    } else if (strcmp(name, "DLMessageDisconnect") == 0) {
        reply = NULL;
        conn->closed = 1;
    } else {
        reply = string_array("SDMessageError", name);
    }
    if (reply != NULL)
        queue_message(conn, reply, binary);
    free(name);
    free(domain);
}

/* file_relay: {Sources: [names]} gets {Status} and the sources' bytes, or {Error}; then the end. */
static void file_relay_message(connection *conn, plist_t request)
{
    plist_t sources = plist_dict_get_item(request, "Sources"), reply = plist_new_dict();
    uint32_t i, count = sources != NULL && plist_get_node_type(sources) == PLIST_ARRAY ? plist_array_get_size(sources) : 0;
    char **contents = calloc(count + 1, sizeof *contents);
    size_t *lengths = calloc(count + 1, sizeof *lengths);
    int missing = count == 0;
    for (i = 0; i < count; i++) {
        char *name = array_string(sources, i), file[512];
        snprintf(file, sizeof file, "file_relay/%s", name != NULL ? name : "");
        contents[i] = name != NULL && strchr(name, '/') == NULL ? read_device_file(conn->dev, file, &lengths[i]) : NULL;
        missing |= contents[i] == NULL;
        free(name);
    }
    plist_dict_set_item(reply, missing ? "Error" : "Status", plist_new_string(missing ? "InvalidSource" : "Acknowledged"));
    queue_message(conn, reply, 0);
    for (i = 0; i < count; i++) {
        if (!missing)
            queue_bytes(conn, contents[i], lengths[i]);
        free(contents[i]);
    }
    free(contents);
    free(lengths);
    conn->closed = 1;
}

static void handle_frames(connection *conn)
{
    while (conn->in_length >= 4) {
        uint32_t length = (uint32_t)conn->in[0] << 24 | conn->in[1] << 16 | conn->in[2] << 8 | conn->in[3];
        plist_t request = NULL;
        if (conn->in_length < 4 + (size_t)length)
            return;
        plist_from_memory((const char *)conn->in + 4, length, &request);
        if (strcmp(conn->service, "com.apple.mobile.file_relay") == 0)
            file_relay_message(conn, request);
        else
            mobilesync_message(conn, request, plist_is_binary((const char *)conn->in + 4, length));
        plist_free(request);
        memmove(conn->in, conn->in + 4 + length, conn->in_length - 4 - length);
        conn->in_length -= 4 + length;
    }
}

int32_t AMDServiceConnectionSend(int64_t id, const unsigned char *bytes, int64_t length)
{
    connection *conn = find_connection(id);
    if (conn == NULL || conn->closed || length < 0)
        return -1;
    pthread_mutex_lock(&conn->lock);
    conn->in = realloc(conn->in, conn->in_length + length);
    memcpy(conn->in + conn->in_length, bytes, length);
    conn->in_length += length;
    handle_frames(conn);
    pthread_mutex_unlock(&conn->lock);
    return (int32_t)length;
}

int32_t AMDServiceConnectionReceive(int64_t id, unsigned char *bytes, int64_t length)
{
    connection *conn = find_connection(id);
    size_t count;
    if (conn == NULL || length <= 0)
        return 0;
    pthread_mutex_lock(&conn->lock);
    count = conn->out_length - conn->out_position;
    if (count > (size_t)length)
        count = (size_t)length;
    memcpy(bytes, conn->out + conn->out_position, count);
    conn->out_position += count;
    pthread_mutex_unlock(&conn->lock);
    return (int32_t)count;
}

typedef void (*notification_sink)(void *name, void *user);

int64_t AMDListenForNotifications(int64_t id, notification_sink callback, void *user)
{
    connection *conn = find_connection(id);
    char *text, *line, *save = NULL;
    if (conn == NULL)
        return ERR_GENERAL;
    text = read_device_file(conn->dev, "notifications", NULL);
    for (line = text == NULL ? NULL : strtok_r(text, "\r\n", &save); line != NULL; line = strtok_r(NULL, "\r\n", &save))
        callback(cfs_string(line), user);
    free(text);
    return 0;
}

/* ---------- AFC over the device's "afc" folder ---------- */

typedef struct afc_connection {
    device *dev;
    int root;    /* afc2: the device's whole file tree is the same "afc" folder here */
} afc_connection;

typedef struct key_values {
    char text[8][64];
    int count, position;
} key_values;

int AFCConnectionOpen(void *handle_or_socket, uint32_t timeout, afc_connection **afc)
{
    intptr_t number = (intptr_t)handle_or_socket;
    device *dev = NULL;
    (void)timeout;
    if (number > SOCKET_BASE && number <= SOCKET_BASE + connection_count)
        dev = connections[number - SOCKET_BASE]->dev;
    else if (handle_or_socket != NULL)
        dev = ((service *)handle_or_socket)->dev;
    if (dev == NULL)
        return ERR_GENERAL;
    *afc = calloc(1, sizeof **afc);
    (*afc)->dev = dev;
    return 0;
}

int AFCConnectionSetSecureContext(afc_connection *afc, int32_t context) { (void)afc; (void)context; return 0; }
int AFCConnectionClose(afc_connection *afc) { free(afc); return 0; }

int AFCFileInfoOpen(afc_connection *afc, const char *path, key_values **info, int32_t timeout)
{
    char file[4096], full[8192];
    struct stat status;
    key_values *values;
    (void)timeout;
    if (afc == NULL || path == NULL || strstr(path, "..") != NULL)
        return ERR_GENERAL;
    snprintf(file, sizeof file, "afc%s%s", path[0] == '/' ? "" : "/", path);
    device_path(afc->dev, file, full, sizeof full);
    if (stat(full, &status) != 0)
        return 8; /* object not found */
    values = calloc(1, sizeof *values);
    snprintf(values->text[0], 64, "st_ifmt");
    snprintf(values->text[1], 64, "%s", S_ISDIR(status.st_mode) ? "S_IFDIR" : "S_IFREG");
    snprintf(values->text[2], 64, "st_size");
    snprintf(values->text[3], 64, "%lld", (long long)status.st_size);
    snprintf(values->text[4], 64, "st_nlink");
    snprintf(values->text[5], 64, "%lld", (long long)status.st_nlink);
    snprintf(values->text[6], 64, "st_mtime");
    snprintf(values->text[7], 64, "%lld", (long long)status.st_mtime * 1000000000LL);
    values->count = 8;
    *info = values;
    return 0;
}

int AFCKeyValueRead(key_values *values, const char **key, const char **value)
{
    if (values->position + 1 >= values->count) {
        *key = NULL;
        *value = NULL;
        return 0;
    }
    *key = values->text[values->position++];
    *value = values->text[values->position++];
    return 0;
}

int AFCKeyValueClose(key_values *values)
{
    free(values);
    return 0;
}

/* ---------- restorable (recovery mode) devices ---------- */

/* A recovery value: under recovery/ first, else at the top level. */
static plist_t recovery_property(device *dev, const char *key)
{
    plist_t value = device_property(dev, "recovery", key);
    return value != NULL ? value : device_property(dev, NULL, key);
}

static int64_t number_property(device *dev, const char *key)
{
    plist_t value = recovery_property(dev, key);
    int64_t number = 0;
    if (value != NULL && plist_get_node_type(value) == PLIST_UINT)
        plist_get_uint_val(value, (uint64_t *)&number);
    plist_free(value);
    return number;
}

int64_t AMRestorableDeviceGetECID(device *dev) { return number_property(dev, "UniqueChipID"); }
int32_t AMRestorableDeviceGetState(device *dev) { return (int32_t)number_property(dev, "State"); }
int64_t AMRestorableDeviceGetProductType(device *dev) { return number_property(dev, "ProductType"); }
void *AMRestorableDeviceCopySerialNumber(device *dev) { return cfs_wrap(recovery_property(dev, "SerialNumber")); }
void *AMRestorableDeviceCopyRecoveryModeDevice(device *dev) { return in_recovery(dev) ? dev : NULL; }
int32_t AMRestorableDeviceCopyDFUModeDevice(device *dev) { (void)dev; return 0; }
int32_t AMRestorableDeviceCopyRestoreModeDevice(device *dev) { (void)dev; return 0; }
int32_t AMDFUModeDeviceGetTypeID(void) { return 1; }
int32_t AMRecoveryModeDeviceGetTypeID(void) { return 2; }
int32_t AMRestoreModeDeviceGetTypeID(void) { return 3; }

void *AMRestorableDeviceCopyDefaultRestoreOptions(void)
{
    return cfs_wrap(plist_new_dict());
}

typedef void (*restore_callback)(void *device, void *status, void *unused);

typedef struct restore_run {
    device *dev;
    restore_callback callback;
    char *bundle;
    int erase;
} restore_run;

static void restore_event(restore_run *run, int operation, int progress, const char *status)
{
    plist_t event = plist_new_dict();
    plist_dict_set_item(event, "Operation", plist_new_uint(operation));
    plist_dict_set_item(event, "Progress", plist_new_uint(progress));
    plist_dict_set_item(event, "Status", plist_new_string(status));
    run->callback(run->dev, cfs_wrap(event), NULL);
    usleep(10 * 1000);
}

/* A bundle is readable when it is a zip file (an IPSW is one). */
static int readable_bundle(const char *path)
{
    FILE *file = path != NULL ? fopen(path, "rb") : NULL;
    char magic[2] = { 0, 0 };
    int readable = file != NULL && fread(magic, 1, 2, file) == 2 && magic[0] == 'P' && magic[1] == 'K';
    if (file != NULL)
        fclose(file);
    return readable;
}

static void *run_restore(void *argument)
{
    restore_run *run = argument;
    int step;
    if (readable_bundle(run->bundle)) {
        for (step = 0; step <= 100; step += 50)
            restore_event(run, 11, step, "Extracting");
        for (step = 0; step <= 100; step += 25)
            restore_event(run, 18, step, run->erase ? "Erasing" : "Updating");
        restore_event(run, 29, 100, "Successful");
        write_device_file(run->dev, "mode", "normal\n", 7);
    } else {
        restore_event(run, 11, 0, "Failed");
    }
    run->callback(run->dev, NULL, NULL);
    free(run->bundle);
    free(run);
    return NULL;
}

char AMRestorableDeviceRestore(device *dev, void *options, restore_callback callback, void *unused)
{
    restore_run *run = calloc(1, sizeof *run);
    char *behavior = NULL;
    plist_t value;
    pthread_t thread;
    (void)unused;
    run->dev = dev;
    run->callback = callback;
    value = plist_dict_get_item(cfs_node(options), "RestoreBundlePath");
    if (value != NULL)
        plist_get_string_val(value, &run->bundle);
    value = plist_dict_get_item(cfs_node(options), "AuthInstallRestoreBehavior");
    if (value != NULL)
        plist_get_string_val(value, &behavior);
    run->erase = behavior != NULL && strcmp(behavior, "Erase") == 0;
    free(behavior);
    pthread_create(&thread, NULL, run_restore, run);
    pthread_detach(thread);
    return 0;
}
