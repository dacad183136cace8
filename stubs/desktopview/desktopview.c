/*
 * Stand-in for Explorer's desktop view, which Wine lacks (its own shows no icons): an in-process COM server
 * for the ShellWindows class. FindWindowSW finds "the desktop", whose top-level browser's active shell view
 * is a folder view (IFolderView2) over the files and folders of the user's and the public Desktop folders:
 * real shell item IDs, positions on a grid of cells, spacing, auto-arrange (off) and the folder flags. The
 * positions are kept in the registry (HKCU\Software\DesktopViewStandIn), where the next process finds them.
 * A new item takes the first free cell, top to bottom, then left to right, as Explorer's do.
 * stubs/wine-prefix builds it with mingw-w64 and registers it in the Wine prefix.
 */
#define COBJMACROS
#include <windows.h>
#include <ole2.h>
#include <shlobj.h>
#include <shlwapi.h>
#include <stddef.h>
#include <stdio.h>

static const CLSID CLSID_ShellWindows_ = {0x9ba05972, 0xf6a8, 0x11cf, {0xa4, 0x42, 0x00, 0xa0, 0xc9, 0x0a, 0x8f, 0x39}};
static const IID IID_IShellWindows_ = {0x85cb6900, 0x4d95, 0x11cf, {0x96, 0x0c, 0x00, 0x80, 0xc7, 0xf4, 0xee, 0x85}};
static const IID IID_IServiceProvider_ = {0x6d5140c1, 0x7436, 0x11ce, {0x80, 0x34, 0x00, 0xaa, 0x00, 0x60, 0x09, 0xfa}};
static const IID IID_IShellBrowser_ = {0x000214e2, 0, 0, {0xc0, 0, 0, 0, 0, 0, 0, 0x46}};
static const IID IID_IFolderView_ = {0xcde725b0, 0xccc9, 0x4519, {0x91, 0x7e, 0x32, 0x5d, 0x72, 0xfa, 0xb4, 0xce}};
static const IID IID_IFolderView2_ = {0x1af3a467, 0x214f, 0x4298, {0x90, 0x8e, 0x06, 0xb0, 0x3e, 0x0b, 0x39, 0xf9}};
static const GUID SID_STopLevelBrowser_ = {0x4c96be40, 0x915c, 0x11cf, {0x99, 0xd3, 0x00, 0xaa, 0x00, 0x4a, 0xe8, 0x37}};

#define SPACING_X 76
#define SPACING_Y 102
#define ORIGIN_X 10
#define ORIGIN_Y 2
#define MAX_ITEMS 2048
#define KEY L"Software\\DesktopViewStandIn"

/* ---- the items: the Desktop folders' entries and where each one sits */

struct item { WCHAR path[MAX_PATH]; POINT pt; };
static struct item items[MAX_ITEMS];
static int count;
static DWORD folder_flags = 0x4; /* FWF_SNAPTOGRID, as Explorer's desktop starts */
static SRWLOCK lock = SRWLOCK_INIT;

static void key_of(const WCHAR *path, WCHAR *key)
{
    lstrcpynW(key, path, MAX_PATH);
    CharLowerW(key);
}

static BOOL saved(const WCHAR *path, POINT *pt)
{
    WCHAR name[MAX_PATH], value[64];
    DWORD size = sizeof(value);
    key_of(path, name);
    if (RegGetValueW(HKEY_CURRENT_USER, KEY, name, RRF_RT_REG_SZ, NULL, value, &size)) return FALSE;
    return swscanf(value, L"%ld,%ld", &pt->x, &pt->y) == 2;
}

static void save(const WCHAR *path, POINT pt)
{
    WCHAR name[MAX_PATH], value[64];
    key_of(path, name);
    wsprintfW(value, L"%ld,%ld", pt.x, pt.y);
    RegSetKeyValueW(HKEY_CURRENT_USER, KEY, name, REG_SZ, value, (lstrlenW(value) + 1) * sizeof(WCHAR));
}

static BOOL taken(int col, int row, int upto)
{
    for (int i = 0; i < upto; i++)
        if ((items[i].pt.x - ORIGIN_X + SPACING_X / 2) / SPACING_X == col && (items[i].pt.y - ORIGIN_Y + SPACING_Y / 2) / SPACING_Y == row)
            return TRUE;
    return FALSE;
}

