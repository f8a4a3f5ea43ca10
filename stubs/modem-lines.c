/* Stand-in for the modem lines of a serial device: a pseudo-terminal has none, so .NET's
 * SerialPort fails to open it with "Inappropriate ioctl for device". Preloaded with LD_PRELOAD,
 * this wraps ioctl: where TIOCMGET or TIOCMSET fails with ENOTTY, TIOCMGET answers no lines
 * raised and TIOCMSET succeeds. Every other call, and every other result, passes through. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
    {
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    }
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET)
        {
            *(int *)arg = 0;
        }
        return 0;
    }
    return result;
}
