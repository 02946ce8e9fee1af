/*
 * Stand-in for Windows' winspool.drv (the printer driver's properties dialog), which Linux lacks.
 * Exports exactly OpenPrinter, PrinterProperties and ClosePrinter with the signatures that
 * CardPrinter's DllImports use (BOOL is a 4-byte int, names arrive as UTF-16LE).
 * OpenPrinter succeeds only for a printer that CUPS knows (libcups); PrinterProperties shows
 * the queue's options in the plainest way, by printing them to standard output; ClosePrinter
 * frees the handle. Failures set errno, which .NET reads as the last error.
 *
 * Build: gcc -O2 -shared -fPIC -o libwinspool.drv.so winspool.c -lcups
 * .NET looks for libwinspool.drv.so beside the app's dll.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include <cups/cups.h>

#define EXPORT __attribute__((visibility("default")))
#define MAGIC 0x57535046u

struct printer {
	uint32_t magic;
	cups_dest_t *dest;
};

/* UTF-16LE (NUL-terminated) to a newly allocated UTF-8 string; NULL on a bad sequence. */
static char *utf16_to_utf8(const uint16_t *s)
{
	size_t n = 0, i, o = 0;
	char *out;

	while (s[n])
		n++;
	if ((out = malloc(n * 3 + 1)) == NULL)
		return NULL;
	for (i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c <= 0xDBFF && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		else if (c >= 0xD800 && c <= 0xDFFF) {
			free(out);
			return NULL;
		}
		if (c < 0x80)
			out[o++] = c;
		else if (c < 0x800) {
			out[o++] = 0xC0 | c >> 6;
			out[o++] = 0x80 | (c & 0x3F);
		} else if (c < 0x10000) {
			out[o++] = 0xE0 | c >> 12;
			out[o++] = 0x80 | (c >> 6 & 0x3F);
			out[o++] = 0x80 | (c & 0x3F);
		} else {
			out[o++] = 0xF0 | c >> 18;
			out[o++] = 0x80 | (c >> 12 & 0x3F);
			out[o++] = 0x80 | (c >> 6 & 0x3F);
			out[o++] = 0x80 | (c & 0x3F);
		}
	}
	out[o] = 0;
	return out;
}

static struct printer *checked(intptr_t handle)
{
	struct printer *p = (struct printer *)handle;
	if (p == NULL || p->magic != MAGIC) {
		errno = EBADF;
		return NULL;
	}
	return p;
}

EXPORT int OpenPrinter(const uint16_t *name, intptr_t *handle, void *defaults)
{
	char *utf8, *instance;
	cups_dest_t *dest;
	struct printer *p;

	(void)defaults;
	if (handle == NULL || name == NULL || name[0] == 0) {
		errno = EINVAL;
		return 0;
	}
	*handle = 0;
	if ((utf8 = utf16_to_utf8(name)) == NULL) {
		errno = EILSEQ;
		return 0;
	}
	/* "queue/instance" names a CUPS instance of the queue. */
	if ((instance = strchr(utf8, '/')) != NULL)
		*instance++ = 0;
	dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, utf8, instance);
	free(utf8);
	if (dest == NULL) {
		errno = ENOENT;
		return 0;
	}
	if ((p = malloc(sizeof(*p))) == NULL) {
		cupsFreeDests(1, dest);
		errno = ENOMEM;
		return 0;
	}
	p->magic = MAGIC;
	p->dest = dest;
	*handle = (intptr_t)p;
	errno = 0;
	return 1;
}

EXPORT int PrinterProperties(intptr_t owner, intptr_t handle)
{
	struct printer *p = checked(handle);
	int i;

	(void)owner;
	if (p == NULL)
		return 0;
	printf("Propriedades do driver: %s%s%s\n", p->dest->name,
		p->dest->instance ? "/" : "", p->dest->instance ? p->dest->instance : "");
	for (i = 0; i < p->dest->num_options; i++)
		printf("  %s = %s\n", p->dest->options[i].name, p->dest->options[i].value);
	fflush(stdout);
	errno = 0;
	return 1;
}

EXPORT int ClosePrinter(intptr_t handle)
{
	struct printer *p = checked(handle);

	if (p == NULL)
		return 0;
	cupsFreeDests(1, p->dest);
	p->magic = 0;
	free(p);
	errno = 0;
	return 1;
}
