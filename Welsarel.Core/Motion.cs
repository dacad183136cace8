namespace Welsarel.Core;

/// <summary>
/// 움직임 곡선 — 이름 붙은 점들을 출발 자리에서 도착 자리까지 여러 칸으로 나눈다.
/// </summary>
public static class Motion
{
    /// <summary>ease-out(나가면서 감속) — t는 0~1</summary>
    public static double EaseOut(double t)
    {
        t = Math.Clamp(t, 0, 1);
        return 1 - Math.Pow(1 - t, 3);
    }

    /// <summary>ease-in-out(부드럽게 출발과 도착) — t는 0~1</summary>
    public static double EaseInOut(double t)
    {
        t = Math.Clamp(t, 0, 1);
        return t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;
    }

    /// <summary>두 점 사이의 자리 — t는 0(출발)~1(도착)</summary>
    public static Pt Between(Pt a, Pt b, double t) =>
        new((int)Math.Round(a.X + (b.X - a.X) * t), (int)Math.Round(a.Y + (b.Y - a.Y) * t));

    /// <summary>
    /// from 에서 to 까지 frames 칸 — 칸마다 ease-in-out, reach 만큼 간다. from 에 없는 점은 바로 도착 자리.
    /// </summary>
    public static IReadOnlyList<IReadOnlyDictionary<string, Pt>> Frames(
        IReadOnlyDictionary<string, Pt> from,
        IReadOnlyDictionary<string, Pt> to,
        int frames,
        double reach = 1)
    {
        // Zero or negative frame counts become one frame, which lands directly at the end
        // position.
        frames = Math.Max(1, frames);
        var result = new List<IReadOnlyDictionary<string, Pt>>(frames);
        for (var i = 1; i <= frames; i++)
        {
            // Frame i uses t = i/frames, so the first frame has already moved and the last frame
            // reaches reach. For example, frames=4 and reach=1 give t = 0.0625, 0.5, 0.9375, 1.
            // Setting reach below 1 stops partway.
            var t = EaseInOut(i / (double)frames) * reach;
            // Only points in `to` appear in each frame. Points only in `from` are dropped. The
            // output keys compare case-insensitively, but the lookup into `from` uses from's own
            // comparer.
            result.Add(to.ToDictionary(
                p => p.Key,
                p => from.TryGetValue(p.Key, out var a) ? Between(a, p.Value, t) : p.Value,
                StringComparer.OrdinalIgnoreCase));
        }
        return result;
    }
}
