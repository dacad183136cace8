using System.Runtime.InteropServices;
using Welsarel.Core;

namespace Welsarel.Windows;

/// <summary>The monitors as Windows reports them now.</summary>
public static class Displays
{
    /// <summary>Each monitor's bounds, work area, DPI (96 when Windows can't tell) and whether it is the primary one.</summary>
    public static IReadOnlyList<Display> All() =>
        Screen.AllScreens.Select(s => new Display(BoxOf(s.Bounds), BoxOf(s.WorkingArea), DpiOf(s.Bounds), s.Primary)).ToList();

    static Box BoxOf(Rectangle r) => new(r.X, r.Y, r.Width, r.Height);

    static int DpiOf(Rectangle bounds)
    {
        nint monitor = MonitorFromPoint(new POINT { X = bounds.X + bounds.Width / 2, Y = bounds.Y + bounds.Height / 2 }, 2 /*MONITOR_DEFAULTTONEAREST*/);
        try { return GetDpiForMonitor(monitor, 0 /*MDT_EFFECTIVE_DPI*/, out uint x, out _) == 0 && x > 0 ? (int)x : 96; }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return 96; }
    }

    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }

    [DllImport("user32.dll")] static extern nint MonitorFromPoint(POINT pt, uint flags);

    [DllImport("shcore.dll")] static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
}
