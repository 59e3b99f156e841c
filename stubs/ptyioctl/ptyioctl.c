/*
 * Stand-in for the modem control lines of a real serial port, for the GSM modem stand-in behind a
 * pseudo-terminal. Mono's SerialPort.Open reads and sets DTR/RTS with ioctls that a
 * pseudo-terminal refuses ("Inappropriate ioctl for device"). Loaded with LD_PRELOAD into the
 * program that opens the port, this wraps ioctl: only when the real call fails for TIOCMGET,
 * TIOCMSET, TIOCMBIS or TIOCMBIC does it report success (TIOCMGET yielding no lines set). Every
 * other call, and every call the device accepts, is left as it is. Not used with a real modem.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...) = 0;
    va_list ap;
    void *arg;
    int saved_errno = errno;
    int result;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = saved_errno;
        return 0;
    }
    return result;
}
