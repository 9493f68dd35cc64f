/*
 * The project's native helper (NativeHelper.dll on the device, libNativeHelper.so here), built against
 * coredll's database API (windbase.h). It gives SyvoFen.CeDb record calls with pointer-free buffers:
 * nProps entries of 16 bytes, then the payloads, each starting on a 4-byte boundary (little-endian).
 * Entry: bytes 0-3 propid = (id << 16) | type; 4-7 unused (0 on read); from byte 8 by type:
 *   CEVT_LPWSTR  8 = offset of the UTF-16 text with its NUL from the buffer start; on read 12 = its byte
 *                size with the NUL (on write 12 is stale and the NUL ends the text);
 *   CEVT_BLOB    8 = size, 12 = offset (not used when the size is 0);
 *   other types  the value itself (CEVALUNION bytes; a bool is read from byte 8 alone).
 * Also two platform helpers WinApi declares.
 */
#include <stdlib.h>
#include <string.h>
#include <windbase.h>
#include <notify.h>
#include <connmgr.h>

/* Per thread and reused: C# copies a read buffer out at once and never frees it. */
static __thread uint8_t *cebuf, *outbuf;
static __thread uint32_t cesize, outsize;

static uint32_t rd32(const uint8_t *p) { uint32_t x; memcpy(&x, p, 4); return x; }
static void wr32(uint8_t *p, uint32_t x) { memcpy(p, &x, 4); }
static uint32_t align4(uint32_t n) { return (n + 3) & ~3u; }
static uint16_t fold(uint16_t c) { return c >= 'a' && c <= 'z' ? c - 32 : c; }

static SORTORDERSPECEX sortspec(CEPROPID prop, uint32_t flags)
{
	SORTORDERSPECEX s;
	memset(&s, 0, sizeof s);
	s.wVersion = SORTORDERSPECEX_VERSION;
	s.wNumProps = 1;
	s.rgPropID[0] = prop;
	s.rgdwFlags[0] = flags;
	return s;
}

/* Returns the new database's oid, 0 on failure (a name of CEDB_MAXDBASENAMELEN or more is refused). */
CEOID DratarelDBCreateDatabase(CEGUID *volume, const uint16_t *name, CEPROPID sortProp, uint32_t sortFlags)
{
	CEDBASEINFOEX info;
	int n;
	memset(&info, 0, sizeof info);
	info.wVersion = CEDBASEINFOEX_VERSION;
	info.dwFlags = CEDB_VALIDNAME | CEDB_VALIDSORTSPEC;
	for (n = 0; n < CEDB_MAXDBASENAMELEN && name[n]; n++)
		info.szDbaseName[n] = name[n];
	if (sortProp) {
		info.wNumSortOrder = 1;
		info.rgSortSpecs[0] = sortspec(sortProp, sortFlags);
	}
	return CeCreateDatabaseEx2(volume, &info);
}

/* Returns the handle (INVALID_HANDLE_VALUE on failure) and sets *oid. */
HANDLE DratarelDBOpenDatabase(CEGUID *volume, const uint16_t *name, uint32_t flags, CEPROPID sortProp,
	uint32_t sortFlags, CEOID *oid)
{
	SORTORDERSPECEX sort = sortspec(sortProp, sortFlags);
	return CeOpenDatabaseEx2(volume, oid, name, sortProp ? &sort : NULL, flags, NULL);
}

/* oid 0 inserts; returns the record's oid, 0 on failure. */
CEOID DratarelDBWriteRecord(HANDLE db, CEOID oid, uint16_t nProps, const uint8_t *buf)
{
	static const uint16_t empty = 0;
	CEPROPVAL *pv = calloc(nProps ? nProps : 1, sizeof *pv);
	CEOID r;
	uint16_t i;
	for (i = 0; i < nProps; i++) {
		const uint8_t *e = buf + 16 * i;
		uint32_t off = rd32(e + 8);
		pv[i].propid = rd32(e);
		switch (TypeFromPropID(pv[i].propid)) {
		case CEVT_LPWSTR:	/* a string never set has no payload, its offset points into the entries */
			pv[i].val.lpwstr = (uint16_t *)(off >= 16u * nProps ? buf + off : (const uint8_t *)&empty);
			break;
		case CEVT_BLOB:
			if ((pv[i].val.blob.dwCount = off))
				pv[i].val.blob.lpb = (uint8_t *)buf + rd32(e + 12);
			break;
		case CEVT_BOOL:
			pv[i].val.boolVal = e[8] != 0;
			break;
		default:
			memcpy(&pv[i].val, e + 8, 8);
		}
	}
	r = CeWriteRecordProps(db, oid, nProps, pv);
	free(pv);
	return r;
}

static uint32_t paysize(const CEPROPVAL *p)
{
	uint32_t n = 0;
	if (TypeFromPropID(p->propid) == CEVT_BLOB)
		return p->val.blob.dwCount;
	if (TypeFromPropID(p->propid) != CEVT_LPWSTR)
		return 0;
	while (p->val.lpwstr[n])
		n++;
	return 2 * (n + 1);
}

