/* LD_PRELOAD shim for SerialTests: Mono 6.8's SerialPort.Open sets DTR and RTS with ioctl TIOCMGET/TIOCMSET (set_signal in
   libMonoPosixHelper) and fails on any error, but a pseudo-terminal has no modem lines and answers ENOTTY. On a terminal
   that answers so, TIOCMGET reports no lines and TIOCMSET is ignored (as a pseudo-terminal ignores baud rates). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET) && isatty(fd))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        result = 0;
    }
    return result;
}
