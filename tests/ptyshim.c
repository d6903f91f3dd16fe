/*
 * Test helper, preloaded into the test run: a pseudo-terminal has no modem lines, and on this
 * kernel the modem-line ioctls fail on it with ENOTTY, which Mono's SerialPort treats as an error
 * on open. This answers those calls on a pseudo-terminal as "no lines set", so that the serial
 * link's tests can use a socat pseudo-terminal pair in place of a device.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long req, ...)
{
	static int (*real)(int, unsigned long, ...);
	va_list ap;
	void *arg;
	va_start(ap, req);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!real)
		real = dlsym(RTLD_NEXT, "ioctl");
	int r = real(fd, req, arg);
	if (r == -1 && errno == ENOTTY && (req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC))
	{
		if (req == TIOCMGET)
			*(int *)arg = 0;
		return 0;
	}
	return r;
}
