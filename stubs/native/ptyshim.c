/* Stand-in for a real serial line in tests: socat pty pairs have no modem lines, so Mono's SerialPort.Open fails on TIOCM* ioctls; preloaded into the test host. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>
/* Linux ptys have no modem lines: TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC fail with ENOTTY. Pretend they work. */
int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, ...) = 0;
    va_list ap; va_start(ap, req); void *arg = va_arg(ap, void *); va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, req, arg);
    if (r == -1 && errno == ENOTTY && (req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC)) {
        if (req == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return r;
}
/* A pty has no transmitter: discarding "unsent output" would drop what the peer has not read yet, which a
   serial line has already sent (Mono's SerialPort.Flush does not drain, and ModbusSlaveRTU calls
   DiscardOutBuffer right after its reply). On a pty only the input queue is flushed. */
int tcflush(int fd, int queue)
{
    static int (*real)(int, int) = 0;
    static int (*real_ioctl)(int, unsigned long, ...) = 0;
    int lines;
    if (!real) real = (int (*)(int, int))dlsym(RTLD_NEXT, "tcflush");
    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    if (queue != TCIFLUSH && real_ioctl(fd, TIOCMGET, &lines) == -1 && errno == ENOTTY) {
        if (queue == TCOFLUSH)
            return 0;
        queue = TCIFLUSH;
    }
    return real(fd, queue);
}
