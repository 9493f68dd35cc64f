/*
 * Stand-in for Windows CE's coredll.dll, built as libcoredll.so (Mono finds DllImport "coredll" and
 * "coredll.dll" there). Only what the program calls.
 * - The database API is a working record store. A mounted volume lives in memory and in the file the
 *   caller names: read on mount (a file that does not parse fails with 1358), written on flush and on the
 *   last unmount (mounting a mounted path shares it). Databases are found by name without regard to case;
 *   records keep insertion order and oids that are positive, per volume and persistent. Sort orders are
 *   accepted and not applied. Read buffers come from malloc/realloc (LocalAlloc on the device).
 *   File layout (little-endian): "CEDBVOL1", u32 next oid, u32 database count, then per database u32 oid,
 *   u32 name length in UTF-16 units, the name, u32 record count, then per record u32 oid, u32 property
 *   count, then per property u32 propid and either u32 size + bytes (CEVT_LPWSTR with its NUL, CEVT_BLOB)
 *   or the 8 value bytes of CEVALUNION.
 * - Events (CreateEvent/EventModify/WaitForSingleObject) work with one condition variable; database
 *   cursors, events and files (for SetFileTime) are handles closed by one CloseHandle.
 * - Storage cards are folders in a folder that SYVOFEN_CARDS names (see FindFirstFlashCard).
 * - Window, shell, phone and power calls answer so that the callers go on (see each).
 * One mutex guards all shared state; the last error is per thread.
 */
#define _XOPEN_SOURCE 700
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <sys/utsname.h>
#include <time.h>
#include <unistd.h>
#include "windbase.h"
#include "notify.h"
#include "text.h"

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NO_MORE_FILES 18
#define ERROR_GEN_FAILURE 31
#define ERROR_SHARING_VIOLATION 32
#define ERROR_DUP_NAME 52
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INTERNAL_DB_CORRUPTION 1358
#define MAGIC "CEDBVOL1"

static __thread uint32_t last_error;
uint32_t GetLastError(void) { return last_error; }
void SetLastError(uint32_t err) { last_error = err; }
static int fail(uint32_t err) { last_error = err; return 0; }
static uint32_t oserr(void) { return errno == ENOENT ? ERROR_PATH_NOT_FOUND : errno == EACCES ? ERROR_ACCESS_DENIED : ERROR_GEN_FAILURE; }

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;	/* broadcast on every SetEvent */
#define LOCK pthread_mutex_lock(&mu)
#define UNLOCK pthread_mutex_unlock(&mu)

static void *memdup(const void *p, size_t n) { return n ? memcpy(malloc(n), p, n) : NULL; }
static size_t wlen(const uint16_t *s) { size_t n = 0; while (s[n]) n++; return n; }
static uint16_t fold(uint16_t c) { return c >= 'a' && c <= 'z' ? c - 32 : c; }
static int wsame(const uint16_t *a, const uint16_t *b, int nocase)
{
	for (; *a && (nocase ? fold(*a) == fold(*b) : *a == *b); a++, b++);
	return nocase ? fold(*a) == fold(*b) : *a == *b;
}

/* ---- handles ---- */
enum { H_FREE, H_DB, H_EVENT, H_FILE, H_FIND };
typedef struct Ev { struct Ev *next; uint16_t *name; int manual, set, refs; } Ev;
typedef struct Vol Vol;
typedef struct Db Db;
typedef struct { int kind; Vol *v; Db *d; uint32_t pos, flags; Ev *ev; int fd; } Handle;
static Handle *hs;
static uint32_t nhs;
static Ev *evs;
#define HBASE 0x10000

static HANDLE newh(Handle h)
{
	uint32_t i;
	for (i = 0; i < nhs && hs[i].kind; i++);
	if (i == nhs)
		hs = realloc(hs, ++nhs * sizeof *hs);
	hs[i] = h;
	return (HANDLE)(uintptr_t)(HBASE + 4 * i);
}

/* kind 0: any kind. The pointer is valid until the next newh. */
static Handle *geth(HANDLE h, int kind)
{
	uintptr_t x = (uintptr_t)h - HBASE;
	if ((uintptr_t)h < HBASE || x % 4 || x / 4 >= nhs || !hs[x / 4].kind || (kind && hs[x / 4].kind != kind)) {
		fail(ERROR_INVALID_HANDLE);
		return NULL;
	}
	return &hs[x / 4];
}

