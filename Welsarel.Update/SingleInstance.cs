using System.Runtime.InteropServices;

namespace Welsarel.Update;

/// <summary>앱 하나에 인스턴스 하나 — 이름 있는 뮤텍스로 자리를 잡고, 뒤에 뜬 기동이 먼저 것에게 보이라(show)·끝내라(quit) 신호를 보낸다. "Local\" — 한 세션 안에서만 보인다.</summary>
public sealed class SingleInstance : IDisposable
{
    private readonly string _app;
    private Mutex? _mutex;

    private SingleInstance(string app, Mutex mutex) { _app = app; _mutex = mutex; }

    private static string MutexName(string app) => @"Local\" + app + "-instance";
    private static string EventName(string app, string what) => $@"Local\{app}-{what}";

    /// <summary>자리를 잡는다 — 다른 인스턴스가 쥐고 있으면 null.</summary>
    public static SingleInstance? Claim(string app)
    {
        // The mutex is not owned on creation; WaitOne(0) decides ownership without blocking.
        var m = new Mutex(false, MutexName(app));
        try
        {
            if (m.WaitOne(0)) return new SingleInstance(app, m);
        }
        catch (AbandonedMutexException)
        {
            // 앞의 인스턴스가 자리를 쥔 채 죽으면 소유권이 온다 — 그 자리를 받는다
            return new SingleInstance(app, m);
        }
        // If the slot was not won, only the handle is closed; the other instance's mutex stays
        // held.
        m.Dispose();
        return null;
    }

    /// <summary>뒤에 들어온 기동이 켜는 신호를 받는다.</summary>
    /// <param name="show">show를 받는다.</param>
    /// <param name="quit">quit을 받는다.</param>
    public void Listen(Action show, Action quit)
    {
        Watch("show", show);
        Watch("quit", quit);
    }

    private void Watch(string what, Action action)
    {
        // AutoReset means each Set runs the callback once and then rearms.
        var e = new EventWaitHandle(false, EventResetMode.AutoReset, EventName(_app, what));
        // Dispose에서 닫으려고 모아 둔다.
        _events.Add(e);
        // 콜백은 스레드 풀 스레드에서 돈다 — 창 만지기나 앱 닫기는 그것을 맞는 곳으로 보낸다(앱의 일).
        _waits.Add(ThreadPool.RegisterWaitForSingleObject(e, (_, _) => action(), null, -1, false));
    }

    private readonly List<RegisteredWaitHandle> _waits = new();
    private readonly List<EventWaitHandle> _events = new();

    /// <summary>돌고 있는 것한테 창을 앞으로 꺼내 달라고 한다 — 듣는 쪽이 없으면 false.</summary>
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int processId);   // -1: 어느 프로세스든 앞으로 나올 수 있게 한다
    public static bool ShowFirst(string app)
    {
        AllowSetForegroundWindow(-1);
        if (!EventWaitHandle.TryOpenExisting(EventName(app, "show"), out EventWaitHandle? e))
            return false;
        using (e) e.Set();
        return true;
    }

    /// <summary>돌고 있는 것한테 끝내라고 한다 — 자리가 풀릴 때까지 wait만큼 기다린다. 풀리면 true, 아니면 false.</summary>
    public static bool RequestQuit(string app, TimeSpan wait)
    {
        // When no one holds the mutex, this returns true immediately without waiting.
        if (IsFree(app)) return true;   // 아무도 자리에 없으면 신호를 보내지 않는다
        if (EventWaitHandle.TryOpenExisting(EventName(app, "quit"), out EventWaitHandle? e))
            using (e) e.Set();
        DateTime deadline = DateTime.UtcNow + wait;
        while (DateTime.UtcNow < deadline)
        {
            // Polling every 200 ms means the result can lag the actual release by up to that long.
            Thread.Sleep(200);
            if (IsFree(app)) return true;
        }
        return false;
    }

    /// <summary>자리가 비었는가 — 잠깐 잡아 보고 곧 놓는다. 버려진 자리도 빈 것으로 본다.</summary>
    private static bool IsFree(string app)
    {
        using var m = new Mutex(false, MutexName(app));
        try
        {
            // Abandoned also lands here with ownership taken, so it falls through to the release.
            if (!m.WaitOne(0)) return false;
        }
        catch (AbandonedMutexException) { }
        // Releasing here is valid because this thread always owns the mutex at this point.
        m.ReleaseMutex();   // 자리를 따내 봤을 뿐 — 남기지 않는다
        return true;
    }

    /// <summary>놓는다 — 같은 앱의 다음 인스턴스가 그 자리에서 시작할 수 있다.</summary>
    public void Dispose()
    {
        // 등록 해제가 먼저다 — 이벤트 핸들을 닫은 뒤에 콜백이 돌지 않게.
        foreach (RegisteredWaitHandle w in _waits) w.Unregister(null);
        _waits.Clear();
        foreach (EventWaitHandle e in _events) e.Dispose();
        _events.Clear();
        if (_mutex is null) return;   // 이미 놓았다 — 중복 Dispose도 이 한 줄로 거른다
        // 잡은 스레드가 아닌 곳에서 부르면 ReleaseMutex가 던진다 — 넘어가고 핸들만 닫는다.
        try { _mutex.ReleaseMutex(); }
        catch (ApplicationException) { }
        _mutex.Dispose();
        _mutex = null;
    }
}
