/* Stand-in for Windows' InfoTech Storage server (itss.dll) and ole32's CoCreateInstance, built as
   libole32.so so that Mono's COM interop reaches it: a native ITStorage, IStorage, IEnumSTATSTG and
   IStream over Debian's chmlib, read-only, with only the slots that CHH.cs and ComStream call. */
#include <chm_lib.h>
#include <iconv.h>
#include <locale.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <wctype.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR; /* UTF-16 unit, as COM passes names */
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct {
    WCHAR *pwcsName; uint32_t type; uint64_t cbSize; uint32_t times[6];
    uint32_t grfMode, grfLocksSupported; GUID clsid; uint32_t grfStateBits, reserved;
} STATSTG;
typedef void (*Slot)(void);

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define STG_E_INVALIDFUNCTION ((HRESULT)0x80030001)
#define STG_E_FILENOTFOUND ((HRESULT)0x80030002)
#define STG_E_ACCESSDENIED ((HRESULT)0x80030005)
#define OLE(n) { n, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } }

static const GUID IID_IUnknown = OLE(0), IID_IStorage = OLE(0xB), IID_IStream = OLE(0xC), IID_IEnumSTATSTG = OLE(0xD);
static const GUID IID_ITStorage = { 0x88CC31DE, 0x27AB, 0x11D0, { 0x9D, 0xF9, 0x00, 0xA0, 0xC9, 0x22, 0xE6, 0xEC } };
static const GUID CLSID_ITStorage = { 0x5D02926A, 0x212E, 0x11D0, { 0x9D, 0xF9, 0x00, 0xA0, 0xC9, 0x22, 0xE6, 0xEC } };

/* The open archive, shared by its storages, enumerators and streams. */
typedef struct { struct chmFile *h; int refs; } Archive;
typedef struct { struct chmUnitInfo ui; WCHAR *name; } Entry;

/* One layout for every object; each uses the fields that its interface needs. */
typedef struct {
    Slot *vtbl;
    int refs;
    const GUID *iid;
    Archive *chm;
    char *path;           /* storage and enumerator: the folder, ending in '/' */
    struct chmUnitInfo ui; /* stream: the entry */
    uint64_t pos;         /* stream: position; enumerator: next entry */
    Entry *items;         /* enumerator: the folder's children */
    uint64_t count;
} Obj;

static char *convert(const char *to, const char *from, const char *src, size_t len)
{
    /* Either way between UTF-8 and UTF-16 the result takes at most twice the bytes. */
    size_t left = len * 2;
    char *out = calloc(left + 2, 1), *o = out;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, (char **)&src, &len, &o, &left);
    iconv_close(cd);
    return out;
}

static size_t wlen(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

/* chmlib ends a folder's path with '/'. */
static int folder(const char *path)
{
    return path[strlen(path) - 1] == '/';
}

static uint32_t AddRef(Obj *o)
{
    return __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
}

static uint32_t Release(Obj *o)
{
    int n = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    if (n == 0) {
        if (o->chm && __atomic_sub_fetch(&o->chm->refs, 1, __ATOMIC_SEQ_CST) == 0) {
            chm_close(o->chm->h);
            free(o->chm);
        }
        for (uint64_t i = 0; i < o->count; i++) free(o->items[i].name);
        free(o->items);
        free(o->path);
        free(o);
    }
    return n;
}

static HRESULT QueryInterface(Obj *o, const GUID *iid, void **out)
{
    *out = NULL;
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, o->iid, sizeof(GUID))) return E_NOINTERFACE;
    AddRef(o);
    *out = o;
    return S_OK;
}

static HRESULT NotImpl(void) { return E_NOTIMPL; }
static HRESULT Ok(void) { return S_OK; }
static HRESULT Denied(void) { return STG_E_ACCESSDENIED; }

static Obj *make(Slot *vtbl, const GUID *iid, Archive *chm, const char *path)
{
    Obj *o = calloc(1, sizeof(Obj));
    o->vtbl = vtbl;
    o->refs = 1;
    o->iid = iid;
    o->chm = chm;
    if (chm) __atomic_add_fetch(&chm->refs, 1, __ATOMIC_SEQ_CST);
    if (path) o->path = strdup(path);
    return o;
}

/* IStream */
static HRESULT Read(Obj *s, void *buf, uint32_t cb, uint32_t *read)
{
    int64_t n = chm_retrieve_object(s->chm->h, &s->ui, buf, s->pos, cb);
    if (n < 0) n = 0;
    s->pos += n;
    if (read) *read = n;
    return S_OK;
}

static HRESULT Seek(Obj *s, int64_t move, uint32_t origin, uint64_t *pos)
{
    int64_t base = origin == 0 ? 0 : origin == 1 ? (int64_t)s->pos : (int64_t)s->ui.length;
    if (base + move < 0) return STG_E_INVALIDFUNCTION;
    s->pos = base + move;
    if (pos) *pos = s->pos;
    return S_OK;
}

static HRESULT Stat(Obj *s, STATSTG *st, uint32_t flag)
{
    memset(st, 0, sizeof *st);
    st->type = 2;
    st->cbSize = s->ui.length;
    return S_OK;
}

static Slot streamVtbl[] = { (Slot)QueryInterface, (Slot)AddRef, (Slot)Release, (Slot)Read, (Slot)Denied,
    (Slot)Seek, (Slot)Denied, (Slot)NotImpl, (Slot)Ok, (Slot)NotImpl, (Slot)NotImpl, (Slot)NotImpl,
    (Slot)Stat, (Slot)NotImpl };

