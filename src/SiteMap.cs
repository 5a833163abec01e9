using System.Text.Json.Serialization;

namespace EvvoVio.Core;

/// <summary>Прямоугольник на текущем снимке (координаты экрана).</summary>
public sealed class SiteRect
{
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }

    [JsonIgnore]
    public int CenterX => X + Math.Max(1, W) / 2;

    [JsonIgnore]
    public int CenterY => Y + Math.Max(1, H) / 2;

    public SiteRect Clone() => new()
    {
        X = X,
        Y = Y,
        W = W,
        H = H
    };

    /// <summary>
    /// Half-open: the right and bottom edges are excluded, and empty or negative sizes contain
    /// nothing.
    /// </summary>
    public bool Contains(int x, int y) =>
        W > 0 && H > 0 && x >= X && y >= Y && x < X + W && y < Y + H;

    /// <summary>
    /// A null or empty list, or a probe narrower or shorter than 1, never overlaps.
    /// </summary>
    public static bool OverlapsAny(IReadOnlyList<SiteRect> holes, int x, int y, int w, int h)
    {
        if (holes is null || holes.Count == 0 || w < 1 || h < 1)
            return false;
        var probe = new SiteRect { X = x, Y = y, W = w, H = h };
        foreach (var hole in holes)
            if (hole.Intersects(probe))
                return true;
        return false;
    }

    /// <summary>Пересекает ли патч с центром в точке (cx, cy) хотя бы одну из исключённых зон.</summary>
    public static bool OverlapsPatch(IReadOnlyList<SiteRect> holes, int cx, int cy, int w, int h) =>
        OverlapsAny(holes, cx - Math.Max(1, w) / 2, cy - Math.Max(1, h) / 2,
            Math.Max(1, w), Math.Max(1, h));

    /// <summary>
    /// Half-open test, so rects that only touch at an edge do not intersect.
    /// </summary>
    public bool Intersects(SiteRect other) =>
        W > 0 && H > 0 && other.W > 0 && other.H > 0 &&
        X < other.X + other.W && X + W > other.X &&
        Y < other.Y + other.H && Y + H > other.Y;
}

/// <summary>Якорь страницы: зона + эталон на снимке — признак, что именно этот экран.</summary>
public sealed class SiteAnchor
{
    public SiteRect Rect { get; set; } = new();

    /// <summary>PNG эталона региона (пусто — используется снимок страницы).</summary>
    public string TemplateFile { get; set; } = string.Empty;
}

/// <summary>Стрелка перехода на другую страницу.</summary>
public sealed class SiteTransition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public SiteRect Rect { get; set; } = new();
    public string TargetPageId { get; set; } = string.Empty;

    /// <summary>Точка тапа; пусто — центр стрелки.</summary>
    public int TapX { get; set; }

    public int TapY { get; set; }

    /// <summary>
    /// (0,0) means "no explicit tap point" and the tap falls back to the rect centre, so a real tap
    /// at the screen origin cannot be stored.
    /// </summary>
    [JsonIgnore]
    public bool HasTap => TapX != 0 || TapY != 0 || Rect.W > 0 || Rect.H > 0;

    [JsonIgnore]
    public (int X, int Y) Tap => TapX == 0 && TapY == 0
        ? (Rect.CenterX, Rect.CenterY)
        : (TapX, TapY);
}

/// <summary>Статичная экранная кнопка на странице.</summary>
public sealed class SiteButton
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Кнопка";
    public SiteRect Rect { get; set; } = new();

    public int TapX { get; set; }

    public int TapY { get; set; }

    [JsonIgnore]
    public bool HasTap => TapX != 0 || TapY != 0 || Rect.W > 0 || Rect.H > 0;

    [JsonIgnore]
    public (int X, int Y) Tap => TapX == 0 && TapY == 0
        ? (Rect.CenterX, Rect.CenterY)
        : (TapX, TapY);
}

/// <summary>Как вернуться на главную: тап по кнопке выхода («…», «Выход» и т.п.).</summary>
public sealed class SiteExitPoint
{
    public SiteRect Rect { get; set; } = new();

    public int TapX { get; set; }

    public int TapY { get; set; }

    [JsonIgnore]
    public bool IsSet => TapX != 0 || TapY != 0 || Rect.W > 0 || Rect.H > 0;

    [JsonIgnore]
    public (int X, int Y) Tap => TapX == 0 && TapY == 0
        ? (Rect.CenterX, Rect.CenterY)
        : (TapX, TapY);
}

public sealed class SitePage
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Страница";
    public string ScreenshotFile { get; set; } = string.Empty;
    public ResolutionProfile ResolutionProfile { get; set; } = ResolutionProfile.Empty();

    /// <summary>Рабочая область: выбираешь в снимке эту страницу (обводишь).</summary>
    public SiteRect WorkRect { get; set; } = new();

    /// <summary>Признак страницы: другие экраны не должны его содержать.</summary>
    public SiteAnchor Anchor { get; set; } = new();

    public List<SiteTransition> Transitions { get; set; } = new();
    public List<SiteButton> Buttons { get; set; } = new();

    /// <summary>Позиция на карте.</summary>
    public double MapX { get; set; }

    public double MapY { get; set; }
}

public sealed class SiteMap
{
    public string HomePageId { get; set; } = string.Empty;
    public string StaffPageId { get; set; } = string.Empty;

    /// <summary>Кнопка «…» на станции или «Выход» в консоли — назад на главную (и тренировка).</summary>
    public SiteExitPoint ExitPoint { get; set; } = new();

    public List<SitePage> Pages { get; set; } = new();

    /// <summary>Страницы скрыты вкладкой «Скрыть» только на карте (схема, Проверка, тренировка).</summary>
    [JsonIgnore]
    public List<string> HiddenPageIds { get; set; } = new();

    [JsonIgnore]
    public string SkinKey { get; set; } = string.Empty;

    [JsonIgnore]
    public bool SkinIsDevice { get; set; } = true;

    /// <summary>
    /// Tolerates a null HiddenPageIds and never reports a blank id as hidden.
    /// </summary>
    public bool IsHidden(string pageId) =>
        !string.IsNullOrWhiteSpace(pageId) && (HiddenPageIds ?? new()).Contains(pageId);
}
