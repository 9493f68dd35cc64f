/*
 * Stand-in for Windows CE's wininet.dll (the device's HTTP client), built as libwininet.so for Mono.
 * Only what MC_DownloadManager calls: InternetOpen, InternetConnect, HttpOpenRequest, HttpAddRequestHeaders,
 * InternetSetOption, HttpSendRequest, HttpQueryInfo, InternetReadFile, HttpEndRequest, InternetCloseHandle.
 * HTTP is done by libcurl (one multi handle per request, driven by the calling thread), so that
 * InternetCloseHandle from another thread wakes a blocked call, which then fails with 12017.
 * The last error is the thread-local one of the coredll stand-in (SetLastError from libcoredll.so).
 * Strings: InternetOpen/InternetConnect get UTF-16 (CharSet.Unicode), the others UTF-8; HttpQueryInfo
 * always writes UTF-16. No redirect is followed, no compression asked for, no proxy used.
 */
#define _POSIX_C_SOURCE 200809L
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <curl/curl.h>
#include "text.h"

extern void SetLastError(uint32_t err);

enum { H_OPEN = 1, H_CONNECT, H_REQUEST };

typedef struct H {
	struct H *next;
	uintptr_t id;
	int kind, busy, closed, secure, hdone, done;
	char *agent, *host, *verb, *path;
	unsigned port;
	struct curl_slist *hdrs;
	CURL *easy;
	CURLM *multi;
	CURLcode res;
	long status;
	char *body;
	size_t bodylen;
	char *rh, *data;		/* final response header block; received body not read yet */
	size_t rhlen, rhcap, dlen, dpos, dcap;
} H;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static H *live;
static uintptr_t next_id = 0x100;

static int32_t fail(uint32_t err)
{
	SetLastError(err);
	return 0;
}

static char *sdup(const char *s)
{
	return s ? strdup(s) : NULL;
}


static void append(char **b, size_t *len, size_t *cap, const char *p, size_t n)
{
	if (*len + n > *cap) {
		*cap = (*len + n) * 2;
		*b = realloc(*b, *cap);
	}
	memcpy(*b + *len, p, n);
	*len += n;
}

static H *create(int kind, const H *parent)
{
	H *h = calloc(1, sizeof *h);
	h->kind = kind;
	if (parent) {
		h->agent = sdup(parent->agent);
		h->host = sdup(parent->host);
		h->port = parent->port;
	}
	pthread_mutex_lock(&mu);
	h->id = next_id++;
	h->next = live;
	live = h;
	pthread_mutex_unlock(&mu);
	return h;
}

static void destroy(H *h)
{
	if (h->easy) {
		curl_multi_remove_handle(h->multi, h->easy);
		curl_easy_cleanup(h->easy);
		curl_multi_cleanup(h->multi);
	}
	curl_slist_free_all(h->hdrs);
	free(h->agent);
	free(h->host);
	free(h->verb);
	free(h->path);
	free(h->body);
	free(h->rh);
	free(h->data);
	free(h);
}

/* Finds a live handle of the kind and marks it in use, so that a close from another thread leaves it alone. */
static H *acquire(void *p, int kind)
{
	H *h;
	pthread_mutex_lock(&mu);
	for (h = live; h && (h->id != (uintptr_t)p || h->kind != kind); h = h->next)
		;
	if (h)
		h->busy++;
	pthread_mutex_unlock(&mu);
	if (!h)
		SetLastError(6);	/* ERROR_INVALID_HANDLE */
	return h;
}

static void release(H *h)
{
	int gone;
	pthread_mutex_lock(&mu);
	gone = --h->busy == 0 && h->closed;
	pthread_mutex_unlock(&mu);
	if (gone)
		destroy(h);
}

static int is_closed(H *h)
{
	int c;
	pthread_mutex_lock(&mu);
	c = h->closed;
	pthread_mutex_unlock(&mu);
	return c;
}

