/*
 * Checks a scenario and reports problems as readable messages, and decides whether a run needs
 * screen capture. Both public methods first normalize the scenario in place, so they mutate it and
 * can rely on non-null lists. Validation walks only function bodies, while the capture check also
 * walks scenario.Steps.
 */
namespace EvvoVio.Core;

public static class ScenarioValidator
{
    public static IReadOnlyList<string> Validate(Scenario scenario)
    {
        ScenarioNormalizer.Normalize(scenario);
        var errors = new List<string>();
        // Collects the ids of all functions for checking Call targets. Duplicate ids collapse into
        // one entry.
        var ids = scenario.Functions.Select(function => function.Id).ToHashSet();

        if (scenario.Functions.Count == 0)
            errors.Add("No functions in scenario.");
        // An entry counts if any function matches EntryFunctionId or has IsEntryPoint set. The
        // check is skipped when there are no functions, because that case already has its own
        // message.
        if (scenario.Functions.Count > 0 &&
            !scenario.Functions.Any(function => function.Id == scenario.EntryFunctionId || function.IsEntryPoint))
            errors.Add("No entry function selected.");

        foreach (var function in scenario.Functions)
            ValidateSteps(function.Steps, function.Name, ids, errors);

        return errors;
    }

    private static void ValidateSteps(
        IEnumerable<ScenarioStep> steps,
        string path,
        HashSet<string> ids,
        List<string> errors)
    {
        var index = 0;
        foreach (var step in steps)
        {
            index++;
            // Locations are 1-based and dotted by nesting. The second child of Main's first step
            // is Main.1.2, and the first step of that step's else branch is Main.1.else.1.
            var location = $"{path}.{index}";
            if (step.Type == ScenarioStepType.For &&
                (step.IterationCount <= 0 || step.Children.Count == 0))
                errors.Add($"{location}: for requires iterations and a body.");
            if (step.Type == ScenarioStepType.ClickSeries && step.RepeatCount <= 0)
                errors.Add($"{location}: в серии кликов число должно быть больше 0.");
            if (step.Type == ScenarioStepType.While && step.Children.Count == 0)
                errors.Add($"{location}: while requires a body.");
            // A Call is valid only when its FunctionId is the id of some function in this
            // scenario.
            if (step.Type == ScenarioStepType.Call && !ids.Contains(step.FunctionId))
                errors.Add($"{location}: called function was not found.");
            // Here "or" is a pattern combinator inside "is", so the page check applies to both
            // step types.
            if (step.Type is ScenarioStepType.SwitchPage or ScenarioStepType.FollowSitePath &&
                string.IsNullOrWhiteSpace(step.PageId))
                errors.Add($"{location}: не выбрана страница схемы.");
            if (step.Type == ScenarioStepType.TapButton)
            {
                if (string.IsNullOrWhiteSpace(step.PageId) ||
                    string.IsNullOrWhiteSpace(step.ButtonId))
                    errors.Add($"{location}: не выбрана кнопка на странице.");
            }

            if (step.Type == ScenarioStepType.RunEvent && string.IsNullOrWhiteSpace(step.EventId))
                errors.Add($"{location}: не выбрано событие.");
            if (step.Type == ScenarioStepType.RunFragment && string.IsNullOrWhiteSpace(step.FragmentId))
                errors.Add($"{location}: не выбран фрагмент.");
            if (step.Type == ScenarioStepType.FindObject && string.IsNullOrWhiteSpace(step.ObjectRefId))
                errors.Add($"{location}: не выбран объект для поиска.");
            if (step.Type == ScenarioStepType.TextFromArray && string.IsNullOrWhiteSpace(step.TextBankId))
                errors.Add($"{location}: не выбран массив текста.");
            if (step.Type == ScenarioStepType.RandomTap &&
                (step.TapPoints == null || step.TapPoints.Count == 0))
                errors.Add($"{location}: у касания рандом нет точек. Добавьте их щупом.");
            if (step.Type == ScenarioStepType.NumberPick &&
                (step.NumberZones == null || step.NumberZones.Count == 0))
                errors.Add($"{location}: у шага «Числа» нет зон. Обведите их рамкой.");
            // Object and number conditions are checked only on If and While steps. The flags are
            // ignored on other step types.
            if (step.UseObjectCondition &&
                step.Type is ScenarioStepType.If or ScenarioStepType.While &&
                string.IsNullOrWhiteSpace(step.ObjectRefId))
                errors.Add($"{location}: у условия по объекту не выбран эталон из каталога.");
            if (step.UseNumberCondition &&
                step.Type is ScenarioStepType.If or ScenarioStepType.While)
            {
                if (step.NumberZones == null || step.NumberZones.Count == 0)
                    errors.Add($"{location}: у условия по числу нет зон. Обведите цифру на снимке.");
            }

            // This check applies to every step type.
            if (step.ColorTolerance < 0)
                errors.Add($"{location}: color tolerance cannot be negative.");

            // Disabled steps are validated too, unlike in RequiresScreenCapture.
            ValidateSteps(step.Children, location, ids, errors);
            ValidateSteps(step.ElseChildren, $"{location}.else", ids, errors);
        }
    }

    public static bool RequiresScreenCapture(Scenario scenario)
    {
        ScenarioNormalizer.Normalize(scenario);
        foreach (var function in scenario.Functions)
            if (RequiresScreenCapture(function.Steps))
                return true;
        return RequiresScreenCapture(scenario.Steps);
    }

    /// <summary>
    /// Returns at the first enabled step that needs the screen. Any If or While counts, whatever
    /// its condition settings. A disabled step is skipped together with its whole subtree, because
    /// the recursion comes after the continue.
    /// </summary>
    private static bool RequiresScreenCapture(IEnumerable<ScenarioStep> steps)
    {
        foreach (var step in steps)
        {
            if (!step.IsEnabled)
                continue;
            if (step.Type is ScenarioStepType.If or ScenarioStepType.While)
                return true;
            if (step.Type is ScenarioStepType.DetectPage
                or ScenarioStepType.RunEvent
                or ScenarioStepType.EventTap
                or ScenarioStepType.EventTapNearest
                or ScenarioStepType.RunFragment
                or ScenarioStepType.TapFoundObject
                or ScenarioStepType.FindObject
                or ScenarioStepType.NumberPick)
                return true;
            // A Wait step needs the screen only when it waits for a color.
            if (step.Type == ScenarioStepType.Wait && step.WaitForColor)
                return true;
            if (RequiresScreenCapture(step.Children) || RequiresScreenCapture(step.ElseChildren))
                return true;
        }

        return false;
    }
}