static void unref(Ev *e)
{
	Ev **pp;
	if (--e->refs)
		return;
	for (pp = &evs; *pp != e; pp = &(*pp)->next);
	*pp = e->next;
	free(e->name);
	free(e);
}

BOOL CloseHandle(HANDLE h)
{
	Handle *x;
	LOCK;
	if ((x = geth(h, 0))) {
		if (x->kind == H_EVENT)
			unref(x->ev);
		if (x->kind == H_FILE)
			close(x->fd);
		x->kind = H_FREE;
	}
	UNLOCK;
	return x != NULL;
}

/* ---- record store ---- */
typedef struct { CEPROPID id; uint32_t n; uint8_t *p; CEVALUNION v; } Prop;	/* p, n: text with NUL or blob */
typedef struct { CEOID oid; uint32_t np; Prop *pr; } Rec;
struct Db { Db *next; CEOID oid; uint16_t *name; uint32_t n; Rec *r; };
struct Vol { Vol *next; char *path; CEGUID g; int refs; CEOID nextoid; Db *dbs; };
static Vol *vols;
static uint32_t serial;

static int isvar(CEPROPID id) { return TypeFromPropID(id) == CEVT_LPWSTR || TypeFromPropID(id) == CEVT_BLOB; }

static void setprop(Prop *d, const CEPROPVAL *s)
{
	static const uint16_t none = 0;
	const uint16_t *w = s->val.lpwstr ? s->val.lpwstr : &none;
	free(d->p);
	memset(d, 0, sizeof *d);
	d->id = s->propid;
	if (TypeFromPropID(s->propid) == CEVT_LPWSTR)
		d->n = 2 * (wlen(w) + 1), d->p = memdup(w, d->n);
	else if (TypeFromPropID(s->propid) == CEVT_BLOB)
		d->n = s->val.blob.dwCount, d->p = memdup(s->val.blob.lpb, d->n);
	else
		d->v = s->val;
}

static Prop *findprop(Rec *r, CEPROPID id)
{
	uint32_t j;
	for (j = 0; j < r->np; j++)
		if (r->pr[j].id == id)
			return &r->pr[j];
	return NULL;
}

static void freerec(Rec *r)
{
	uint32_t j;
	for (j = 0; j < r->np; j++)
		free(r->pr[j].p);
	free(r->pr);
}

static void freedb(Db *d)
{
	uint32_t i;
	for (i = 0; i < d->n; i++)
		freerec(&d->r[i]);
	free(d->r);
	free(d->name);
	free(d);
}

static void freevol(Vol *v)
{
	Db *d;
	while ((d = v->dbs))
		v->dbs = d->next, freedb(d);
	free(v->path);
	free(v);
}

static Vol *findvol(const CEGUID *g)
{
	Vol *v;
	for (v = vols; v && !(g && !memcmp(&v->g, g, sizeof *g)); v = v->next);
	if (!v)
		fail(ERROR_INVALID_PARAMETER);
	return v;
}

static Db *finddb(Vol *v, const uint16_t *name, CEOID oid)
{
	Db *d;
	for (d = v->dbs; d && !(name ? wsame(d->name, name, 1) : d->oid == oid); d = d->next);
	return d;
}

/* A database handle whose volume is still mounted */
static Handle *dbh(HANDLE h)
{
	Handle *x = geth(h, H_DB);
	if (x && !x->d)
		x = NULL, fail(ERROR_INVALID_HANDLE);
	return x;
}

typedef struct { uint8_t *b; size_t n, cap; } Buf;
static void put(Buf *b, const void *p, size_t n)
{
	if (b->n + n > b->cap)
		b->b = realloc(b->b, b->cap = 2 * (b->n + n));
	if (n)
		memcpy(b->b + b->n, p, n);
	b->n += n;
}
static void put32(Buf *b, uint32_t x) { put(b, &x, 4); }

