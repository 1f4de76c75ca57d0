/*
 * Stand-in for the kernel32.dll entry points the suite calls, for Mono off Windows
 * (mapped by the dllmap lines of BackupRestore.exe.config, PPPmigrate.exe.config and
 * DalneLinUtilities.dll.config).  Built as libkernel32.so by build.sh.
 *   SetErrorMode  - keeps the process's error mode and returns the previous one.
 *   CreateProcess - starts lpApplicationName with the arguments of lpCommandLine (whose first
 *                   token names the program itself) and fills in the process id.
 *   CloseHandle   - the handles CreateProcess hands out are null here: nothing to release.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static int error_mode = 0;

int SetErrorMode(int mode)
{
    int previous = error_mode;
    error_mode = mode;
    return previous;
}

typedef struct {
    void *hProcess;
    void *hThread;
    uint32_t dwProcessId;
    uint32_t dwThreadId;
} PROCESS_INFORMATION;

/* Split a Windows command line into arguments; double quotes group words. */
static char **split_command_line(const char *line, int *count)
{
    size_t len = line ? strlen(line) : 0;
    char **argv = calloc(len / 2 + 2, sizeof(char *));
    char *buffer = malloc(len + 1);
    char *out = buffer;
    const char *p = line;
    int n = 0;
    while (p && *p) {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        argv[n++] = out;
        int quoted = 0;
        while (*p && (quoted || (*p != ' ' && *p != '\t'))) {
            if (*p == '"') quoted = !quoted;
            else *out++ = *p;
            p++;
        }
        *out++ = '\0';
    }
    argv[n] = NULL;
    *count = n;
    return argv;
}

int CreateProcess(const char *lpApplicationName, const char *lpCommandLine,
                  void *lpProcessAttributes, void *lpThreadAttributes, int bInheritHandles,
                  uint32_t dwCreationFlags, void *lpEnvironment, const char *lpCurrentDirectory,
                  void *lpStartupInfo, PROCESS_INFORMATION *lpProcessInformation)
{
    int count;
    char **args = split_command_line(lpCommandLine, &count);
    const char *program = lpApplicationName ? lpApplicationName : (count > 0 ? args[0] : NULL);
    if (program == NULL) {
        return 0;
    }
    if (count == 0) {
        args[count++] = (char *)program;
        args[count] = NULL;
    }

    /* A pipe closed on exec tells the parent whether the program started. */
    int report[2];
    if (pipe(report) != 0) {
        return 0;
    }
    fcntl(report[1], F_SETFD, FD_CLOEXEC);
    pid_t pid = fork();
    if (pid < 0) {
        return 0;
    }
    if (pid == 0) {
        close(report[0]);
        if (lpCurrentDirectory != NULL) {
            if (chdir(lpCurrentDirectory) != 0) _exit(127);
        }
        args[0] = (char *)program;
        execv(program, args);
        int failure = errno;
        if (write(report[1], &failure, sizeof failure) < 0) _exit(127);
        _exit(127);
    }
    close(report[1]);
    int failure = 0;
    ssize_t got = read(report[0], &failure, sizeof failure);
    close(report[0]);
    if (got > 0) {
        return 0;
    }
    if (lpProcessInformation != NULL) {
        memset(lpProcessInformation, 0, sizeof *lpProcessInformation);
        lpProcessInformation->dwProcessId = (uint32_t)pid;
    }
    return 1;
}

int CloseHandle(void *hObject)
{
    (void)hObject;
    return 1;
}
