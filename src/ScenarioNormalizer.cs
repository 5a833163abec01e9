/*
 * Fills missing collections and strings in a scenario so later code can walk the step tree without
 * null checks. The scenario overload fixes the resolution profile, the top-level lists and each
 * function's steps. The step overload recurses through Children and ElseChildren, so every nested
 * step is treated the same way. It mutates in place and is safe to repeat.
 */
using System.Collections.ObjectModel;

namespace EvvoVio.Core;

public static class ScenarioNormalizer
{
    public static void Normalize(Scenario scenario)
    {
        scenario.ResolutionProfile = ResolutionProfile.Normalize(
            scenario.ResolutionProfile,
            scenario.BaseWidth,
            scenario.BaseHeight);

        scenario.Steps ??= new ObservableCollection<ScenarioStep>();
        scenario.Functions ??= new ObservableCollection<ScenarioFunction>();
        foreach (var function in scenario.Functions)
        {
            function.Steps ??= new ObservableCollection<ScenarioStep>();
            Normalize(function.Steps);
        }

        Normalize(scenario.Steps);
    }

    public static void Normalize(IEnumerable<ScenarioStep> steps)
    {
        foreach (var step in steps)
        {
            step.Children ??= new ObservableCollection<ScenarioStep>();
            step.ElseChildren ??= new ObservableCollection<ScenarioStep>();
            step.TapPoints ??= new List<SitePoint>();
            step.ProfileTaps ??= new List<ProfileTap>();
            // A step with per-profile taps is forced to be a key step. IsKey is only ever set
            // here, never cleared.
            if (step.ProfileTaps.Count > 0)
                step.IsKey = true;
            step.NumberZones ??= new List<NumberZone>();
            step.NumberExcludeRects ??= new List<SiteRect>();
            step.NumberShotFile ??= string.Empty;
            StepObjectSearch.Normalize(step);
            Normalize(step.Children);
            Normalize(step.ElseChildren);
        }
    }
}