/* Writes the volume's file (through a temporary file, renamed over it) */
static int save(Vol *v)
{
	Buf b = { 0 };
	Db *d;
	uint32_t i, j, nd = 0, err = 0;
	char *tmp = malloc(strlen(v->path) + 5);
	FILE *f;
	for (d = v->dbs; d; d = d->next)
		nd++;
	put(&b, MAGIC, 8);
	put32(&b, v->nextoid);
	put32(&b, nd);
	for (d = v->dbs; d; d = d->next) {
		put32(&b, d->oid);
		put32(&b, wlen(d->name));
		put(&b, d->name, 2 * wlen(d->name));
		put32(&b, d->n);
		for (i = 0; i < d->n; i++) {
			put32(&b, d->r[i].oid);
			put32(&b, d->r[i].np);
			for (j = 0; j < d->r[i].np; j++) {
				Prop *p = &d->r[i].pr[j];
				put32(&b, p->id);
				if (isvar(p->id))
					put32(&b, p->n), put(&b, p->p, p->n);
				else
					put(&b, &p->v, 8);
			}
		}
	}
	sprintf(tmp, "%s.tmp", v->path);
	if (!(f = fopen(tmp, "wb")))
		err = oserr();
	else {
		if (fwrite(b.b, 1, b.n, f) != b.n)
			err = oserr();
		if (fclose(f) && !err)
			err = oserr();
		if (!err && rename(tmp, v->path))
			err = oserr();
		if (err)
			unlink(tmp);
	}
	free(tmp);
	free(b.b);
	return err ? fail(err) : 1;
}

typedef struct { const uint8_t *p, *e; int bad; } Rd;
static const uint8_t *get(Rd *r, size_t n)
{
	const uint8_t *q = r->p;
	if (r->bad || (size_t)(r->e - q) < n) {
		r->bad = 1;
		return NULL;
	}
	r->p += n;
	return q;
}
static uint32_t get32(Rd *r)
{
	uint32_t x = 0;
	const uint8_t *q = get(r, 4);
	if (q)
		memcpy(&x, q, 4);
	return x;
}

/* Parses a volume file into v; 0 if it does not parse */
static int load(Vol *v, const uint8_t *p, size_t n)
{
	Rd r = { p, p + n, 0 };
	const uint8_t *q = get(&r, 8);
	Db **tail = &v->dbs;
	uint32_t nd, nr, np, nl, i, j, k;
	if (!q || memcmp(q, MAGIC, 8))
		return 0;
	v->nextoid = get32(&r);
	nd = get32(&r);
	for (i = 0; i < nd && !r.bad; i++) {
		Db *d = *tail = calloc(1, sizeof *d);
		tail = &d->next;
		d->oid = get32(&r);
		nl = get32(&r);
		if (!(q = get(&r, 2 * (size_t)nl)))
			break;
		d->name = calloc(nl + 1, 2);
		memcpy(d->name, q, 2 * (size_t)nl);
		nr = get32(&r);
		for (j = 0; j < nr && !r.bad; j++) {
			Rec *rc;
			d->r = realloc(d->r, (d->n + 1) * sizeof *d->r);
			rc = memset(&d->r[d->n++], 0, sizeof *rc);
			rc->oid = get32(&r);
			np = get32(&r);
			for (k = 0; k < np && !r.bad; k++) {
				Prop *pp;
				rc->pr = realloc(rc->pr, (rc->np + 1) * sizeof *pp);
				pp = memset(&rc->pr[rc->np++], 0, sizeof *pp);
				pp->id = get32(&r);
				if (!isvar(pp->id)) {
					if ((q = get(&r, 8)))
						memcpy(&pp->v, q, 8);
				} else if ((q = get(&r, pp->n = get32(&r)))) {
					pp->p = memdup(q, pp->n);
					if (TypeFromPropID(pp->id) == CEVT_LPWSTR && (pp->n < 2 || pp->n % 2 || q[pp->n - 1] || q[pp->n - 2]))
						r.bad = 1;
				}
			}
		}
	}
	return !r.bad && r.p == r.e;
}

BOOL CeMountDBVolEx(CEGUID *g, const uint16_t *wpath, CEVOLUMEOPTIONS *options, uint32_t flags)
{
	char *path;
	Vol *v;
	FILE *f;
	int ok = 1;
	path = utf8(wpath);
	LOCK;
	for (v = vols; v && strcmp(v->path, path); v = v->next);
	if (v) {
		v->refs++;
		free(path);
	} else {
		v = calloc(1, sizeof *v);
		v->path = path;
		v->nextoid = 1;
		if ((f = fopen(path, "rb"))) {
			Buf b = { 0 };
			uint8_t chunk[8192];
			size_t k;
			while ((k = fread(chunk, 1, sizeof chunk, f)) > 0)
				put(&b, chunk, k);
			if (ferror(f))
				ok = fail(oserr());
			else if (!load(v, b.b, b.n))
				ok = fail(ERROR_INTERNAL_DB_CORRUPTION);
			fclose(f);
			free(b.b);
		} else
			ok = errno == ENOENT ? save(v) : fail(oserr());
		if (!ok) {
			freevol(v);
			v = NULL;
		} else {
			v->g.Data1 = ++serial;
			v->g.Data2 = 0x42446543;	/* neither the system (0) nor the invalid (-1) guid */
			v->refs = 1;
			v->next = vols;
			vols = v;
		}
	}
	if (v)
		*g = v->g;
	UNLOCK;
	return v != NULL;
}

