/* Stand-in for the Windows Mobile SDK's connmgr.h and connmgr_proxy.h: the connection manager's proxy query,
 * which cellcore.c provides and NativeHelper.c uses. */
#ifndef CONNMGR_H
#define CONNMGR_H
#include <stdint.h>

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
static const GUID IID_ConnPrv_IProxyExtension =
	{ 0xaf96b0bd, 0xa481, 0x482c, { 0xa0, 0x94, 0xa8, 0x44, 0x87, 0x67, 0xa0, 0xc0 } };
#define S_OK 0
#define E_NOINTERFACE ((int32_t)0x80004002)
#define CONNMGR_FLAG_PROXY_HTTP 0x1

typedef struct {
	uint32_t dwType;
	int32_t dwEnable;
	uint16_t szProxyServer[256], szUsername[32], szPassword[32];
} PROXY_CONFIG;

int32_t ConnMgrProviderMessage(void *connection, const GUID *provider, uint32_t *index, uint32_t msg1, uint32_t msg2,
	uint8_t *params, uint32_t size);
#endif
