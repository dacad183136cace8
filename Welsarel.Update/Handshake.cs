namespace Welsarel.Update;

/// <summary>업데이트가 시작됐다는 신호 — 앱이 이름 있는 이벤트를 만들어 쥐고 있고, 업데이트하는 쪽이 그것을 켠다.</summary>
public static class Handshake
{
    /// <summary>앱마다 이름이 달라 서로 건드리지 않는다. "Local\" — 같은 세션 안에서만 보인다.</summary>
    private static string Name(string app) => $@"Local\{app}-update-started";

    /// <summary>앱 쪽 — 닫힌 채 시작해 둔다(수동 리셋).</summary>
    public static EventWaitHandle Create(string app) => new(false, EventResetMode.ManualReset, Name(app));

    /// <summary>업데이트 쪽 — 이 이름의 이벤트가 있으면 켠다. 없으면 조용히 넘어간다.</summary>
    public static void Signal(string app)
    {
        // This returns false when no app holds the event, so an update with nothing running just
        // continues.
        if (EventWaitHandle.TryOpenExisting(Name(app), out EventWaitHandle? e))
            using (e) e.Set();
    }
}
