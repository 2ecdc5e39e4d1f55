/*
 * Stand-in for Apple's CoreFoundation (shared part): the object layout that the C# code of
 * IPhoneConnector and RestoreIPSW reads. Every object pointer handed to C# holds, at
 * byte 16, the length of its text form (at most 255) and, from byte 17, that text,
 * NUL-terminated; bytes 0..15 are this stand-in's own (a type tag and the value it wraps).
 * Values are libplist nodes, so property lists are read and written by libplist.
 */
#ifndef CFOBJECT_H
#define CFOBJECT_H

#include <stddef.h>
#include <stdint.h>
#include <plist/plist.h>

enum cfs_type { CFS_STRING = 1, CFS_NUMBER, CFS_BOOLEAN, CFS_DATA, CFS_DICTIONARY, CFS_ARRAY, CFS_OTHER };

typedef struct cfs_object {
    uint32_t type;
    uint32_t unused;
    plist_t node;          /* the wrapped value; for data its bytes are also kept below */
    /* byte 16: text length, byte 17...: text; data bytes follow the text */
} cfs_object;

/* Wraps node (ownership passes to the object); NULL for NULL. */
cfs_object *cfs_wrap(plist_t node);
/* The object's value (owned by the object). */
plist_t cfs_node(const void *object);
/* A new CF string / data object. */
cfs_object *cfs_string(const char *text);
cfs_object *cfs_data(const void *bytes, size_t length);
/* A newly allocated C string of a CF string object, NULL for anything else. */
char *cfs_cstring(const void *object);
/* The address of the pointer variable holding the false object. */
void **cfs_false_slot(void);
/* Counts the live device subscriptions that CFRunLoopRun waits on. */
void cfs_runloop_hold(int delta);

#endif
