/*
 * Stand-in for the modem control lines and the single-handle opening of a USB serial adapter.
 *
 * The board stand-in (stubs/standin) serves its protocol on a pseudo-terminal. Mono's
 * SerialPort.Open sets DTR/RTS through the modem ioctls, which a pty refuses ("Inappropriate
 * ioctl for device"). Loaded with LD_PRELOAD into the mono process, this wrapper lets
 * TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC succeed on a pty: it keeps the lines the program set and
 * reports them back, with CTS, DSR and CD asserted as a connected adapter would. Every other
 * request, and every request on anything but a pty, goes to the real ioctl unchanged.
 *
 * A COM port opens for one handle only, a pty for any number. So that a port search (e.g.
 * ComFPGAVCP.Open with no port named) passes over a port the program already holds, as it does
 * on Windows, a second open of a pty that this process holds open fails with EBUSY until the
 * first is closed.
 *
 * Build: gcc -shared -fPIC -o stubs/libptyioctl.so stubs/ptyioctl.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <unistd.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>

static int modem_lines = TIOCM_DTR | TIOCM_RTS;

/* Unix98 pty slaves have the majors 136..143. */
static int is_pty(int fd)
{
	struct stat st;
	return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode)
		&& major(st.st_rdev) >= 136 && major(st.st_rdev) < 144;
}

#define MAX_FD 1024
static dev_t held[MAX_FD]; /* the pty each open fd holds, 0 for none */

static int hold(int fd)
{
	struct stat st;
	int i;

	if (fd < 0 || fd >= MAX_FD || !is_pty(fd) || fstat(fd, &st) != 0)
		return fd;
	for (i = 0; i < MAX_FD; i++)
		if (i != fd && held[i] == st.st_rdev) {
			close(fd);
			errno = EBUSY;
			return -1;
		}
	held[fd] = st.st_rdev;
	return fd;
}

int open(const char *path, int flags, ...)
{
	static int (*real_open)(const char *, int, ...);
	va_list ap;
	mode_t mode;

	va_start(ap, flags);
	mode = flags & (O_CREAT | O_TMPFILE) ? va_arg(ap, mode_t) : 0;
	va_end(ap);
	if (!real_open)
		real_open = (int (*)(const char *, int, ...))dlsym(RTLD_NEXT, "open");
	return hold(real_open(path, flags, mode));
}

int close(int fd)
{
	static int (*real_close)(int);

	if (!real_close)
		real_close = (int (*)(int))dlsym(RTLD_NEXT, "close");
	if (fd >= 0 && fd < MAX_FD)
		held[fd] = 0;
	return real_close(fd);
}

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, void *);
	va_list ap;
	void *arg;
	int ret, *bits;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

	ret = real_ioctl(fd, request, arg);
	if (ret == 0 || (errno != ENOTTY && errno != EINVAL) || !is_pty(fd))
		return ret;

	bits = (int *)arg;
	switch (request) {
	case TIOCMGET:
		*bits = modem_lines | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
		return 0;
	case TIOCMSET:
		modem_lines = *bits & (TIOCM_DTR | TIOCM_RTS);
		return 0;
	case TIOCMBIS:
		modem_lines |= *bits & (TIOCM_DTR | TIOCM_RTS);
		return 0;
	case TIOCMBIC:
		modem_lines &= ~*bits;
		return 0;
	}
	return ret;
}