BOOL CeUnmountDBVol(CEGUID *g)
{
	Vol **pp, *v;
	uint32_t i;
	int ok = 1;
	LOCK;
	for (pp = &vols; *pp && !(g && !memcmp(&(*pp)->g, g, sizeof *g)); pp = &(*pp)->next);
	if (!(v = *pp))
		ok = fail(ERROR_INVALID_PARAMETER);
	else if (--v->refs == 0) {
		ok = save(v);
		*pp = v->next;
		for (i = 0; i < nhs; i++)
			if (hs[i].kind == H_DB && hs[i].v == v)
				hs[i].v = NULL, hs[i].d = NULL;
		freevol(v);
	}
	UNLOCK;
	return ok;
}

BOOL CeFlushDBVol(CEGUID *g)
{
	Vol *v;
	int ok;
	LOCK;
	ok = (v = findvol(g)) && save(v);
	UNLOCK;
	return ok;
}

CEOID CeCreateDatabaseEx2(CEGUID *g, CEDBASEINFOEX *info)
{
	Vol *v;
	Db *d, **pp;
	CEOID oid = 0;
	size_t n = 0;
	if (info && (info->dwFlags & CEDB_VALIDNAME))
		while (n < CEDB_MAXDBASENAMELEN && info->szDbaseName[n])
			n++;
	if (n == 0 || n == CEDB_MAXDBASENAMELEN)
		return fail(ERROR_INVALID_PARAMETER);
	LOCK;
	if ((v = findvol(g))) {
		if (finddb(v, info->szDbaseName, 0))
			fail(ERROR_DUP_NAME);
		else {
			for (pp = &v->dbs; *pp; pp = &(*pp)->next);
			d = *pp = calloc(1, sizeof *d);
			d->oid = oid = v->nextoid++;
			d->name = memdup(info->szDbaseName, 2 * (n + 1));
		}
	}
	UNLOCK;
	return oid;
}

/* The database named (or, without a name, the one with *oid); sets *oid. The cursor starts on the first record. */
HANDLE CeOpenDatabaseEx2(CEGUID *g, CEOID *oid, const uint16_t *name, SORTORDERSPECEX *sort, uint32_t flags,
	CENOTIFYREQUEST *request)
{
	HANDLE h = INVALID_HANDLE_VALUE;
	Handle x = { H_DB };
	Vol *v;
	LOCK;
	if ((v = findvol(g))) {
		if (!(x.d = finddb(v, name, oid ? *oid : 0)))
			fail(ERROR_FILE_NOT_FOUND);
		else {
			x.v = v;
			x.flags = flags;
			h = newh(x);
			if (oid)
				*oid = x.d->oid;
		}
	}
	UNLOCK;
	return h;
}

BOOL CeDeleteDatabaseEx(CEGUID *g, CEOID oid)
{
	Vol *v;
	Db **pp, *d;
	uint32_t i;
	int ok = 0;
	LOCK;
	if ((v = findvol(g))) {
		for (pp = &v->dbs; *pp && (*pp)->oid != oid; pp = &(*pp)->next);
		if (!(d = *pp))
			fail(ERROR_FILE_NOT_FOUND);
		else {
			for (i = 0; i < nhs && !(hs[i].kind == H_DB && hs[i].d == d); i++);
			if (i < nhs)
				fail(ERROR_SHARING_VIOLATION);
			else
				*pp = d->next, freedb(d), ok = 1;
		}
	}
	UNLOCK;
	return ok;
}

/* Value seeks compare strings (the only kind the callers make), case-sensitively. */
static int hasval(Rec *r, const CEPROPVAL *s)
{
	Prop *p = findprop(r, s->propid);
	return p && TypeFromPropID(s->propid) == CEVT_LPWSTR && s->val.lpwstr &&
		p->n == 2 * (wlen(s->val.lpwstr) + 1) && !memcmp(p->p, s->val.lpwstr, p->n);
}

