/* Stand-in for Linux only, loaded with LD_PRELOAD: Mono's SerialPort treats the modem-line ioctls
   (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC) as errors when a pseudo-terminal refuses them with ENOTTY.
   Here those calls succeed on a pseudo-terminal, TIOCMGET reporting no lines set; every other call is
   passed on unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, void *);
	va_list ap;
	void *arg;
	int res;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	res = real_ioctl(fd, request, arg);
	if (res == -1 && errno == ENOTTY && isatty(fd)
		&& (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
	{
		if (request == TIOCMGET)
			*(int *)arg = 0;
		return 0;
	}
	return res;
}
