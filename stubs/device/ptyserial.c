/*
 * Stand-in for a real serial port's modem lines (stubs/, not part of the program).
 * Preloaded into the program so that a pseudo-terminal can serve as its serial port: Mono's
 * SerialPort.Open sets the RTS and DTR lines, and a pseudo-terminal answers those ioctls with
 * ENOTTY. Where the terminal does not support them, they succeed here, and TIOCMGET reports no
 * line set. Every other ioctl, and every terminal that has modem lines, is left as it is.
 * Built by stubs/run: gcc -shared -fPIC -o ptyserial.so ptyserial.c -ldl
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
    va_list args;
    void *argument;
    int result;

    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);

    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)argument = 0;
        return 0;
    }
    return result;
}