/* Returns the oid landed on and moves the cursor there; 0 and the cursor unmoved when there is none. */
CEOID CeSeekDatabaseEx(HANDLE h, uint32_t type, uintptr_t value, uint16_t nvals, uint32_t *index)
{
	Handle *x;
	int32_t off = (int32_t)(uint32_t)value;
	int64_t i = -1;
	uint32_t k;
	CEOID oid = 0;
	LOCK;
	if ((x = dbh(h))) {
		Db *d = x->d;
		switch (type) {
		case CEDB_SEEK_CEOID:
			for (k = 0; k < d->n; k++)
				if (d->r[k].oid == (CEOID)off)
					i = k;
			break;
		case CEDB_SEEK_BEGINNING: i = off; break;
		case CEDB_SEEK_CURRENT: i = (int64_t)x->pos + off; break;
		case CEDB_SEEK_END: i = (int64_t)d->n - 1 - off; break;
		case CEDB_SEEK_VALUEFIRSTEQUAL:
			for (k = 0; k < d->n && i < 0; k++)
				if (hasval(&d->r[k], (const CEPROPVAL *)value))
					i = k;
		}
		if (i >= 0 && i < d->n) {
			x->pos = i;
			oid = d->r[i].oid;
			*index = i;
		} else
			fail(ERROR_NO_MORE_ITEMS);
	}
	UNLOCK;
	return oid;
}

CEOID CeSeekDatabase(HANDLE h, uint32_t type, uintptr_t value, uint32_t *index)
{
	return CeSeekDatabaseEx(h, type, value, 1, index);
}

/*
 * Reads all properties (ids must be NULL) of the record under the cursor into *buf, grown as needed (NativeHelper
 * asks CEDB_ALLOWREALLOC): the CEPROPVALs, then the texts and blobs they point to. With CEDB_AUTOINCREMENT the
 * cursor then moves to the next record.
 */
CEOID CeReadRecordPropsEx(HANDLE h, uint32_t flags, uint16_t *nprops, CEPROPID *ids, uint8_t **buf, uint32_t *size,
	HANDLE heap)
{
	Handle *x;
	CEOID oid = 0;
	LOCK;
	if ((x = dbh(h)) && x->pos >= x->d->n)
		fail(ERROR_NO_MORE_ITEMS);
	else if (x) {
		Rec *r = &x->d->r[x->pos];
		size_t need = r->np * sizeof(CEPROPVAL);
		uint32_t j;
		CEPROPVAL *pv;
		uint8_t *data;
		for (j = 0; j < r->np; j++)
			need += (r->pr[j].n + 7) & ~7u;
		if (need > *size)
			*buf = realloc(*buf, *size = need);
		pv = (CEPROPVAL *)*buf;
		data = *buf + r->np * sizeof *pv;
		for (j = 0; j < r->np; j++) {
			Prop *p = &r->pr[j];
			memset(&pv[j], 0, sizeof *pv);
			pv[j].propid = p->id;
			pv[j].val = p->v;
			if (p->n)
				memcpy(data, p->p, p->n);
			if (TypeFromPropID(p->id) == CEVT_LPWSTR)
				pv[j].val.lpwstr = (uint16_t *)data;
			else if (TypeFromPropID(p->id) == CEVT_BLOB)
				pv[j].val.blob.dwCount = p->n, pv[j].val.blob.lpb = data;
			data += (p->n + 7) & ~7u;
		}
		*nprops = r->np;
		oid = r->oid;
		if (x->flags & CEDB_AUTOINCREMENT)
			x->pos++;
	}
	UNLOCK;
	return oid;
}

/* oid 0 appends a new record; otherwise the properties replace those with the same id, the others stay. */
CEOID CeWriteRecordProps(HANDLE h, CEOID oid, uint16_t nprops, CEPROPVAL *props)
{
	Handle *x;
	Rec *r = NULL;
	uint32_t i;
	if (nprops && !props)
		return fail(ERROR_INVALID_PARAMETER);
	LOCK;
	if ((x = dbh(h))) {
		Db *d = x->d;
		if (!oid) {
			d->r = realloc(d->r, (d->n + 1) * sizeof *d->r);
			r = memset(&d->r[d->n++], 0, sizeof *r);
			r->oid = oid = x->v->nextoid++;
		} else {
			for (i = 0; i < d->n && d->r[i].oid != oid; i++);
			if (i < d->n)
				r = &d->r[i];
			else
				oid = fail(ERROR_INVALID_PARAMETER);
		}
		for (i = 0; r && i < nprops; i++) {
			Prop *p = findprop(r, props[i].propid);
			if (!p) {
				r->pr = realloc(r->pr, (r->np + 1) * sizeof *p);
				p = memset(&r->pr[r->np++], 0, sizeof *p);
			}
			setprop(p, &props[i]);
		}
	}
	UNLOCK;
	return oid;
}

