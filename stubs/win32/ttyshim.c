/* Stand-in for a real serial port's modem lines (LD_PRELOAD): on a pseudo-terminal the modem-control
   ioctls (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC) fail with ENOTTY/EINVAL; here they succeed, TIOCMGET
   reporting DSR|CTS|CD. Every other call goes through unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, req);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, req, arg), e = errno;
    if (r < 0 && (e == ENOTTY || e == EINVAL)
        && (req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC)) {
        if (req == TIOCMGET && arg) *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
        return 0;
    }
    errno = e;
    return r;
}
