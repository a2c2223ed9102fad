/* Stand-in for Windows' COM runtime (ole32.dll), which Mono calls for Util.SetStartUp.
 * Its CoCreateInstance serves only the Shell's link object (CLSID 00021401-0000-0000-C000-000000000046):
 * IUnknown, IShellLinkW with the slots in the order Util.IShellLink declares them, and
 * IPersistFile, whose Save writes a text shortcut file with the target, working folder and
 * description it was given. Built as libole32.dll.so and found through LD_LIBRARY_PATH. */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

enum { IID_IUNKNOWN = 0x00000000, IID_ISHELLLINKW = 0x000214F9, IID_IPERSISTFILE = 0x0000010B, CLSID_SHELLLINK = 0x00021401 };

typedef struct {
    void **shell_vtbl;   /* IShellLinkW points here */
    void **persist_vtbl; /* IPersistFile points here */
    int refs;
    char *path, *dir, *desc;
} Link;

/* All the GUIDs served here end in 0000-0000-C000-000000000046. */
static int is_guid(const GUID *g, uint32_t d1)
{
    static const uint8_t tail[8] = { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
    return g->d1 == d1 && g->d2 == 0 && g->d3 == 0 && memcmp(g->d4, tail, 8) == 0;
}

static Link *from_shell(void *self) { return (Link *)self; }
static Link *from_persist(void *self) { return (Link *)((char *)self - offsetof(Link, persist_vtbl)); }

/* UTF-16 to a new UTF-8 string. */
static char *utf8(const WCHAR *s)
{
    size_t n = 0, o = 0;
    if (!s) return strdup("");
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 0x3F); out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return out;
}

static HRESULT query(Link *link, const GUID *iid, void **ppv)
{
    if (is_guid(iid, IID_IUNKNOWN) || is_guid(iid, IID_ISHELLLINKW)) *ppv = &link->shell_vtbl;
    else if (is_guid(iid, IID_IPERSISTFILE)) *ppv = &link->persist_vtbl;
    else { *ppv = NULL; return E_NOINTERFACE; }
    link->refs++;
    return S_OK;
}

static uint32_t release(Link *link)
{
    if (--link->refs > 0) return link->refs;
    free(link->path); free(link->dir); free(link->desc); free(link);
    return 0;
}

static HRESULT shell_query(void *self, const GUID *iid, void **ppv) { return query(from_shell(self), iid, ppv); }
static uint32_t shell_addref(void *self) { return ++from_shell(self)->refs; }
static uint32_t shell_release(void *self) { return release(from_shell(self)); }
static HRESULT not_implemented(void *self) { return E_NOTIMPL; }
static HRESULT set_description(void *self, const WCHAR *s) { Link *l = from_shell(self); free(l->desc); l->desc = utf8(s); return S_OK; }
static HRESULT set_working_directory(void *self, const WCHAR *s) { Link *l = from_shell(self); free(l->dir); l->dir = utf8(s); return S_OK; }
static HRESULT set_path(void *self, const WCHAR *s) { Link *l = from_shell(self); free(l->path); l->path = utf8(s); return S_OK; }

static HRESULT persist_query(void *self, const GUID *iid, void **ppv) { return query(from_persist(self), iid, ppv); }
static uint32_t persist_addref(void *self) { return ++from_persist(self)->refs; }
static uint32_t persist_release(void *self) { return release(from_persist(self)); }

static HRESULT persist_save(void *self, const WCHAR *file, int32_t remember)
{
    Link *l = from_persist(self);
    char *name = utf8(file);
    FILE *f = fopen(name, "w");
    free(name);
    if (!f) return E_FAIL;
    fprintf(f, "Target=%s\nWorkingDirectory=%s\nDescription=%s\n",
            l->path ? l->path : "", l->dir ? l->dir : "", l->desc ? l->desc : "");
    fclose(f);
    return S_OK;
}

/* Slots: IUnknown (0-2), then Util.IShellLink from GetPath (3) to SetPath (20). */
static void *shell_vtbl[21] = {
    shell_query, shell_addref, shell_release,
    not_implemented, not_implemented, not_implemented, not_implemented, /* GetPath, GetIDList, SetIDList, GetDescription */
    set_description, not_implemented, set_working_directory,            /* SetDescription, GetWorkingDirectory, SetWorkingDirectory */
    not_implemented, not_implemented, not_implemented, not_implemented, /* GetArguments, SetArguments, GetHotkey, SetHotkey */
    not_implemented, not_implemented, not_implemented, not_implemented, /* GetShowCmd, SetShowCmd, GetIconLocation, SetIconLocation */
    not_implemented, not_implemented, set_path,                         /* SetRelativePath, Resolve, SetPath */
};

/* Slots: IUnknown (0-2), GetClassID, IsDirty, Load, Save, SaveCompleted, GetCurFile. */
static void *persist_vtbl[9] = {
    persist_query, persist_addref, persist_release,
    not_implemented, not_implemented, not_implemented, persist_save, not_implemented, not_implemented,
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **ppv)
{
    if (!is_guid(clsid, CLSID_SHELLLINK)) { *ppv = NULL; return REGDB_E_CLASSNOTREG; }
    Link *link = calloc(1, sizeof(Link));
    link->shell_vtbl = shell_vtbl;
    link->persist_vtbl = persist_vtbl;
    HRESULT hr = query(link, iid, ppv);
    if (hr != S_OK) free(link);
    return hr;
}
