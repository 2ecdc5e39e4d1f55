/*
 * Stand-in for Apple's CoreFoundation.dll, built as libCoreFoundation.so: only the functions and
 * data symbols that the project's C# code calls, over libplist. Object layout: see cfobject.h.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "cfobject.h"

#define TEXT_AT 17
#define DATA_BYTES(obj) ((unsigned char *)(obj) + TEXT_AT + 256)

static cfs_object *make_object(uint32_t type, plist_t node, const char *text, const void *bytes, size_t length)
{
    size_t text_length = strlen(text);
    unsigned char *memory = calloc(1, TEXT_AT + 256 + length + 1);
    cfs_object *object = (cfs_object *)memory;
    object->type = type;
    object->node = node;
    memory[16] = (unsigned char)(text_length > 255 ? 255 : text_length);
    memcpy(memory + TEXT_AT, text, text_length > 254 ? 254 : text_length);
    if (bytes != NULL && length > 0)
        memcpy(DATA_BYTES(object), bytes, length);
    return object;
}

cfs_object *cfs_wrap(plist_t node)
{
    char text[64];
    char *string = NULL;
    uint64_t number = 0;
    uint8_t flag = 0;
    double real = 0;
    cfs_object *object;

    if (node == NULL)
        return NULL;
    switch (plist_get_node_type(node)) {
    case PLIST_STRING:
        plist_get_string_val(node, &string);
        object = make_object(CFS_STRING, node, string, NULL, 0);
        free(string);
        return object;
    case PLIST_UINT:
        plist_get_uint_val(node, &number);
        snprintf(text, sizeof text, "%lld", (long long)number);
        return make_object(CFS_NUMBER, node, text, NULL, 0);
    case PLIST_REAL:
        plist_get_real_val(node, &real);
        snprintf(text, sizeof text, "%g", real);
        return make_object(CFS_NUMBER, node, text, NULL, 0);
    case PLIST_BOOLEAN:
        plist_get_bool_val(node, &flag);
        return make_object(CFS_BOOLEAN, node, flag ? "true" : "false", NULL, 0);
    case PLIST_DATA: {
        uint64_t length = 0;
        const char *bytes = plist_get_data_ptr(node, &length);
        return make_object(CFS_DATA, node, "<data>", bytes, length);
    }
    case PLIST_DICT:
        return make_object(CFS_DICTIONARY, node, "<dict>", NULL, 0);
    case PLIST_ARRAY:
        return make_object(CFS_ARRAY, node, "<array>", NULL, 0);
    default:
        return make_object(CFS_OTHER, node, "<value>", NULL, 0);
    }
}

plist_t cfs_node(const void *object)
{
    return object == NULL ? NULL : ((const cfs_object *)object)->node;
}

cfs_object *cfs_string(const char *text)
{
    return cfs_wrap(plist_new_string(text));
}

cfs_object *cfs_data(const void *bytes, size_t length)
{
    return cfs_wrap(plist_new_data(bytes, length));
}

char *cfs_cstring(const void *object)
{
    char *text = NULL;
    plist_t node = cfs_node(object);
    if (node != NULL && plist_get_node_type(node) == PLIST_STRING)
        plist_get_string_val(node, &text);
    return text;
}

/* Data symbols looked up by name through kernel32's GetProcAddress. Protected, so that this
 * library's own uses bind here and not to the same-named functions of iTunesMobileDevice. */
#define DATA_SYMBOL __attribute__((visibility("protected")))
DATA_SYMBOL void *kCFBooleanTrue;
DATA_SYMBOL void *kCFBooleanFalse;
DATA_SYMBOL const void *kCFTypeDictionaryKeyCallBacks[8];
DATA_SYMBOL const void *kCFTypeDictionaryValueCallBacks[8];

__attribute__((constructor)) static void make_booleans(void)
{
    kCFBooleanTrue = cfs_wrap(plist_new_bool(1));
    kCFBooleanFalse = cfs_wrap(plist_new_bool(0));
}

void **cfs_false_slot(void)
{
    return &kCFBooleanFalse;
}

static volatile int subscriptions;

void cfs_runloop_hold(int delta)
{
    __sync_fetch_and_add(&subscriptions, delta);
}

uint32_t CFRunLoopRun(void)
{
    while (subscriptions > 0)
        usleep(100 * 1000);
    return 0;
}

void CFRelease(const void *object)
{
    /* Objects live for the process: the C# also hands connection ids here. */
    (void)object;
}

void *__CFStringMakeConstantString(const char *text)
{
    return cfs_string(text == NULL ? "" : text);
}

int32_t CFStringGetLength(const void *string)
{
    char *text = cfs_cstring(string);
    int32_t length = text == NULL ? 0 : (int32_t)strlen(text);
    free(text);
    return length;
}

uint16_t CFStringGetCharacterAtIndex(const void *string, int32_t index)
{
    char *text = cfs_cstring(string);
    uint16_t character = 0;
    if (text != NULL && index >= 0 && (size_t)index < strlen(text))
        character = (unsigned char)text[index];
    free(text);
    return character;
}

