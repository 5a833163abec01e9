/*
 * Derives a Wait step's millisecond range from DurationMinMs and DurationMaxMs, falling back to
 * DurationMs. Every other method goes through Bounds, so the display texts and the actual sleep
 * agree.
 */
namespace EvvoVio.Core;

/// <summary>Resolves Wait steps that use a random duration.</summary>
public static class WaitSpan
{
    public static (int Min, int Max) Bounds(ScenarioStep step)
    {
        var lo = Math.Max(0, step.DurationMinMs);
        var hi = Math.Max(0, step.DurationMaxMs);
        // If both range fields are zero or negative, the wait is fixed. For example, DurationMs
        // 500 gives (500, 500), and a negative DurationMs gives (0, 0).
        if (lo <= 0 && hi <= 0)
        {
            var fixedMs = Math.Max(0, step.DurationMs);
            return (fixedMs, fixedMs);
        }

        // If only a minimum is given, the top becomes DurationMs but no less than the minimum. Min
        // 200 with DurationMs 1000 gives (200, 1000), and min 2000 with DurationMs 1000 gives
        // (2000, 2000).
        if (hi <= 0) hi = Math.Max(step.DurationMs, lo);
        if (lo > hi)
            (lo, hi) = (hi, lo);
        return (lo, hi);
    }

    /// <summary>Milliseconds to sleep this run (random when min &lt; max).</summary>
    public static int ResolveMs(ScenarioStep step)
    {
        var (min, max) = Bounds(step);
        if (min == max)
            return min;
        // Next's upper bound is exclusive, hence the +1 so that max itself can be drawn.
        return Random.Shared.Next(min, max + 1);
    }

    public static void Apply(ScenarioStep step, int minMs, int maxMs)
    {
        minMs = Math.Max(0, minMs);
        maxMs = Math.Max(0, maxMs);
        if (minMs > maxMs)
            (minMs, maxMs) = (maxMs, minMs);

        step.DurationMinMs = minMs;
        step.DurationMaxMs = maxMs;
        // DurationMs mirrors the maximum, so the fixed field stays consistent with the new range.
        step.DurationMs = maxMs;
    }

    public static string Describe(ScenarioStep step)
    {
        var (min, max) = Bounds(step);
        return min == max
            ? $"Wait  {min} мс"
            : $"Wait  {min}–{max} мс";
    }

    /// <summary>Название пункта дерева сценария (как «Пауза 1–500 мс»).</summary>
    public static string Name(ScenarioStep step)
    {
        var (min, max) = Bounds(step);
        return min == max
            ? $"Пауза {min} мс"
            : $"Пауза {min}–{max} мс";
    }

    /// <summary>Столбец «Период» в дереве шагов.</summary>
    public static string Label(ScenarioStep step)
    {
        var (min, max) = Bounds(step);
        return min == max
            ? $"{min}мс"
            : $"{min}–{max}";
    }
}
