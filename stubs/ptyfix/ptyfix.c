/*
 * Stand-in for the modem lines of a real serial port, for the pseudo-terminals the chair
 * stand-ins sit on (stubs/ics3chair). Mono's SerialPort reads and sets DTR/RTS/CTS with the
 * modem-line ioctls, which a pty answers with ENOTTY, so SerialPort.Open fails. Loaded with
 * LD_PRELOAD, this library passes every ioctl on; where a modem-line request fails on a
 * terminal that has none, it keeps the lines itself: DTR/RTS as last set, DSR and CD on,
 * CTS off (the program holds back its writes while CTS is on).
 * Built by Tests/Tests.csproj (libptyfix.so beside the tests) and by stubs/start-standins.sh.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <sys/ioctl.h>

static int lines = TIOCM_DTR | TIOCM_RTS;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    __builtin_va_list ap;
    __builtin_va_start(ap, request);
    void *arg = __builtin_va_arg(ap, void *);
    __builtin_va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result == 0 || (errno != ENOTTY && errno != EINVAL) || !arg)
        return result;
    int *value = arg;
    switch (request) {
    case TIOCMGET: *value = (lines & (TIOCM_DTR | TIOCM_RTS)) | TIOCM_DSR | TIOCM_CD; return 0;
    case TIOCMSET: lines = *value; return 0;
    case TIOCMBIS: lines |= *value; return 0;
    case TIOCMBIC: lines &= ~*value; return 0;
    default: return result;
    }
}
