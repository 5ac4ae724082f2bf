/*
 * Stand-in for a real serial adapter's modem lines, preloaded (LD_PRELOAD) into the program,
 * the tests and the device stand-in. The serial line here is a socat pseudo-terminal pair, and
 * Mono's SerialPort sets RTS through the modem-line ioctls, which a pty refuses with ENOTTY.
 * On an fd that refused them that way, TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC answer success
 * with no lines set (TIOCMGET writes 0). Every other call passes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int ret;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    ret = real_ioctl(fd, request, arg);
    if (ret == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET
            || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return ret;
}
