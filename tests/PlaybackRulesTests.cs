/*
 * Checks how scenario steps behave during playback: wait spans, drag strokes, tap chance, parsing
 * of typed input sequences, number comparisons and number-zone taps. The random parts are checked
 * by drawing 200 times and comparing the set of distinct results, which shows that both ends of a
 * range can be drawn.
 */
using EvvoVio.Core;

namespace EvvoVio.Core.Tests;

/// <summary>Правила прогонки шагов: паузы, свайпы, шанс тапа, ввод текста, числа.</summary>
public class PlaybackRulesTests
{
    [Fact]
    public void WaitSpan_SwapsReversedBoundsAndFallsBackToDuration()
    {
        // Reversed bounds are swapped, a missing maximum falls back to DurationMs, a negative
        // minimum becomes 0 and DurationMs alone gives a fixed span.
        Assert.Equal((100, 500), WaitSpan.Bounds(new ScenarioStep { DurationMinMs = 500, DurationMaxMs = 100 }));
        Assert.Equal((300, 900), WaitSpan.Bounds(new ScenarioStep { DurationMinMs = 300, DurationMs = 900 }));
        Assert.Equal((0, 700), WaitSpan.Bounds(new ScenarioStep { DurationMinMs = -5, DurationMaxMs = 700 }));
        Assert.Equal((250, 250), WaitSpan.Bounds(new ScenarioStep { DurationMs = 250 }));

        var step = new ScenarioStep();
        // Apply clamps -10 to 0 and also copies the maximum 400 into DurationMs.
        WaitSpan.Apply(step, -10, 400);
        Assert.Equal((0, 400, 400), (step.DurationMinMs, step.DurationMaxMs, step.DurationMs));
        Assert.Equal(("Пауза 0–400 мс", "0–400"), (WaitSpan.Name(step), WaitSpan.Label(step)));

        // The upper bound is drawn too: a 1–2 span gives both values.
        var coin = new ScenarioStep { DurationMinMs = 1, DurationMaxMs = 2 };
        Assert.Equal([1, 2], Enumerable.Range(0, 200).Select(_ => WaitSpan.ResolveMs(coin)).Distinct().Order());
    }

    [Fact]
    public void DragStroke_ClampsEndToScreenAndOrdersDistanceRange()
    {
        // Starting at Y 10, going up by 300 would reach -290, so the end Y is clamped to 0.
        var up = new ScenarioStep { UseScreenCenter = false, X = 700, Y = 10, DragDirection = DragDirection.Up, DragDistancePx = 300 };
        Assert.Equal((700, 10, 700, 0, 300, DragDirection.Up), DragStroke.Resolve(up, 720, 1600));
        up.DragDirection = DragDirection.Right;
        // Going right from X 700 by 300 would reach 1000, so the end X is clamped to 719 on a
        // 720-wide screen.
        Assert.Equal(719, DragStroke.Resolve(up, 720, 1600).toX);

        // X -1 makes the stroke start at the screen centre (500,500) even though UseScreenCenter
        // is false, and the reversed distances 90/40 act as the range 40–90.
        var random = new ScenarioStep { X = -1, UseScreenCenter = false, DragDirection = DragDirection.Random, DragDistanceMinPx = 90, DragDistanceMaxPx = 40 };
        var stroke = DragStroke.Resolve(random, 1000, 1000);
        Assert.Equal((500, 500), (stroke.fromX, stroke.fromY));
        Assert.InRange(stroke.distancePx, 40, 90);
        // A Random direction resolves to a concrete direction.
        Assert.NotEqual(DragDirection.Random, stroke.direction);
        Assert.Equal("Свайп  случайно 40–90px от центр", DragStroke.Describe(random));

        // Swapped bounds 41 and 40: both are drawn.
        random.DragDistanceMinPx = 41;
        // With bounds 41 and 40, 200 draws give both 40 and 41.
        Assert.Equal([40, 41], Enumerable.Range(0, 200).Select(_ => DragStroke.Resolve(random, 1000, 1000).distancePx).Distinct().Order());
    }

