/*
 * Turns a site event or a fragment into a playable Scenario with a single main function. Each
 * adapter normalizes its source first, then adds the source's steps to a new main function in
 * their original order. It points EntryFunctionId at that function and clones the resolution
 * profile, so the scenario never holds the source's profile instance.
 */
using System;
using System.Collections.ObjectModel;

namespace EvvoVio.Core;

public static class PlaybackAdapters
{
    public static Scenario FromEvent(SiteEvent evt)
    {
        // Normalization runs before the steps are read, so the steps added are the normalized
        // ones.
        EventJson.Normalize(evt);
        var main = ScenarioFunction.CreateMain();
        foreach (var step in evt.Steps)
            main.Steps.Add(step);

        return new Scenario
        {
            Name = evt.Name,
            Emoji = string.IsNullOrWhiteSpace(evt.Emoji) ? "⚡" : evt.Emoji,
            TileColor = string.IsNullOrWhiteSpace(evt.TileColor) ? "#625BF6" : evt.TileColor,
            TileCover = string.IsNullOrWhiteSpace(evt.TileCover) ? "dusk" : evt.TileCover,
            ResolutionProfile = ResolutionProfile.Clone(evt.ResolutionProfile),
            EntryFunctionId = main.Id,
            Functions = new ObservableCollection<ScenarioFunction> { main },
        };
    }

    public static Scenario FromFragment(Fragment fragment)
    {
        FragmentJson.Normalize(fragment);
        var main = ScenarioFunction.CreateMain();
        foreach (var step in fragment.Steps)
            main.Steps.Add(step);

        return new Scenario
        {
            Name = fragment.Name,
            Emoji = fragment.Emoji,
            TileColor = fragment.TileColor,
            TileCover = fragment.TileCover,
            ResolutionProfile = ResolutionProfile.Clone(fragment.ResolutionProfile),
            EntryFunctionId = main.Id,
            Functions = new ObservableCollection<ScenarioFunction> { main },
        };
    }
}