static void add_folder(int csidl)
{
    WCHAR dir[MAX_PATH], pattern[MAX_PATH];
    WIN32_FIND_DATAW data;
    HANDLE find;
    if (FAILED(SHGetFolderPathW(NULL, csidl, NULL, 0, dir))) return;
    PathCombineW(pattern, dir, L"*");
    if ((find = FindFirstFileW(pattern, &data)) == INVALID_HANDLE_VALUE) return;
    do
    {
        if (!lstrcmpW(data.cFileName, L".") || !lstrcmpW(data.cFileName, L"..")) continue;
        if (data.dwFileAttributes & (FILE_ATTRIBUTE_HIDDEN | FILE_ATTRIBUTE_SYSTEM)) continue;
        if (count < MAX_ITEMS) PathCombineW(items[count++].path, dir, data.cFileName);
    } while (FindNextFileW(find, &data));
    FindClose(find);
}

/* Reads the Desktop folders again: known items keep their places, new ones take free cells. */
static void scan(void)
{
    RECT work;
    int rows, placed = 0;
    HKEY key;
    count = 0;
    add_folder(CSIDL_DESKTOPDIRECTORY);
    add_folder(CSIDL_COMMON_DESKTOPDIRECTORY);
    for (int i = 0; i < count; i++)
        if (saved(items[i].path, &items[i].pt))
        {
            struct item swap = items[placed];
            items[placed++] = items[i];
            items[i] = swap;
        }
    SystemParametersInfoW(SPI_GETWORKAREA, 0, &work, 0);
    rows = max(1, (work.bottom - work.top - ORIGIN_Y) / SPACING_Y);
    for (int i = placed, cell = 0; i < count; i++)
    {
        while (taken(cell / rows, cell % rows, i)) cell++;
        items[i].pt.x = work.left + ORIGIN_X + cell / rows * SPACING_X;
        items[i].pt.y = work.top + ORIGIN_Y + cell % rows * SPACING_Y;
        save(items[i].path, items[i].pt);
    }
    /* What left the desktop gives up its place. */
    if (!RegOpenKeyExW(HKEY_CURRENT_USER, KEY, 0, KEY_READ | KEY_WRITE, &key))
    {
        WCHAR name[MAX_PATH], mine[MAX_PATH];
        for (DWORD i = 0, size = MAX_PATH; !RegEnumValueW(key, i, name, &size, NULL, NULL, NULL, NULL); size = MAX_PATH)
        {
            BOOL here = FALSE;
            for (int j = 0; j < count && !here; j++) key_of(items[j].path, mine), here = !lstrcmpW(mine, name);
            if (here) i++;
            else RegDeleteValueW(key, name);
        }
        RegCloseKey(key);
    }
}

static int find_item(PCUIDLIST_ABSOLUTE pidl)
{
    WCHAR path[MAX_PATH];
    if (!pidl || !SHGetPathFromIDListW(pidl, path)) return -1;
    for (int i = 0; i < count; i++)
        if (!lstrcmpiW(items[i].path, path)) return i;
    return -1;
}

/* ---- one object for the desktop: its dispatch, service provider, shell browser and folder view */

struct desktop
{
    IDispatch dispatch;
    IServiceProvider service;
    IShellBrowser browser;
    IFolderView2 view;
    LONG refs;
};

#define FROM(type, field, p) ((struct desktop *)((char *)(p) - offsetof(struct desktop, field)))

static HRESULT desktop_query(struct desktop *d, REFIID riid, void **out)
{
    if (IsEqualIID(riid, &IID_IUnknown) || IsEqualIID(riid, &IID_IDispatch)) *out = &d->dispatch;
    else if (IsEqualIID(riid, &IID_IServiceProvider_)) *out = &d->service;
    else if (IsEqualIID(riid, &IID_IShellBrowser_) || IsEqualIID(riid, &IID_IOleWindow)) *out = &d->browser;
    else if (IsEqualIID(riid, &IID_IFolderView_) || IsEqualIID(riid, &IID_IFolderView2_) || IsEqualIID(riid, &IID_IShellView)) *out = &d->view;
    else { *out = NULL; return E_NOINTERFACE; }
    InterlockedIncrement(&d->refs);
    return S_OK;
}

static ULONG desktop_release(struct desktop *d)
{
    ULONG refs = InterlockedDecrement(&d->refs);
    if (!refs) HeapFree(GetProcessHeap(), 0, d);
    return refs;
}

#define UNKNOWN(prefix, field, type) \
    static HRESULT WINAPI prefix##_QueryInterface(type *p, REFIID riid, void **out) { return desktop_query(FROM(type, field, p), riid, out); } \
    static ULONG WINAPI prefix##_AddRef(type *p) { return InterlockedIncrement(&FROM(type, field, p)->refs); } \
    static ULONG WINAPI prefix##_Release(type *p) { return desktop_release(FROM(type, field, p)); }

