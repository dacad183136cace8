/*
 * Hosts a single-page web UI in a WinForms window through WebView2. Every request under the fixed
 * origin is served from resources embedded in the supplied assembly, and the window exchanges JSON
 * messages with the page. The form starts fully transparent and becomes visible on the page's
 * first "size" message, which also sizes and centers the window unless valid saved bounds were
 * applied. With a positive title-bar height, the window removes the standard caption and answers
 * hit tests for a top resize strip and three caption buttons. It paints those buttons itself, with
 * hover and press state taken from non-client mouse messages.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;

namespace Welsarel.Windows;

/// <summary>
/// Auto follows the user's app theme as read by IsDarkTheme on each use, while Light and Dark force
/// the choice.
/// </summary>
public enum WebTheme
{
    Auto,
    Light,
    Dark
}

public class WebWindow : Form
{
    /// <summary>
    /// Serve intercepts every request under this prefix, and NavigationStarting lets only URIs
    /// beginning with it load inside the WebView.
    /// </summary>
    public const string Origin = "https://app.local/";

    private readonly Assembly _assembly;
    private readonly string _dataFolder;
    private readonly bool _dev;
    /// <summary>
    /// Title bar height in logical pixels; zero keeps the standard Windows frame and turns off
    /// every custom title-bar path below.
    /// </summary>
    private readonly int _titleBar;
    private readonly Color _light;
    private readonly Color _darkBack;
    private WebTheme _theme;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads for everything sent
    /// through Post.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Context-menu item names that survive when not in dev mode; every other native item is
    /// removed.
    /// </summary>
    private static readonly HashSet<string> EditItems =
        ["copy", "cut", "paste", "selectAll"];
    private CoreWebView2Environment? _env;
    /// <summary>
    /// True once the window has real bounds, either restored from saved ones or computed from the
    /// first content size; ResetBounds clears it so the next size message re-centers the window.
    /// </summary>
    private bool _sized;

    #region Title bar (WM_NCCALCSIZE · WM_NCHITTEST · DwmSetWindowAttribute 20)

    private const int WM_NCCALCSIZE = 0x0083, WM_NCHITTEST = 0x0084;
    private const int WM_NCMOUSEMOVE = 0x00A0, WM_NCLBUTTONDOWN = 0x00A1;
    private const int WM_NCLBUTTONUP = 0x00A2, WM_NCLBUTTONDBLCLK = 0x00A3;
    private const int WM_NCMOUSELEAVE = 0x02A2;
    private const int HTCLIENT = 1, HTMINBUTTON = 8, HTMAXBUTTON = 9, HTTOP = 12;
    private const int HTTOPLEFT = 13, HTTOPRIGHT = 14, HTCLOSE = 20;
    private const int SM_CYFRAME = 33, SM_CXPADDEDBORDER = 92;

    /// <summary>Width of the three caption buttons in logical pixels: −, □, ×.</summary>
    public const int CaptionButtonsWidth = 46 * 3;

    private bool CustomTitle => _titleBar > 0;
    private int TitleHeight => LogicalToDeviceUnits(_titleBar);
    private int ButtonWidth => LogicalToDeviceUnits(46);
    /// <summary>
    /// Height of the resize strip kept free above the page: 5 logical pixels (10 device pixels at
    /// 192 DPI) in normal state, none when maximized.
    /// </summary>
    private int TopEdge => WindowState != FormWindowState.Maximized
        ? LogicalToDeviceUnits(5) : 0;
    /// <summary>
    /// Right-aligned strip of the three buttons; at 96 DPI with an 800-pixel client width it spans
    /// x 662 to 800 and the full title height.
    /// </summary>
    private Rectangle ButtonsRect =>
        new(ClientSize.Width - 3 * ButtonWidth, 0, 3 * ButtonWidth, TitleHeight);

    /// <summary>
    /// Mirrors the native layout of three rectangles followed by a pointer; WndProc edits only the
    /// top of the first rectangle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NcCalcSizeParams
    {
        public RectInt Rect0, Rect1, Rect2;
        public nint Pos;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RectInt
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// Size must be filled with the struct size before the call, as WndProc does.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TrackMouseEventInfo
    {
        public int Size, Flags;
        public nint Window;
        public int HoverTime;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint hwnd, int attribute, ref int value, int size);

    [DllImport("user32.dll")]
    private static extern bool IsZoomed(nint hwnd);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetricsForDpi(int index, uint dpi);

    [DllImport("user32.dll")]
    private static extern bool TrackMouseEvent(ref TrackMouseEventInfo tme);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(nint hwnd, nint after,
        int x, int y, int cx, int cy, uint flags);

    /// <summary>WM_NCHITTEST over the top strip (the Web overlay eats client hits).</summary>
    private int ButtonAt(Point p)
    {
        if (!ButtonsRect.Contains(p)) return 0;
        // Integer division picks the button: with buttons starting at x 662 and 46 pixels wide, x
        // 720 gives (720 − 662) / 46 = 1, the maximize button. Any index of 2 or more counts as
        // close, and points outside the strip return 0, which WndProc reads as no button.
        return ((p.X - ButtonsRect.Left) / ButtonWidth) switch
        {
            0 => HTMINBUTTON,
            1 => HTMAXBUTTON,
            _ => HTCLOSE
        };
    }

    /// <summary>
    /// Content WebView compositions sit above the window framebuffer; keep them
    /// out of the caption buttons (right) and the resize strip (top), so those stay
    /// visible/draggable. The title strip is repainted afterwards.
    /// </summary>
    private void ClipWeb()
    {
        if (!CustomTitle) return;
        // The region starts as the whole WebView and has the button area and top strip cut out, so
        // those parts show and hit-test the form itself.
        var clip = new Region(new Rectangle(0, 0, Web.Width, Web.Height));
        clip.Exclude(ButtonsRect);
        if (TopEdge > 0)
            clip.Exclude(new Rectangle(0, 0, Web.Width, TopEdge));
        // The previous region is disposed only after the new one is assigned, so the control never
        // holds a disposed region.
        var old = Web.Region;
        Web.Region = clip;
        old?.Dispose();
        // Repaints the title strip so OnPaint draws the buttons into the area the WebView no
        // longer covers.
        Invalidate(new Rectangle(0, 0, ClientSize.Width, TitleHeight));
    }

    /// <summary>
    /// Tells the page whether this form is the active form and whether it is maximized; sent on
    /// resize, on activation changes and when the page reports ready.
    /// </summary>
    private void PostWindowState() => Post(new
    {
        cmd = "window",
        active = ActiveForm == this,
        max = WindowState == FormWindowState.Maximized
    });

    private void SetUpTitleBar()
    {
        if (!CustomTitle) return;
        // User painting with double buffering lets OnPaint draw the caption buttons over the whole
        // title strip.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.UserPaint, true);
        Resize += (_, _) => { ClipWeb(); PostWindowState(); };
        // The glyph font is sized in device pixels, so it is dropped on a DPI change and recreated
        // lazily by OnPaint.
        DpiChanged += (_, _) => { _glyphFont?.Dispose(); _glyphFont = null; ClipWeb(); };
        // Activation changes repaint the buttons because glyph colors differ between active and
        // inactive windows.
        Activated += (_, _) => { Invalidate(ButtonsRect); PostWindowState(); };
        Deactivate += (_, _) => { Invalidate(ButtonsRect); PostWindowState(); };
    }

    #endregion

    /// <summary>
    /// Fills the whole client area; ClipWeb narrows its visible region instead of shrinking the
    /// control.
    /// </summary>
    protected WebView2 Web { get; } = new() { Dock = DockStyle.Fill };

    public WebWindow(Assembly assembly, string dataFolder,
        Color background, Color darkBackground,
        Rectangle? saved = null, bool dev = false,
        int titleBar = 0, WebTheme theme = WebTheme.Auto)
    {
        _assembly = assembly;
        _dataFolder = dataFolder;
        _dev = dev;
        _titleBar = titleBar;
        _light = background;
        _darkBack = darkBackground;
        _theme = theme;

            // As early as possible: created transparent, its bounds lean on the
            // form's. The real bounds come in OnContentSize.
        BackColor = UseDark ? darkBackground : background;
        Web.DefaultBackgroundColor = BackColor;
            // OnContentSize reveals it.
        Opacity = 0;
        StartPosition = FormStartPosition.Manual;

        // Saved bounds are used only when both dimensions are positive and they overlap some
        // screen's working area; otherwise the first size message places the window.
        if (saved is { Width: > 0, Height: > 0 }
            && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(saved.Value)))
        {
            Bounds = saved.Value;
            _sized = true;
        }

        Controls.Add(Web);
        SetUpTitleBar();

        // The WebView runtime starts only after the form loads, so the handle and the frame
        // recalculation already exist.
        Load += async (_, _) => await StartAsync();
    }

    /// <summary>Remote debugging port for the browser; 0 leaves it off.</summary>
    public static int DebugPort { get; set; }

    /// <summary>The installed WebView2 Runtime version, or null when absent (Tauri: https://go.microsoft.com/fwlink/p/?LinkId=2124703).</summary>
    public static string? RuntimeVersion()
    {
        // Returns null only for the runtime-not-found exception; other failures propagate.
        try { return CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (WebView2RuntimeNotFoundException) { return null; }
    }

    /// <summary>
    /// The setter updates the form and WebView backgrounds at once. The DWM attribute changes only
    /// once a handle exists, and the page's color scheme only after CoreWebView2 is initialized;
    /// before that, StartAsync applies Scheme itself.
    /// </summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public WebTheme Theme
    {
        get => _theme;
        set
        {
            _theme = value;
            BackColor = UseDark ? _darkBack : _light;
            Web.DefaultBackgroundColor = BackColor;
            if (IsHandleCreated) ApplyTitleBarTheme();
            if (Web.CoreWebView2 is { } core)
                core.Profile.PreferredColorScheme = Scheme;
            Invalidate();
        }
    }

    /// <summary>
    /// Auto reads the registry on every evaluation, so it reflects the system setting at the moment
    /// of use; nothing here listens for changes.
    /// </summary>
    protected bool UseDark => _theme == WebTheme.Dark
        || (_theme == WebTheme.Auto && IsDarkTheme());

    private CoreWebView2PreferredColorScheme Scheme => _theme switch
    {
        WebTheme.Light => CoreWebView2PreferredColorScheme.Light,
        WebTheme.Dark => CoreWebView2PreferredColorScheme.Dark,
        _ => CoreWebView2PreferredColorScheme.Auto
    };

    private void ApplyTitleBarTheme()
    {
        int dark = UseDark ? 1 : 0;
        // Passes 1 or 0 depending on UseDark; the return value is ignored.
        DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int));
    }

    /// <summary>
    /// A missing value defaults to 1, and a missing key or a non-integer value fails the pattern,
    /// so both count as light.
    /// </summary>
    public static bool IsDarkTheme()
        => Registry.GetValue(
            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
            "AppsUseLightTheme", 1) is int v && v == 0;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Recalculates the frame right after the handle exists, so the custom non-client layout is
        // in place before the window is revealed.
        RecalcFrame();
        ApplyTitleBarTheme();
    }

    private async Task StartAsync()
    {
        // With a debug port, the environment uses a separate "-debug" data folder and passes the
        // port as a browser argument.
        _env = DebugPort > 0
            ? await CoreWebView2Environment.CreateAsync(userDataFolder: _dataFolder + "-debug",
                options: new CoreWebView2EnvironmentOptions($"--remote-debugging-port={DebugPort}"))
            : await CoreWebView2Environment.CreateAsync(userDataFolder: _dataFolder);

        // CoreWebView2 stays null until this completes, so Post calls made earlier do nothing.
        await Web.EnsureCoreWebView2Async(_env);

        var core = Web.CoreWebView2;
        core.Profile.PreferredColorScheme = Scheme;
        var s = core.Settings;
        s.AreDevToolsEnabled = _dev;
        s.AreDefaultContextMenusEnabled = true;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.IsStatusBarEnabled = false;
        s.IsZoomControlEnabled = false;
        s.IsPinchZoomEnabled = false;
        s.IsSwipeNavigationEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        // Custom title: CSS -webkit-app-region: drag regions count as caption.
        s.IsNonClientRegionSupportEnabled = CustomTitle;

        // Content from the embedded files.
        core.AddWebResourceRequestedFilter($"{Origin}*",
            CoreWebView2WebResourceContext.All);
        // Serve answers every request matching the origin filter registered above.
        core.WebResourceRequested += Serve;
        core.WebMessageReceived += (_, e) => Receive(e.WebMessageAsJson);
        // Release context menu: the native one only for editing; dev keeps all.
        core.ContextMenuRequested += (_, e) =>
        {
            if (_dev) return;
            var items = e.MenuItems;
            // Iterates backwards so RemoveAt never shifts items not yet visited. When nothing
            // remains, marking the event handled suppresses the menu entirely; otherwise the
            // native menu shows only the edit items.
            for (int i = items.Count - 1; i >= 0; i--)
                if (!EditItems.Contains(items[i].Name!)) items.RemoveAt(i);
            e.Handled = items.Count == 0;
        };
        // window.open() (target=_blank) is not in the app; outbound links go to the browser.
        core.NewWindowRequested += (_, e) => { e.Handled = true; OpenOutside(e.Uri); };
        core.NavigationStarting += (_, e) =>
        {
            // Case-insensitive prefix check; anything else is cancelled and passed to OpenOutside,
            // which opens only https links.
            if (e.Uri.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) return;
            e.Cancel = true;
            OpenOutside(e.Uri);
        };

        // Set last, after every handler is attached, so the first request for index.html already
        // goes through Serve.
        Web.Source = new Uri($"{Origin}index.html");
    }

    private void Serve(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var path = Uri.UnescapeDataString(
            new Uri(e.Request.Uri).AbsolutePath.TrimStart('/'));
        var resource = $"web/{path}";
        using var stream = _assembly.GetManifestResourceStream(resource);
        if (stream is null)
        {
            e.Response = _env!.CreateWebResourceResponse(null, 404, "Not Found", "");
            return;
        }
        // The resource stream is disposed when the method returns, so its bytes are copied into a
        // MemoryStream. That stream is handed to the response and rewound so it is read from the
        // start.
        var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        bytes.Position = 0;
        e.Response = _env!.CreateWebResourceResponse(
            bytes, 200, "OK",
            $"Content-Type: {MimeOf(path)}\r\nCache-Control: no-store");
    }

    /// <summary>
    /// The extension comparison ignores case; unknown extensions such as ".webp", or none at all,
    /// get application/octet-stream.
    /// </summary>
    private static string MimeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".woff2" => "font/woff2",
        ".ttf" => "font/ttf",
        _ => "application/octet-stream"
    };

    /// <summary>WebMessageAsJson: arrives as a JSON string for postMessage(string) or postMessage(object).</summary>
    private void Receive(string json)
    {
        JsonElement msg;
        // Clone lets the element outlive the disposed document. Malformed JSON, non-object
        // messages and messages without cmd are silently ignored.
        try { using JsonDocument doc = JsonDocument.Parse(json); msg = doc.RootElement.Clone(); }
        catch (JsonException) { return; }
        if (msg.ValueKind != JsonValueKind.Object
            || !msg.TryGetProperty("cmd", out var cmd)) return;

        // Only a size message carrying both width and height is consumed here; one missing either
        // falls through to OnMessage with cmd "size".
        if (cmd.GetString() == "size"
            && msg.TryGetProperty("width", out var w) && msg.TryGetProperty("height", out var h))
        {
            OnContentSize(w.GetDouble(), h.GetDouble());
            return;
        }
        // Once the page is ready it gets the current window state.
        if (cmd.GetString() == "ready") PostWindowState();
        // Every other message reaches OnMessage, including "ready" after the window state has been
        // posted.
        OnMessage(cmd.GetString() ?? "", msg);
    }

    /// <summary>Extra messages; the base handles size.</summary>
    protected virtual void OnMessage(string cmd, JsonElement message) { }

    /// <summary>
    /// Serializes with the shared Web options and does nothing until the WebView has been
    /// initialized.
    /// </summary>
    public void Post(object message)
    {
        var core = Web.CoreWebView2;
        core?.PostWebMessageAsJson(JsonSerializer.Serialize(message, Json));
    }

    /// <summary>Asks the page to <c>fit</c>, so the window returns to the content's measured size.</summary>
    public void ResetBounds()
    {
        // Restores normal state first so the bounds OnContentSize sets apply to a normal window;
        // clearing _sized lets the page's next size reply recompute and re-center.
        WindowState = FormWindowState.Normal;
        _sized = false;
        Post(new { cmd = "fit" });
    }

    /// <summary>The visible frame in normal state: restored from maximized.</summary>
    public Rectangle NormalBounds => WindowState != FormWindowState.Normal
        ? RestoreBounds : Bounds;

    /// <summary>
    /// Device pixels from the first CSS size the content announces; the window stays
    /// transparent until then, so no partial frame appears.
    /// </summary>
    private void OnContentSize(double cssWidth, double cssHeight)
    {
        // Example: an 800×600 CSS size at 144 DPI gives scale 1.5 and a 1200×900 client.
        // SizeFromClientSize adds the frame, each side is clamped between MinimumSize and the
        // working area of the monitor under the cursor, and the window is centered there. Ceiling
        // rounds fractional pixels up, so 333.5 at scale 1.25 becomes 417.
        if (!_sized)
        {
            _sized = true;
            double scale = DeviceDpi / 96.0;
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            var size = SizeFromClientSize(new Size(
                (int)Math.Ceiling(cssWidth * scale),
                (int)Math.Ceiling(cssHeight * scale)));
            size = new Size(Math.Min(Math.Max(size.Width, MinimumSize.Width), area.Width),
                            Math.Min(Math.Max(size.Height, MinimumSize.Height), area.Height));
            Bounds = new Rectangle(
                area.Left + (area.Width - size.Width) / 2,
                area.Top + (area.Height - size.Height) / 2,
                size.Width, size.Height);
        }
        // Runs on every size message regardless of _sized, so windows with restored bounds are
        // also revealed by the first one; later messages find Opacity at 1 and skip this.
        if (Opacity == 0)
        {
            Opacity = 1;
            Activate();
            Web.Focus();
        }
    }

    public static void OpenOutside(string uri)
    {
        // Only https URIs are opened through the shell; anything else is ignored.
        if (uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
    }

    #region Title bar drawing

    /// <summary>Segoe Fluent Icons / Segoe MDL2 Assets (once per DPI change).</summary>
    private Font? _glyphFont;
    /// <summary>
    /// Hit-test codes of the hovered and pressed caption buttons, 0 when none.
    /// </summary>
    private int _hover, _pressed;
    /// <summary>
    /// True while a leave notification is registered, so each move does not register again.
    /// </summary>
    private bool _trackingNc;

    /// <summary>Custom title bar: makes Windows recompute the frame.</summary>
    private void RecalcFrame()
    {
        if (!CustomTitle) return;
        // The window's client area may change after this, so ClipWeb reshapes the WebView region
        // afterwards.
        SetWindowPos(Handle, nint.Zero, 0, 0, 0, 0, 0x0020 | 0x0010 | 0x0002 | 0x0001 | 0x0004);
        ClipWeb();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (!CustomTitle) return;

        var g = e.Graphics;
        // The title strip is filled with the form color first, so the buttons draw over the
        // current theme background.
        using (var back = new SolidBrush(BackColor))
            g.FillRectangle(back, new Rectangle(0, 0, ClientSize.Width, TitleHeight));

        bool dark = UseDark;
        bool active = ActiveForm == this;
        // Created lazily, with the first family when it is installed and the second otherwise.
        _glyphFont ??= new Font(
            FontFamily.Families.Any(f => f.Name == "Segoe Fluent Icons")
                ? "Segoe Fluent Icons" : "Segoe MDL2 Assets",
            LogicalToDeviceUnits(10), GraphicsUnit.Pixel);

        string maxIcon = WindowState == FormWindowState.Maximized ? "\uE923" : "\uE922";
        string[] glyphs = ["\uE921", maxIcon, "\uE8BB"];
        int[] codes = [HTMINBUTTON, HTMAXBUTTON, HTCLOSE];
        for (int i = 0; i < 3; i++)
        {
            var r = new Rectangle(ButtonsRect.Left + i * ButtonWidth, 0, ButtonWidth, TitleHeight);
            bool close = codes[i] == HTCLOSE;
            bool hot = _hover == codes[i];
            // A press shows only while the pointer is still over the same button, so dragging off
            // it draws the button unpressed.
            bool down = _pressed == codes[i] && hot;
            // The close button gets an opaque fill when hot and a partly transparent one when
            // pressed; the other buttons get translucent overlays matching the theme, and idle
            // buttons get no fill.
            Color? fill = close && (hot || down)
                ? Color.FromArgb(down ? 200 : 255, 196, 43, 28)
                : down ? (dark ? Color.FromArgb(18, 255, 255, 255) : Color.FromArgb(14, 0, 0, 0))
                : hot ? (dark ? Color.FromArgb(28, 255, 255, 255) : Color.FromArgb(24, 0, 0, 0))
                : null;
            if (fill is { } f)
                using (var hit = new SolidBrush(f)) g.FillRectangle(hit, r);
            // Glyph color is white on a highlighted close button; otherwise it depends on the
            // theme and on whether the window is active.
            Color glyph = close && (hot || down) ? Color.White
                : active
                    ? (dark ? Color.FromArgb(227, 230, 228) : Color.FromArgb(26, 28, 27))
                    : (dark ? Color.FromArgb(125, 132, 127) : Color.FromArgb(154, 161, 156));
            TextRenderer.DrawText(g, glyphs[i], _glyphFont, r, glyph,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPadding);
        }
    }

    protected override void WndProc(ref Message m)
    {
        if (CustomTitle)
        switch (m.Msg)
        {
            // Records the proposed top, lets the default handler compute the borders, then puts
            // the top back, removing the caption while side and bottom borders stay. When
            // maximized, the frame and padded-border metrics at the window's DPI are added to move
            // the client top down by that thickness.
            case WM_NCCALCSIZE when m.WParam != nint.Zero:
                // Client area = window minus border minus resizing strip (keeps the DWM shadow).
                int top0 = Marshal.PtrToStructure<NcCalcSizeParams>(m.LParam).Rect0.Top;
                base.WndProc(ref m);
                var p = Marshal.PtrToStructure<NcCalcSizeParams>(m.LParam);
                p.Rect0.Top = top0 + (IsZoomed(Handle)
                    ? GetSystemMetricsForDpi(SM_CYFRAME, (uint)DeviceDpi)
                      + GetSystemMetricsForDpi(SM_CXPADDEDBORDER, (uint)DeviceDpi)
                    : 0);
                Marshal.StructureToPtr(p, m.LParam, false);
                m.Result = nint.Zero;
                return;

            case WM_NCHITTEST:
                // The default answer comes first; only HTCLIENT results are refined, so borders
                // and corners keep Windows' behavior.
                base.WndProc(ref m);
                if ((int)m.Result != HTCLIENT) return;   // borders: keep Windows' answer
                // LParam packs screen coordinates in 16-bit halves; casting each to short keeps
                // negative values for monitors left of or above the primary.
                short hx = (short)(m.LParam.ToInt64() & 0xFFFF);
                short hy = (short)((m.LParam.ToInt64() >> 16) & 0xFFFF);
                var pt = PointToClient(new Point(hx, hy));
                int frame = LogicalToDeviceUnits(8);
                // Inside the top strip, the first and last 8 logical pixels become diagonal resize
                // corners, and the rest resizes the top edge.
                if (pt.Y < TopEdge)
                {
                    m.Result = pt.X < frame ? HTTOPLEFT
                        : pt.X >= ClientSize.Width - frame ? HTTOPRIGHT : HTTOP;
                    return;
                }
                int hit = ButtonAt(pt);
                // Returning a button code makes Windows send the non-client mouse messages handled
                // below; otherwise HTCLIENT stays and the page receives the input.
                if (hit > 0) m.Result = hit;
                return;

            case WM_NCMOUSEMOVE:
                // WParam carries the hit-test code; anything other than the three buttons clears
                // the hover.
                int ncHot = (int)m.WParam is HTMINBUTTON or HTMAXBUTTON or HTCLOSE ? (int)m.WParam : 0;
                if (ncHot != _hover) { _hover = ncHot; Invalidate(ButtonsRect); }
                if (!_trackingNc)
                {
                    var tme = new TrackMouseEventInfo
                    {
                        Size = Marshal.SizeOf<TrackMouseEventInfo>(),
                        Flags = 0x10 | 0x02, Window = Handle
                    };
                    // Records whether registration succeeded, so a failed call is retried on the
                    // next move.
                    _trackingNc = TrackMouseEvent(ref tme);
                }
                break;

            case WM_NCMOUSELEAVE:
                _trackingNc = false;
                // Leaving clears both hover and press, so a press dragged out of the window is
                // dropped.
                _hover = _pressed = 0;
                Invalidate(ButtonsRect);
                break;

            // A press or double-click on a button is only recorded and swallowed, so default
            // caption handling never acts on it; the action waits for button-up.
            case WM_NCLBUTTONDOWN or WM_NCLBUTTONDBLCLK:
                if ((int)m.WParam is HTMINBUTTON or HTMAXBUTTON or HTCLOSE)
                {
                    _pressed = (int)m.WParam;
                    Invalidate(ButtonsRect);
                    m.Result = nint.Zero;
                    return;
                }
                break;

            case WM_NCLBUTTONUP:
                if ((int)m.WParam is HTMINBUTTON or HTMAXBUTTON or HTCLOSE)
                {
                    int button = (int)m.WParam, down = _pressed;
                    _pressed = 0;
                    Invalidate(ButtonsRect);
                    m.Result = nint.Zero;
                    // Acts only when released on the same button that was pressed: pressing
                    // minimize and releasing over close does nothing.
                    if (button == down)
                    {
                        if (button == HTMINBUTTON) WindowState = FormWindowState.Minimized;
                        else if (button == HTMAXBUTTON)
                            WindowState = WindowState == FormWindowState.Maximized
                                ? FormWindowState.Normal : FormWindowState.Maximized;
                        else Close();
                    }
                    return;
                }
                break;
        }
        // Every message not returned above, including those that break out of the switch, reaches
        // the default handler.
        base.WndProc(ref m);
    }

    #endregion
}