/* IEnumSTATSTG */
static HRESULT Next(Obj *e, uint32_t celt, STATSTG *st, uint32_t *fetched)
{
    uint32_t n = 0;
    memset(st, 0, celt * sizeof *st);
    for (; n < celt && e->pos < e->count; n++, e->pos++) {
        Entry *it = &e->items[e->pos];
        size_t size = (wlen(it->name) + 1) * sizeof(WCHAR);
        st[n].pwcsName = memcpy(malloc(size), it->name, size); /* the caller frees it */
        st[n].type = folder(it->ui.path) ? 1 : 2;
        st[n].cbSize = it->ui.length;
    }
    if (fetched) *fetched = n;
    return n == celt ? S_OK : S_FALSE;
}

static HRESULT Reset(Obj *e)
{
    e->pos = 0;
    return S_OK;
}

static Slot enumVtbl[] = { (Slot)QueryInterface, (Slot)AddRef, (Slot)Release, (Slot)Next, (Slot)NotImpl,
    (Slot)Reset, (Slot)NotImpl };

static int collect(struct chmFile *h, struct chmUnitInfo *ui, void *context)
{
    Obj *e = context;
    size_t skip = strlen(e->path), len = strlen(ui->path) - skip;
    e->items = realloc(e->items, (e->count + 1) * sizeof(Entry));
    e->items[e->count].ui = *ui;
    /* The name is the path within the folder, without a folder's trailing '/'. */
    e->items[e->count++].name = (WCHAR *)convert("UTF-16LE", "UTF-8", ui->path + skip, len - folder(ui->path));
    return CHM_ENUMERATOR_CONTINUE;
}

/* IStorage */
static HRESULT EnumElements(Obj *st, uint32_t r1, void *r2, uint32_t r3, Obj **out)
{
    *out = make(enumVtbl, &IID_IEnumSTATSTG, st->chm, st->path);
    chm_enumerate_dir(st->chm->h, st->path, CHM_ENUMERATE_ALL, collect, *out);
    return S_OK;
}

/* Names match without regard to case, beyond ASCII too, as CHH.Find upper-cases them. */
static int same(const WCHAR *a, const WCHAR *b)
{
    static locale_t utf8;
    if (!utf8) utf8 = newlocale(LC_CTYPE_MASK, "C.UTF-8", 0);
    while (*a && towupper_l(*a, utf8) == towupper_l(*b, utf8)) a++, b++;
    return towupper_l(*a, utf8) == towupper_l(*b, utf8);
}

static Slot storageVtbl[];

static HRESULT OpenChild(Obj *st, const WCHAR *name, int isFolder, Obj **out)
{
    Obj *e;
    HRESULT hr = STG_E_FILENOTFOUND;
    *out = NULL;
    EnumElements(st, 0, NULL, 0, &e);
    for (uint64_t i = 0; i < e->count && hr; i++) {
        struct chmUnitInfo *ui = &e->items[i].ui;
        if (folder(ui->path) == isFolder && same(e->items[i].name, name)) {
            *out = isFolder ? make(storageVtbl, &IID_IStorage, st->chm, ui->path) : make(streamVtbl, &IID_IStream, st->chm, NULL);
            (*out)->ui = *ui;
            hr = S_OK;
        }
    }
    Release(e);
    return hr;
}

static HRESULT OpenStream(Obj *st, const WCHAR *name, void *r1, uint32_t mode, uint32_t r2, Obj **out)
{
    return OpenChild(st, name, 0, out);
}

static HRESULT OpenStorage(Obj *st, const WCHAR *name, void *prio, uint32_t mode, void *snb, uint32_t r, Obj **out)
{
    return OpenChild(st, name, 1, out);
}

static Slot storageVtbl[] = { (Slot)QueryInterface, (Slot)AddRef, (Slot)Release, (Slot)NotImpl, (Slot)OpenStream,
    (Slot)NotImpl, (Slot)OpenStorage, (Slot)NotImpl, (Slot)NotImpl, (Slot)NotImpl, (Slot)NotImpl, (Slot)EnumElements };

/* ITStorage */
static HRESULT StgOpenStorage(Obj *its, const WCHAR *name, void *prio, uint32_t mode, void *snb, uint32_t r, Obj **out)
{
    char *file = convert("UTF-8", "UTF-16LE", (const char *)name, wlen(name) * sizeof(WCHAR));
    struct chmFile *h = chm_open(file);
    free(file);
    *out = NULL;
    if (!h) return STG_E_FILENOTFOUND;
    Archive *chm = calloc(1, sizeof(Archive));
    chm->h = h;
    *out = make(storageVtbl, &IID_IStorage, chm, "/");
    return S_OK;
}

static Slot itsVtbl[] = { (Slot)QueryInterface, (Slot)AddRef, (Slot)Release, (Slot)NotImpl, (Slot)NotImpl,
    (Slot)NotImpl, (Slot)NotImpl, (Slot)StgOpenStorage };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    *out = NULL;
    if (memcmp(clsid, &CLSID_ITStorage, sizeof(GUID))) return REGDB_E_CLASSNOTREG;
    Obj *its = make(itsVtbl, &IID_ITStorage, NULL, NULL);
    HRESULT hr = QueryInterface(its, iid, out);
    Release(its);
    return hr;
}
