/* Stand-in for Windows' advapi32.dll on Linux: the three calls that Btil.Interop.RegistryUtil
   imports, RegOpenKeyEx, RegQueryValueEx and RegCloseKey, over a text file named by the
   environment variable STUB_REGISTRY, one value a line:
   HKEY_LOCAL_MACHINE\<key path>\<value name>=<data>. Keys and value names compare without case,
   as in the registry. The imports are CharSet.Unicode, so names arrive as UTF-16 and the data
   goes back as UTF-16. .NET loads it as libadvapi32.dll.so from the program's own folder. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234
#define REG_SZ 1
#define KEY_WOW64_32KEY 0x200
#define HKEY_LOCAL_MACHINE 0x80000002u

/* Converts inBytes of in from one encoding to another; returns the bytes written to out. */
static size_t convert(const char *to, const char *from, const char *in, size_t inBytes, char *out, size_t outBytes)
{
    iconv_t cd = iconv_open(to, from);
    char *pin = (char *)in, *pout = out;
    size_t left = outBytes;
    iconv(cd, &pin, &inBytes, &pout, &left);
    iconv_close(cd);
    return outBytes - left;
}

/* Returns the null-terminated UTF-16 string s as UTF-8, in a buffer that the caller frees. */
static char *to_utf8(const uint16_t *s)
{
    size_t bytes = 0;
    while (s[bytes / 2])
        bytes += 2;
    char *out = calloc(bytes * 2 + 1, 1);
    convert("UTF-8", "UTF-16LE", (const char *)s, bytes, out, bytes * 2);
    return out;
}

/* Finds the line of the key, and of the value name unless name is NULL; copies its data into data
   (when not NULL) and returns 1, or returns 0 when there is none. The file is read at each call. */
static int find_line(const char *key, const char *name, char *data, size_t size)
{
    const char *path = getenv("STUB_REGISTRY");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[4096];
    int found = 0;
    while (file && !found && fgets(line, sizeof line, file))
    {
        char *equals = strchr(line, '='), *separator;
        if (!equals)
            continue;
        *equals = '\0';
        separator = strrchr(line, '\\');
        if (!separator)
            continue;
        *separator = '\0';
        if (strcasecmp(line, key) == 0 && (!name || strcasecmp(separator + 1, name) == 0))
        {
            found = 1;
            equals[1 + strcspn(equals + 1, "\r\n")] = '\0';
            if (data)
                snprintf(data, size, "%s", equals + 1);
        }
    }
    if (file)
        fclose(file);
    return found;
}

/* Opens HKEY_LOCAL_MACHINE\subKey; with KEY_WOW64_32KEY in sam, the 32-bit view, where SOFTWARE\X
   stands at SOFTWARE\Wow6432Node\X. The handle is the key's full path. */
int RegOpenKeyEx(uintptr_t root, const uint16_t *subKey, uint32_t options, int32_t sam, uintptr_t *result)
{
    char *sub = to_utf8(subKey), key[4096];
    if ((sam & KEY_WOW64_32KEY) && strncasecmp(sub, "SOFTWARE\\", 9) == 0)
        snprintf(key, sizeof key, "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\%s", sub + 9);
    else
        snprintf(key, sizeof key, "HKEY_LOCAL_MACHINE\\%s", sub);
    free(sub);
    if (root != HKEY_LOCAL_MACHINE || !find_line(key, NULL, NULL, 0))
        return ERROR_FILE_NOT_FOUND;
    *result = (uintptr_t)strdup(key);
    return 0;
}

/* Writes the value's data as a REG_SZ in UTF-16 with its terminator, and its size in bytes into
   cbData. */
int RegQueryValueEx(uintptr_t key, const uint16_t *valueName, int32_t reserved, uint32_t *type, uint16_t *data, int32_t *cbData)
{
    char *name = to_utf8(valueName), value[4096];
    uint16_t wide[4097];
    int found = find_line((const char *)key, name, value, sizeof value);
    free(name);
    if (!found)
        return ERROR_FILE_NOT_FOUND;
    size_t bytes = convert("UTF-16LE", "UTF-8", value, strlen(value), (char *)wide, sizeof wide - 2);
    wide[bytes / 2] = 0;
    bytes += 2;
    *type = REG_SZ;
    if ((int32_t)bytes > *cbData)
    {
        *cbData = (int32_t)bytes;
        return ERROR_MORE_DATA;
    }
    memcpy(data, wide, bytes);
    *cbData = (int32_t)bytes;
    return 0;
}

/* Frees the handle that RegOpenKeyEx made. */
int RegCloseKey(uintptr_t key)
{
    free((char *)key);
    return 0;
}
