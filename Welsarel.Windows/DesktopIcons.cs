using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Welsarel.Core;

namespace Welsarel.Windows;

/// <summary>An icon on the desktop and where it currently sits.</summary>
public sealed record DesktopIcon(string Path, Pt Position);

/// <summary>Reads and places desktop icons through the shell, the same interface Explorer itself uses.</summary>
public sealed class DesktopIcons : IDisposable
{
    const uint SVGIO_ALLVIEW = 0x02;
    const uint SVSI_POSITIONITEM = 0x00000080;
    const uint SIGDN_DESKTOPABSOLUTEPARSING = 0x80028000;

    const uint FWF_AUTOARRANGE = 0x1;
    const uint FWF_SNAPTOGRID = 0x4;

    readonly IFolderView _view;

    /// <summary>The listview under the desktop, located once.</summary>
    nint _listView;

    private DesktopIcons(IFolderView view) => _view = view;

    /// <summary>Attaches to the folder view Explorer is already showing on the desktop.</summary>
    public static DesktopIcons Open()
    {
        // The window collection is only needed to reach the desktop's view, and it is released in
        // the finally.
        var windows = (IShellWindows)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39"))!)!;
        try
        {
            object empty = 0;
            object desktop = null!;
            // With SWC_DESKTOP no location is looked up, so the two location arguments carry
            // nothing. The dispatch object that comes back is used only as a service provider.
            var window = (IServiceProvider)windows.FindWindowSW(ref empty, ref desktop, 8 /*SWC_DESKTOP*/, out _, 1 /*SWFO_NEEDDISPATCH*/);

            var topLevelBrowser = new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837");
            var shellBrowser = new Guid("000214E2-0000-0000-C000-000000000046");
            // The top-level browser's active shell view is the folder view showing the desktop
            // icons.
            window.QueryService(ref topLevelBrowser, ref shellBrowser, out object shell);
            ((IShellBrowser)shell).QueryActiveShellView(out object view);
            return new DesktopIcons((IFolderView)view);
        }
        finally
        {
            Marshal.ReleaseComObject(windows);
        }
    }

    public Pt Spacing
    {
        get { _view.GetSpacing(out POINT p); return new Pt(p.X, p.Y); }
    }

    /// <summary>
    /// The call returns an HRESULT. Only 0 (S_OK) reads as on, so S_FALSE or any failure reads as
    /// off.
    /// </summary>
    public bool AutoArrange => _view.GetAutoArrange() == 0;

    public bool SnapToGrid
    {
        // If the flags can't be read, or IFolderView2 isn't there, this reports on, so callers
        // assume icons may be pulled back onto the grid.
        get => _view is not IFolderView2 v2 || Try(() => { v2.GetCurrentFolderFlags(out uint f); return (f & FWF_SNAPTOGRID) != 0; }, true);
        set => SetSnapToGrid(value);
    }

    /// <returns>Every desktop item in the current view and where it is.</returns>
    public IReadOnlyList<DesktopIcon> Read()
    {
        var icons = new List<DesktopIcon>();
        ForEach((path, pidl) =>
        {
            _view.GetItemPosition(pidl, out POINT p);
            icons.Add(new DesktopIcon(path, new Pt(p.X, p.Y)));
            return true;
        });
        return icons;
    }

    /// <summary>Sends icons to where the caller says, and nowhere else.</summary>
    /// <returns>How many of the requested icons were found and placed.</returns>
    public int Place(IReadOnlyDictionary<string, Pt> targets)
    {
        // Paths are matched ignoring case. Two targets that differ only in case make this
        // constructor throw.
        var want = new Dictionary<string, Pt>(targets, StringComparer.OrdinalIgnoreCase);
        var pidls = new List<nint>();
        var points = new List<POINT>();

        try
        {
            ForEach((path, pidl) =>
            {
                // Returning false lets ForEach free the pidl. Returning true keeps it for the
                // batch call, and it is then freed below.
                if (!want.TryGetValue(path, out Pt target)) return false;
                pidls.Add(pidl);
                points.Add(new POINT { X = target.X, Y = target.Y });
                return true;
            }, true);

            if (pidls.Count > 0)
                _view.SelectAndPositionItems((uint)pidls.Count, pidls.ToArray(), points.ToArray(), SVSI_POSITIONITEM);
            return pidls.Count;
        }
        finally
        {
            foreach (nint pidl in pidls)
                Marshal.FreeCoTaskMem(pidl);
        }
    }

