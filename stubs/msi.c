/*
 * Stand-in for Windows' msi.dll off Windows, with the nine functions that src/Verify.cs calls. The
 * work is handed on to Debian's libmsi (msitools): the database is opened read-only and the query
 * runs unchanged. Handles are small integers that map to libmsi's objects, strings cross as UTF-16,
 * and the results are Windows Installer's error codes.
 */
#include <libmsi.h>
#include <stdint.h>
#include <string.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_BAD_QUERY_SYNTAX 1615
#define ERROR_INSTALL_PACKAGE_INVALID 1620
#define ERROR_FUNCTION_FAILED 1627

static GObject *objects[256];

/* Takes over the object and returns its handle, or 0 when it is missing or no handle is free. */
static uint32_t store(gpointer object)
{
    for (uint32_t index = 0; object && index < G_N_ELEMENTS(objects); index++) {
        if (!objects[index]) {
            objects[index] = object;
            return index + 1;
        }
    }
    if (object) {
        g_object_unref(object);
    }
    return 0;
}

static gpointer find(uintptr_t handle, GType type)
{
    GObject *object = handle && handle <= G_N_ELEMENTS(objects) ? objects[handle - 1] : NULL;
    return object && G_TYPE_CHECK_INSTANCE_TYPE(object, type) ? object : NULL;
}

uint32_t MsiOpenDatabaseW(const gunichar2 *databasePath, const void *persist, uintptr_t *database)
{
    gchar *path = g_utf16_to_utf8(databasePath, -1, NULL, NULL, NULL);
    *database = store(path ? libmsi_database_new(path, LIBMSI_DB_FLAGS_READONLY, NULL, NULL) : NULL);
    g_free(path);
    return *database ? 0 : ERROR_INSTALL_PACKAGE_INVALID;
}

uint32_t MsiDatabaseOpenViewW(uintptr_t database, const gunichar2 *query, uintptr_t *view)
{
    LibmsiDatabase *opened = find(database, LIBMSI_TYPE_DATABASE);
    gchar *sql = g_utf16_to_utf8(query, -1, NULL, NULL, NULL);
    *view = opened && sql ? store(libmsi_query_new(opened, sql, NULL)) : 0;
    g_free(sql);
    return !opened ? ERROR_INVALID_HANDLE : *view ? 0 : ERROR_BAD_QUERY_SYNTAX;
}

uint32_t MsiCreateRecord(uint32_t paramCount)
{
    return store(libmsi_record_new(paramCount));
}

uint32_t MsiRecordSetStringW(uintptr_t record, uint32_t field, const gunichar2 *value)
{
    LibmsiRecord *found = find(record, LIBMSI_TYPE_RECORD);
    gchar *text = g_utf16_to_utf8(value, -1, NULL, NULL, NULL);
    gboolean set = found && text && libmsi_record_set_string(found, field, text);
    g_free(text);
    return !found ? ERROR_INVALID_HANDLE : set ? 0 : ERROR_FUNCTION_FAILED;
}

uint32_t MsiViewExecute(uintptr_t view, uintptr_t record)
{
    LibmsiQuery *query = find(view, LIBMSI_TYPE_QUERY);
    return !query ? ERROR_INVALID_HANDLE : libmsi_query_execute(query, find(record, LIBMSI_TYPE_RECORD), NULL) ? 0 : ERROR_FUNCTION_FAILED;
}

uint32_t MsiViewFetch(uintptr_t view, uintptr_t *record)
{
    LibmsiQuery *query = find(view, LIBMSI_TYPE_QUERY);
    GError *error = NULL;
    *record = query ? store(libmsi_query_fetch(query, &error)) : 0;
    uint32_t result = !query ? ERROR_INVALID_HANDLE : *record ? 0 : error ? ERROR_FUNCTION_FAILED : ERROR_NO_MORE_ITEMS;
    g_clear_error(&error);
    return result;
}

uint32_t MsiRecordGetStringW(uintptr_t record, uint32_t field, gunichar2 *value, uint32_t *length)
{
    LibmsiRecord *found = find(record, LIBMSI_TYPE_RECORD);
    gchar *text = found ? libmsi_record_get_string(found, field) : NULL;
    glong count = 0;
    gunichar2 *converted = g_utf8_to_utf16(text ? text : "", -1, NULL, &count, NULL);
    uint32_t result = !found ? ERROR_INVALID_HANDLE : count < *length ? 0 : ERROR_MORE_DATA;
    if (!result) {
        memcpy(value, converted, (count + 1) * sizeof(gunichar2));
    }
    *length = count;
    g_free(converted);
    g_free(text);
    return result;
}

uint32_t MsiViewClose(uintptr_t view)
{
    LibmsiQuery *query = find(view, LIBMSI_TYPE_QUERY);
    return !query ? ERROR_INVALID_HANDLE : libmsi_query_close(query, NULL) ? 0 : ERROR_FUNCTION_FAILED;
}

uint32_t MsiCloseHandle(uintptr_t handle)
{
    GObject *object = find(handle, G_TYPE_OBJECT);
    if (!object) {
        return ERROR_INVALID_HANDLE;
    }
    objects[handle - 1] = NULL;
    g_object_unref(object);
    return 0;
}