/* Header lines, one or more, separated by CR LF or LF, the last one with or without it. */
static void add_headers(H *h, const char *s)
{
	while (*s) {
		size_t n = strcspn(s, "\r\n");
		if (n) {
			char *l = strndup(s, n);
			h->hdrs = curl_slist_append(h->hdrs, l);
			free(l);
		}
		s += n;
		while (*s == '\r' || *s == '\n')
			s++;
	}
}

static size_t on_header(char *p, size_t size, size_t n, void *u)
{
	H *h = u;
	n *= size;
	if (n >= 5 && !memcmp(p, "HTTP/", 5))
		h->rhlen = 0;	/* a new response (after 1xx): keep only the last block */
	append(&h->rh, &h->rhlen, &h->rhcap, p, n);
	if (n <= 2 && (*p == '\r' || *p == '\n')) {
		curl_easy_getinfo(h->easy, CURLINFO_RESPONSE_CODE, &h->status);
		if (h->status >= 200)
			h->hdone = 1;
	}
	return n;
}

static size_t on_data(char *p, size_t size, size_t n, void *u)
{
	H *h = u;
	if (h->dpos == h->dlen)
		h->dpos = h->dlen = 0;
	append(&h->data, &h->dlen, &h->dcap, p, size * n);
	return size * n;
}

static uint32_t map_error(CURLcode c)
{
	switch (c) {
	case CURLE_COULDNT_RESOLVE_HOST:
		return 12007;	/* ERROR_INTERNET_NAME_NOT_RESOLVED */
	case CURLE_COULDNT_CONNECT:
		return 12029;	/* ERROR_INTERNET_CANNOT_CONNECT */
	case CURLE_OPERATION_TIMEDOUT:
		return 12002;	/* ERROR_INTERNET_TIMEOUT */
	case CURLE_GOT_NOTHING:
	case CURLE_WEIRD_SERVER_REPLY:
		return 12152;	/* ERROR_HTTP_INVALID_SERVER_RESPONSE */
	default:
		return 12030;	/* ERROR_INTERNET_CONNECTION_ABORTED */
	}
}

#define READY(h, body) ((h)->done || ((body) ? (h)->dlen > (h)->dpos : (h)->hdone))

/* Drives the transfer on the calling thread until headers (body 0) or body data (body 1) are there or it ends. */
static int pump(H *h, int body)
{
	CURLMsg *m;
	int n;
	while (!READY(h, body)) {
		if (is_closed(h))
			return fail(12017);	/* ERROR_INTERNET_OPERATION_CANCELLED */
		curl_multi_perform(h->multi, &n);
		while ((m = curl_multi_info_read(h->multi, &n)))
			if (m->msg == CURLMSG_DONE) {
				h->done = 1;
				h->res = m->data.result;
			}
		if (!READY(h, body))
			curl_multi_poll(h->multi, NULL, 0, 1000, NULL);
	}
	return 1;
}

static char *make_url(const H *h)
{
	size_t i, o, n = strlen(h->path);
	char *u = malloc(strlen(h->host) + n * 3 + 32);
	o = sprintf(u, "%s://%s:%u%s", h->secure ? "https" : "http", h->host, h->port, *h->path == '/' ? "" : "/");
	for (i = 0; i < n; i++) {
		unsigned char c = h->path[i];
		if (c <= 0x20 || c >= 0x7F)
			o += sprintf(u + o, "%%%02X", c);
		else
			u[o++] = c;
	}
	u[o] = 0;
	return u;
}

static void init_curl(void)
{
	curl_global_init(CURL_GLOBAL_DEFAULT);
}

void *InternetOpen(const uint16_t *agent, uint32_t access, const uint16_t *proxy, const uint16_t *bypass, uint32_t flags)
{
	H *h;
	pthread_once(&once, init_curl);
	h = create(H_OPEN, NULL);
	h->agent = utf8(agent);
	return (void *)h->id;
}