UNKNOWN(disp, dispatch, IDispatch)
UNKNOWN(service, service, IServiceProvider)
UNKNOWN(browser, browser, IShellBrowser)
UNKNOWN(view, view, IFolderView2)

static HRESULT WINAPI disp_GetTypeInfoCount(IDispatch *p, UINT *n) { *n = 0; return S_OK; }
static HRESULT WINAPI disp_GetTypeInfo(IDispatch *p, UINT i, LCID l, ITypeInfo **t) { return E_NOTIMPL; }
static HRESULT WINAPI disp_GetIDsOfNames(IDispatch *p, REFIID r, LPOLESTR *n, UINT c, LCID l, DISPID *d) { return E_NOTIMPL; }
static HRESULT WINAPI disp_Invoke(IDispatch *p, DISPID d, REFIID r, LCID l, WORD f, DISPPARAMS *a, VARIANT *v, EXCEPINFO *e, UINT *u) { return E_NOTIMPL; }
static IDispatchVtbl disp_vtbl = {disp_QueryInterface, disp_AddRef, disp_Release,
    disp_GetTypeInfoCount, disp_GetTypeInfo, disp_GetIDsOfNames, disp_Invoke};

static HRESULT WINAPI service_QueryService(IServiceProvider *p, REFGUID sid, REFIID riid, void **out)
{
    if (!IsEqualGUID(sid, &SID_STopLevelBrowser_)) { *out = NULL; return E_NOINTERFACE; }
    return desktop_query(FROM(IServiceProvider, service, p), riid, out);
}
static IServiceProviderVtbl service_vtbl = {service_QueryInterface, service_AddRef, service_Release, service_QueryService};

static HRESULT WINAPI browser_GetWindow(IShellBrowser *p, HWND *w) { *w = GetDesktopWindow(); return S_OK; }
static HRESULT WINAPI browser_ContextSensitiveHelp(IShellBrowser *p, BOOL b) { return E_NOTIMPL; }
static HRESULT WINAPI browser_InsertMenusSB(IShellBrowser *p, HMENU m, LPOLEMENUGROUPWIDTHS w) { return E_NOTIMPL; }
static HRESULT WINAPI browser_SetMenuSB(IShellBrowser *p, HMENU m, HOLEMENU o, HWND w) { return E_NOTIMPL; }
static HRESULT WINAPI browser_RemoveMenusSB(IShellBrowser *p, HMENU m) { return E_NOTIMPL; }
static HRESULT WINAPI browser_SetStatusTextSB(IShellBrowser *p, LPCWSTR s) { return E_NOTIMPL; }
static HRESULT WINAPI browser_EnableModelessSB(IShellBrowser *p, BOOL b) { return E_NOTIMPL; }
static HRESULT WINAPI browser_TranslateAcceleratorSB(IShellBrowser *p, MSG *m, WORD w) { return E_NOTIMPL; }
static HRESULT WINAPI browser_BrowseObject(IShellBrowser *p, PCUIDLIST_RELATIVE pidl, UINT f) { return E_NOTIMPL; }
static HRESULT WINAPI browser_GetViewStateStream(IShellBrowser *p, DWORD m, IStream **s) { return E_NOTIMPL; }
static HRESULT WINAPI browser_GetControlWindow(IShellBrowser *p, UINT id, HWND *w) { return E_NOTIMPL; }
static HRESULT WINAPI browser_SendControlMsg(IShellBrowser *p, UINT id, UINT m, WPARAM w, LPARAM l, LRESULT *r) { return E_NOTIMPL; }
static HRESULT WINAPI browser_QueryActiveShellView(IShellBrowser *p, IShellView **view)
{
    return desktop_query(FROM(IShellBrowser, browser, p), &IID_IShellView, (void **)view);
}
static HRESULT WINAPI browser_OnViewWindowActive(IShellBrowser *p, IShellView *v) { return E_NOTIMPL; }
static HRESULT WINAPI browser_SetToolbarItems(IShellBrowser *p, LPTBBUTTONSB b, UINT n, UINT f) { return E_NOTIMPL; }
static IShellBrowserVtbl browser_vtbl = {browser_QueryInterface, browser_AddRef, browser_Release,
    browser_GetWindow, browser_ContextSensitiveHelp, browser_InsertMenusSB, browser_SetMenuSB, browser_RemoveMenusSB,
    browser_SetStatusTextSB, browser_EnableModelessSB, browser_TranslateAcceleratorSB, browser_BrowseObject,
    browser_GetViewStateStream, browser_GetControlWindow, browser_SendControlMsg, browser_QueryActiveShellView,
    browser_OnViewWindowActive, browser_SetToolbarItems};

