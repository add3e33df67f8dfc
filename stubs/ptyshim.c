/* Part of the drawer controller stand-in, not of FindCD. Mono's SerialPort reads the modem lines
 * (ioctl TIOCMGET) when it opens a port, and a pseudo-terminal answers that with ENOTTY. Loaded
 * with LD_PRELOAD into the process that opens the port, this answers that one call on a terminal
 * with no lines raised and passes every other call through. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, request, arg);
    if (r == -1 && errno == ENOTTY && request == TIOCMGET && isatty(fd)) {
        *(int *)arg = 0;
        return 0;
    }
    return r;
}
