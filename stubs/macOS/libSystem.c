/* Stand-in for macOS's /usr/lib/libSystem.B.dylib: only _NSGetExecutablePath, which FordMacUpdateInstaller calls,
   with macOS's contract, reading this process's executable from /proc/self/exe. */
#include <limits.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

int _NSGetExecutablePath(char *buf, uint32_t *bufsize)
{
    char path[PATH_MAX];
    ssize_t length = readlink("/proc/self/exe", path, sizeof path);
    if (length < 0 || length == sizeof path)
        return -1;
    if ((uint32_t)length + 1 > *bufsize) {
        *bufsize = (uint32_t)length + 1;
        return -1;
    }
    memcpy(buf, path, length);
    buf[length] = 0;
    return 0;
}