/* Cursors behind the deleted record step back, so they stay on their records. */
BOOL CeDeleteRecord(HANDLE h, CEOID oid)
{
	Handle *x;
	uint32_t i, k;
	int ok = 0;
	LOCK;
	if ((x = dbh(h))) {
		Db *d = x->d;
		for (i = 0; i < d->n && d->r[i].oid != oid; i++);
		if (i == d->n)
			fail(ERROR_INVALID_PARAMETER);
		else {
			freerec(&d->r[i]);
			memmove(&d->r[i], &d->r[i + 1], (d->n - i - 1) * sizeof *d->r);
			d->n--;
			for (k = 0; k < nhs; k++)
				if (hs[k].kind == H_DB && hs[k].d == d && hs[k].pos > i)
					hs[k].pos--;
			ok = 1;
		}
	}
	UNLOCK;
	return ok;
}

/* ---- events (SetEvent/ResetEvent are EventModify on CE) ---- */
HANDLE CreateEvent(void *attributes, BOOL manual, BOOL initial, const uint16_t *name)
{
	Ev *e = NULL;
	Handle x = { H_EVENT };
	HANDLE h;
	LOCK;
	if (name)
		for (e = evs; e && !(e->name && wsame(e->name, name, 0)); e = e->next);
	if (e) {
		e->refs++;
		SetLastError(ERROR_ALREADY_EXISTS);
	} else {
		e = calloc(1, sizeof *e);
		e->manual = manual;
		e->set = initial;
		e->refs = 1;
		e->name = name ? memdup(name, 2 * (wlen(name) + 1)) : NULL;
		e->next = evs;
		evs = e;
		SetLastError(0);
	}
	x.ev = e;
	h = newh(x);
	UNLOCK;
	return h;
}

BOOL EventModify(HANDLE h, uint32_t func)
{
	Handle *x;
	int ok = 0;
	LOCK;
	if ((x = geth(h, H_EVENT))) {
		if (func == 3) {	/* EVENT_SET */
			x->ev->set = ok = 1;
			pthread_cond_broadcast(&cv);
		} else if (func == 2)	/* EVENT_RESET */
			x->ev->set = 0, ok = 1;
	}
	UNLOCK;
	return ok;
}

/* Without end (INFINITE), as the one caller waits: 0, or -1 for a bad handle; an auto-reset event is then reset. */
uint32_t WaitForSingleObject(HANDLE h, uint32_t ms)
{
	Handle *x;
	Ev *e;
	LOCK;
	if (!(x = geth(h, H_EVENT))) {
		UNLOCK;
		return 0xFFFFFFFF;
	}
	e = x->ev;
	e->refs++;
	while (!e->set)
		pthread_cond_wait(&cv, &mu);
	if (!e->manual)
		e->set = 0;
	unref(e);
	UNLOCK;
	return 0;
}

/* ---- files ---- */
/* An existing file, for writing (SetFileTime), as the one caller asks. */
HANDLE CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
	uint32_t attributes, HANDLE template)
{
	Handle x = { H_FILE };
	HANDLE h = INVALID_HANDLE_VALUE;
	char *path = utf8(name);
	if ((x.fd = open(path, O_WRONLY)) < 0)
		fail(errno == ENOENT ? ERROR_FILE_NOT_FOUND : oserr());
	else {
		LOCK;
		h = newh(x);
		UNLOCK;
	}
	free(path);
	return h;
}

static struct timespec ts_of(const FILETIME *f)
{
	int64_t t = (int64_t)((uint64_t)f->dwHighDateTime << 32 | f->dwLowDateTime) - 116444736000000000LL;
	struct timespec ts = { t / 10000000, t % 10000000 * 100 };
	if (ts.tv_nsec < 0)
		ts.tv_sec--, ts.tv_nsec += 1000000000L;
	return ts;
}

BOOL SetFileTime(HANDLE h, const FILETIME *created, const FILETIME *accessed, const FILETIME *written)
{
	struct timespec ts[2] = { { 0, UTIME_OMIT }, { 0, UTIME_OMIT } };
	Handle *x;
	int ok = 0;
	if (accessed)
		ts[0] = ts_of(accessed);
	if (written)
		ts[1] = ts_of(written);
	LOCK;
	if ((x = geth(h, H_FILE)))
		ok = futimens(x->fd, ts) ? fail(oserr()) : 1;
	UNLOCK;
	return ok;
}

