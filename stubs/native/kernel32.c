/* Stand-in for the one member of Windows' kernel32 that the service calls,
   GetPrivateProfileString: it reads key=value under [section] of the ini file at path, a
   backslash read as a slash, and copies at most size-1 characters and the NUL into the buffer. */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *text)
{
    char *end = text + strlen(text);
    while (end > text && isspace((unsigned char)end[-1]))
        *--end = 0;
    while (isspace((unsigned char)*text))
        text++;
    return text;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *path)
{
    char file[4096], line[1024];
    int in_section = 0, found = 0;
    snprintf(file, sizeof file, "%s", path);
    for (char *c = file; *c; c++)
        if (*c == '\\')
            *c = '/';
    snprintf(ret, size, "%s", def);
    FILE *ini = fopen(file, "r");
    if (!ini)
        return strlen(ret);
    while (!found && fgets(line, sizeof line, ini))
    {
        char *text = trim(line), *equals = strchr(text, '=');
        if (*text == '[')
        {
            char *close = strchr(text, ']');
            if (close)
                *close = 0;
            in_section = strcasecmp(trim(text + 1), section) == 0;
        }
        else if (in_section && equals)
        {
            *equals = 0;
            if ((found = strcasecmp(trim(text), key) == 0))
                snprintf(ret, size, "%s", trim(equals + 1));
        }
    }
    fclose(ini);
    return strlen(ret);
}
