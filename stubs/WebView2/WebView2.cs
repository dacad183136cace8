// Stand-in for the NuGet package Microsoft.Web.WebView2 where its browser runtime is absent (Linux builds run
// under Wine). Only the types and members that Welsarel.Windows.WebWindow calls. Instead of showing the page
// itself, the control serves the program's own responses (its WebResourceRequested handler) on a loopback
// address for a real browser: GET /path asks the handler for https://app.local/path, HTML pages get
// window.chrome.webview (postMessage and the "message" event), POST /__webview/message carries the page's
// messages back as WebMessageReceived on the UI thread, and /__webview/events streams PostWebMessageAsJson.
// The port comes from WEBVIEW2_STUB_PORT (0 picks a free one), 8750 otherwise; the control shows the address.
// When another copy of the program holds the port (an update's hand-over), it takes a free one and the
// other copy's pages move to it.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception;

    public enum CoreWebView2PreferredColorScheme { Auto, Light, Dark }

    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2EnvironmentOptions(string additionalBrowserArguments)
    {
        public string AdditionalBrowserArguments { get; } = additionalBrowserArguments;
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// This always returns the fixed text. The library instead returns the installed runtime's
        /// version and throws WebView2RuntimeNotFoundException when no runtime is installed.
        /// </summary>
        public static string GetAvailableBrowserVersionString() => "stand-in";

        /// <summary>
        /// All three arguments are ignored and the task completes at once. The library uses them to
        /// set up the browser environment.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null) => Task.FromResult(new CoreWebView2Environment());

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
            => new(content, statusCode, reasonPhrase, headers);
    }

    public class CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
    {
        public Stream? Content { get; } = content;
        public int StatusCode { get; } = statusCode;
        public string ReasonPhrase { get; } = reasonPhrase;
        public string Headers { get; } = headers;
    }

    public class CoreWebView2WebResourceRequest(string uri)
    {
        public string Uri { get; } = uri;
    }

    public class CoreWebView2WebResourceRequestedEventArgs(string uri) : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new(uri);
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs(string json) : EventArgs
    {
        public string WebMessageAsJson { get; } = json;
    }

    public class CoreWebView2ContextMenuItem(string name)
    {
        public string Name { get; } = name;
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();
        public bool Handled { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public class CoreWebView2Profile
    {
        public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }
    }

    /// <summary>
    /// These values are only stored and nothing here reads them, whereas in the library they change
    /// how the browser behaves.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsNonClientRegionSupportEnabled { get; set; }
    }

    public class CoreWebView2
    {
        const string Origin = "https://app.local/";

        const string Bridge = """
            <script>(() => {
              const listeners = [], queue = []; let open = false, chain = Promise.resolve();
              const send = m => chain = chain.then(() => fetch('/__webview/message', { method: 'POST', body: JSON.stringify(m) })).catch(() => {});
              const events = new EventSource('/__webview/events');
              events.onopen = () => { open = true; queue.splice(0).forEach(send); };
              events.onmessage = e => { const ev = { data: JSON.parse(e.data) }; listeners.slice().forEach(f => f(ev)); };
              events.addEventListener('moved', e => location.port = e.data);
              window.chrome = window.chrome || {};
              window.chrome.webview = {
                postMessage: m => open ? send(m) : queue.push(m),
                addEventListener: (type, f) => { if (type === 'message') listeners.push(f); },
                removeEventListener: (type, f) => { const i = listeners.indexOf(f); if (i >= 0) listeners.splice(i, 1); },
              };
            })();</script>
            """;

        readonly Control _ui;
        TcpListener _listener;
        readonly List<Stream> _events = [];

        internal CoreWebView2(Control ui)
        {
            _ui = ui;
            int port = int.TryParse(Environment.GetEnvironmentVariable("WEBVIEW2_STUB_PORT"), out int p) ? p : 8750;
            _listener = new TcpListener(IPAddress.Loopback, port);
            try { _listener.Start(); }
            catch (SocketException)
            {
                // Another copy of the program holds the port (an update hands over to the new exe while
                // the old one waits): serve on a free port, and have the old one's pages follow.
                _listener = new TcpListener(IPAddress.Loopback, 0);
                _listener.Start();
                int free = ((IPEndPoint)_listener.LocalEndpoint).Port;
                _ = new HttpClient().PostAsync($"http://127.0.0.1:{port}/__webview/moved", new StringContent(free.ToString()));
            }
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Console.Error.WriteLine($"WebView2 stand-in: the page is served at http://127.0.0.1:{Port}/");
            _ = Task.Run(AcceptAsync);
            ui.Disposed += (_, _) => _listener.Stop();
        }

        internal int Port { get; }

        public CoreWebView2Profile Profile { get; } = new();
        public CoreWebView2Settings Settings { get; } = new();

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        /// <summary>
        /// This stub never raises these three events. The library raises them for context menus,
        /// new-window requests and navigations.
        /// </summary>
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs>? ContextMenuRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;

        /// <summary>The browser asks for every path; the filter only says which requests the handler serves.</summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { }

        public void PostWebMessageAsJson(string json) => Send("data: " + json + "\n\n");

        void Send(string text)
        {
            byte[] line = Encoding.UTF8.GetBytes(text);
            lock (_events)
                foreach (Stream s in _events.ToList())
                    try { s.Write(line); s.Flush(); }
                    catch (Exception e) when (e is IOException or ObjectDisposedException) { _events.Remove(s); }
        }

        async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        async Task ServeAsync(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            try
            {
                var (method, path, body) = await ReadRequestAsync(stream);
                if (path == "/__webview/events")
                {
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/event-stream\r\nCache-Control: no-store\r\n\r\n: open\n\n"));
                    lock (_events) _events.Add(stream);
                    return;
                }
                if (method == "POST" && path == "/__webview/moved")
                {
                    Send("event: moved\ndata: " + Encoding.UTF8.GetString(body) + "\n\n");
                    Respond(stream, 204, "No Content", "", null);
                }
                else if (method == "POST" && path == "/__webview/message")
                {
                    string json = Encoding.UTF8.GetString(body);
                    _ui.BeginInvoke(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json)));
                    Respond(stream, 204, "No Content", "", null);
                }
                else
                {
                    var args = new CoreWebView2WebResourceRequestedEventArgs(Origin + path.TrimStart('/'));
                    _ui.Invoke(() => WebResourceRequested?.Invoke(this, args));
                    if (args.Response is not { } r) Respond(stream, 404, "Not Found", "", null);
                    else Respond(stream, r.StatusCode, r.ReasonPhrase, r.Headers, r.Content);
                }
            }
            catch (Exception e) when (e is IOException or InvalidOperationException or ObjectDisposedException) { }
            client.Close();
        }

        static async Task<(string Method, string Path, byte[] Body)> ReadRequestAsync(NetworkStream stream)
        {
            var head = new List<byte>();
            var one = new byte[1];
            while (!(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
            {
                if (await stream.ReadAsync(one) == 0) throw new IOException("closed");
                head.Add(one[0]);
            }
            string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
            string[] first = lines[0].Split(' ');
            int length = lines.Select(l => l.Split(':', 2)).Where(h => h.Length == 2 && h[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                .Select(h => int.Parse(h[1].Trim())).FirstOrDefault();
            var body = new byte[length];
            await stream.ReadExactlyAsync(body);
            return (first[0], first[1].Split('?')[0], body);
        }

        static void Respond(Stream stream, int status, string reason, string headers, Stream? content)
        {
            var bytes = new MemoryStream();
            content?.CopyTo(bytes);
            byte[] data = bytes.ToArray();
            if (headers.Contains("text/html", StringComparison.OrdinalIgnoreCase))
            {
                string html = Encoding.UTF8.GetString(data);
                int at = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase) is var h and >= 0 ? h + "<head>".Length : 0;
                data = Encoding.UTF8.GetBytes(html.Insert(at, Bridge));
            }
            string head = $"HTTP/1.1 {status} {reason}\r\n" + (headers.Length > 0 ? headers.TrimEnd() + "\r\n" : "")
                + $"Content-Length: {data.Length}\r\nConnection: close\r\n\r\n";
            stream.Write(Encoding.ASCII.GetBytes(head));
            stream.Write(data);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>Shows the address the page is served on, to open in a browser.</summary>
    public class WebView2 : Control
    {
        Uri? _source;

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        public CoreWebView2? CoreWebView2 { get; private set; }

        /// <summary>
        /// Setting Source navigates nothing here: it only stores the value and shows the served
        /// address. That text stays empty until EnsureCoreWebView2Async has run. In the library,
        /// setting Source navigates and starts initialization if needed.
        /// </summary>
        public Uri? Source
        {
            get => _source;
            set
            {
                _source = value;
                Text = CoreWebView2 is null || value is null ? "" : $"http://127.0.0.1:{CoreWebView2.Port}{value.PathAndQuery}";
                Invalidate();
            }
        }

        /// <summary>
        /// The environment argument is ignored and the returned task is already complete. The
        /// library initializes asynchronously with the given or a default environment.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, BackColor.GetBrightness() < .5 ? Color.White : Color.Black,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
