/* Stand-in for the Windows host on Linux, not Windows itself: the ntdll, kernel32, psapi and setupapi
   calls that src/Checks.cs imports, with the signatures as marshalled there, answered from the stand-in
   machine: the text file named by STANDIN_MACHINE, read again at every call (none: an empty machine).
   stubs/Windows.targets compiles it into ntdll.dll.so, kernel32.dll.so, psapi.dll.so and setupapi.dll.so. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef uint16_t WCHAR;

typedef struct
{
    uint32_t size;
    uint8_t class_guid[16];
    uint32_t dev_inst;
    intptr_t reserved;
} DevInfoData;

/* The text after "word " on the n-th (from 0) line of the machine that starts with it. */
static int machine_line(const char *word, uint32_t n, char *out, size_t size)
{
    const char *path = getenv("STANDIN_MACHINE");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[1024];
    size_t length = strlen(word);
    int found = 0;
    while (file && !found && fgets(line, sizeof line, file))
    {
        if (strncmp(line, word, length) == 0 && line[length] == ' ' && n-- == 0)
        {
            line[strcspn(line, "\r\n")] = 0;
            snprintf(out, size, "%s", line + length + 1);
            found = 1;
        }
    }
    if (file)
        fclose(file);
    return found;
}

/* Copies text into a UTF-16 buffer of size characters; returns the characters written. */
static uint32_t copy_wide(const char *text, WCHAR *out, uint32_t size)
{
    uint32_t i = 0;
    for (; text[i] && i + 1 < size; i++)
        out[i] = (unsigned char)text[i];
    if (size)
        out[i] = 0;
    return i;
}

int NtQuerySystemInformation(int info_class, uint32_t *info, int length, int *return_length)
{
    char options[64];
    if (info_class != 103 || length < 8 || !machine_line("codeintegrity", 0, options, sizeof options))
        return (int)0xC0000002; /* STATUS_NOT_IMPLEMENTED */
    info[1] = (uint32_t)strtoul(options, NULL, 0);
    *return_length = 8;
    return 0;
}

BOOL IsProcessorFeaturePresent(int feature)
{
    char line[64];
    for (uint32_t i = 0; machine_line("processorfeature", i, line, sizeof line); i++)
        if (atoi(line) == feature)
            return 1;
    return 0;
}

/* A debugger on Linux: this process is traced (strace, gdb). */
static BOOL traced(void)
{
    FILE *file = fopen("/proc/self/status", "r");
    char line[256];
    int tracer = 0;
    while (file && fgets(line, sizeof line, file) && sscanf(line, "TracerPid: %d", &tracer) != 1)
        ;
    if (file)
        fclose(file);
    return tracer != 0;
}

BOOL IsDebuggerPresent(void) { return traced(); }

BOOL CheckRemoteDebuggerPresent(intptr_t process, BOOL *present)
{
    *present = traced();
    return 1;
}

/* One loaded driver a "driver" line; its image base is the line's number from 1. */
BOOL EnumDeviceDrivers(intptr_t *bases, uint32_t size, uint32_t *needed)
{
    char line[1024];
    uint32_t count = 0;
    for (; machine_line("driver", count, line, sizeof line); count++)
        if ((count + 1) * sizeof(intptr_t) <= size)
            bases[count] = count + 1;
    *needed = count * sizeof(intptr_t);
    return 1;
}

uint32_t GetDeviceDriverFileNameW(intptr_t image_base, WCHAR *name, uint32_t size)
{
    char line[1024];
    return image_base > 0 && machine_line("driver", image_base - 1, line, sizeof line)
        ? copy_wide(line, name, size) : 0;
}

uint32_t GetDeviceDriverBaseNameW(intptr_t image_base, WCHAR *name, uint32_t size)
{
    char line[1024];
    if (image_base <= 0 || !machine_line("driver", image_base - 1, line, sizeof line))
        return 0;
    char *base = line + strlen(line);
    while (base > line && base[-1] != '\\' && base[-1] != '/')
        base--;
    return copy_wide(base, name, size);
}

/* One present device a "device" line: its hardware id, a space, its description. */
intptr_t SetupDiGetClassDevsW(intptr_t class_guid, const WCHAR *enumerator, intptr_t parent, uint32_t flags)
{
    return 1;
}

BOOL SetupDiEnumDeviceInfo(intptr_t set, uint32_t index, DevInfoData *data)
{
    char line[1024];
    if (!machine_line("device", index, line, sizeof line))
        return 0;
    data->dev_inst = index;
    return 1;
}

BOOL SetupDiGetDeviceRegistryPropertyW(intptr_t set, DevInfoData *data, uint32_t property, uint32_t *type,
    uint8_t *buffer, uint32_t size, uint32_t *required)
{
    char line[1024];
    *required = 0;
    if (property > 1 || !machine_line("device", data->dev_inst, line, sizeof line))
        return 0;
    char *description = line + strcspn(line, " ");
    if (*description)
        *description++ = 0;
    const char *value = property == 1 ? line : description;
    uint32_t characters = strlen(value) + (property == 1 ? 2 : 1); /* REG_MULTI_SZ ends with two NULs */
    *type = property == 1 ? 7 : 1;
    *required = characters * sizeof(WCHAR);
    if (!buffer || size < *required)
        return 0;
    memset(buffer, 0, *required);
    copy_wide(value, (WCHAR *)buffer, characters);
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(intptr_t set) { return 1; }