void *InternetConnect(void *hOpen, const uint16_t *host, uint16_t port, void *user, void *password,
		uint32_t service, uint32_t flags, uint32_t context)
{
	H *p, *h;
	if (!host) {
		fail(87);	/* ERROR_INVALID_PARAMETER */
		return NULL;
	}
	if (!(p = acquire(hOpen, H_OPEN)))
		return NULL;
	h = create(H_CONNECT, p);
	release(p);
	h->host = utf8(host);
	h->port = port ? port : 80;
	return (void *)h->id;
}

void *HttpOpenRequest(void *hConnect, const char *verb, const char *object, const char *version,
		const char *referrer, const char **acceptTypes, uint32_t flags, uint32_t context)
{
	H *p, *h;
	if (!(p = acquire(hConnect, H_CONNECT)))
		return NULL;
	h = create(H_REQUEST, p);
	release(p);
	h->verb = strdup(verb ? verb : "GET");
	h->path = strdup(object ? object : "/");
	h->secure = (flags & 0x00800000) != 0;	/* INTERNET_FLAG_SECURE, whatever the port, as wininet */
	return (void *)h->id;
}

/* The length is ignored: Mono passes a NUL-terminated UTF-8 copy, the caller gives a count of UTF-16 chars. */
int32_t HttpAddRequestHeaders(void *hRequest, const char *headers, uint32_t length, uint32_t modifiers)
{
	H *h = acquire(hRequest, H_REQUEST);
	if (!h)
		return 0;
	if (headers)
		add_headers(h, headers);
	release(h);
	return 1;
}

/* Only proxy user name and password are set by the caller, and no proxy is used: accepted and ignored. */
int32_t InternetSetOption(void *hInternet, int32_t option, void *buffer, int32_t length)
{
	return 1;
}

int32_t HttpSendRequest(void *hRequest, const char *headers, uint32_t length, const void *optional, uint32_t optionalLength)
{
	H *h = acquire(hRequest, H_REQUEST);
	CURL *e;
	CURLM *m;
	char *url;
	int32_t ok;
	if (!h)
		return 0;
	if (h->easy) {
		release(h);
		return fail(12019);	/* ERROR_INTERNET_INCORRECT_HANDLE_STATE */
	}
	if (headers)
		add_headers(h, headers);
	if (optional && optionalLength) {
		h->body = malloc(optionalLength);
		memcpy(h->body, optional, optionalLength);
		h->bodylen = optionalLength;
	}
	h->hdrs = curl_slist_append(h->hdrs, "Accept: */*");
	h->hdrs = curl_slist_append(h->hdrs, "Expect:");
	e = curl_easy_init();
	m = curl_multi_init();
	url = make_url(h);
	curl_easy_setopt(e, CURLOPT_URL, url);
	free(url);
	curl_easy_setopt(e, CURLOPT_PROXY, "");
	curl_easy_setopt(e, CURLOPT_NOSIGNAL, 1L);
	curl_easy_setopt(e, CURLOPT_QUICK_EXIT, 1L);	/* no waiting for a resolver thread on close */
	if (h->agent && *h->agent)
		curl_easy_setopt(e, CURLOPT_USERAGENT, h->agent);
	curl_easy_setopt(e, CURLOPT_HTTPHEADER, h->hdrs);
	if (!strcasecmp(h->verb, "POST")) {
		curl_easy_setopt(e, CURLOPT_POSTFIELDSIZE_LARGE, (curl_off_t)h->bodylen);
		curl_easy_setopt(e, CURLOPT_POSTFIELDS, h->body ? h->body : "");
	}
	curl_easy_setopt(e, CURLOPT_HEADERFUNCTION, on_header);
	curl_easy_setopt(e, CURLOPT_HEADERDATA, h);
	curl_easy_setopt(e, CURLOPT_WRITEFUNCTION, on_data);
	curl_easy_setopt(e, CURLOPT_WRITEDATA, h);
	curl_multi_add_handle(m, e);
	pthread_mutex_lock(&mu);
	h->easy = e;
	h->multi = m;
	pthread_mutex_unlock(&mu);
	ok = pump(h, 0);
	if (ok && !h->hdone)
		ok = fail(h->res ? map_error(h->res) : 12152);
	release(h);
	return ok;
}

