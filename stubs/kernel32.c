/* Stand-in for the three Windows kernel32 calls that src/Program.cs imports (OpenProcess,
   QueryFullProcessImageName, CloseHandle), for running under Mono on Linux. Mono maps kernel32.dll to
   its own process, so loading this library through LD_PRELOAD lets it find them. A process handle is
   the process id, and a process's image name is the target of /proc/<id>/exe.
   Build: gcc -shared -fPIC -o stubs/libkernel32.so stubs/kernel32.c */
#include <stdio.h>
#include <unistd.h>

void *OpenProcess(unsigned int desiredAccess, int inheritHandle, int processId)
{
    char path[32];
    snprintf(path, sizeof path, "/proc/%d", processId);
    return processId > 0 && access(path, F_OK) == 0 ? (void *)(long)processId : NULL;
}

int QueryFullProcessImageName(void *process, int flags, char *exeName, int *size)
{
    char path[32];
    snprintf(path, sizeof path, "/proc/%ld/exe", (long)process);
    ssize_t length = readlink(path, exeName, *size - 1);
    if (length < 0) {
        return 0;
    }
    exeName[length] = '\0';
    *size = (int)length;
    return 1;
}

int CloseHandle(void *handle)
{
    return 1;
}
