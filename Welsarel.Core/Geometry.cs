namespace Welsarel.Core;

/// <summary>
/// 논리 픽셀의 정수 좌표·직사각형·화면 표현.
///
/// 윈도 응용 프로그램의 DIP 에 해당한다 — 모니터 간 스케일이 다르면 물리 픽셀은 호환되지 않는다.
/// 모든 창과 아이콘의 더하기·빼기는 이 좌표로만 한다.
///
/// 부동소수점을 쓰지 않는다: 실측 소스의 중앙점은 (wa.Left + ww/2) 정수 나눗셈이었고,
/// 1픽셀 차이는 검증 기준을 무의미하게 만든다.
/// </summary>
public readonly record struct Pt(int X, int Y)
{
    public override string ToString() => $"{X},{Y}";
}

/// <summary>
/// Right and Bottom can overflow for coordinates near int.MaxValue.
/// </summary>
public readonly record struct Box(int X, int Y, int Width, int Height)
{
    /// <summary>바깥(오른쪽·아래) 경계. 배제 — 폭×높이 직사각형의 x+폭 가장자리는 포함하지 않는다.</summary>
    public int Right => X + Width;
    public int Bottom => Y + Height;

    /// <summary>
    /// The Right and Bottom edges are excluded, so two boxes that only share an edge do not contain
    /// each other's points.
    /// </summary>
    public bool Contains(Pt p) => p.X >= X && p.X < Right && p.Y >= Y && p.Y < Bottom;
    /// <summary>
    /// Boxes that only touch at an edge do not intersect.
    /// </summary>
    public bool Intersects(Box b) => X < b.Right && b.X < Right && Y < b.Bottom && b.Y < Bottom;
}

/// <summary>
/// 모니터 한 대.
/// <br/>WorkArea : 작업 표시줄을 뺀 영역 — 아이콘 배치와 표준 창 배치의 기준(이하 work area)
/// <br/>Bounds : 모니터 전체
/// <br/>Dpi : 인치당 점 수(96이 100%). 모니터마다 값이 다르다
/// </summary>
public sealed record Display(Box Bounds, Box WorkArea, int Dpi, bool Primary)
{
    /// <summary>표시 배율 %</summary>
    public int ScalePercent => Dpi * 100 / 96;
}
