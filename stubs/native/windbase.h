/*
 * Stand-in for the Windows CE SDK header windbase.h: the part of the database API that coredll.c
 * provides and src/NativeHelper/NativeHelper.c uses. Layouts follow CE, with CE's fixed-size types
 * (DWORD = uint32_t, WORD = uint16_t, WCHAR = uint16_t) and native pointers.
 * One difference forced by 64 bits: the dwValue of CeSeekDatabase(Ex) is pointer-sized, because a
 * value seek passes a CEPROPVAL pointer in it; the other seek types use only its low 32 bits.
 */
#ifndef WINDBASE_H
#define WINDBASE_H
#include <stdint.h>

typedef int32_t BOOL;
typedef uint32_t CEOID;
typedef uint32_t CEPROPID;
typedef void *HANDLE;
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)

typedef struct { uint32_t Data1, Data2, Data3, Data4; } CEGUID;
typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;
typedef struct { uint32_t dwCount; uint8_t *lpb; } CEBLOB;
typedef union {
	int16_t iVal;
	uint16_t uiVal;
	int32_t lVal;
	uint32_t ulVal;
	FILETIME filetime;
	uint16_t *lpwstr;
	CEBLOB blob;
	BOOL boolVal;
	double dblVal;
} CEVALUNION;
typedef struct { CEPROPID propid; uint16_t wLenData, wFlags; CEVALUNION val; } CEPROPVAL;

#define CEVT_I2 2
#define CEVT_UI2 18
#define CEVT_I4 3
#define CEVT_UI4 19
#define CEVT_FILETIME 64
#define CEVT_LPWSTR 31
#define CEVT_BLOB 65
#define CEVT_BOOL 11
#define CEVT_R8 5
#define TypeFromPropID(id) ((uint16_t)((id) & 0xFFFF))

#define CEDB_PROPDELETE 0x0200
#define CEDB_ALLOWREALLOC 0x0001
#define CEDB_AUTOINCREMENT 0x0001

#define CEDB_SEEK_CEOID 0x01
#define CEDB_SEEK_BEGINNING 0x02
#define CEDB_SEEK_END 0x04
#define CEDB_SEEK_CURRENT 0x08
#define CEDB_SEEK_VALUEFIRSTEQUAL 0x20

#define CEDB_MAXDBASENAMELEN 32
#define CEDB_MAXSORTORDER 4
#define CEDB_MAXSORTPROP 3
#define CEDB_VALIDNAME 0x0001
#define CEDB_VALIDTYPE 0x0002
#define CEDB_VALIDSORTSPEC 0x0004
#define CEDBASEINFOEX_VERSION 2
#define SORTORDERSPECEX_VERSION 1

typedef struct {
	uint16_t wVersion, wNumProps, wKeyFlags, wReserved;
	CEPROPID rgPropID[CEDB_MAXSORTPROP];
	uint32_t rgdwFlags[CEDB_MAXSORTPROP];
} SORTORDERSPECEX;

typedef struct {
	uint16_t wVersion, wNumSortOrder;
	uint32_t dwFlags;
	uint16_t szDbaseName[CEDB_MAXDBASENAMELEN];
	uint32_t dwDbaseType, dwNumRecords, dwSize;
	FILETIME ftLastModified;
	SORTORDERSPECEX rgSortSpecs[CEDB_MAXSORTORDER];
} CEDBASEINFOEX;

typedef struct CEVOLUMEOPTIONS CEVOLUMEOPTIONS;
typedef struct CENOTIFYREQUEST CENOTIFYREQUEST;

uint32_t GetLastError(void);
void SetLastError(uint32_t err);
BOOL CloseHandle(HANDLE h);
BOOL CeMountDBVolEx(CEGUID *guid, const uint16_t *path, CEVOLUMEOPTIONS *options, uint32_t flags);
BOOL CeUnmountDBVol(CEGUID *guid);
BOOL CeFlushDBVol(CEGUID *guid);
CEOID CeCreateDatabaseEx2(CEGUID *guid, CEDBASEINFOEX *info);
HANDLE CeOpenDatabaseEx2(CEGUID *guid, CEOID *oid, const uint16_t *name, SORTORDERSPECEX *sort, uint32_t flags,
	CENOTIFYREQUEST *request);
BOOL CeDeleteDatabaseEx(CEGUID *guid, CEOID oid);
CEOID CeSeekDatabaseEx(HANDLE db, uint32_t type, uintptr_t value, uint16_t nvals, uint32_t *index);
CEOID CeSeekDatabase(HANDLE db, uint32_t type, uintptr_t value, uint32_t *index);
CEOID CeReadRecordPropsEx(HANDLE db, uint32_t flags, uint16_t *nprops, CEPROPID *ids, uint8_t **buf, uint32_t *size,
	HANDLE heap);
CEOID CeWriteRecordProps(HANDLE db, CEOID oid, uint16_t nprops, CEPROPVAL *props);
BOOL CeDeleteRecord(HANDLE db, CEOID oid);
#endif
