/* char16_string.c - the runtime's wide strings (wchar_t: UTF-16 code units on Windows, UTF-32
 * elsewhere, as the runtime's StringMarshaler writes them) to and from UTF-8, independent of the
 * C locale. Part of the host API (quasar_host.h); it may be compiled as C or as C++. */
#include <stddef.h>
#include <wchar.h>

#ifdef __cplusplus
extern "C" {
#endif

/* Writes the UTF-8 form of src to dst (at most dstLen bytes including the terminating 0) and
 * returns its length in bytes. */
size_t quasar_wcs_to_utf8(const wchar_t* src, char* dst, size_t dstLen)
{
	size_t n = 0;
	while (*src)
	{
		unsigned long c = (unsigned long)*src++;
		unsigned char buf[4];
		size_t len, i;
		/* a UTF-16 surrogate pair */
		if (sizeof(wchar_t) == 2 && c >= 0xD800 && c < 0xDC00 && *src >= 0xDC00 && *src < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + ((unsigned long)*src++ - 0xDC00);
		if (c < 0x80) { buf[0] = (unsigned char)c; len = 1; }
		else if (c < 0x800) { buf[0] = (unsigned char)(0xC0 | (c >> 6)); buf[1] = (unsigned char)(0x80 | (c & 0x3F)); len = 2; }
		else if (c < 0x10000) { buf[0] = (unsigned char)(0xE0 | (c >> 12)); buf[1] = (unsigned char)(0x80 | ((c >> 6) & 0x3F)); buf[2] = (unsigned char)(0x80 | (c & 0x3F)); len = 3; }
		else { buf[0] = (unsigned char)(0xF0 | (c >> 18)); buf[1] = (unsigned char)(0x80 | ((c >> 12) & 0x3F)); buf[2] = (unsigned char)(0x80 | ((c >> 6) & 0x3F)); buf[3] = (unsigned char)(0x80 | (c & 0x3F)); len = 4; }
		for (i = 0; i < len; i++, n++)
			if (dst != NULL && n + 1 < dstLen)
				dst[n] = (char)buf[i];
	}
	if (dst != NULL && dstLen > 0)
		dst[n < dstLen ? n : dstLen - 1] = '\0';
	return n;
}

/* Writes the wide form of the UTF-8 string src to dst (at most dstLen units including the
 * terminating 0) and returns its length in units. */
size_t quasar_utf8_to_wcs(const char* src, wchar_t* dst, size_t dstLen)
{
	const unsigned char* s = (const unsigned char*)src;
	size_t n = 0;
	while (*s)
	{
		unsigned long c = *s++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (more > 0)
			c &= 0x3F >> more;
		for (; more > 0 && (*s & 0xC0) == 0x80; more--)
			c = (c << 6) | (*s++ & 0x3F);
		if (sizeof(wchar_t) == 2 && c >= 0x10000)
		{
			/* as a UTF-16 surrogate pair */
			if (dst != NULL && n + 1 < dstLen)
				dst[n] = (wchar_t)(0xD800 + ((c - 0x10000) >> 10));
			n++;
			c = 0xDC00 + ((c - 0x10000) & 0x3FF);
		}
		if (dst != NULL && n + 1 < dstLen)
			dst[n] = (wchar_t)c;
		n++;
	}
	if (dst != NULL && dstLen > 0)
		dst[n < dstLen ? n : dstLen - 1] = 0;
	return n;
}

#ifdef __cplusplus
}
#endif