static HRESULT WINAPI view_GetCurrentViewMode(IFolderView2 *p, UINT *m) { *m = FVM_ICON; return S_OK; }
static HRESULT WINAPI view_SetCurrentViewMode(IFolderView2 *p, UINT m) { return E_NOTIMPL; }
static HRESULT WINAPI view_GetFolder(IFolderView2 *p, REFIID riid, void **out) { return SHGetDesktopFolder((IShellFolder **)out); }

static HRESULT WINAPI view_Item(IFolderView2 *p, int i, PITEMID_CHILD *pidl)
{
    HRESULT hr = E_INVALIDARG;
    AcquireSRWLockExclusive(&lock);
    if (i >= 0 && i < count) hr = (*pidl = (PITEMID_CHILD)ILCreateFromPathW(items[i].path)) ? S_OK : E_FAIL;
    ReleaseSRWLockExclusive(&lock);
    return hr;
}

static HRESULT WINAPI view_ItemCount(IFolderView2 *p, UINT flags, int *n)
{
    AcquireSRWLockExclusive(&lock);
    scan();
    *n = count;
    ReleaseSRWLockExclusive(&lock);
    return S_OK;
}

static HRESULT WINAPI view_Items(IFolderView2 *p, UINT f, REFIID r, void **out) { return E_NOTIMPL; }
static HRESULT WINAPI view_GetSelectionMarkedItem(IFolderView2 *p, int *i) { *i = -1; return S_FALSE; }
static HRESULT WINAPI view_GetFocusedItem(IFolderView2 *p, int *i) { *i = -1; return S_FALSE; }

static HRESULT WINAPI view_GetItemPosition(IFolderView2 *p, PCUITEMID_CHILD pidl, POINT *pt)
{
    HRESULT hr = E_INVALIDARG;
    AcquireSRWLockExclusive(&lock);
    int i = find_item((PCUIDLIST_ABSOLUTE)pidl);
    if (i >= 0) *pt = items[i].pt, hr = S_OK;
    ReleaseSRWLockExclusive(&lock);
    return hr;
}

static HRESULT WINAPI view_GetSpacing(IFolderView2 *p, POINT *pt) { pt->x = SPACING_X; pt->y = SPACING_Y; return S_OK; }
static HRESULT WINAPI view_GetDefaultSpacing(IFolderView2 *p, POINT *pt) { return view_GetSpacing(p, pt); }
static HRESULT WINAPI view_GetAutoArrange(IFolderView2 *p) { return S_FALSE; }
static HRESULT WINAPI view_SelectItem(IFolderView2 *p, int i, DWORD f) { return S_OK; }

static HRESULT WINAPI view_SelectAndPositionItems(IFolderView2 *p, UINT n, PCUITEMID_CHILD_ARRAY pidls, POINT *pts, DWORD flags)
{
    AcquireSRWLockExclusive(&lock);
    for (UINT k = 0; k < n; k++)
    {
        int i = find_item((PCUIDLIST_ABSOLUTE)pidls[k]);
        if (i < 0 || !pts) continue;
        items[i].pt = pts[k];
        save(items[i].path, pts[k]);
    }
    ReleaseSRWLockExclusive(&lock);
    return S_OK;
}

static HRESULT WINAPI view_NotImpl(IFolderView2 *p) { return E_NOTIMPL; }
static HRESULT WINAPI view_SetCurrentFolderFlags(IFolderView2 *p, DWORD mask, DWORD flags) { folder_flags = (folder_flags & ~mask) | (flags & mask); return S_OK; }
static HRESULT WINAPI view_GetCurrentFolderFlags(IFolderView2 *p, DWORD *flags) { *flags = folder_flags; return S_OK; }

/* IFolderView2's own methods up to the folder flags; the ones after them are answered as not implemented. */
#define NOTIMPL (void *)view_NotImpl
static IFolderView2Vtbl view_vtbl = {view_QueryInterface, view_AddRef, view_Release,
    view_GetCurrentViewMode, view_SetCurrentViewMode, view_GetFolder, view_Item, view_ItemCount, view_Items,
    view_GetSelectionMarkedItem, view_GetFocusedItem, view_GetItemPosition, view_GetSpacing, view_GetDefaultSpacing,
    view_GetAutoArrange, view_SelectItem, view_SelectAndPositionItems,
    NOTIMPL, NOTIMPL, NOTIMPL, NOTIMPL, NOTIMPL, NOTIMPL, NOTIMPL, view_SetCurrentFolderFlags, view_GetCurrentFolderFlags,
    NOTIMPL, NOTIMPL, NOTIMPL, NOTIMPL, NOTIMPL, NOTIMPL, NOTIMPL, NOTIMPL, NOTIMPL, NOTIMPL, NOTIMPL, NOTIMPL,
    NOTIMPL, NOTIMPL, NOTIMPL, NOTIMPL};

