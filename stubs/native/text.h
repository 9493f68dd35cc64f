/* Text for the native stand-ins: UTF-16 as CharSet.Unicode strings come, UTF-8 as Linux paths and HTTP take it. */
#ifndef TEXT_H
#define TEXT_H
#include <stdint.h>
#include <stdlib.h>

/* A NUL-terminated UTF-16 string as a new UTF-8 one (NULL for NULL). */
static inline char *utf8(const uint16_t *s)
{
	size_t n = 0, i, o = 0;
	char *r;
	if (!s)
		return NULL;
	while (s[n])
		n++;
	r = malloc(3 * n + 1);
	for (i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80)
			r[o++] = c;
		else {
			int k = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
			r[o++] = ((0xFF00 >> (k + 1)) & 0xFF) | (c >> 6 * k);
			while (k--)
				r[o++] = 0x80 | ((c >> 6 * k) & 63);
		}
	}
	r[o] = 0;
	return r;
}

/* n UTF-8 bytes as UTF-16 units in out (NULL: count only); a byte that is not valid UTF-8 is taken as Latin-1. */
static inline size_t utf16(const char *s, size_t n, uint16_t *out)
{
	size_t i = 0, o = 0;
	while (i < n) {
		unsigned char c = s[i];
		int k = c >= 0xC2 && c < 0xE0 ? 1 : c >= 0xE0 && c < 0xF0 ? 2 : c >= 0xF0 && c < 0xF5 ? 3 : 0, j;
		uint32_t v = k ? c & (0x3F >> k) : c;
		for (j = 1; j <= k; j++) {
			if (i + j >= n || (s[i + j] & 0xC0) != 0x80) {
				k = 0;
				v = c;
				break;
			}
			v = v << 6 | (s[i + j] & 63);
		}
		if (v >= 0x10000) {
			if (out) {
				out[o] = 0xD800 + ((v - 0x10000) >> 10);
				out[o + 1] = 0xDC00 + ((v - 0x10000) & 0x3FF);
			}
			o += 2;
		} else {
			if (out)
				out[o] = v;
			o++;
		}
		i += k + 1;
	}
	return o;
}
#endif
