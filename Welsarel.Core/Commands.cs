namespace Welsarel.Core;

/// <summary>
/// 메뉴·단축키·명령 팔레트가 같은 실행기를 부르는 통로 — 따로 구현되던 것을 하나로 접는다.
/// </summary>
public sealed class Commands
{
    /// <summary>
    /// The keys are command ids, compared with the default case-sensitive string comparison.
    /// </summary>
    private readonly Dictionary<string, (Func<Task> Run, Func<bool> CanRun)> _map = new();

    public IReadOnlyCollection<string> Ids => _map.Keys;

    public Commands Add(string id, Func<Task> run, Func<bool>? canRun = null)
    {
        // If no guard is given, the command can always run.
        if (!_map.TryAdd(id, (run, canRun ?? (() => true))))
        {
            // Duplicate ids throw here, at registration, instead of letting one handler silently
            // replace the other.
            throw new InvalidOperationException($"명령 '{id}' 를 두 번 등록했다");
        }
        return this;
    }

    public Commands Add(string id, Action run, Func<bool>? canRun = null)
        => Add(id, () => { run(); return Task.CompletedTask; }, canRun);

    public bool Has(string id) => _map.ContainsKey(id);

    public bool CanRun(string id) => _map.TryGetValue(id, out var c) && c.CanRun();

    /// <summary>실행 후 true. 미지이거나 지금 실행할 수 없으면 false(잘못된 ID 가 조용히 흘러가지 못하게)</summary>
    public async Task<bool> RunAsync(string id)
    {
        if (!_map.TryGetValue(id, out var c) || !c.CanRun())
        {
            return false;
        }
        // Exceptions from the command reach the caller; true is returned only after it finishes.
        await c.Run();
        return true;
    }
}
