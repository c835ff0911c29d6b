/* Stand-in for a serial port's modem lines, preloaded into Mono: a pseudo-terminal has none, and
 * ioctl TIOCMGET on it fails with ENOTTY, which Mono's SerialPort.Open takes as an error. This
 * answers that call with no lines set and passes every other call through. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int descriptor, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list arguments;
    va_start(arguments, request);
    void *argument = va_arg(arguments, void *);
    va_end(arguments);
    if (!real_ioctl)
    {
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    }
    int result = real_ioctl(descriptor, request, argument);
    if (result == -1 && errno == ENOTTY && request == TIOCMGET)
    {
        *(int *)argument = 0;
        return 0;
    }
    return result;
}
