/* Part of the serial test bench (stand-in for a USB serial adapter with a device behind it).
 * Loaded with LD_PRELOAD into the program that opens the bench's port, it lets Mono's SerialPort
 * work on a pseudo-terminal:
 * - the modem lines (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC), which a pseudo-terminal lacks (ENOTTY),
 *   are answered with success and no line set;
 * - parity, stop bits and character size, which a pseudo-terminal drops (so glibc's tcsetattr
 *   fails with "Invalid argument"), are kept per descriptor and given back. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

#define LINE_BITS (CSIZE | CSTOPB | PARENB | PARODD)
#define MAX_FD 4096
static tcflag_t kept_bits[MAX_FD];
static char kept[MAX_FD];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int result;
    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return result;
}

int tcgetattr(int fd, struct termios *t)
{
    static int (*real_tcgetattr)(int, struct termios *);
    int result;
    if (!real_tcgetattr)
        real_tcgetattr = (int (*)(int, struct termios *))dlsym(RTLD_NEXT, "tcgetattr");
    result = real_tcgetattr(fd, t);
    if (result == 0 && fd >= 0 && fd < MAX_FD && kept[fd])
        t->c_cflag = (t->c_cflag & ~LINE_BITS) | kept_bits[fd];
    return result;
}

int tcsetattr(int fd, int actions, const struct termios *t)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    static int (*real_tcgetattr)(int, struct termios *);
    struct termios now;
    int result;
    if (!real_tcsetattr) {
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
        real_tcgetattr = (int (*)(int, struct termios *))dlsym(RTLD_NEXT, "tcgetattr");
    }
    /* glibc reports EINVAL when the kernel dropped PARENB or CSIZE; the rest is set */
    result = real_tcsetattr(fd, actions, t);
    if ((result == 0 || errno == EINVAL) && fd >= 0 && fd < MAX_FD && real_tcgetattr(fd, &now) == 0) {
        kept[fd] = (now.c_cflag & LINE_BITS) != (t->c_cflag & LINE_BITS);
        kept_bits[fd] = t->c_cflag & LINE_BITS;
        if (kept[fd])
            result = 0;
    }
    return result;
}

int close(int fd)
{
    static int (*real_close)(int);
    if (!real_close)
        real_close = (int (*)(int))dlsym(RTLD_NEXT, "close");
    if (fd >= 0 && fd < MAX_FD)
        kept[fd] = 0;
    return real_close(fd);
}