/* Reads the record under the cursor (the cursor advances if the database was opened with AutoIncrement). */
CEOID DratarelDBReadRecord(HANDLE db, int16_t *nProps, uint8_t **buf, int32_t *size)
{
	uint16_t n = 0, i;
	uint32_t need, pos;
	CEPROPVAL *pv;
	CEOID oid = CeReadRecordPropsEx(db, CEDB_ALLOWREALLOC, &n, NULL, &cebuf, &cesize, NULL);
	if (!oid)
		return 0;
	pv = (CEPROPVAL *)cebuf;
	for (need = 16u * n, i = 0; i < n; i++)
		need += align4(paysize(&pv[i]));
	if (need > outsize)
		outbuf = realloc(outbuf, outsize = need);
	if (need)
		memset(outbuf, 0, need);
	for (pos = 16u * n, i = 0; i < n; i++) {
		uint8_t *e = outbuf + 16 * i;
		uint32_t len = paysize(&pv[i]);
		wr32(e, pv[i].propid);
		if (TypeFromPropID(pv[i].propid) == CEVT_LPWSTR) {
			wr32(e + 8, pos);
			wr32(e + 12, len);
			memcpy(outbuf + pos, pv[i].val.lpwstr, len);
		} else if (TypeFromPropID(pv[i].propid) == CEVT_BLOB) {
			wr32(e + 8, len);
			wr32(e + 12, pos);
			if (len)
				memcpy(outbuf + pos, pv[i].val.blob.lpb, len);
		} else
			memcpy(e + 8, &pv[i].val, 8);
		pos += align4(len);
	}
	*nProps = n;
	*buf = outbuf;
	*size = need;
	return oid;
}

void DratarelDBLocalToArray(const uint8_t *buf, uint8_t *data, int32_t size)
{
	if (size > 0)
		memcpy(data, buf, size);
}

/* Moves the cursor to the first record (in insertion order) whose string property equals value; returns its
 * oid, or 0 and leaves the cursor where it was. */
CEOID DratarelDBSeekFirstEqualString(HANDLE db, CEPROPID propId, const uint16_t *value)
{
	CEPROPVAL pv;
	uint32_t index;
	memset(&pv, 0, sizeof pv);
	pv.propid = propId;
	pv.val.lpwstr = (uint16_t *)value;
	return CeSeekDatabaseEx(db, CEDB_SEEK_VALUEFIRSTEQUAL, (uintptr_t)&pv, 1, &index);
}

/* Clears every notification whose application's file name is appName (without regard to case). */
void DratarelRemoveAllNotifications(const uint16_t *appName)
{
	int32_t *handles;
	uint32_t n = 0, i, size;
	CeGetUserNotificationHandles(NULL, 0, &n);
	handles = calloc(n + 1, sizeof *handles);
	if (!CeGetUserNotificationHandles(handles, n, &n))
		n = 0;
	for (i = 0; i < n; i++) {
		CE_NOTIFICATION_INFO_HEADER *info;
		const uint16_t *app, *p;
		size = 0;
		CeGetUserNotification(handles[i], 0, &size, NULL);
		info = malloc(size + 1);
		if (CeGetUserNotification(handles[i], size, &size, (uint8_t *)info) && info->pcent &&
			(app = info->pcent->lpszApplication)) {
			for (p = app; *p; p++)
				if (*p == '\\' || *p == '/')
					app = p + 1;
			for (p = appName; *app && *p && fold(*app) == fold(*p); app++, p++)
				;
			if (!*app && !*p)
				CeClearUserNotification(handles[i]);
		}
		free(info);
	}
	free(handles);
}

static void copy(uint16_t *to, int32_t size, const uint16_t *from)
{
	int32_t i;
	for (i = 0; i < size - 1 && from[i]; i++)
		to[i] = from[i];
	if (size > 0)
		to[i] = 0;
}

/* The connection's HTTP proxy as the connection manager gives it; the buffers stay empty without one. */
BOOL DratarelGetConnectionProxyString(HANDLE connection, uint16_t *proxy, int32_t proxySize, uint16_t *user,
	int32_t userSize, uint16_t *password, int32_t passwordSize)
{
	PROXY_CONFIG config;
	memset(&config, 0, sizeof config);
	config.dwType = CONNMGR_FLAG_PROXY_HTTP;
	if (ConnMgrProviderMessage(connection, &IID_ConnPrv_IProxyExtension, NULL, 0, 0, (uint8_t *)&config,
		sizeof config) != S_OK || !config.dwEnable)
		memset(&config, 0, sizeof config);
	copy(proxy, proxySize, config.szProxyServer);
	copy(user, userSize, config.szUsername);
	copy(password, passwordSize, config.szPassword);
	return 1;
}
