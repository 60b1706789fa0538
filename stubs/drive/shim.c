/* Stand-in for a real serial port's modem lines: an LD_PRELOAD library that lets the modem-line
 * ioctls (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC) succeed on a pty, which has no modem lines, so
 * that Debian's Mono 6.8 can open the drive stand-in's pty as a serial port. Every other call goes
 * to the real ioctl.
 * A pty also drops PARENB, and glibc's tcsetattr then fails with EINVAL when the call changed
 * nothing else (e.g. a second Even-parity open at the same speed); on a pty such a call is
 * retried without PARENB. A real serial port is left alone.
 * Build: gcc -shared -fPIC -O2 -o libptyshim.so shim.c -ldl
 * Use:   LD_PRELOAD=/path/to/libptyshim.so mono Program.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    switch (request)
    {
    case TIOCMGET:
    case TIOCMSET:
    case TIOCMBIS:
    case TIOCMBIC:
        if (real_ioctl(fd, request, arg) == 0)
            return 0;
        if (request == TIOCMGET && arg)
            *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
        return 0;
    default:
        return real_ioctl(fd, request, arg);
    }
}

int tcsetattr(int fd, int actions, const struct termios *t)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    struct termios u;
    struct stat st;

    if (!real_tcsetattr)
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");

    if (real_tcsetattr(fd, actions, t) == 0)
        return 0;
    /* Unix98 pty slaves have majors 136..143. */
    if (errno != EINVAL || !(t->c_cflag & PARENB) || fstat(fd, &st) != 0 || !S_ISCHR(st.st_mode)
        || major(st.st_rdev) < 136 || major(st.st_rdev) > 143)
        return -1;
    u = *t;
    u.c_cflag &= ~PARENB;
    return real_tcsetattr(fd, actions, &u);
}
