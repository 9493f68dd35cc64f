/*
 * Stand-in for Windows CE's CellCore.dll (connection manager and extended TAPI), built as libcellcore.so.
 * Only what the program calls: a data connection is always there (ConnMgr*), and the phone line queries
 * fail so that MC_Config falls back.
 */
#include <stdint.h>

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

/* The buffers are left as they are. */
int32_t lineGetGeneralInfo(void *line, uint8_t *info)
{
	return LINEERR_OPERATIONUNAVAIL;
}

int32_t lineGetCurrentOperator(void *line, uint8_t *info)
{
	return LINEERR_OPERATIONUNAVAIL;
}
