/*
 * Turns Fragment objects into JSON and back with the shared ScenarioJson.Options, and repairs each
 * parsed fragment so callers get non-null collections, bounded values and filled-in defaults.
 * Deserialize always runs Normalize before returning. Normalize can also be called alone, and it
 * finishes by handing the steps to ScenarioNormalizer.
 */
using System.IO;
using System.Text.Json;

namespace EvvoVio.Core;

public static class FragmentJson
{
    public static string Serialize(Fragment fragment) => JsonSerializer.Serialize(fragment, ScenarioJson.Options);
    public static Fragment Deserialize(string json)
    {
        // A top-level JSON null parses to null, and this turns it into an InvalidDataException
        // instead of returning it.
        var fragment = JsonSerializer.Deserialize<Fragment>(json, ScenarioJson.Options) ?? throw new InvalidDataException("Fragment file is empty.");
        Normalize(fragment);
        return fragment;
    }
    public static void Normalize(Fragment fragment)
    {
        fragment.Steps ??= new();
        fragment.PageId ??= string.Empty;
        fragment.ScreenshotFile ??= string.Empty;
        fragment.ResolutionProfile = ResolutionProfile.Normalize(fragment.ResolutionProfile, 0, 0);
        fragment.WorkRect ??= new();
        fragment.ExcludeRects ??= new();
        // Drops null rectangles and any rectangle under 8 in width or height, then keeps at most
        // the first 12 in their original order, so with 13 valid rectangles the last one is lost.
        fragment.ExcludeRects = fragment.ExcludeRects.Where(rect => rect is not null && rect.W >= 8 && rect.H >= 8).Take(12).ToList();
        fragment.Skins ??= new();
        // Runs only after WorkRect, ExcludeRects and Skins have been made non-null.
        FragmentLayout.Normalize(fragment);
        fragment.ObjectReferences ??= new();
        // Drops references with a blank Id and keeps the first of each Kind:Id pair, compared
        // case-insensitively, so "a" and "A" of the same kind collapse into one.
        fragment.ObjectReferences = fragment.ObjectReferences.Where(reference => !string.IsNullOrWhiteSpace(reference.Id))
            .GroupBy(reference => $"{reference.Kind}:{reference.Id}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First()).ToList();
        fragment.Samples ??= new();
        foreach (var sample in fragment.Samples)
        {
            sample.Rect ??= new(); sample.Contour ??= new();
            if (sample.Kind == EventSampleKind.Color && sample.ColorTolerance <= 0) sample.ColorTolerance = 24;
        }
        if (fragment.SearchTolerance < 0) fragment.SearchTolerance = 0;
        // Clamps the tolerance to 0..80, so 95 becomes 80 and -3 becomes 0.
        if (fragment.SearchTolerance > 80) fragment.SearchTolerance = 80;
        // A blank Id is replaced by a new GUID written as 32 hex digits without hyphens.
        fragment.Id = string.IsNullOrWhiteSpace(fragment.Id) ? Guid.NewGuid().ToString("N") : fragment.Id;
        fragment.Name = string.IsNullOrWhiteSpace(fragment.Name) ? "Новый фрагмент" : fragment.Name.Trim();
        fragment.Emoji = string.IsNullOrWhiteSpace(fragment.Emoji) ? "🧩" : fragment.Emoji;
        fragment.TileColor = string.IsNullOrWhiteSpace(fragment.TileColor) ? "#0F766E" : fragment.TileColor;
        fragment.TileCover = string.IsNullOrWhiteSpace(fragment.TileCover) ? "ocean" : fragment.TileCover;
        ScenarioNormalizer.Normalize(fragment.Steps);
    }
}
