/*
 * Stand-in for naadmin.dll, the Network Agent's admin library (PPPmigrate's NetAgentMigrate),
 * built as libnaadmin.so beside PPPmigrate.exe by build.sh.  The agent's data files live in the
 * folder that the environment variable NAADMIN_DATA names.
 *   BackupData(folder)  - copies those files into folder;
 *   RestoreData(folder) - copies the files of folder back into the agent's data folder.
 * Paths arrive as UTF-16 (LPWStr).  0 = success, non-zero when a folder can't be read or written.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        }
        if (c < 0x80) { *p++ = (char)c; }
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = '\0';
    return out;
}

static int copy_file(const char *from, const char *to)
{
    FILE *in = fopen(from, "rb");
    if (!in) return 1;
    FILE *out = fopen(to, "wb");
    if (!out) { fclose(in); return 1; }
    char buffer[8192];
    size_t got;
    int result = 0;
    while ((got = fread(buffer, 1, sizeof buffer, in)) > 0) {
        if (fwrite(buffer, 1, got, out) != got) { result = 1; break; }
    }
    fclose(in);
    if (fclose(out) != 0) result = 1;
    return result;
}

/* Copy the regular files of one folder into another. */
static int copy_folder(const char *from, const char *to)
{
    if (from == NULL || to == NULL) return 1;
    DIR *dir = opendir(from);
    if (!dir) return 1;
    int result = 0;
    struct dirent *entry;
    while ((entry = readdir(dir)) != NULL) {
        char source[4096], dest[4096];
        struct stat st;
        snprintf(source, sizeof source, "%s/%s", from, entry->d_name);
        if (stat(source, &st) != 0 || !S_ISREG(st.st_mode)) continue;
        snprintf(dest, sizeof dest, "%s/%s", to, entry->d_name);
        result |= copy_file(source, dest);
    }
    closedir(dir);
    return result;
}

int BackupData(const uint16_t *backupLocation)
{
    char *folder = utf16_to_utf8(backupLocation);
    int result = copy_folder(getenv("NAADMIN_DATA"), folder);
    free(folder);
    return result;
}

int RestoreData(const uint16_t *restoreLocation)
{
    char *folder = utf16_to_utf8(restoreLocation);
    int result = copy_folder(folder, getenv("NAADMIN_DATA"));
    free(folder);
    return result;
}
