/*
 * Describes zones on a page that hold numbers, and the comparison rules for the numbers read from
 * them. NumberZone holds a rectangle in full-page coordinates plus an optional tap point.
 * NumberCompare shows and evaluates the comparison, chooses one match among several, and builds
 * the one-line summary for a step.
 */
using System.Text.Json.Serialization;

namespace EvvoVio.Core;

/// <summary>Прямоугольник строки с числом внутри страницы - в координатах полной страницы.</summary>
public sealed class NumberZone
{
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }

    /// <summary>Точка тапа, если строку тапают не в её геометрический центр.</summary>
    public int? HitX { get; set; }
    public int? HitY { get; set; }

    /// <summary>
    /// Both coordinates must be present and non-negative; a negative value counts as having no tap
    /// point.
    /// </summary>
    [JsonIgnore]
    public bool HasHit => HitX is >= 0 && HitY is >= 0;

    /// <summary>
    /// Falls back to the rectangle's centre: X=100 with W=31 gives 115, while W=0 is raised to 1,
    /// so 1/2 gives 0 and the tap lands on X itself.
    /// </summary>
    [JsonIgnore]
    public int TapX => HasHit ? HitX!.Value : X + Math.Max(1, W) / 2;

    [JsonIgnore]
    public int TapY => HasHit ? HitY!.Value : Y + Math.Max(1, H) / 2;

    public string Name { get; set; } = string.Empty;
}

public static class NumberCompare
{
    /// <summary>
    /// Any value not listed, Equal included, is shown as "=".
    /// </summary>
    public static string Label(PixelComparison comparison) => comparison switch
    {
        PixelComparison.Less => "<",
        PixelComparison.LessOrEqual => "≤",
        PixelComparison.Greater => ">",
        PixelComparison.GreaterOrEqual => "≥",
        PixelComparison.NotEqual => "≠",
        _ => "=",
    };

    /// <summary>
    /// Uses the same fallback as Label, so any comparison not listed tests for equality.
    /// </summary>
    public static bool Matches(long value, PixelComparison comparison, long threshold) => comparison switch
    {
        PixelComparison.Less => value < threshold,
        PixelComparison.LessOrEqual => value <= threshold,
        PixelComparison.Greater => value > threshold,
        PixelComparison.GreaterOrEqual => value >= threshold,
        PixelComparison.NotEqual => value != threshold,
        _ => value == threshold,
    };

    /// <summary>Какое число брать, когда их несколько удовлетворяют сравнению.</summary>
    public static string OrderLabel(NumberPickOrder order) => order switch
    {
        NumberPickOrder.Largest => "больший",
        NumberPickOrder.First => "первый",
        _ => "меньший",
    };

    /// <summary>matches - уже отсортированные по порядку на странице (сверху вниз / слева направо).</summary>
    public static (NumberZone Zone, long Value)? Choose(
        IReadOnlyList<(NumberZone Zone, long Value)> matches, NumberPickOrder order) => order switch
    {
        _ when matches.Count == 0 => null,
        NumberPickOrder.Largest => matches.MaxBy(item => item.Value),
        NumberPickOrder.First => matches[0],
        _ => matches.MinBy(item => item.Value),
    };

    /// <summary>Краткая строка для списка шагов.</summary>
    public static string Describe(ScenarioStep step)
    {
        var count = step.NumberZones?.Count ?? 0;
        var withHits = step.NumberZones?.Count(zone => zone.HasHit) ?? 0;
        // Only exclusions of at least 4 by 4 are counted, and a null list counts as 0, just as
        // with zones.
        var exclusions = step.NumberExcludeRects?.Count(rect => rect.W >= 4 && rect.H >= 4) ?? 0;
        var hits = withHits > 0 ? $" · {withHits} тап." : "";
        var order = $" · {OrderLabel(step.NumberPickOrder)}";
        // The exclusion suffix is added only when at least one exclusion qualifies; for example,
        // three zones, one with a tap point, and no exclusions end in "· 3 зон · 1 тап.".
        return exclusions > 0
            ? $"Числа  {Label(step.PixelComparison)} {step.NumberThreshold}{order} · {count} зон{hits} · {exclusions} искл."
            : $"Числа  {Label(step.PixelComparison)} {step.NumberThreshold}{order} · {count} зон{hits}";
    }
}

/// <summary>Текст, прочитанный из одной зоны.</summary>
public readonly record struct NumberRead(long? Value, string Raw, int Glyphs);
