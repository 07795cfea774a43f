/*
 * Help for the transceiver stand-in (stubs/radio.py), built as an LD_PRELOAD library.
 * Mono's SerialPort sets DTR/RTS with the TIOCMGET/TIOCMSET ioctls, which a Linux
 * pseudo-terminal answers with ENOTTY. Where it does, the call succeeds here instead
 * (TIOCMGET reading 0), so that Mono's own SerialPort opens the stand-in unchanged.
 * Nothing else is intercepted.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int rc;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return rc;
}
