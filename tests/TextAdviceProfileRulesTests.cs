/*
 * Checks three groups of rules in separate classes: how text-bank lines are cleaned, which advice
 * messages a run produces from scan and tap results, and how resolution profiles are normalized
 * and named.
 */
using EvvoVio.Core;

namespace EvvoVio.Core.Tests;

/// <summary>Правила массивов текста.</summary>
public class TextBankRulesTests
{
    [Fact]
    public void Lines_AreTrimmedThenCutAt200()
    {
        // Each line is trimmed first and then cut to 200 characters.
        var bank = new TextBank { Lines = ["   " + new string('a', 205) + "   ", " short "] };
        Assert.Equal([new string('a', 200), "short"], bank.UsableLines());

        // Loading fills blank fields: the name becomes "Массив", an emoji is set, a null folder
        // becomes "" and an empty id gets 32 characters.
        var loaded = TextBankJson.Deserialize($$"""{ "Id": "", "Name": " ", "Emoji": "", "Lines": [ "  {{new string('b', 210)}}" ], "FolderId": null }""");
        Assert.Equal(new string('b', 200), loaded.Lines[0]);
        Assert.Equal(("Массив", "💬", "", 32), (loaded.Name, loaded.Emoji, loaded.FolderId, loaded.Id.Length));
    }
}

/// <summary>Правила подсказок после прогонки.</summary>
public class RunAdviceRulesTests
{
    [Fact]
    public void FromScan_NearMissAndDeadZoneHints()
    {
        // Score 35.5 against tolerance 32 counts as a near miss and suggests 37, and a blank name
        // with the colour flag is described as "цвет объект".
        Assert.Equal("Почти нашла «Coin», допуск чуть мал. Объект → Допуск поиска (этот экран) поставьте 37.",
            RunAdvice.FromScan("Coin", false, 0, 0, 35.5, 32, false, false));
        Assert.Equal("Почти нашла цвет объект, допуск чуть мал. Допуск поиска этого экрана поставьте 43.",
            RunAdvice.FromScan(" ", true, 0, 0, 42, 32, false, false));
        // For an image object, score 42.5 against 32 is reported as not found.
        Assert.StartsWith("Не нашла", RunAdvice.FromScan("Coin", false, 0, 0, 42.5, 32, false, false));
        // Three hits with the fourth argument 0 give the dead-zone message, the seventh flag
        // instead gives the "too general" message, and the fourth argument 1 gives no advice.
        Assert.Equal("Нашла «Coin», но все попадания в мёртвой зоне. Уменьшите мёртвую зону объекта на этом экране.",
            RunAdvice.FromScan("Coin", false, 3, 0, 35, 32, false, false));
        Assert.StartsWith("Эталон «Coin» слишком общий", RunAdvice.FromScan("Coin", false, 3, 0, 35, 32, true, false));
        Assert.Null(RunAdvice.FromScan("Coin", false, 3, 1, 60, 32, false, false));
    }

    [Fact]
    public void TapRejectedAndSuggestedTolerance()
    {
        // A score equal to the tolerance gives no advice, and the name is trimmed before use.
        Assert.Null(RunAdvice.FromTapRejected("Ok", 30, 30));
        Assert.StartsWith("Нашла что-то похожее на «Ok»", RunAdvice.FromTapRejected(" Ok ", 40.5, 30));
        // Shown outcomes: -3 gives 1, 41.2 gives 43 and 95 gives 80.
        Assert.Equal((1, 43, 80), (RunAdvice.SuggestTolerance(-3), RunAdvice.SuggestTolerance(41.2), RunAdvice.SuggestTolerance(95)));
        Assert.Equal("", RunAdvice.WithMark("  "));
        // Existing keys are shown with × in the given order, and the case variant is listed again.
        Assert.Equal("Пустой эталон 720×1600 не снят. Есть 1080×2400, 1080×2400. Снимите пустой кадр уже на этом экране.",
            RunAdvice.FromMissingEmptyFrame("720x1600", ["1080x2400", "1080X2400"]));
        // A blank list of existing taps is shown as "пока пусто".
        Assert.Contains("Есть: пока пусто.", RunAdvice.FromMissingTap("720x1600", " "));
    }
}

/// <summary>Правила профилей разрешения.</summary>
public class ResolutionProfileRulesTests
{
    [Fact]
    public void Normalize_FillsBlankFieldsAndRefusesMissingSides()
    {
        var named = new ResolutionProfile { Width = 1080, Height = 2400, Name = " Phone ", Key = " custom " };
        // Normalize returns the same instance with the key and name trimmed, and 1080:2400 reduced
        // by 120 gives 9:20.
        var normalized = ResolutionProfile.Normalize(named);
        Assert.Same(named, normalized);
        Assert.Equal(("custom", "Phone", "9:20"), (normalized.Key, normalized.Name, normalized.AspectRatio));

        // A profile with no height is not known.
        Assert.False(ResolutionProfile.Normalize(new ResolutionProfile { Width = 800 }).IsKnown);
        Assert.Equal("Без профиля", ResolutionProfile.FromSize(0, 5).DisplayName);
        // 2456:1600 reduced by 8 gives 307:200.
        Assert.Equal("307:200", ResolutionProfile.FromSize(2456, 1600).AspectRatio);
        // Cloning null gives a profile with an empty key.
        Assert.Equal("", ResolutionProfile.Clone(null).Key);
    }
}