static struct desktop *new_desktop(void)
{
    struct desktop *d = HeapAlloc(GetProcessHeap(), HEAP_ZERO_MEMORY, sizeof(*d));
    if (!d) return NULL;
    d->dispatch.lpVtbl = &disp_vtbl;
    d->service.lpVtbl = &service_vtbl;
    d->browser.lpVtbl = &browser_vtbl;
    d->view.lpVtbl = &view_vtbl;
    d->refs = 1;
    return d;
}

/* ---- ShellWindows: only FindWindowSW for the desktop */

typedef struct { IDispatchVtbl base; void *methods[11]; } WindowsVtbl;
typedef struct { const WindowsVtbl *lpVtbl; LONG refs; } Windows;

static HRESULT WINAPI sw_QueryInterface(Windows *w, REFIID riid, void **out)
{
    if (IsEqualIID(riid, &IID_IUnknown) || IsEqualIID(riid, &IID_IDispatch) || IsEqualIID(riid, &IID_IShellWindows_))
    {
        *out = w;
        InterlockedIncrement(&w->refs);
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}
static ULONG WINAPI sw_AddRef(Windows *w) { return InterlockedIncrement(&w->refs); }
static ULONG WINAPI sw_Release(Windows *w)
{
    ULONG refs = InterlockedDecrement(&w->refs);
    if (!refs) HeapFree(GetProcessHeap(), 0, w);
    return refs;
}
static HRESULT WINAPI sw_NotImpl(Windows *w) { return E_NOTIMPL; }

static HRESULT WINAPI sw_FindWindowSW(Windows *w, VARIANT *loc, VARIANT *root, int cls, LONG *hwnd, int options, IDispatch **out)
{
    struct desktop *d;
    *out = NULL;
    if (cls != 8 /* SWC_DESKTOP */) return S_FALSE;
    if (!(d = new_desktop())) return E_OUTOFMEMORY;
    if (hwnd) *hwnd = HandleToLong(GetDesktopWindow());
    *out = &d->dispatch;
    return S_OK;
}

static const WindowsVtbl sw_vtbl = {
    {(void *)sw_QueryInterface, (void *)sw_AddRef, (void *)sw_Release, (void *)disp_GetTypeInfoCount,
     (void *)disp_GetTypeInfo, (void *)disp_GetIDsOfNames, (void *)disp_Invoke},
    {sw_NotImpl, sw_NotImpl, sw_NotImpl, sw_NotImpl, sw_NotImpl, sw_NotImpl, sw_NotImpl, sw_NotImpl,
     sw_FindWindowSW, sw_NotImpl, sw_NotImpl}};

/* ---- the class factory */

static HRESULT WINAPI cf_QueryInterface(IClassFactory *f, REFIID riid, void **out)
{
    if (IsEqualIID(riid, &IID_IUnknown) || IsEqualIID(riid, &IID_IClassFactory)) { *out = f; return S_OK; }
    *out = NULL;
    return E_NOINTERFACE;
}
static ULONG WINAPI cf_AddRef(IClassFactory *f) { return 2; }
static ULONG WINAPI cf_Release(IClassFactory *f) { return 1; }
static HRESULT WINAPI cf_CreateInstance(IClassFactory *f, IUnknown *outer, REFIID riid, void **out)
{
    Windows *w;
    HRESULT hr;
    if (outer) return CLASS_E_NOAGGREGATION;
    if (!(w = HeapAlloc(GetProcessHeap(), 0, sizeof(*w)))) return E_OUTOFMEMORY;
    w->lpVtbl = &sw_vtbl;
    w->refs = 1;
    hr = sw_QueryInterface(w, riid, out);
    sw_Release(w);
    return hr;
}
static HRESULT WINAPI cf_LockServer(IClassFactory *f, BOOL lock) { return S_OK; }
static IClassFactoryVtbl cf_vtbl = {cf_QueryInterface, cf_AddRef, cf_Release, cf_CreateInstance, cf_LockServer};
static IClassFactory factory = {&cf_vtbl};

HRESULT WINAPI DllGetClassObject(REFCLSID clsid, REFIID riid, void **out)
{
    if (!IsEqualCLSID(clsid, &CLSID_ShellWindows_)) return CLASS_E_CLASSNOTAVAILABLE;
    return cf_QueryInterface(&factory, riid, out);
}

HRESULT WINAPI DllCanUnloadNow(void) { return S_FALSE; }
