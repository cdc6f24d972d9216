/*
 * Stand-in for the modem-control lines (DTR, RTS, CTS, ...) of a real serial port, for the
 * pseudo-terminals the tests use as a serial link. A pseudo-terminal has none, so the ioctls
 * that read or set them fail with ENOTTY, and SerialPort.Open with DtrEnable fails with
 * "Inappropriate ioctl for device". Loaded with LD_PRELOAD, this ioctl answers success where
 * the real one fails with ENOTTY for TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC (TIOCMGET: no
 * lines set), and passes everything else through.
 *
 * Build: gcc -shared -fPIC -o ptymodem.so ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, ...);
    va_list args;
    void *argument;

    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);

    if (realIoctl == NULL)
    {
        realIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    }

    int result = realIoctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
        {
            *(int *)argument = 0;
        }
        return 0;
    }
    return result;
}