int32_t CFNumberGetValue(const void *number, int32_t type, int64_t *value)
{
    plist_t node = cfs_node(number);
    uint64_t unsigned_value = 0;
    uint8_t flag = 0;
    double real = 0;
    char *text = NULL, *end = NULL;
    (void)type;
    if (node == NULL || value == NULL)
        return 0;
    switch (plist_get_node_type(node)) {
    case PLIST_UINT:
        plist_get_uint_val(node, &unsigned_value);
        *value = (int64_t)unsigned_value;
        return 1;
    case PLIST_BOOLEAN:
        plist_get_bool_val(node, &flag);
        *value = flag;
        return 1;
    case PLIST_REAL:
        plist_get_real_val(node, &real);
        *value = (int64_t)real;
        return 1;
    case PLIST_STRING:
        plist_get_string_val(node, &text);
        *value = strtoll(text, &end, 0);
        {
            int whole = *text != '\0' && *end == '\0';
            free(text);
            return whole;
        }
    default:
        return 0;
    }
}

void *CFDataCreate(void *allocator, const unsigned char *bytes, uint32_t length)
{
    (void)allocator;
    return cfs_data(bytes, length);
}

void *CFDataCreateWithBytesNoCopy(void *allocator, const unsigned char *bytes, uint32_t length, int32_t deallocator)
{
    /* Copied anyway: the managed array is not pinned after the call. */
    (void)deallocator;
    return CFDataCreate(allocator, bytes, length);
}

int32_t CFDataGetLength(const void *data)
{
    uint64_t length = 0;
    plist_t node = cfs_node(data);
    if (node == NULL || plist_get_node_type(node) != PLIST_DATA)
        return 0;
    plist_get_data_ptr(node, &length);
    return (int32_t)length;
}

const unsigned char *CFDataGetBytePtr(const void *data)
{
    return cfs_node(data) == NULL ? NULL : DATA_BYTES(data);
}

static void *parse_data(const void *data, int xml_only)
{
    uint64_t length = 0;
    plist_t node = cfs_node(data), parsed = NULL;
    const char *bytes;
    if (node == NULL || plist_get_node_type(node) != PLIST_DATA)
        return NULL;
    bytes = plist_get_data_ptr(node, &length);
    if (length == 0)
        return NULL;
    if (xml_only)
        plist_from_xml(bytes, (uint32_t)length, &parsed);
    else
        plist_from_memory(bytes, (uint32_t)length, &parsed);
    return cfs_wrap(parsed);
}

void *CFPropertyListCreateFromXMLData(void *allocator, const void *data, int32_t options, void *error)
{
    (void)allocator; (void)options; (void)error;
    return parse_data(data, 1);
}

void *CFPropertyListCreateWithData(void *allocator, const void *data, int32_t options, void *format, void *error)
{
    (void)allocator; (void)options; (void)format; (void)error;
    return parse_data(data, 0);
}

void *CFPropertyListCreateData(void *allocator, const void *list, int32_t format, int32_t options, void *error)
{
    char *bytes = NULL;
    uint32_t length = 0;
    void *data;
    (void)allocator; (void)options; (void)error;
    if (cfs_node(list) == NULL)
        return NULL;
    if (format == 200)
        plist_to_bin(cfs_node(list), &bytes, &length);
    else
        plist_to_xml(cfs_node(list), &bytes, &length);
    if (bytes == NULL)
        return NULL;
    data = cfs_data(bytes, length);
    free(bytes);
    return data;
}

void *CFPropertyListCreateXMLData(void *allocator, const void *list)
{
    return CFPropertyListCreateData(allocator, list, 100, 0, NULL);
}

void *CFDictionaryCreateMutable(int32_t allocator, int32_t capacity, const void *key_callbacks, const void *value_callbacks)
{
    (void)allocator; (void)capacity; (void)key_callbacks; (void)value_callbacks;
    return cfs_wrap(plist_new_dict());
}

void *CFDictionarySetValue(void *dictionary, const void *key, const void *value)
{
    char *name = cfs_cstring(key);
    plist_t node = cfs_node(dictionary);
    if (name != NULL && node != NULL && cfs_node(value) != NULL)
        plist_dict_set_item(node, name, plist_copy(cfs_node(value)));
    free(name);
    return NULL;
}

void *CFDictionaryCreate(void *allocator, const void **keys, const void **values, int32_t count, const void *key_callbacks, const void *value_callbacks)
{
    void *dictionary = CFDictionaryCreateMutable(0, 0, key_callbacks, value_callbacks);
    int32_t i;
    (void)allocator;
    for (i = 0; i < count; i++)
        CFDictionarySetValue(dictionary, keys[i], values[i]);
    return dictionary;
}

void *CFArrayCreate(void *allocator, const void **values, int32_t count, const void *callbacks)
{
    plist_t array = plist_new_array();
    int32_t i;
    (void)allocator; (void)callbacks;
    for (i = 0; i < count; i++)
        if (cfs_node(values[i]) != NULL)
            plist_array_append_item(array, plist_copy(cfs_node(values[i])));
    return cfs_wrap(array);
}