    /// <summary>
    /// Moves icons from where they are to <paramref name="to"/>, through any number of steps the caller
    /// wants to watch.
    /// </summary>
    /// <remarks>
    /// An icon missing from <paramref name="from"/> starts where it is headed.
    /// </remarks>
    /// <param name="reach">Where along the way to stop — 1 is all the way.</param>
    public async Task AnimateAsync(
        IReadOnlyDictionary<string, Pt> from, IReadOnlyDictionary<string, Pt> to,
        TimeSpan duration, double reach = 1)
    {
        // Nothing is requested, so the method returns before snap-to-grid is touched.
        if (to.Count == 0) return;

        var want = new Dictionary<string, Pt>(to, StringComparer.OrdinalIgnoreCase);
        var found = new List<(string Path, nint Pidl, int Index)>();
        try
        {
            // Every request is paired with where this enumeration found the icon.
            ForEach((path, pidl, index) =>
            {
                // Only requested icons keep their pidls. The enumeration index is kept alongside
                // for LVM_SETITEMPOSITION.
                if (!want.ContainsKey(path)) return false;
                found.Add((path, pidl, index));
                return true;
            }, true);
            // None of the requested icons are on the desktop, so there is nothing to move and
            // nothing kept to free.
            if (found.Count == 0) return;

            nint[] pidls = found.Select(f => f.Pidl).ToArray();

            // Every found path must be a key in the frame, or the indexer throws. Both callers
            // build frames from the found paths.
            void Write(IReadOnlyDictionary<string, Pt> frame) =>
                _view.SelectAndPositionItems((uint)pidls.Length, pidls,
                    found.Select(f => { Pt at = frame[f.Path]; return new POINT { X = at.X, Y = at.Y }; }).ToArray(),
                    SVSI_POSITIONITEM);

            // Snap-to-grid off for the run, since it settles a moved icon back onto the grid.
            // Restored in the finally.
            bool snap = SnapToGrid;
            if (snap) SetSnapToGrid(false);

            try
            {
                nint list = ListView();
                // An icon missing from the start positions starts at its target, so it sits there
                // from the first frame and never moves.
                var start = found.ToDictionary(f => f.Path, f => from.TryGetValue(f.Path, out Pt s) ? s : want[f.Path], StringComparer.OrdinalIgnoreCase);

                var clock = System.Diagnostics.Stopwatch.StartNew();
                while (true)
                {
                    double u = Math.Min(1, clock.Elapsed / duration);
                    double k = Motion.EaseInOut(u) * reach; // reach scales the path, not the curve's shape

                    if (list != 0)
                    {
                        // LVM_SETITEMPOSITION, one message per icon, with redraw off for the step.
                        SendMessage(list, WM_SETREDRAW, 0, 0);
                        try
                        {
                            foreach ((string path, _, int index) in found)
                            {
                                Pt step = Motion.Between(start[path], want[path], k);
                                // The point is packed into lParam with y in the high word and x in
                                // the low 16 bits. X is masked so a negative value doesn't spill
                                // into y: x -10, y 200 gives (200 << 16) | 0xFFF6. Values outside
                                // 16 bits are cut off.
                                SendMessage(list, LVM_SETITEMPOSITION, index, (step.Y << 16) | (step.X & 0xFFFF));
                            }
                        }
                        finally
                        {
                            // Redraw is turned back on even if a message throws, so the listview
                            // is never left frozen. The explicit redraw then shows the whole step
                            // at once.
                            SendMessage(list, WM_SETREDRAW, 1, 0);
                            RedrawWindow(list, 0, 0, RDW_INVALIDATE | RDW_ERASE | RDW_UPDATENOW);
                        }
                    }
                    else
                        // Without the listview, each step goes through the shell instead.
                        Write(found.ToDictionary(f => f.Path, f => Motion.Between(start[f.Path], want[f.Path], k), StringComparer.OrdinalIgnoreCase));

                    // The frame at u = 1 is always drawn before the loop ends.
                    if (u >= 1) break;
                    await Task.Delay(15);
                }
            }
            finally
            {
                // Restored whatever happens to the animation itself.
                if (snap) SetSnapToGrid(true);
            }

            // Only a full run writes its end positions through the shell.
            if (reach >= 1) Write(want);
        }
        finally
        {
            // These pidls were kept by ForEach, so they are this method's to free, whether the
            // method returns early or throws.
            foreach ((_, nint pidl, _) in found)
                Marshal.FreeCoTaskMem(pidl);
        }
    }

    /// <summary>Redraws the desktop's listview.</summary>
    public void Repaint()
    {
        nint list = ListView();
        if (list != 0)
            RedrawWindow(list, 0, 0, RDW_INVALIDATE | RDW_ERASE | RDW_UPDATENOW);
    }

