/* Stands in for the four kernel32.dll calls that valrorel makes, which Mono does not have.
 * valrorel.exe.config maps kernel32.dll to this library on Mono. It serves no real pipe:
 * Mono's FileStream refuses a handle that Mono did not open. */
#include <stdint.h>
#include <unistd.h>

#define INVALID_HANDLE_VALUE ((intptr_t)-1)

/* A handle that is valid but stands for no file that Mono knows. */
intptr_t CreateNamedPipe(const void *name, unsigned openMode, unsigned pipeMode, unsigned maxInstances,
                         unsigned outBufferSize, unsigned inBufferSize, unsigned defaultTimeOut, void *securityAttributes)
{
    return INT32_MAX;
}

/* No client ever connects: waits until a signal wakes the thread, then reports no connection. */
int ConnectNamedPipe(intptr_t pipe, void *overlapped)
{
    pause();
    return 0;
}

/* There is no pipe to open. */
intptr_t CreateFile(const void *name, unsigned desiredAccess, unsigned shareMode, void *securityAttributes,
                    unsigned creationDisposition, unsigned flagsAndAttributes, intptr_t templateFile)
{
    return INVALID_HANDLE_VALUE;
}

/* Accepts the move, or the deletion at reboot, and does nothing. */
int MoveFileEx(const void *existingFileName, const void *newFileName, unsigned flags)
{
    return 1;
}