/* dir is UTF-8 (NativeTapi declares no CharSet) */
BOOL GetDiskFreeSpaceEx(const char *dir, uint64_t *avail, uint64_t *total, uint64_t *totalfree)
{
	struct statvfs s;
	if (statvfs(dir, &s))
		return fail(oserr());
	*avail = (uint64_t)s.f_bavail * s.f_frsize;
	*total = (uint64_t)s.f_blocks * s.f_frsize;
	*totalfree = (uint64_t)s.f_bfree * s.f_frsize;
	return 1;
}

/*
 * Storage cards: the device's memory (an empty name) first, then each folder (not hidden) in the folder that
 * the environment variable SYVOFEN_CARDS names, by its path from the root as a card's folder is named on the
 * device ("Storage Card" for \Storage Card). Without that folder there is no card. A search's handle is freed
 * by FindClose.
 */
typedef struct { uint32_t attributes; FILETIME times[3]; uint32_t sizehigh, sizelow, oid; uint16_t name[260]; } FindFlashData;

HANDLE FindFirstFlashCard(FindFlashData *data)
{
	Handle x = { H_FIND };
	HANDLE h;
	memset(data, 0, sizeof *data);
	LOCK;
	h = newh(x);
	UNLOCK;
	return h;
}

BOOL FindNextFlashCard(HANDLE h, FindFlashData *data)
{
	char *base = getenv("SYVOFEN_CARDS"), *dir = base && *base ? realpath(base, NULL) : NULL, p[260];
	DIR *d = dir ? opendir(dir) : NULL;
	struct dirent *e = NULL;
	struct stat st;
	uint32_t n = 0;
	Handle *x;
	LOCK;
	if ((x = geth(h, H_FIND))) {
		while (d && (e = readdir(d)) && (e->d_name[0] == '.' || snprintf(p, sizeof p, "%s/%s", dir, e->d_name) >= (int)sizeof p
			|| stat(p, &st) || !S_ISDIR(st.st_mode) || n++ < x->pos));
		if (e) {
			x->pos++;
			memset(data, 0, sizeof *data);
			utf16(p + 1, strlen(p + 1), data->name);
		} else
			fail(ERROR_NO_MORE_FILES);
	}
	UNLOCK;
	if (d)
		closedir(d);
	free(dir);
	return x && e;
}

BOOL FindClose(HANDLE h)
{
	Handle *x;
	LOCK;
	if ((x = geth(h, H_FIND)))
		x->kind = H_FREE;
	UNLOCK;
	return x != NULL;
}

/* CE folders live under ~/.config/wince: CSIDL_STARTUP (7) \Windows\StartUp, CSIDL_PROGRAM_FILES (0x26). */
BOOL SHGetSpecialFolderPath(void *hwnd, uint16_t *path, int32_t csidl, BOOL create)
{
	const char *sub = csidl == 7 ? "/Windows/StartUp" : csidl == 0x26 ? "/Program Files" : NULL;
	const char *home = getenv("HOME");
	char p[260];
	size_t i;
	if (!sub || !home || !path || snprintf(p, sizeof p, "%s/.config/wince%s", home, sub) >= (int)sizeof p)
		return fail(ERROR_INVALID_PARAMETER);
	for (i = 1; p[i]; i++)
		if (p[i] == '/')
			p[i] = 0, mkdir(p, 0777), p[i] = '/';
	mkdir(p, 0777);
	path[utf16(p, strlen(p), path)] = 0;
	return 1;
}

/* A CE shortcut file holds "<length of target>#<target>". */
BOOL SHCreateShortcut(const uint16_t *shortcut, const uint16_t *target)
{
	char *p = utf8(shortcut), *t = utf8(target);
	FILE *f = fopen(p, "w");
	int ok = f && fprintf(f, "%zu#%s", wlen(target), t) > 0;
	if (f && fclose(f))
		ok = 0;
	if (!ok)
		fail(oserr());
	free(p);
	free(t);
	return ok;
}