static const char *find_header(const H *h, const char *name, size_t *vlen)
{
	size_t nl = strlen(name);
	const char *p = h->rh, *end = h->rh + h->rhlen;
	while (p < end) {
		const char *eol = memchr(p, '\n', end - p), *v, *e;
		if (!eol)
			eol = end;
		if ((size_t)(eol - p) > nl && !strncasecmp(p, name, nl) && p[nl] == ':') {
			for (v = p + nl + 1; v < eol && (*v == ' ' || *v == '\t'); v++)
				;
			for (e = eol; e > v && (e[-1] == '\r' || e[-1] == ' ' || e[-1] == '\t'); e--)
				;
			*vlen = e - v;
			return v;
		}
		p = eol + 1;
	}
	return NULL;
}

/* Levels: 19 status code, 5 Content-Length, 11 Last-Modified, 33 Location, 54 ETag (first occurrence). */
int32_t HttpQueryInfo(void *hRequest, uint32_t level, void *buffer, uint32_t *length, uint32_t *index)
{
	static const char *const names[64] = { [5] = "Content-Length", [11] = "Last-Modified", [33] = "Location", [54] = "ETag" };
	H *h = acquire(hRequest, H_REQUEST);
	char num[24];
	const char *v = NULL;
	size_t vn = 0, n;
	int32_t ok = 0;
	if (!h)
		return 0;
	level &= 0xFFFF;
	if (h->hdone && level == 19) {
		vn = sprintf(num, "%ld", h->status);
		v = num;
	} else if (h->hdone && level < 64 && names[level])
		v = find_header(h, names[level], &vn);
	n = v ? utf16(v, vn, NULL) : 0;
	if (!v) {
		*length = 0;
		fail(12150);	/* ERROR_HTTP_HEADER_NOT_FOUND */
	} else if (!buffer || *length < (n + 1) * 2) {
		*length = (n + 1) * 2;
		fail(122);	/* ERROR_INSUFFICIENT_BUFFER */
	} else {
		utf16(v, vn, buffer);
		((uint16_t *)buffer)[n] = 0;
		*length = n * 2;
		ok = 1;
	}
	release(h);
	return ok;
}

int32_t InternetReadFile(void *hFile, void *buffer, uint32_t toRead, uint32_t *read)
{
	H *h = acquire(hFile, H_REQUEST);
	int32_t ok;
	*read = 0;
	if (!h)
		return 0;
	if (!h->easy) {
		release(h);
		return fail(12019);
	}
	ok = pump(h, 1);
	if (ok && h->dlen > h->dpos) {
		size_t k = h->dlen - h->dpos < toRead ? h->dlen - h->dpos : toRead;
		memcpy(buffer, h->data + h->dpos, k);
		h->dpos += k;
		*read = k;
	} else if (ok && h->res)
		ok = fail(map_error(h->res));
	release(h);
	return ok;
}

/* Declared returning IntPtr by the caller; nothing to finish here. */
void *HttpEndRequest(void *hRequest, void *buffersOut, uint32_t flags, uint32_t context)
{
	return (void *)1;
}

/* Any thread; a call blocked on the handle wakes and fails with 12017, and frees it when it returns. */
int32_t InternetCloseHandle(void *hInternet)
{
	H **pp, *h;
	int now = 0;
	pthread_mutex_lock(&mu);
	for (pp = &live; *pp && (*pp)->id != (uintptr_t)hInternet; pp = &(*pp)->next)
		;
	if ((h = *pp)) {
		*pp = h->next;
		h->closed = 1;
		if (h->busy && h->multi)
			curl_multi_wakeup(h->multi);
		now = !h->busy;
	}
	pthread_mutex_unlock(&mu);
	if (!h)
		return fail(6);
	if (now)
		destroy(h);
	return 1;
}
