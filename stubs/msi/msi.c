/* Stand-in for Windows Installer's msi.dll, the host that this machine lacks: just what
   Session.Log calls. It keeps message records and writes each message that an action sends
   as one line to standard output, where the installer would write it to its log.
   Handle 1 stands for the install session; records get the handles after it. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define IDOK 1

typedef struct
{
    unsigned int count;
    char **fields;
} Record;

static Record **records;
static int slots;

static Record *FindRecord(int handle)
{
    return handle >= 2 && handle - 2 < slots ? records[handle - 2] : NULL;
}

static char *ToUtf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length] != 0)
    {
        length++;
    }
    size_t inLeft = length * 2;
    size_t outLeft = length * 3 + 1;
    char *in = (char *)text;
    char *result = calloc(outLeft, 1);
    char *out = result;
    iconv_t converter = iconv_open("UTF-8", "UTF-16LE");
    iconv(converter, &in, &inLeft, &out, &outLeft);
    iconv_close(converter);
    return result;
}

int MsiCreateRecord(unsigned int count)
{
    int slot = 0;
    while (slot < slots && records[slot] != NULL)
    {
        slot++;
    }
    if (slot == slots)
    {
        records = realloc(records, ++slots * sizeof(Record *));
    }
    records[slot] = malloc(sizeof(Record));
    records[slot]->count = count;
    records[slot]->fields = calloc(count + 1, sizeof(char *));
    return slot + 2;
}

unsigned int MsiRecordGetFieldCount(int handle)
{
    Record *record = FindRecord(handle);
    return record != NULL ? record->count : (unsigned int)-1;
}

unsigned int MsiRecordSetStringW(int handle, unsigned int field, const uint16_t *value)
{
    Record *record = FindRecord(handle);
    if (record == NULL)
    {
        return ERROR_INVALID_HANDLE;
    }
    if (field > record->count)
    {
        return ERROR_INVALID_PARAMETER;
    }
    free(record->fields[field]);
    record->fields[field] = value != NULL ? ToUtf8(value) : NULL;
    return ERROR_SUCCESS;
}

int MsiProcessMessage(int install, unsigned int type, int handle)
{
    Record *record = FindRecord(handle);
    if (install != 1 || record == NULL)
    {
        return -1;
    }
    printf("%s\n", record->fields[0] != NULL ? record->fields[0] : "");
    fflush(stdout);
    return IDOK;
}

unsigned int MsiCloseHandle(int handle)
{
    if (handle == 0 || handle == 1)
    {
        return ERROR_SUCCESS;
    }
    Record *record = FindRecord(handle);
    if (record == NULL)
    {
        return ERROR_INVALID_HANDLE;
    }
    for (unsigned int i = 0; i <= record->count; i++)
    {
        free(record->fields[i]);
    }
    free(record->fields);
    free(record);
    records[handle - 2] = NULL;
    return ERROR_SUCCESS;
}
