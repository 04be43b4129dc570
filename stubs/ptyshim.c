/*
 * Stand-in support, not product code: an LD_PRELOAD library that lets Mono's SerialPort open a
 * pseudo-terminal (the device stand-in's port). A pty refuses the modem-line and serial-driver
 * ioctls that SerialPort sends when it opens the port (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC,
 * TIOCGSERIAL/TIOCSSERIAL); this library answers those with success when the real call fails
 * with ENOTTY or EINVAL, zeroing what they return.
 * Mono's SerialPort.ReadExisting() reads BytesToRead bytes through a poll() with no timeout, which on
 * Mono (unlike .NET Framework) blocks for ever when nothing is waiting; SerialCommLink flushes that way
 * before every send. An endless poll() of one terminal with nothing to read is answered at once as
 * readable, so the read that follows returns nothing. Every other call is passed on unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <linux/serial.h>
#include <poll.h>
#include <unistd.h>

int poll(struct pollfd *fds, nfds_t nfds, int timeout)
{
    static int (*real_poll)(struct pollfd *, nfds_t, int) = 0;
    int waiting = 0;

    if (!real_poll)
        real_poll = (int (*)(struct pollfd *, nfds_t, int))dlsym(RTLD_NEXT, "poll");

    if (nfds == 1 && timeout < 0 && (fds[0].events & POLLIN) && isatty(fds[0].fd)
        && ioctl(fds[0].fd, FIONREAD, &waiting) == 0 && waiting == 0)
    {
        fds[0].revents = POLLIN;
        return 1;
    }
    return real_poll(fds, nfds, timeout);
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...) = 0;
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    rc = real_ioctl(fd, request, arg);
    if (rc == -1 && (errno == ENOTTY || errno == EINVAL))
    {
        switch (request)
        {
        case TIOCMGET:
            if (arg) *(int *)arg = 0;
            return 0;
        case TIOCGSERIAL:
            if (arg) memset(arg, 0, sizeof(struct serial_struct));
            return 0;
        case TIOCMSET:
        case TIOCMBIS:
        case TIOCMBIC:
        case TIOCSSERIAL:
            return 0;
        }
    }
    return rc;
}
