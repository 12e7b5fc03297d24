/* Part of the DVSI dongle stand-in: modem-control lines for pseudo-terminals, loaded with LD_PRELOAD into the
 * process that opens the stand-in's port. A pty has no modem lines (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC fail),
 * and Debian's Mono 6.8 SerialPort.Open fails on that (mono/mono#20218, #21203; fixed after 6.8). For a pty
 * slave only, these calls succeed here on lines kept per descriptor: DSR, CTS and CD up, DTR/RTS as set.
 * Every other call goes to the C library unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>

#define PTY_SLAVE_MAJOR_FIRST 136
#define PTY_SLAVE_MAJOR_LAST 143
#define MAX_FD 4096

static int (*real_ioctl)(int, unsigned long, ...);
static int lines[MAX_FD];

static int is_pty_slave(int fd)
{
	struct stat st;
	return fd >= 0 && fd < MAX_FD && fstat(fd, &st) == 0 && S_ISCHR(st.st_mode)
		&& major(st.st_rdev) >= PTY_SLAVE_MAJOR_FIRST && major(st.st_rdev) <= PTY_SLAVE_MAJOR_LAST;
}

int ioctl(int fd, unsigned long request, ...)
{
	va_list ap;
	void *arg;
	int *bits;
	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	if ((request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
			&& is_pty_slave(fd)) {
		bits = arg;
		if (!bits) {
			errno = EFAULT;
			return -1;
		}
		switch (request) {
		case TIOCMGET: *bits = (lines[fd] & (TIOCM_DTR | TIOCM_RTS)) | TIOCM_DSR | TIOCM_CTS | TIOCM_CD; break;
		case TIOCMSET: lines[fd] = *bits; break;
		case TIOCMBIS: lines[fd] |= *bits; break;
		case TIOCMBIC: lines[fd] &= ~*bits; break;
		}
		return 0;
	}
	return real_ioctl(fd, request, arg);
}
