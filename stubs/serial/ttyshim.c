/* Stand-in for a real serial port's modem lines, loaded into the sidecar with LD_PRELOAD. The
 * serial stand-in ports are pseudo-terminals, which refuse the modem-line ioctls that Mono's
 * SerialPort.Open makes ("Inappropriate ioctl for device"); here those calls succeed on a pty as
 * on a real port with nothing asserted, and every other call is passed on unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);
    if (!real) real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, argument);
    if (result < 0 && errno == ENOTTY &&
        (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET)) {
        if (request == TIOCMGET) *(int *)argument = 0;
        return 0;
    }
    return result;
}
