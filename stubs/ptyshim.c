/*
 * Stand-in for the USB to RS485 adapter's modem lines, preloaded (LD_PRELOAD) into mono by
 * stubs/board. Mono's SerialPort.Open sets DTR and RTS with TIOCMGET/TIOCMSET, which a
 * pseudo-terminal refuses with ENOTTY. On a pty these four requests succeed here (TIOCMGET
 * reports no lines set); every other ioctl, and every ioctl on anything else, passes through.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    struct stat st;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    if ((request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
        && fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143)
    {
        if (request == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return real(fd, request, arg);
}
