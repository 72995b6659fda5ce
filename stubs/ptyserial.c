/* Stand-in for a serial port's modem lines, loaded with LD_PRELOAD.
 * Mono's SerialPort sets DTR/RTS with the modem-control ioctls, which a pseudo-terminal
 * refuses with ENOTTY. Where TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC fails so, this answers
 * as a port with no lines set (TIOCMGET gives 0); every other call goes to the real ioctl.
 * A pseudo-terminal keeps no data bits or parity, and tcsetattr reports EINVAL where only those
 * were dropped (a second open with the same settings); on a Unix98 pty slave this answers as done. */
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
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list ap;
	void *arg;
	int rc;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	rc = real_ioctl(fd, request, arg);
	if (rc == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET
			|| request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET)
			*(int *)arg = 0;
		errno = 0;
		return 0;
	}
	return rc;
}

int tcsetattr(int fd, int actions, const struct termios *settings)
{
	static int (*real_tcsetattr)(int, int, const struct termios *);
	struct stat st;
	int rc;

	if (!real_tcsetattr)
		real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
	rc = real_tcsetattr(fd, actions, settings);
	if (rc == -1 && errno == EINVAL && fstat(fd, &st) == 0 && S_ISCHR(st.st_mode)
			&& major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143) {
		errno = 0;
		return 0;
	}
	return rc;
}