    /// <summary>Moves the one icon at <c>path</c> to <c>(p.X,p.Y)</c>, straight by its enumerated list
    /// index, with no selection fix-up.</summary>
    /// <returns>
    /// The result of LVM_SETITEMPOSITION, the listview's hwnd and the icon's index, so a no-op shows why:
    /// index is -1 for an icon no longer there, hwnd is 0 if the desktop list can't be located at all.
    /// </returns>
    public (nint Result, nint Hwnd, int Index) MoveInListView(string path, Pt p)
    {
        int index = -1;
        ForEach((pth, _, i) =>
        {
            // The scan keeps going to the end, so a later match overwrites an earlier one.
            // Returning false frees every pidl.
            if (string.Equals(pth, path, StringComparison.OrdinalIgnoreCase)) index = i;
            return false;
        });
        nint list = ListView();
        // When no message was sent, the result is reported as 0.
        if (index < 0 || list == 0) return (0, list, index);
        return (SendMessage(list, LVM_SETITEMPOSITION, index, (p.Y << 16) | (p.X & 0xFFFF)), list, index);
    }

    /// <summary>
    /// Finds the listview the desktop icons live in: under Progman's SHELLDLL_DefView, or failing that,
    /// under a WorkerW's.
    /// </summary>
    private nint ListView()
    {
        // The cached handle is reused only while it is still a window. Once it is destroyed, the
        // search runs again.
        if (_listView != 0 && IsWindow(_listView)) return _listView;
        _listView = 0;

        // Progman → SHELLDLL_DefView, the standard path.
        nint defView = FindWindowEx(FindWindow("Progman", null), 0, "SHELLDLL_DefView", null);
        nint worker = 0;
        // Each top-level WorkerW is tried in turn until one holds the shell view. If none does, 0
        // is returned.
        while (defView == 0 && (worker = FindWindowEx(0, worker, "WorkerW", null)) != 0)
            defView = FindWindowEx(worker, 0, "SHELLDLL_DefView", null);

        if (defView != 0)
            _listView = FindWindowEx(defView, 0, "SysListView32", null);

        return _listView;
    }

    void SetSnapToGrid(bool on)
    {
        if (_view is not IFolderView2 v2) return;
        // A failure to change the flag is swallowed, so snapping is simply left as it was.
        Try(() => { v2.SetCurrentFolderFlags(FWF_SNAPTOGRID, on ? FWF_SNAPTOGRID : 0); return true; }, true);
    }

    /// <summary>
    /// Tells Explorer the folder's contents changed.
    /// </summary>
    public static void NotifyChanged(string folder) => SHChangeNotify(
        0x1000 /*SHCNE_UPDATEDIR*/, 0x5 /*SHCNF_PATHW*/, folder, 0);

    public IReadOnlyDictionary<string, Pt> Snapshot() => Read().ToDictionary(i => i.Path, i => i.Position, StringComparer.OrdinalIgnoreCase);

    public void Dispose() => Marshal.ReleaseComObject(_view);

    /// <summary>
    /// Walks the desktop's items, handing each one's path and pidl to <paramref name="visit"/> and
    /// freeing the pidl unless it says to keep it and <paramref name="keepSelected"/> is set — a kept
    /// pidl is the caller's to free.
    /// </summary>
    void ForEach(Func<string, nint, bool> visit, bool keepSelected = false)
        => ForEach((path, pidl, _) => visit(path, pidl), keepSelected);

    /// <summary>Same, carrying each item's enumeration index along — the index is what positions one
    /// icon through a window message rather than a shell call.</summary>
    void ForEach(Func<string, nint, int, bool> visit, bool keepSelected = false)
    {
        // SVGIO_ALLVIEW counts every item in the view, not just the selected ones.
        _view.ItemCount(SVGIO_ALLVIEW, out int n);
        for (int i = 0; i < n; i++)
        {
            _view.Item(i, out nint pidl);
            bool keep = false;
            try
            {
                SHGetNameFromIDList(pidl, SIGDN_DESKTOPABSOLUTEPARSING, out string path);
                // A pidl is kept only when the visitor wants it and keepSelected is set. If
                // reading the name throws, the pidl is still freed and the walk stops.
                keep = visit(path, pidl, i) && keepSelected;
            }
            finally
            {
                if (!keep) Marshal.FreeCoTaskMem(pidl);
            }
        }
    }

    static bool Try(Func<bool> call, bool fallback)
    {
        // Only COM failures turn into the fallback. Any other exception propagates.
        try { return call(); }
        catch (COMException) { return fallback; }
    }

    const uint RDW_INVALIDATE = 0x1, RDW_ERASE = 0x4, RDW_UPDATENOW = 0x100;
    const int LVM_SETITEMPOSITION = 0x100F, WM_SETREDRAW = 0x000B;

