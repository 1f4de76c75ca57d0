/*
 * Stand-in for NTSystem.dll (com.obrefen.security.win.NTSystem), built as libNTSystem.so beside
 * XSecurity.dll by build.sh.  It answers from this machine's own user database:
 *   getName      - the workspace's user: the process's user until logon
 *   getDomain    - this machine's host name
 *   getUserSID   - S-1-22-1-<uid> (the Unix-user SID form)
 *   enumerateGroupNames / enumerateGroupIDs - that user's groups (IDs as S-1-22-2-<gid>),
 *                  each handed to the callback as a UTF-16 string
 *   logon        - switches the workspace to the named user when that user exists here and
 *                  returns 0, else non-zero (a plain sign-in stand-in: no password check)
 *   logoff       - back to the process's user
 * Strings come in and go out as UTF-8 (CharSet.Auto under Mono); *bufLen holds the buffer's size
 * on entry and the string's length in characters on return.
 */
#include <grp.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    uid_t uid;
} Workspace;

typedef void (*StringCallback)(const uint16_t *str, int strsRemaining, void *context);

void *createWorkspace(void)
{
    Workspace *ws = malloc(sizeof *ws);
    ws->uid = geteuid();
    return ws;
}

void deleteWorkspace(void *ws)
{
    free(ws);
}

static size_t utf8_length(const char *s)
{
    size_t n = 0;
    for (; *s; s++) {
        if ((*s & 0xC0) != 0x80) n++;
    }
    return n;
}

/* Copy s into the caller's buffer; *bufLen: its size in, the length in characters out. */
static void give_string(const char *s, char *buffer, uint64_t *bufLen)
{
    size_t size = (size_t)*bufLen;
    if (size == 0) return;
    strncpy(buffer, s, size - 1);
    buffer[size - 1] = '\0';
    *bufLen = utf8_length(buffer);
}

void getName(Workspace *ws, char *buffer, uint64_t *bufLen)
{
    struct passwd *pw = getpwuid(ws->uid);
    give_string(pw ? pw->pw_name : "", buffer, bufLen);
}

void getDomain(Workspace *ws, char *buffer, uint64_t *bufLen)
{
    char host[256] = "";
    gethostname(host, sizeof host - 1);
    give_string(host, buffer, bufLen);
}

void getUserSID(Workspace *ws, char *buffer, uint64_t *bufLen)
{
    char sid[64];
    snprintf(sid, sizeof sid, "S-1-22-1-%u", (unsigned)ws->uid);
    give_string(sid, buffer, bufLen);
}

static uint16_t *to_utf16(const char *s)
{
    size_t n = strlen(s);
    uint16_t *out = malloc((n + 1) * sizeof(uint16_t)), *p = out;
    const unsigned char *u = (const unsigned char *)s;
    while (*u) {
        uint32_t c;
        if (*u < 0x80) { c = *u++; }
        else if ((*u & 0xE0) == 0xC0 && u[1]) { c = ((*u & 0x1F) << 6) | (u[1] & 0x3F); u += 2; }
        else if ((*u & 0xF0) == 0xE0 && u[1] && u[2]) { c = ((*u & 0x0F) << 12) | ((u[1] & 0x3F) << 6) | (u[2] & 0x3F); u += 3; }
        else if (u[1] && u[2] && u[3]) { c = ((*u & 0x07) << 18) | ((u[1] & 0x3F) << 12) | ((u[2] & 0x3F) << 6) | (u[3] & 0x3F); u += 4; }
        else break;
        if (c >= 0x10000) {
            c -= 0x10000;
            *p++ = (uint16_t)(0xD800 + (c >> 10));
            *p++ = (uint16_t)(0xDC00 + (c & 0x3FF));
        } else {
            *p++ = (uint16_t)c;
        }
    }
    *p = 0;
    return out;
}

/* The workspace user's groups: count returned, ids in *groups (to be freed). */
static int user_groups(Workspace *ws, gid_t **groups)
{
    struct passwd *pw = getpwuid(ws->uid);
    if (pw == NULL) {
        *groups = NULL;
        return 0;
    }
    int count = 32;
    *groups = malloc(count * sizeof(gid_t));
    if (getgrouplist(pw->pw_name, pw->pw_gid, *groups, &count) < 0) {
        *groups = realloc(*groups, count * sizeof(gid_t));
        getgrouplist(pw->pw_name, pw->pw_gid, *groups, &count);
    }
    return count;
}

static void enumerate(Workspace *ws, int names, StringCallback callback, void *context)
{
    gid_t *groups;
    int count = user_groups(ws, &groups);
    for (int i = 0; i < count; i++) {
        char text[512];
        if (names) {
            struct group *gr = getgrgid(groups[i]);
            if (gr == NULL) continue;
            snprintf(text, sizeof text, "%s", gr->gr_name);
        } else {
            snprintf(text, sizeof text, "S-1-22-2-%u", (unsigned)groups[i]);
        }
        uint16_t *wide = to_utf16(text);
        callback(wide, count - i - 1, context);
        free(wide);
    }
    free(groups);
}

void enumerateGroupNames(Workspace *ws, StringCallback callback, void *context)
{
    enumerate(ws, 1, callback, context);
}

void enumerateGroupIDs(Workspace *ws, StringCallback callback, void *context)
{
    enumerate(ws, 0, callback, context);
}

int logon(Workspace *ws, const char *name, const char *domain, const char *password)
{
    struct passwd *pw = (name != NULL) ? getpwnam(name) : NULL;
    if (pw == NULL) {
        return 1;
    }
    ws->uid = pw->pw_uid;
    return 0;
}

void logoff(Workspace *ws)
{
    ws->uid = geteuid();
}