    [Fact]
    public void TapChance_ClampsPercent()
    {
        // Out-of-range percentages such as -4 and 250 both become 100, and a 100% chance adds no
        // suffix.
        Assert.Equal(100, TapChance.Percent(new ScenarioStep { TapChancePercent = -4 }));
        Assert.Equal(100, TapChance.Percent(new ScenarioStep { TapChancePercent = 250 }));
        Assert.Equal("", TapChance.Suffix(new ScenarioStep { TapChancePercent = 100 }));
    }

    [Fact]
    public void InputSequence_EscapesAndUnknownNames()
    {
        // Renders the tokens as text, writing characters as they are and special keys as <Kind>.
        string Typed(string text) => string.Concat(InputSequence.Parse(text).Select(token =>
            token.Kind == InputTokenKind.Char ? token.Char.ToString() : $"<{token.Kind}>"));

        // The escapes \\ and \{ give literal characters, while \t gives Tab and \B gives
        // Backspace.
        Assert.Equal("a\\b{c<Tab><Backspace>", Typed("a\\\\b\\{c\\t\\B"));
        // A trailing single backslash is kept as a literal character.
        Assert.Equal("x\\", Typed("x\\"));
        // An unknown {foo} stays as text, " esc " is trimmed and read as Escape, {space} becomes a
        // space and an unclosed {left stays as text.
        Assert.Equal("{foo}<Escape> {left", Typed("{foo}{ esc }{space}{left"));
        // Key names such as ArrowLeft, del, END, ctrl+a and Return are matched regardless of case
        // and through these aliases.
        Assert.Equal("<Left><Delete><Home><End><Clear><SelectAll><Enter>", Typed("{ArrowLeft}{del}{home}{END}{clear}{ctrl+a}{Return}"));
        Assert.Empty(InputSequence.Parse(""));
        Assert.Equal("пусто", InputSequence.Describe(""));
        // A 29-character text is described as 27 characters plus an ellipsis.
        Assert.Equal(new string('z', 27) + "…", InputSequence.Describe(new string('z', 29)));
    }

    [Fact]
    public void NumberCompare_LabelsChoiceAndZoneTaps()
    {
        // An unknown comparison value is labelled "=".
        Assert.Equal("=", NumberCompare.Label((PixelComparison)42));
        Assert.False(NumberCompare.Matches(5, PixelComparison.NotEqual, 5));
        Assert.True(NumberCompare.Matches(5, PixelComparison.LessOrEqual, 5));
        Assert.Null(NumberCompare.Choose([], NumberPickOrder.Largest));

        // With HitY still 0, the tap goes to the rectangle centre, 10+30/2=25 and 20+0/2=20, and
        // HitX 5 is ignored; once HitY is 6, both hit coordinates are used.
        var zone = new NumberZone { X = 10, Y = 20, W = 30, H = 0, HitX = 5 };
        Assert.Equal((25, 20), (zone.TapX, zone.TapY));
        zone.HitY = 6;
        Assert.Equal((5, 6), (zone.TapX, zone.TapY));

        var step = new ScenarioStep
        {
            Type = ScenarioStepType.NumberPick, PixelComparison = PixelComparison.Greater, NumberThreshold = 34,
            NumberPickOrder = NumberPickOrder.Largest, NumberZones = [zone, new NumberZone()],
            NumberExcludeRects = [new SiteRect { W = 4, H = 4 }, new SiteRect { W = 3, H = 9 }]
        };
        // Only the first zone has a hit point, so one tap is counted, and only the 4x4 exclude is
        // counted while the 3x9 one is not.
        Assert.Equal("Числа  > 34 · больший · 2 зон · 1 тап. · 1 искл.", step.DisplayDetails);
    }
}