    [DllImport("user32.dll")] static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint FindWindow(string lpClassName, string? lpWindowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint FindWindowEx(nint hwndParent, nint hwndChildAfter, string lpszClass, string? lpszWindow);

    [DllImport("user32.dll")]
    static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    static extern bool RedrawWindow(nint hWnd, nint lprcUpdate, nint hrgnUpdate, uint flags);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern void SHChangeNotify(int wEventId, uint uFlags, string? dwItem1, nint dwItem2);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHGetNameFromIDList(nint pidl, uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);

    [StructLayout(LayoutKind.Sequential)] internal struct POINT { public int X, Y; }

    [ComImport, Guid("CDE725B0-CCC9-4519-917E-325D72FAB4CE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFolderView
    {
        void GetCurrentViewMode(out uint mode);
        void SetCurrentViewMode(uint mode);
        void GetFolder(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
        void Item(int index, out nint pidl);
        void ItemCount(uint flags, out int count);
        void Items(uint flags, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
        void GetSelectionMarkedItem(out int item);
        void GetFocusedItem(out int item);
        void GetItemPosition(nint pidl, out POINT pt);
        void GetSpacing(out POINT pt);
        void GetDefaultSpacing(out POINT pt);
        [PreserveSig] int GetAutoArrange();
        void SelectItem(int item, uint flags);
        void SelectAndPositionItems(uint cidl, [MarshalAs(UnmanagedType.LPArray)] nint[] apidl, [MarshalAs(UnmanagedType.LPArray)] POINT[] apt, uint flags);
    }

    [ComImport, Guid("1AF3A467-214F-4298-908E-06B03E0B39F9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFolderView2 : IFolderView
    {
        /// <summary>
        /// Base members are declared again, in IFolderView's order, so the IFolderView2 methods
        /// land in the right slots. .NET COM interop doesn't lay out inherited interface members.
        /// </summary>
        void GetCurrentViewMode(out uint mode);
        void SetCurrentViewMode(uint mode);
        new void GetFolder(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
        new void Item(int index, out nint pidl);
        new void ItemCount(uint flags, out int count);
        new void Items(uint flags, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
        new void GetSelectionMarkedItem(out int item);
        new void GetFocusedItem(out int item);
        new void GetItemPosition(nint pidl, out POINT pt);
        new void GetSpacing(out POINT pt);
        new void GetDefaultSpacing(out POINT pt);
        [PreserveSig] new int GetAutoArrange();
        new void SelectItem(int item, uint flags);
        new void SelectAndPositionItems(uint cidl, [MarshalAs(UnmanagedType.LPArray)] nint[] apidl, [MarshalAs(UnmanagedType.LPArray)] POINT[] apt, uint flags);

        /// <summary>
        /// These placeholders only hold vtable slots and are never called. Their count and order
        /// decide which slot SetCurrentFolderFlags gets.
        /// </summary>
        void _SetGroupBy(); void _GetGroupBy(); void _SetViewProperty(); void _GetViewProperty();
        void _SetTileViewProperties(); void _SetExtendedTileViewProperties(); void _SetText();

        void SetCurrentFolderFlags(uint mask, uint flags);
        void GetCurrentFolderFlags(out uint flags);
    }

    [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IServiceProvider
    {
        void QueryService(ref Guid guidService, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);
    }

    [ComImport, Guid("000214E2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellBrowser
    {
        /// <summary>
        /// These placeholders fill the slots before QueryActiveShellView. Removing or reordering
        /// one calls the wrong method.
        /// </summary>
        void _GetWindow(); void _ContextSensitiveHelp(); void _InsertMenusSB(); void _SetMenuSB();
        void _RemoveMenusSB(); void _SetStatusTextSB(); void _EnableModelessSB();
        void _TranslateAcceleratorSB(); void _BrowseObject(); void _GetViewStateStream();
        void _GetControlWindow(); void _SendControlMsg();
        void QueryActiveShellView([MarshalAs(UnmanagedType.IUnknown)] out object ppshv);
    }

    /// <summary>
    /// On a dual interface the IDispatch methods come first, and the placeholders below fill the
    /// slots up to FindWindowSW.
    /// </summary>
    [ComImport, Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    interface IShellWindows
    {
        void _get_Count(); void _Item(); void _NewEnum(); void _Register();
        void _RegisterPending(); void _Revoke(); void _OnNavigate(); void _OnActivated();

        [return: MarshalAs(UnmanagedType.IDispatch)]
        object FindWindowSW([MarshalAs(UnmanagedType.Struct)] ref object pvarLoc,
            [MarshalAs(UnmanagedType.Struct)] ref object pvarLocRoot,
            int swClass, out int phwnd, int swfwOptions);
    }
}