/* 20 bytes derived from the machine id and the caller's application data: stable per machine and caller */
int32_t GetDeviceUniqueID(const uint8_t *app, uint32_t napp, uint32_t version, uint8_t *out, uint32_t *nout)
{
	char id[128] = "";
	uint64_t h = 1469598103934665603ULL;
	uint32_t i;
	FILE *f;
	if ((f = fopen("/etc/machine-id", "r"))) {
		if (!fgets(id, sizeof id, f))
			id[0] = 0;
		fclose(f);
	}
	if (!id[0])
		gethostname(id, sizeof id - 1);
	for (i = 0; id[i]; i++)
		h = (h ^ (uint8_t)id[i]) * 1099511628211ULL;
	for (i = 0; i < napp; i++)
		h = (h ^ app[i]) * 1099511628211ULL;
	for (i = 0; i < 20; i++) {
		h = (h ^ i) * 1099511628211ULL;
		out[i] = h >> 56;
	}
	*nout = 20;
	return 0;
}

/* No notification service: nothing is scheduled (0 = failure) or kept, and clearing succeeds. */
int32_t CeSetUserNotificationEx(int32_t h, void *trigger, void *notification) { return fail(ERROR_INVALID_PARAMETER); }
BOOL CeClearUserNotification(int32_t h) { return 1; }
BOOL CeGetUserNotificationHandles(int32_t *handles, uint32_t count, uint32_t *needed) { *needed = 0; return 1; }
BOOL CeGetUserNotification(int32_t h, uint32_t size, uint32_t *needed, uint8_t *buffer) { return fail(ERROR_INVALID_HANDLE); }

/* Always on mains power, no battery: ACLineStatus 1, BatteryFlag 128, BatteryLifePercent 255 (unknown). */
uint32_t GetSystemPowerStatusEx2(uint8_t *status, uint32_t len, BOOL update)
{
	if (!status || len < 3)
		return fail(ERROR_INVALID_PARAMETER);
	memset(status, 0, len);
	status[0] = 1;
	status[1] = 128;
	status[2] = 255;
	return len;
}

void SystemIdleTimerReset(void) {}
/* The device is a touch-screen Pocket PC (SPI_GETPLATFORMTYPE, 257); its OEM info (SPI_GETOEMINFO, 258) is the machine's
 * hardware name; the others fail. */
BOOL SystemParametersInfo(uint32_t action, uint32_t param, uint16_t *value, uint32_t ini)
{
	struct utsname u;
	const char *answer = action == 257 ? "PocketPC" : action == 258 && !uname(&u) ? u.machine : NULL;
	if (!answer || !value || param <= strlen(answer))
		return fail(ERROR_INVALID_PARAMETER);
	value[utf16(answer, strlen(answer), value)] = 0;
	return 1;
}

/* No telephony: the callers fall back. LINEERR_OPERATIONUNAVAIL */
int32_t lineInitializeEx(void **app, void *instance, void *callback, const char *name, uint32_t *ndevs, uint32_t *version,
	void *params)
{
	*app = NULL;
	*ndevs = 0;
	return (int32_t)0x80000048;
}

/*
 * Windows: Mono's windows have no CE window procedure or soft-key menu. Get/SetWindowLong answer non-zero so that
 * MC_WindowHook and MC_GroupWindowHook attach (the hooked procedure is then never called); the rest report
 * nothing found and nothing done.
 */
int32_t GetWindowLong(void *hwnd, int32_t index) { return 1; }
int32_t SetWindowLong(void *hwnd, int32_t index, intptr_t value) { return 1; }
int32_t CallWindowProc(void *proc, void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam) { return 0; }
BOOL IsWindow(void *hwnd) { return hwnd != NULL; }
void *GetFocus(void) { return NULL; }
void *SetFocus(void *hwnd) { return NULL; }
void *GetParent(void *hwnd) { return NULL; }
void *GetWindow(void *hwnd, int32_t cmd) { return NULL; }
void *FindWindow(const uint16_t *cls, const uint16_t *title) { return NULL; }
BOOL ShowWindow(void *hwnd, int32_t cmd) { return 0; }
int32_t SendMessage(void *hwnd, int32_t msg, int32_t wparam, int32_t lparam) { return 0; }
BOOL GetScrollInfo(void *hwnd, int32_t bar, void *info) { return 0; }
int32_t SetScrollInfo(void *hwnd, int32_t bar, void *info, BOOL redraw) { return 0; }
BOOL DeleteObject(void *object) { return 1; }
BOOL SipShowIM(uint32_t flags) { return 1; }

/* SM_CXVSCROLL 2, SM_CYCAPTION 4, SM_CYMENU 15 as on a CE device; others 0 */
int32_t GetSystemMetrics(int32_t index) { return index == 2 ? 13 : index == 4 || index == 15 ? 26 : 0; }
