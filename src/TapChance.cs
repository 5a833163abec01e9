/*
 * Turns a step's TapChancePercent into a firing chance. Zero or negative means always fire, and
 * other values are clamped to 1–100.
 */
namespace EvvoVio.Core;

/// <summary>Вероятность тапа в процентах (тренировка и прогонка).</summary>
public static class TapChance
{
    /// <summary>0 = всегда. 50 = примерно половина срабатываний.</summary>
    public static int Percent(ScenarioStep step)
    {
        if (step.TapChancePercent <= 0)
            return 100;
        return Math.Clamp(step.TapChancePercent, 1, 100);
    }

    public static bool ShouldFire(ScenarioStep step)
    {
        var p = Percent(step);
        if (p >= 100)
            return true;
        // Next(100) returns 0–99, so p = 30 fires for 30 of the 100 possible values.
        return Random.Shared.Next(100) < p;
    }

    public static string Suffix(ScenarioStep step)
    {
        var p = Percent(step);
        return p >= 100 ? "" : $" · {p}%";
    }
}
