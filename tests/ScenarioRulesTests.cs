/*
 * Checks scenario loading, validation, the screen-capture check, flattening of the step tree and
 * parent lookup, per-profile tap points and the DisplayDetails text of steps. Scenarios are built
 * in code as functions whose steps nest through Children and ElseChildren, and each static helper
 * is asserted on those trees.
 */
using System.Collections.ObjectModel;
using EvvoVio.Core;

namespace EvvoVio.Core.Tests;

/// <summary>Правила файлов, проверки сценария, дерева шагов и точек тапа.</summary>
public class ScenarioRulesTests
{
    [Fact]
    public void JsonNullFiles_AreRefusedOrGiveDefaults()
    {
        // A literal JSON null is refused with InvalidDataException for these six types.
        Assert.Throws<InvalidDataException>(() => ScenarioJson.Deserialize("null"));
        Assert.Throws<InvalidDataException>(() => EventJson.Deserialize("null"));
        Assert.Throws<InvalidDataException>(() => FragmentJson.Deserialize("null"));
        Assert.Throws<InvalidDataException>(() => ObjectJson.Deserialize("null"));
        Assert.Throws<InvalidDataException>(() => ProjectJson.Deserialize("null"));
        Assert.Throws<InvalidDataException>(() => TextBankJson.Deserialize("null"));
        // Conveyor and site-map files that are null load as empty defaults instead.
        Assert.Empty(ConveyorJson.Deserialize("null").Slots);
        Assert.Empty(SiteMapJson.Deserialize("null").Pages);
    }

    [Fact]
    public void Normalize_FillsNestedListsAndMarksTappedStepsAsKey()
    {
        // Null lists sit at several depths: function, then If, then its else branch, then a Click.
        var scenario = ScenarioJson.Deserialize("""
            { "Steps": null, "Functions": [ { "Steps": [ { "Type": "If", "ElseChildren": [
                { "Type": "Click", "ProfileTaps": [ { "ProfileKey": "720x1600", "X": 1, "Y": 2 } ],
                  "NumberZones": null, "ObjectSearchSkins": null } ] } ] } ] }
            """);
        var click = scenario.Functions[0].Steps[0].ElseChildren[0];

        Assert.Empty(scenario.Steps);
        // The Click has a profile tap, so it is marked as key after loading, and its null lists
        // become empty.
        Assert.True(click.IsKey);
        Assert.Empty(click.NumberZones);
        Assert.Empty(click.ObjectSearchSkins);
        // With no resolution profile in the file, the profile key defaults to 1152x864.
        Assert.Equal("1152x864", scenario.ResolutionProfile.Key);
    }

    [Fact]
    public void Validate_ListsEveryProblemWithDottedLocation()
    {
        var main = new ScenarioFunction { Id = "main", Name = "Main", IsEntryPoint = true };
        main.Steps =
        [
            new() { Type = ScenarioStepType.For, IterationCount = 0, Children = [new() { Type = ScenarioStepType.Wait }] },
            new()
            {
                Type = ScenarioStepType.If,
                UseObjectCondition = true,
                Children = [new() { Type = ScenarioStepType.While }],
                ElseChildren = [new() { Type = ScenarioStepType.Call, FunctionId = "gone" }]
            },
            new() { Type = ScenarioStepType.ClickSeries, RepeatCount = 0 },
            new() { Type = ScenarioStepType.TapButton, PageId = "shop" },
            new() { Type = ScenarioStepType.RunEvent },
            new() { Type = ScenarioStepType.RunFragment },
            new() { Type = ScenarioStepType.FindObject },
            new() { Type = ScenarioStepType.TextFromArray },
            new() { Type = ScenarioStepType.RandomTap },
            new() { Type = ScenarioStepType.NumberPick },
            new() { Type = ScenarioStepType.While, UseNumberCondition = true, Children = [new() { Type = ScenarioStepType.Wait }] },
            new() { Type = ScenarioStepType.Click, ColorTolerance = -1, UseObjectCondition = true },
            new() { Type = ScenarioStepType.Call, FunctionId = "main" }
        ];
        var scenario = new Scenario { Functions = [main] };

        // Messages follow step order and use the function name plus a 1-based index. Nested steps
        // add ".N", and else branches add ".else.N". The Wait bodies and the Call back into main
        // produce no message, and the Click at step 12 reports only its negative tolerance.
        Assert.Equal(
        [
            "Main.1: for requires iterations and a body.",
            "Main.2: у условия по объекту не выбран эталон из каталога.",
            "Main.2.1: while requires a body.",
            "Main.2.else.1: called function was not found.",
            "Main.3: в серии кликов число должно быть больше 0.",
            "Main.4: не выбрана кнопка на странице.",
            "Main.5: не выбрано событие.",
            "Main.6: не выбран фрагмент.",
            "Main.7: не выбран объект для поиска.",
            "Main.8: не выбран массив текста.",
            "Main.9: у касания рандом нет точек. Добавьте их щупом.",
            "Main.10: у шага «Числа» нет зон. Обведите их рамкой.",
            "Main.11: у условия по числу нет зон. Обведите цифру на снимке.",
            "Main.12: color tolerance cannot be negative."
        ], ScenarioValidator.Validate(scenario));
    }

