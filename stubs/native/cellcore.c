/*
 * Stand-in for Windows CE's CellCore.dll (connection manager and extended TAPI), built as libcellcore.so.
 * Only what the program calls: a data connection is always there (ConnMgr*), its HTTP proxy is the machine's
 * http_proxy setting, and the phone line queries fail so that MC_Config falls back.
 */
#include <stdlib.h>
#include <string.h>
#include "connmgr.h"
#include "text.h"

#define CONNMGR_STATUS_CONNECTED 0x10
#define LINEERR_OPERATIONUNAVAIL ((int32_t)0x80000048)

int32_t ConnMgrEstablishConnectionSync(void *info, void **connection, uint32_t timeout, uint32_t *status)
{
	*connection = (void *)1;
	*status = CONNMGR_STATUS_CONNECTED;
	return 0;
}

int32_t ConnMgrReleaseConnection(void *connection, int32_t cache)
{
	return 0;
}

int32_t ConnMgrSetConnectionPriority(void *connection, int32_t priority)
{
	return 0;
}

/* n bytes of s as a field of max UTF-16 units with its NUL; empty if they do not fit. */
static void field(uint16_t *out, size_t max, const char *s, size_t n)
{
	out[utf16(s, n, NULL) < max ? utf16(s, n, out) : 0] = 0;
}

/* The HTTP proxy of every connection: http_proxy as [scheme://][user[:password]@]host[:port][/...]; none
 * (E_NOINTERFACE) when it is not set. */
int32_t ConnMgrProviderMessage(void *connection, const GUID *provider, uint32_t *index, uint32_t msg1, uint32_t msg2,
	uint8_t *params, uint32_t size)
{
	PROXY_CONFIG *config = (PROXY_CONFIG *)params;
	const char *proxy = getenv("http_proxy"), *host, *at, *colon;
	size_t end;
	if (!proxy || !*proxy)
		return E_NOINTERFACE;
	host = strstr(proxy, "://");
	host = host ? host + 3 : proxy;
	end = strcspn(host, "/");
	at = memchr(host, '@', end);
	if (at) {
		colon = memchr(host, ':', at - host);
		field(config->szUsername, sizeof config->szUsername / 2, host, (colon ? colon : at) - host);
		if (colon)
			field(config->szPassword, sizeof config->szPassword / 2, colon + 1, at - colon - 1);
		end -= at + 1 - host;
		host = at + 1;
	}
	field(config->szProxyServer, sizeof config->szProxyServer / 2, host, end);
	config->dwEnable = 1;
	return S_OK;
}

/* The buffers are left as they are. */
int32_t lineGetGeneralInfo(void *line, uint8_t *info)
{
	return LINEERR_OPERATIONUNAVAIL;
}

int32_t lineGetCurrentOperator(void *line, uint8_t *info)
{
	return LINEERR_OPERATIONUNAVAIL;
}
