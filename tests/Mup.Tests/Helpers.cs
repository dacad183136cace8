using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

namespace Mup.Tests;

public static class Until
{
    /// <summary>Waits until <paramref name="done"/> holds, for at most that many seconds; whether it did.</summary>
    public static async Task<bool> TrueAsync(Func<bool> done, int seconds)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(250))
            if (done()) return true;
        return done();
    }
}

/// <summary>A folder of the test's own, gone afterwards.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mup-test-" + Guid.NewGuid().ToString("N")[..8])).FullName;

    public string this[string name] => System.IO.Path.Combine(Path, name);

    public string File(string name, string text = "x")
    {
        string path = this[name];
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// A small HTTP server on a loopback port (Wine has no http.sys): answers each request from
/// <see cref="Answer"/> and keeps what it was sent.
/// </summary>
public sealed class Loopback : IDisposable
{
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public Loopback(Func<string, string, byte[], (int Status, byte[] Body)> answer)
    {
        Answer = answer;
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    public Func<string, string, byte[], (int Status, byte[] Body)> Answer { get; set; }

    public List<(string Method, string Path, string Body)> Requests { get; } = [];

    public Uri Base => new($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/");

    public static (int, byte[]) Text(int status, string body) => (status, Encoding.UTF8.GetBytes(body));

    async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                    try { await ServeAsync(client.GetStream()); }
                    catch (IOException) { }
            });
        }
    }

    async Task ServeAsync(NetworkStream stream)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (!(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
        {
            if (await stream.ReadAsync(one) == 0) return;
            head.Add(one[0]);
        }
        string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
        string[] first = lines[0].Split(' ');
        int length = lines.Where(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
            .Select(l => int.Parse(l[15..].Trim())).FirstOrDefault();
        var body = new MemoryStream();
        if (lines.Any(l => l.Equals("Transfer-Encoding: chunked", StringComparison.OrdinalIgnoreCase)))
        {
            while (Convert.ToInt32(await LineAsync(stream), 16) is var size and > 0)
            {
                body.Write(await ReadAsync(stream, size));
                await LineAsync(stream);
            }
            // The blank line after the last chunk: left unread, closing resets the socket and the answer can be lost.
            await LineAsync(stream);
        }
        else body.Write(await ReadAsync(stream, length));
        lock (Requests) Requests.Add((first[0], first[1], Encoding.UTF8.GetString(body.ToArray())));
        var (status, data) = Answer(first[0], first[1], body.ToArray());
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status} X\r\nContent-Type: application/json\r\nContent-Length: {data.Length}\r\nConnection: close\r\n\r\n"));
        await stream.WriteAsync(data);
    }

    static async Task<byte[]> ReadAsync(Stream stream, int count)
    {
        var data = new byte[count];
        await stream.ReadExactlyAsync(data);
        return data;
    }

    static async Task<string> LineAsync(Stream stream)
    {
        var line = new StringBuilder();
        var one = new byte[1];
        while (await stream.ReadAsync(one) == 1 && one[0] != '\n') if (one[0] != '\r') line.Append((char)one[0]);
        return line.ToString();
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>Message boxes of the program under test, pressed as a user presses them.</summary>
public static class Dialogs
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint FindWindow(string? className, string? title);
    [DllImport("user32.dll")] static extern bool PostMessage(nint window, int message, nint w, nint l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint FindWindowEx(nint parent, nint after, string? className, string? title);

    /// <summary>Waits for a message box with this caption and presses its first button; false when none came.</summary>
    public static async Task<bool> PressAsync(string caption, int button = 1 /*IDOK*/, int seconds = 60)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(200))
            if (FindWindow("#32770", caption) is var box and not 0)
            {
                PostMessage(box, 0x0111 /*WM_COMMAND*/, button, 0);
                return true;
            }
        return false;
    }

    /// <summary>Waits for a dialog with this caption and clicks its button with this text (Wine's task dialog has real buttons).</summary>
    public static async Task<bool> ClickAsync(string caption, string button, int seconds = 60)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(200))
            if (FindWindow(null, caption) is var dialog and not 0 && FindWindowEx(dialog, 0, "Button", button) is var b and not 0)
            {
                PostMessage(b, 0x00F5 /*BM_CLICK*/, 0, 0);
                return true;
            }
        return false;
    }
}

/// <summary>mup.exe as users get it (tests/run publishes it beside the tests), started with arguments.</summary>
public static class MupExe
{
    public static string Exe => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "mup", "mup.exe"));

    public static Process Start(string arguments, Uri? api = null)
    {
        var start = new ProcessStartInfo(Exe, arguments) { UseShellExecute = false };
        if (api is not null) start.Environment["MUP_API_BASE"] = api.ToString();
        return Process.Start(start)!;
    }
}