    [Fact]
    public void Validate_NeedsFunctionsAndAnEntry()
    {
        // A scenario without functions gives a single message.
        Assert.Equal(["No functions in scenario."], ScenarioValidator.Validate(new Scenario()));

        var scenario = new Scenario { Functions = [new ScenarioFunction { Id = "a" }] };
        Assert.Equal(["No entry function selected."], ScenarioValidator.Validate(scenario));
        // Naming the entry function clears the only remaining problem.
        scenario.EntryFunctionId = "a";
        Assert.Empty(ScenarioValidator.Validate(scenario));
    }

    [Fact]
    public void RequiresScreenCapture_SkipsDisabledContainersAndReadsTopLevelSteps()
    {
        // A disabled If is not searched, so the FindObject inside it does not need capture.
        var disabled = new ScenarioStep
        {
            Type = ScenarioStepType.If,
            IsEnabled = false,
            Children = [new() { Type = ScenarioStepType.FindObject }]
        };
        var scenario = new Scenario { Functions = [new ScenarioFunction { Steps = [disabled, new() { Type = ScenarioStepType.Wait }] }] };
        Assert.False(ScenarioValidator.RequiresScreenCapture(scenario));

        // scenario.Steps is read as well as function steps, and a Wait for colour inside a Group
        // is found.
        scenario.Steps.Add(new ScenarioStep { Type = ScenarioStepType.Group, Children = [new() { Type = ScenarioStepType.Wait, WaitForColor = true }] });
        Assert.True(ScenarioValidator.RequiresScreenCapture(scenario));
    }

    [Fact]
    public void Flatten_HidesCollapsedRowsAndShowsElseOnlyForIf()
    {
        var hidden = new ScenarioStep { Type = ScenarioStepType.Click };
        var collapsed = new ScenarioStep { Type = ScenarioStepType.Group, IsCollapsed = true, Children = [hidden] };
        var numberElse = new ScenarioStep { Type = ScenarioStepType.Wait };
        var pick = new ScenarioStep { Type = ScenarioStepType.NumberPick, ElseChildren = [numberElse] };

        // The collapsed Group is shown but its child is not, and NumberPick's else branch is not
        // shown because else rows are shown only for If.
        Assert.Equal([collapsed, pick], ScenarioTree.Flatten([collapsed, pick]));
        Assert.True(collapsed.IsContainer);
        // A step does not count as its own descendant.
        Assert.False(ScenarioTree.IsDescendantOf(hidden, hidden));
    }

    [Fact]
    public void TryFindParent_FailsWithRootsAndMinusOne()
    {
        var roots = new ObservableCollection<ScenarioStep> { new() };
        // When the step is not found, the result is false with parent set to the roots and index
        // -1.
        Assert.False(ScenarioTree.TryFindParent(roots, new ScenarioStep(), out var parent, out var index));
        Assert.Same(roots, parent);
        Assert.Equal(-1, index);
    }

    [Fact]
    public void TryPlayPoint_RefusesScreenWithoutOwnTapOnceAnyTapExists()
    {
        var step = new ScenarioStep { X = 50, Y = 60 };
        // A blank profile key is ignored, so only the 1080x2400 tap is stored.
        step.UpsertProfileTap("1080x2400", 7, 8);
        step.UpsertProfileTap("  ", 1, 1);

        Assert.Single(step.ProfileTaps);
        // Once any tap exists, a screen without its own tap gets false and (0,0) instead of the
        // step's X 50, Y 60.
        Assert.False(step.TryPlayPoint("720x1600", out var x, out var y));
        Assert.Equal((0, 0), (x, y));
        Assert.Null(step.FindProfileTap(""));
    }

    [Fact]
    public void DisplayDetails_ShowsProfilesChanceAndRussianPlurals()
    {
        var click = new ScenarioStep { Type = ScenarioStepType.Click, X = 1, Y = 2, IsKey = true, TapChancePercent = 40 };
        // Without profile taps the details say "нет профилей", and the 40% chance is shown.
        Assert.Equal("Click  (1, 2) · нет профилей · 40%", click.DisplayDetails);
        click.UpsertProfileTap("720x1600", 1, 1);
        Assert.Equal("Click  (1, 2) · 1 проф. · 40%", click.DisplayDetails);

        // Builds a RandomTap step with the given number of points and returns its details.
        string Points(int count) => new ScenarioStep
        {
            Type = ScenarioStepType.RandomTap,
            TapPoints = Enumerable.Range(0, count).Select(_ => new SitePoint()).ToList()
        }.DisplayDetails;
        Assert.Equal("Касание рандом  · нет точек", Points(0));
        // Russian plural forms: 21 gives "точка", 3 gives "точки" and 12 gives "точек".
        Assert.Equal("Касание рандом  · 21 точка", Points(21));
        Assert.Equal("Касание рандом  · 3 точки", Points(3));
        Assert.Equal("Касание рандом  · 12 точек", Points(12));

        // A step with nothing to show displays only its type name.
        Assert.Equal("SwitchPage", new ScenarioStep { Type = ScenarioStepType.SwitchPage }.DisplayDetails);
        // The 26-letter text is cut to 24 characters plus an ellipsis.
        Assert.Equal("Text  «abcdefghijklmnopqrstuvwx…»", new ScenarioStep { Type = ScenarioStepType.Text, Text = "abcdefghijklmnopqrstuvwxyz" }.DisplayDetails);
    }
}
