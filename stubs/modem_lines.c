/*
 * Stand-in for the modem lines (DTR, RTS, CTS, ...) of a serial adapter, for a pseudo-terminal that
 * plays the BTD-200's port (see btd200_detector.c). Loaded with LD_PRELOAD into the server's process:
 * where the kernel answers ENOTTY to TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, as it does on a pseudo-terminal,
 * the line state is kept here per descriptor, so that Mono's SerialPort.Open, which sets and reads the lines,
 * succeeds. Every other call goes to the real ioctl. Built as libmodemlines.so.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

#define MAX_FDS 4096

static int lines[MAX_FDS];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int rc = real_ioctl(fd, request, arg);
    if (rc != -1 || errno != ENOTTY || fd < 0 || fd >= MAX_FDS || arg == NULL) return rc;

    int *bits = (int *)arg;
    switch (request) {
    case TIOCMGET: *bits = lines[fd]; return 0;
    case TIOCMSET: lines[fd] = *bits; return 0;
    case TIOCMBIS: lines[fd] |= *bits; return 0;
    case TIOCMBIC: lines[fd] &= ~*bits; return 0;
    default: return rc;
    }
}
