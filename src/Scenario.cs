/*
 * Defines the scenario data model: scenario settings, publication info, functions and the step
 * tree. ScenarioStep is one node of that tree: container types keep nested steps in Children, and
 * If and NumberPick also use ElseChildren. Clone copies a step through a JSON round trip with the
 * shared options, rebuilds its lists, recurses into both child lanes and normalizes the result.
 * Key steps hold taps per resolution profile, matched through a normalized key when TryPlayPoint
 * resolves a point. The JSON-ignored display members build the short tree labels shown for each
 * step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Serialization;

namespace EvvoVio.Core;

/// <summary>
/// Default settings give a 1152x864 base size and a 2000 ms startup delay. EntryFunctionId starts
/// empty.
/// </summary>
public sealed class Scenario
{
    public PublicationOrigin PublicationOrigin { get; set; }
    public string Name { get; set; } = "New scenario";
    public string SandboxieStartPath { get; set; } = string.Empty;
    public string SandboxName { get; set; } = "DefaultBox";
    public string ApplicationPath { get; set; } = string.Empty;
    public string ApplicationArguments { get; set; } = string.Empty;
    public string WindowTitle { get; set; } = string.Empty;
    public string AndroidTargetPackage { get; set; } = string.Empty;
    public int StartupDelayMs { get; set; } = 2000;
    public int BaseWidth { get; set; } = 1152;
    public int BaseHeight { get; set; } = 864;
    public ResolutionProfile ResolutionProfile { get; set; } = ResolutionProfile.Empty();
    public string Emoji { get; set; } = "🎯";
    public string TileColor { get; set; } = "#1F7A4C";
    public string TileCover { get; set; } = "dusk";
    public string CloudScenarioId { get; set; } = string.Empty;
    public ObservableCollection<ScenarioStep> Steps { get; set; } = new();
    public ObservableCollection<ScenarioFunction> Functions { get; set; } = new();
    public string EntryFunctionId { get; set; } = string.Empty;
}

public sealed class PublicationOrigin
{
    public string PublicationId { get; set; } = string.Empty;
    public int Version { get; set; }
    public string ChecksumSha256 { get; set; } = string.Empty;
    public string AuthorName { get; set; } = string.Empty;
    public int AuthorUserId { get; set; }
    public System.DateTime InstalledAtUtc { get; set; }
}

public sealed class ScenarioFunction
{
    /// <summary>
    /// Each new function gets a 32-character hex GUID without dashes ("N" format).
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Function";
    public bool IsEntryPoint { get; set; }
    public ObservableCollection<ScenarioStep> Steps { get; set; } = new();

    /// <summary>
    /// Uses the fixed Id "main" instead of a GUID, so every entry function made here shares that
    /// Id.
    /// </summary>
    public static ScenarioFunction CreateMain() => new() { Id = "main", Name = "Main", IsEntryPoint = true };
}

/// <summary>
/// Точка тапа в координатах профиля разрешения (не сайта скрипта).
/// Профиль = ширина×высота экрана, например "1152x864".
/// </summary>
public sealed class ProfileTap
{
    /// <summary>
    /// Stored as given. Lookups in ScenarioStep compare it through NormalizeProfileKey.
    /// </summary>
    public string ProfileKey { get; set; } = string.Empty;
    public int X { get; set; }
    public int Y { get; set; }
}

/// <summary>
/// Шаг сценария; вложенные шаги лежат в Children и ElseChildren.
/// </summary>
public sealed class ScenarioStep
{
    public string Name { get; set; } = string.Empty;
    public ScenarioStepType Type { get; set; }
    public bool IsEnabled { get; set; } = true;
    public int X { get; set; }
    public int Y { get; set; }
    public int ClickX { get; set; }
    public int ClickY { get; set; }

    /// <summary>
    /// Для ⇒ (Key): координаты в профилях разрешений (вместо X/Y сайта).
    /// </summary>
    public List<ProfileTap> ProfileTaps { get; set; } = new();
    public string Emoji { get; set; } = string.Empty;
    public int DurationMs { get; set; }
    public bool IsBreakpoint { get; set; }
    public bool HasCustomName { get; set; }
    /// <summary>Маркер ⇒ Key: шаг общий; тап добавляет профиль, ключ обводит шаг.</summary>
    public bool IsKey { get; set; }
    public bool IsCollapsed { get; set; }
    public OperatorKind OperatorKind { get; set; }
    public ConditionKind ConditionKind { get; set; }
    public byte ColorR { get; set; }
    public byte ColorG { get; set; }
    public byte ColorB { get; set; }
    /// <summary>
    /// Defaults to 12 for steps, while event colour samples fall back to 24 in EventJson.Normalize.
    /// </summary>
    public int ColorTolerance { get; set; } = 12;
    public string MarkerColor { get; set; } = "#9E9E9E";
    public int RepeatCount { get; set; } = 10;   // ClickSeries — сколько раз
    public int RepeatDurationMs { get; set; } = 60000;
    public bool WaitForColor { get; set; }
    public bool ShowWaitCountdown { get; set; }
    public bool UseNumberCondition { get; set; }
    public bool UseObjectCondition { get; set; }
    public TextPickMode TextPickMode { get; set; }
    public ObjectReferenceKind ObjectRefKind { get; set; }
    /// <summary>Дополнительная проверка NumberCompare, например 100 &gt; 34.</summary>
    public long NumberThreshold { get; set; }
    /// <summary>Как NumberPick выбирает единственный тап из допустимых зон.</summary>
    public NumberPickOrder NumberPickOrder { get; set; }
    /// <summary>Небольшой случайный сдвиг от центра подходящей зоны NumberPick по X.</summary>
    public int NumberTapOffsetX { get; set; }
    /// <summary>Небольшой случайный сдвиг от центра подходящей зоны NumberPick по Y.</summary>
    public int NumberTapOffsetY { get; set; }
    public int DurationMinMs { get; set; }
    public int DurationMaxMs { get; set; }
    public int TapChancePercent { get; set; }
    public PixelComparison PixelComparison { get; set; }
    public DragDirection DragDirection { get; set; }
    /// <summary>Диапазон дистанции свайпа; 0 — берётся DragDistancePx.</summary>
    public int DragDistanceMinPx { get; set; }
    public int DragDistanceMaxPx { get; set; }
    public int DragDistancePx { get; set; } = 300;
    public bool ZoomCloser { get; set; } = true;
    public bool UseScreenCenter { get; set; } = true;
    public List<NumberZone> NumberZones { get; set; } = new();
    /// <summary>Закрашено вручную лишнее для этого шага (кадр/сайт экрана не меняются).</summary>
    public List<SiteRect> NumberExcludeRects { get; set; } = new();
    /// <summary>Запасная копия кадра сайта (если файл экрана когда-нибудь исчезнет).</summary>
    public string NumberShotFile { get; set; } = string.Empty;
    /// <summary>Точки для случайного касания.</summary>
    public List<SitePoint> TapPoints { get; set; } = new();
    /// <summary>
    /// Same skin type that FragmentLayout manages for Fragment.Skins. Clone copies it only through
    /// the JSON round trip, not through the explicit list rebuild.
    /// </summary>
    public List<FragmentLayoutSkin> ObjectSearchSkins { get; set; } = new();
    public string PageId { get; set; } = string.Empty;
    public string ButtonId { get; set; } = string.Empty;
    public string EventId { get; set; } = string.Empty;
    public string FragmentId { get; set; } = string.Empty;
    public string ObjectRefId { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string TextBankId { get; set; } = string.Empty;
    /// <summary>
    /// Shown as "For ×N" in the details label. Defaults to 10.
    /// </summary>
    public int IterationCount { get; set; } = 10;
    public string FunctionId { get; set; } = string.Empty;
    public ObservableCollection<ScenarioStep> Children { get; set; } = new();
    public ObservableCollection<ScenarioStep> ElseChildren { get; set; } = new();

    /// <summary>
    /// The JSON round trip copies every serialized field. If deserialization yields null, a bare
    /// step with the same Type is used instead.
    /// </summary>
    public ScenarioStep Clone()
    {
        var clone = System.Text.Json.JsonSerializer.Deserialize<ScenarioStep>(
            System.Text.Json.JsonSerializer.Serialize(this, ScenarioJson.Options),
            ScenarioJson.Options) ?? new ScenarioStep { Type = Type };
        // The lists are rebuilt from this step's own values, replacing what the round trip
        // produced. A null list here becomes an empty list in the clone.
        clone.TapPoints = TapPoints?.Select(point => new SitePoint { X = point.X, Y = point.Y }).ToList() ?? new();
        clone.ProfileTaps = ProfileTaps?.Select(tap => new ProfileTap
        {
            ProfileKey = tap.ProfileKey,
            X = tap.X,
            Y = tap.Y
        }).ToList() ?? new();
        clone.NumberZones = NumberZones?.Select(zone => new NumberZone
        {
            Name = zone.Name,
            X = zone.X,
            Y = zone.Y,
            W = zone.W,
            H = zone.H,
            HitX = zone.HitX,
            HitY = zone.HitY
        }).ToList() ?? new();
        clone.NumberExcludeRects = NumberExcludeRects?
            .Select(rect => new SiteRect { X = rect.X, Y = rect.Y, W = rect.W, H = rect.H })
            .ToList() ?? new();
        // Both child lanes are cloned recursively, so the whole subtree below this step is copied.
        clone.Children = CloneList(Children);
        clone.ElseChildren = CloneList(ElseChildren);
        // The copy is normalized as a one-item array before it is returned.
        ScenarioNormalizer.Normalize(new[] { clone });
        return clone;
    }

    /// <summary>
    /// ToList takes a snapshot first, so changes to the source collection while clones are made do
    /// not affect the loop. Null gives an empty collection.
    /// </summary>
    static ObservableCollection<ScenarioStep> CloneList(IEnumerable<ScenarioStep> steps)
    {
        var clones = new ObservableCollection<ScenarioStep>();
        if (steps is null) return clones;
        foreach (var step in steps.ToList()) clones.Add(step.Clone());
        return clones;
    }

    /// <summary>Приводит ключ профиля разрешения к виду "1152x864".</summary>
    public static string NormalizeProfileKey(string profileKey)
    {
        // Null or blank gives empty. The ×, X and * separators become lowercase x, so "1152×864"
        // and "1152*864" both give "1152x864". Spaces inside the key are left as they are.
        var key = (profileKey ?? "").Trim();
        if (key.Length == 0) return "";
        return key.Replace('×', 'x').Replace('X', 'x').Replace('*', 'x');
    }

    /// <summary>
    /// True only for a non-null list holding at least one tap.
    /// </summary>
    public bool HasProfileTaps()
        => ProfileTaps is { Count: > 0 };

    /// <summary>Снять ключевую точку и забыть все профили разрешений.</summary>
    public void ClearKeyStatus()
    {
        // The list is emptied in place when present or created when null, so it is never null
        // afterward.
        IsKey = false;
        ProfileTaps?.Clear();
        ProfileTaps ??= new List<ProfileTap>();
    }

    /// <summary>
    /// Both keys go through NormalizeProfileKey and are compared ignoring case, so a stored
    /// "1152×864" matches a request for "1152X864". No taps or a blank key returns null.
    /// </summary>
    public ProfileTap FindProfileTap(string profileKey)
    {
        if (ProfileTaps is null || ProfileTaps.Count == 0) return null;
        var wantKey = NormalizeProfileKey(profileKey);
        if (wantKey.Length == 0) return null;
        return ProfileTaps.FirstOrDefault(t =>
            string.Equals(NormalizeProfileKey(t.ProfileKey), wantKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The trimmed key is stored without separator normalization, but the existing entry is found
    /// through the normalized comparison. So "1152*864" updates a stored "1152x864" instead of
    /// adding a second tap.
    /// </summary>
    public void UpsertProfileTap(string profileKey, int x, int y)
    {
        var key = (profileKey ?? "").Trim();
        if (key.Length == 0) return;
        ProfileTaps ??= new List<ProfileTap>();
        var existing = FindProfileTap(key);
        if (existing is null)
            ProfileTaps.Add(new ProfileTap { ProfileKey = key, X = x, Y = y });
        else
        {
            existing.X = x;
            existing.Y = y;
        }
    }

    /// <summary>
    /// Once any profile tap exists, only a tap for the requested profile counts: a missing one
    /// returns false with (0, 0), and X/Y is not used as a fallback. With no profile taps, X and Y
    /// are returned with true.
    /// </summary>
    public bool TryPlayPoint(string profileKey, out int x, out int y)
    {
        if (HasProfileTaps())
        {
            var profileTap = FindProfileTap(profileKey);
            if (profileTap is null)
            {
                x = y = 0;
                return false;
            }
            x = profileTap.X;
            y = profileTap.Y;
            return true;
        }
        x = X;
        y = Y;
        return true;
    }

    /// <summary>
    /// Marked JsonIgnore, so it is derived from Type on every read and never stored.
    /// </summary>
    [JsonIgnore]
    public bool IsContainer =>
        Type is ScenarioStepType.Group
            or ScenarioStepType.If
            or ScenarioStepType.While
            or ScenarioStepType.For
            or ScenarioStepType.EventTap
            or ScenarioStepType.NumberPick;

    /// <summary>
    /// Both else-lane types are also in the container list above.
    /// </summary>
    [JsonIgnore]
    public bool HasElseLane =>
        Type is ScenarioStepType.If or ScenarioStepType.NumberPick;

    /// <summary>
    /// Two uppercase hex digits per channel, for example R=255, G=128, B=0 gives "#FF8000".
    /// </summary>
    [JsonIgnore]
    public string ColorHex => $"#{ColorR:X2}{ColorG:X2}{ColorB:X2}";

    // display-only, не сохраняется
    [JsonIgnore]
    public int DisplayNumber { get; set; }

    /// <summary>Вложенность в дереве (1 = дочерний) — только отображение.</summary>
    [JsonIgnore]
    public int DisplayDepth { get; set; }

    /// <summary>
    /// Запись относится к ветке <see cref="HasElseLane"/> (но физически она может лежать
    /// в обычном <see cref="Children"/>). Только отображение.
    /// </summary>
    [JsonIgnore]
    public bool DisplayIsElse { get; set; }

    /// <summary>Номер строки в дереве: "#4", вложенный "··#7" — только отображение.</summary>
    [JsonIgnore]
    public string DisplayTitle => DisplayDepth > 0
        ? $"{new string('·', DisplayDepth * 2)}#{DisplayNumber}"
        : $"#{DisplayNumber}";

    /// <summary>
    /// Built from Type on each read. Types without a case fall back to the enum name.
    /// </summary>
    [JsonIgnore]
    public string DisplayDetails
    {
        get
        {
            // Colour waits show a DurationMs under 1000 as a 120 s limit, so 500 shows "≤120с" and
            // 45000 shows "≤45с". Text and comment labels keep the first 24 characters plus an
            // ellipsis, and input labels keep 20. GoToPage shows 1000 ms when DurationMs is 0 or
            // less.
            var text = Type switch
            {
                ScenarioStepType.Click =>
                    FormatClickDetails(this),
                ScenarioStepType.TapCenter =>
                    $"Тап по центру{TapChance.Suffix(this)}",
                ScenarioStepType.RandomTap =>
                    FormatRandomTap(this),
                ScenarioStepType.ClickSeries =>
                    FormatClickSeriesDetails(this),
                ScenarioStepType.Wait =>
                    WaitForColor
                        ? $"WaitColor  {PixelComparison switch { PixelComparison.Equal => "=", _ => "≠" }} {ColorHex} @ ({X}, {Y}) · допуск {ColorTolerance} · ≤{(DurationMs < 1000 ? 120000 : DurationMs) / 1000}с"
                        : WaitSpan.Describe(this) + (ShowWaitCountdown ? " · таймер" : ""),
                ScenarioStepType.Drag =>
                    DragStroke.Describe(this),
                ScenarioStepType.Pinch =>
                    $"Масштаб  {(ZoomCloser ? "ближе" : "дальше")} ({X}, {Y}) · {Math.Max(1, DragDistancePx)}px · {Math.Max(0, DurationMs)} мс",
                ScenarioStepType.Text =>
                    string.IsNullOrWhiteSpace(Text) ? "Text" : $"Text  «{(Text.Length > 24 ? Text[..24] + "…" : Text)}»",
                ScenarioStepType.TextFromArray =>
                    FormatTextFromArray(this),
                ScenarioStepType.Comment =>
                    string.IsNullOrWhiteSpace(Text) ? "Комментарий" : $"Комментарий  «{(Text.Length > 24 ? Text[..24] + "…" : Text)}»",
                ScenarioStepType.Input =>
                    string.IsNullOrEmpty(Text)
                        ? $"Ввод  · {Math.Max(0, DurationMs)} мс"
                        : $"Ввод  «{(Text.Length > 20 ? Text[..20] + "…" : Text)}» · {Math.Max(0, DurationMs)} мс",
                ScenarioStepType.For =>
                    $"For  ×{IterationCount}",
                ScenarioStepType.Call =>
                    string.IsNullOrWhiteSpace(FunctionId) ? "Call" : $"Call  {FunctionId}",
                ScenarioStepType.If =>
                    UseObjectCondition
                        ? $"Если объект «{(string.IsNullOrWhiteSpace(Name) ? "эталон" : Name)}»"
                        : UseNumberCondition
                            ? $"Если  {NumberCompare.Label(PixelComparison)} {NumberThreshold}"
                            : $"If  ({X}, {Y}) {ColorHex}",
                ScenarioStepType.While =>
                    UseObjectCondition
                        ? $"Пока объект «{(string.IsNullOrWhiteSpace(Name) ? "эталон" : Name)}»"
                        : UseNumberCondition
                            ? $"Пока  {NumberCompare.Label(PixelComparison)} {NumberThreshold}"
                            : $"While  ({X}, {Y}) {ColorHex}",
                ScenarioStepType.Group =>
                    $"Group  ({Children.Count})",
                ScenarioStepType.PageMarker =>
                    string.IsNullOrWhiteSpace(Name) ? "Маркер страницы" : $"Маркер  «{Name}»",
                ScenarioStepType.GoToPage =>
                    $"К «{(string.IsNullOrWhiteSpace(Name) ? "странице" : Name)}» · {(DurationMs > 0 ? DurationMs : 1000)} мс",
                ScenarioStepType.TapButton =>
                    string.IsNullOrWhiteSpace(Name) ? "Тап по кнопке" : $"Кнопка  «{Name}» · ({X}, {Y})",
                ScenarioStepType.TapExit =>
                    "Точка выхода",
                ScenarioStepType.DetectPage =>
                    "Определить страницу",
                ScenarioStepType.ConveyorCheck =>
                    "Сверка с конвейером",
                ScenarioStepType.RunEvent =>
                    string.IsNullOrWhiteSpace(Name) ? "Событие" : $"Событие  «{Name}»",
                ScenarioStepType.RunFragment =>
                    string.IsNullOrWhiteSpace(Name) ? "Фрагмент" : $"Фрагмент  «{Name}»",
                ScenarioStepType.TapFoundObject =>
                    "Тапнуть найденный объект",
                ScenarioStepType.FindObject =>
                    string.IsNullOrWhiteSpace(Name) ? "Найти объект" : $"Найти  «{Name}»",
                ScenarioStepType.EventTap =>
                    $"Найденные  ({Children.Count} внутри)",
                ScenarioStepType.EventTapNearest =>
                    UseScreenCenter ? "Ближайший  · центр" : $"Ближайший  · ({X}, {Y})",
                ScenarioStepType.Return =>
                    "Возврат — конец круга",
                ScenarioStepType.NumberPick =>
                    NumberCompare.Describe(this),
                _ => Type.ToString()
            };
            // Entries flagged as belonging to the else lane get an "else · " prefix in front of
            // whatever label their type produced.
            return DisplayIsElse ? "else · " + text : text;
        }
    }

    /// <summary>
    /// Only key steps add the profile count, placed before the tap-chance suffix. A key click with
    /// two taps reads "Click  (10, 20) · 2 проф." followed by that suffix.
    /// </summary>
    static string FormatClickDetails(ScenarioStep step)
    {
        var profiles = step.IsKey ? " · " + ProfileTapCount(step) : "";
        return $"Click  ({step.X}, {step.Y}){profiles}{TapChance.Suffix(step)}";
    }

    /// <summary>
    /// Shows at least ×1 and 0 ms even when the stored values are zero or negative.
    /// </summary>
    static string FormatClickSeriesDetails(ScenarioStep step)
    {
        var profiles = step.IsKey ? " · " + ProfileTapCount(step) : "";
        return $"Серия  ×{Math.Max(1, step.RepeatCount)} ({step.X}, {step.Y}){profiles} · {Math.Max(0, step.DurationMs)} мс{TapChance.Suffix(step)}";
    }

    /// <summary>
    /// A null or empty tap list reads as having no profiles.
    /// </summary>
    static string ProfileTapCount(ScenarioStep step)
    {
        var count = step.ProfileTaps?.Count ?? 0;
        return count == 0 ? "нет профилей" : $"{count} проф.";
    }

    /// <summary>
    /// A blank name or the default title falls back to the generic label. Only TextPickMode.Random
    /// reads as random; any other value is shown as sequential.
    /// </summary>
    static string FormatTextFromArray(ScenarioStep step)
    {
        var mode = step.TextPickMode == TextPickMode.Random ? "случайно" : "последовательно";
        if (string.IsNullOrWhiteSpace(step.Name) || step.Name == "Текст из массива")
            return $"Текст из массива  · {mode}";
        return $"«{step.Name}»  · {mode}";
    }

    static string FormatRandomTap(ScenarioStep step)
    {
        // A null point list counts as zero points, and the count gets a plural-aware noun.
        var count = step.TapPoints?.Count ?? 0;
        var points = count == 0
            ? "Касание рандом  · нет точек"
            : $"Касание рандом  · {count} {CountWord(count, "точка", "точки", "точек")}";
        return points + TapChance.Suffix(step);
    }

    /// <summary>
    /// Russian plural choice: a last-two-digit value of 11–14 takes the many form; otherwise a last
    /// digit of 1 takes one, 2–4 takes few, and the rest take many. So 1 gives точка, 3 gives
    /// точки, 12 gives точек, 21 gives точка and 25 gives точек.
    /// </summary>
    static string CountWord(int n, string one, string few, string many)
    {
        var lastTwo = n % 100;
        if (lastTwo >= 11 && lastTwo <= 14) return many;
        return (n % 10) switch
        {
            1 => one,
            >= 2 and <= 4 => few,
            _ => many
        };
    }
}
