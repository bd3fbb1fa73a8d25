/* Stand-in for the two kernel32.dll calls that LormeRex makes, for Mono off Windows: built into
   libkernel32.so beside the executable and reached through the dllmap in App.config. Strings are
   UTF-8, as Mono marshals them there. */
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *trim(char *text)
{
    char *end;
    while (isspace((unsigned char)*text)) text++;
    end = text + strlen(text);
    while (end > text && isspace((unsigned char)end[-1])) *--end = '\0';
    return text;
}

static unsigned int copy(char *target, unsigned int size, const char *text)
{
    size_t length = strlen(text);
    if (size == 0) return 0;
    if (length >= size) length = size - 1;
    memcpy(target, text, length);
    target[length] = '\0';
    return (unsigned int)length;
}

/* Reads key of section from the INI file at path; the default when the file, section or key is
   missing. Returns the number of characters copied. */
unsigned int GetPrivateProfileString(const char *section, const char *key, const char *fallback,
                                     char *result, unsigned int size, const char *path)
{
    char line[4096];
    int inSection = 0;
    FILE *file = fopen(path, "r");
    if (file != NULL)
    {
        while (fgets(line, sizeof line, file) != NULL)
        {
            char *text = trim(line);
            char *equals;
            if (*text == '[')
            {
                char *close = strchr(text, ']');
                if (close != NULL) *close = '\0';
                inSection = strcasecmp(trim(text + 1), section) == 0;
            }
            else if (inSection && (equals = strchr(text, '=')) != NULL)
            {
                *equals = '\0';
                if (strcasecmp(trim(text), key) == 0)
                {
                    fclose(file);
                    return copy(result, size, trim(equals + 1));
                }
            }
        }
        fclose(file);
    }
    return copy(result, size, fallback != NULL ? fallback : "");
}

/* A file system without 8.3 names: the short path is the path itself. Returns its length, or the
   size needed when the buffer is too small. */
unsigned int GetShortPathName(const char *longPath, char *shortPath, unsigned int size)
{
    size_t length = strlen(longPath);
    if (length >= size) return (unsigned int)length + 1;
    memcpy(shortPath, longPath, length + 1);
    return (unsigned int)length;
}
