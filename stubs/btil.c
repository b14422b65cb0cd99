/* Stand-in for the BTIL host DLLs (BrewMPBTILExtension.dll and BrewMPSYSTEMExtension.dll, and the
   legacy BTILExtension.dll, SYSTEMExtension.dll and TxnLayer.dll) and for the phones they talk to.
   It is built once and installed under each of those names. The phones connected are the lines of
   the text file named by the environment variable STUB_DEVICES, <target id>|<IMEI>|<MEID>, where
   either number may be empty; a phone's handle is its line's number, from 1. The file is read at
   each call. The calls that return a status return 0 for success. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static int btilInitialized, systemInitialized;

/* Finds the phone whose line has the number handle or, when handle is 0, the target id; splits the
   line into fields and returns its number, or returns 0 when there is none. */
static uint32_t find_phone(uint32_t handle, const char *targetId, char fields[3][256])
{
    const char *path = getenv("STUB_DEVICES");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[1024];
    uint32_t number = 0, found = 0;
    while (file && !found && fgets(line, sizeof line, file))
    {
        char *field = line;
        number++;
        line[strcspn(line, "\r\n")] = '\0';
        for (int i = 0; i < 3; i++)
        {
            size_t length = strcspn(field, "|");
            snprintf(fields[i], 256, "%.*s", (int)length, field);
            field += length + (field[length] == '|');
        }
        if (handle ? number == handle : targetId && strcmp(fields[0], targetId) == 0)
            found = number;
    }
    if (file)
        fclose(file);
    return found;
}

uint16_t BTIL_Initialize(void)
{
    btilInitialized = 1;
    return 0;
}

uint16_t BTIL_Terminate(void)
{
    btilInitialized = 0;
    return 0;
}

/* Leaves the handle as it was when no phone has the target id. */
uint16_t BTIL_InitDevice(const char *targetId, uint32_t *handle)
{
    char fields[3][256];
    uint32_t number = btilInitialized ? find_phone(0, targetId, fields) : 0;
    if (!number)
        return 1;
    *handle = number;
    return 0;
}

uint16_t BTIL_ReleaseDevice(uint32_t handle)
{
    char fields[3][256];
    return find_phone(handle, NULL, fields) ? 0 : 1;
}

uint16_t SYSTEM_Initialize(void)
{
    systemInitialized = 1;
    return 0;
}

void SYSTEM_Terminate(void)
{
    systemInitialized = 0;
}

/* Writes the field of the phone with the handle, null-terminated, into the caller's 20 bytes. */
static uint16_t get_number(uint32_t handle, int field, char *number)
{
    char fields[3][256];
    if (!systemInitialized || !find_phone(handle, NULL, fields) || !fields[field][0])
        return 1;
    snprintf(number, 20, "%s", fields[field]);
    return 0;
}

uint16_t SYSTEM_GetIMEI(uint32_t handle, char *imei)
{
    return get_number(handle, 1, imei);
}

uint16_t SYSTEM_GetMEID(uint32_t handle, char *meid)
{
    return get_number(handle, 2, meid);
}
