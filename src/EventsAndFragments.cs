/*
 * Loads, repairs and edits event and fragment records. EventJson reads an event from JSON with the
 * shared scenario options. Its Normalize step fills missing collections, trims rect and sample
 * limits and removes duplicate references before handing the steps to the scenario normalizer.
 * FragmentLayout keeps a table of per-resolution skins on a Fragment, keyed by text such as
 * "1152x864". Its Normalize moves the fragment's own screenshot and rects into a skin. Upsert and
 * Remove edit the table and keep the fragment's top-level fields in step with the
 * native-resolution skin, and ApplyTo copies one skin onto a probe event.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvoVio.Core;

/// <summary>
/// Формат событий: сохранение, чтение и нормализация.
/// </summary>
public static class EventJson
{
    public static string Serialize(SiteEvent evt)
        => JsonSerializer.Serialize(evt, ScenarioJson.Options);

    /// <summary>
    /// A JSON literal null throws InvalidDataException. Every event that is returned has passed
    /// through Normalize, so the collections it fills are present for callers.
    /// </summary>
    public static SiteEvent Deserialize(string json)
    {
        var evt = JsonSerializer.Deserialize<SiteEvent>(json, ScenarioJson.Options)
            ?? throw new InvalidDataException("Event file is empty.");
        Normalize(evt);
        return evt;
    }

    /// <summary>
    /// Repairs the event in place. Null collections are filled first, so the filtering and grouping
    /// below can enumerate them without null checks.
    /// </summary>
    public static void Normalize(SiteEvent evt)
    {
        evt.Samples ??= new List<EventSample>();
        evt.ResolutionProfile = ResolutionProfile.Normalize(evt.ResolutionProfile, 0, 0);
        evt.FolderId ??= string.Empty;
        evt.PageId ??= string.Empty;
        evt.ObjectReferences ??= new List<ObjectReference>();
        evt.Fragments ??= new List<EventFragmentReference>();
        evt.Steps ??= new ObservableCollection<ScenarioStep>();
        evt.WorkRect ??= new SiteRect();
        evt.ExcludeRects ??= new List<SiteRect>();
        evt.EmptyFrameFile ??= string.Empty;
        evt.EmptyFrames ??= new List<EmptyFrameSkin>();
        // Runs after EmptyFrameFile and EmptyFrames have been filled, so it receives non-null
        // values for both.
        EmptyFrameLayout.Normalize(evt);
        // Rects with a side under 8 are dropped and at most the first 12 survivors are kept. For
        // example, a 10x6 rect goes because H is 6.
        evt.ExcludeRects = evt.ExcludeRects.Where(rect => rect is not null && rect.W >= 8 && rect.H >= 8).Take(12).ToList();
        // Extra samples are cut from the end, so the earliest MaxSamples entries remain.
        if (evt.Samples.Count > SiteEvent.MaxSamples)
            evt.Samples = evt.Samples.Take(SiteEvent.MaxSamples).ToList();
        foreach (var sample in evt.Samples)
        {
            sample.Rect ??= new SiteRect();
            sample.Contour ??= new List<SitePoint>();
            // A colour sample stored with tolerance 0 or -5 gets 24. Other sample kinds keep
            // whatever tolerance they had.
            if (sample.Kind == EventSampleKind.Color && sample.ColorTolerance <= 0)
                sample.ColorTolerance = 24;
        }
        // References without an Id are dropped. Duplicates are matched on kind plus Id ignoring
        // case, so Ids "abc" and "ABC" of the same kind collapse to the first one.
        evt.ObjectReferences = evt.ObjectReferences
            .Where(reference => !string.IsNullOrWhiteSpace(reference.Id))
            .GroupBy(reference => $"{reference.Kind}:{reference.Id}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First()).ToList();
        // When FragmentId names a fragment missing from the list, it is inserted at index 0, so it
        // becomes the primary entry chosen below.
        if (!string.IsNullOrWhiteSpace(evt.FragmentId) && evt.Fragments.All(reference => !string.Equals(reference.Id, evt.FragmentId, StringComparison.OrdinalIgnoreCase)))
            evt.Fragments.Insert(0, new EventFragmentReference { Id = evt.FragmentId, Name = evt.FragmentName });
        // Fragments are deduplicated by Id ignoring case, keeping the first. Each kept name is
        // trimmed, and a null name becomes empty.
        evt.Fragments = evt.Fragments
            .Where(reference => !string.IsNullOrWhiteSpace(reference.Id))
            .GroupBy(reference => reference.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var reference = group.First();
                reference.Name = reference.Name?.Trim() ?? string.Empty;
                return reference;
            }).ToList();
        // FragmentId and FragmentName are rewritten from the first list entry, or cleared when the
        // list is empty, so afterward they mirror Fragments[0].
        var primary = evt.Fragments.FirstOrDefault();
        evt.FragmentId = primary?.Id ?? string.Empty;
        evt.FragmentName = primary?.Name ?? string.Empty;
        // Clamps to 0..80: 95 becomes 80 and -3 becomes 0.
        if (evt.SearchTolerance < 0) evt.SearchTolerance = 0;
        if (evt.SearchTolerance > 80) evt.SearchTolerance = 80;
        ScenarioNormalizer.Normalize(evt.Steps);
    }

}

/// <summary>Каталог внутри дерева библиотеки событий.</summary>
public sealed class EventFolder
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Каталог";
    public string Emoji { get; set; } = "📁";
}

/// <summary>Индекс библиотеки событий со списком каталогов.</summary>
public sealed class EventLibraryIndex
{
    public List<EventFolder> Folders { get; set; } = new();
}

/// <summary>
/// Summary row for the library list. TileCover defaults to "dusk" and FolderId to empty when the
/// caller omits them.
/// </summary>
public sealed record EventLibraryEntry(string Id, string DisplayName, string Emoji, string TileColor,
    System.DateTime Modified, bool IsActive, string TileCover = "dusk", string FolderId = "");

/// <summary>
/// PNG-скин фрагмента для одного разрешения окна: рабочая область и исключения.
/// Шаги остаются общими.
/// </summary>
public sealed class FragmentLayoutSkin
{
    public string ProfileKey { get; set; } = string.Empty;
    public string ScreenshotFile { get; set; } = string.Empty;
    public SiteRect WorkRect { get; set; } = new();
    public List<SiteRect> ExcludeRects { get; set; } = new();
}

/// <summary>Чтение, сохранение и обновление таблицы разрешений фрагмента.</summary>
public static class FragmentLayout
{
    /// <summary>
    /// A profile with positive Width and Height gives "WxH", for example 1152 and 864 give
    /// "1152x864". Otherwise the result is its trimmed Key, or empty for a null profile or blank
    /// key.
    /// </summary>
    public static string KeyOf(ResolutionProfile? profile)
    {
        if (profile is not null && profile.Width > 0 && profile.Height > 0)
            return $"{profile.Width}x{profile.Height}";
        return string.IsNullOrWhiteSpace(profile?.Key) ? string.Empty : profile!.Key.Trim();
    }

    /// <summary>
    /// Keys match only when both are non-blank and equal after trimming, ignoring case. So
    /// "1152X864 " matches "1152x864", but two blank keys never match.
    /// </summary>
    public static bool SameKey(string? a, string? b)
        => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
           && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Миграция старого единственного фрагмента: его области записываются скином нативного
    /// разрешения.
    /// </summary>
    public static void Normalize(Fragment fragment)
    {
        fragment.Skins ??= new List<FragmentLayoutSkin>();
        foreach (var skin in fragment.Skins)
        {
            skin.ProfileKey = (skin.ProfileKey ?? string.Empty).Trim();
            skin.ScreenshotFile ??= string.Empty;
            skin.WorkRect ??= new SiteRect();
            // Same rect rule as for events: a side under 8 drops the rect, and at most 12 are
            // kept.
            skin.ExcludeRects = (skin.ExcludeRects ?? new List<SiteRect>())
                .Where(rect => rect is not null && rect.W >= 8 && rect.H >= 8).Take(12).ToList();
        }
        // Skins without a key are removed. For duplicate keys the last skin wins, unlike the
        // first-wins rule used for event references.
        fragment.Skins = fragment.Skins
            .Where(skin => !string.IsNullOrWhiteSpace(skin.ProfileKey))
            .GroupBy(skin => skin.ProfileKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last()).ToList();

        // Without a native key, or when a skin for it already exists, the top-level fields are not
        // migrated.
        var key = KeyOf(fragment.ResolutionProfile);
        if (string.IsNullOrWhiteSpace(key)) return;
        if (Find(fragment, key) is not null) return;
        // Nothing to migrate: no screenshot, no work rect of at least 24x24 and no exclusions. A
        // lone 20x30 work rect counts as empty.
        if (string.IsNullOrWhiteSpace(fragment.ScreenshotFile)
            && (fragment.WorkRect is null || fragment.WorkRect.W < 24 || fragment.WorkRect.H < 24)
            && (fragment.ExcludeRects is null || fragment.ExcludeRects.Count == 0))
            return;
        // Copies the top-level screenshot and rects into a new skin under the native key.
        fragment.Skins.Add(new FragmentLayoutSkin
        {
            ProfileKey = key,
            ScreenshotFile = fragment.ScreenshotFile ?? string.Empty,
            WorkRect = fragment.WorkRect?.Clone() ?? new SiteRect(),
            ExcludeRects = CloneRects(fragment.ExcludeRects)
        });
    }

    /// <summary>
    /// A null Skins list is read as empty. A blank key finds nothing, because SameKey rejects
    /// blanks.
    /// </summary>
    public static FragmentLayoutSkin? Find(Fragment fragment, string? profileKey)
        => (fragment.Skins ?? new List<FragmentLayoutSkin>())
            .FirstOrDefault(skin => SameKey(skin.ProfileKey, profileKey));

    /// <summary>
    /// Distinct non-blank keys sorted as text ignoring case, so "1920x1080" comes before "800x600".
    /// </summary>
    public static IReadOnlyList<string> Keys(Fragment fragment)
        => (fragment.Skins ?? new List<FragmentLayoutSkin>())
            .Select(skin => skin.ProfileKey)
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// A blank name is never in use. Otherwise the name is compared ignoring case with the
    /// top-level screenshot and each skin's screenshot.
    /// </summary>
    public static bool UsesPng(Fragment fragment, string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return false;
        if (string.Equals(fragment.ScreenshotFile, fileName, StringComparison.OrdinalIgnoreCase)) return true;
        return (fragment.Skins ?? new List<FragmentLayoutSkin>())
            .Any(skin => string.Equals(skin.ScreenshotFile, fileName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Yields the top-level screenshot first, then each skin's, skipping blanks. The same file can
    /// be yielded more than once.
    /// </summary>
    public static IEnumerable<string> AllPngs(Fragment fragment)
    {
        if (!string.IsNullOrWhiteSpace(fragment.ScreenshotFile)) yield return fragment.ScreenshotFile;
        foreach (var skin in fragment.Skins ?? new List<FragmentLayoutSkin>())
            if (!string.IsNullOrWhiteSpace(skin.ScreenshotFile)) yield return skin.ScreenshotFile;
    }

    /// <summary>
    /// Превращает фрагмент и выбранное разрешение во временный проект проверки. Исходный
    /// фрагмент этот метод не меняет.
    /// </summary>
    public static void ApplyTo(SiteEvent probe, Fragment fragment, string? deviceKey)
    {
        // With no key or no matching skin, the probe loses its reference image and rects and
        // switches to whole-screen search.
        var skin = string.IsNullOrWhiteSpace(deviceKey) ? null : Find(fragment, deviceKey);
        if (skin is null)
        {
            probe.ScreenshotFile = string.Empty;
            probe.WorkRect = new SiteRect();
            probe.ExcludeRects = new List<SiteRect>();
            probe.SearchWholeScreen = true;
            return;
        }

        probe.ScreenshotFile = skin.ScreenshotFile ?? string.Empty;
        probe.WorkRect = skin.WorkRect?.Clone() ?? new SiteRect();
        probe.ExcludeRects = CloneRects(skin.ExcludeRects);
        probe.SearchWholeScreen = false;
        // The probe's resolution changes only when the skin key parses as WxH; otherwise its
        // previous profile stays.
        if (TryParseKey(skin.ProfileKey, out var width, out var height))
            probe.ResolutionProfile = ResolutionProfile.FromSize(width, height, "");
    }

    /// <summary>
    /// Copies the source event's screenshot and rects into the skin for deviceKey, creating that
    /// skin when it is absent. A blank key changes nothing.
    /// </summary>
    public static void Upsert(Fragment fragment, string deviceKey, SiteEvent source)
    {
        if (string.IsNullOrWhiteSpace(deviceKey)) return;
        fragment.Skins ??= new List<FragmentLayoutSkin>();
        var skin = Find(fragment, deviceKey);
        if (skin is null)
        {
            skin = new FragmentLayoutSkin { ProfileKey = deviceKey };
            fragment.Skins.Add(skin);
        }

        skin.ScreenshotFile = source.ScreenshotFile ?? string.Empty;
        skin.WorkRect = source.WorkRect?.Clone() ?? new SiteRect();
        skin.ExcludeRects = CloneRects(source.ExcludeRects);

        // With no native resolution yet, or when deviceKey is the native one, the top-level fields
        // are refreshed too. A first save under "1280x720" also makes 1280x720 the native
        // resolution.
        var nativeKey = KeyOf(fragment.ResolutionProfile);
        if (string.IsNullOrWhiteSpace(nativeKey) || SameKey(nativeKey, deviceKey))
        {
            fragment.ScreenshotFile = skin.ScreenshotFile;
            fragment.WorkRect = skin.WorkRect.Clone();
            fragment.ExcludeRects = CloneRects(skin.ExcludeRects);
            if (string.IsNullOrWhiteSpace(nativeKey) && TryParseKey(deviceKey, out var width, out var height))
                fragment.ResolutionProfile = ResolutionProfile.FromSize(width, height, "");
        }
    }

    /// <summary>
    /// Removes every skin matching deviceKey and returns true only if the count dropped.
    /// </summary>
    public static bool Remove(Fragment fragment, string deviceKey)
    {
        if (string.IsNullOrWhiteSpace(deviceKey) || fragment.Skins is null) return false;
        var before = fragment.Skins.Count;
        fragment.Skins = fragment.Skins.Where(skin => !SameKey(skin.ProfileKey, deviceKey)).ToList();
        // Removing the native skin refills the top-level fields from the first remaining skin, or
        // clears them. ResolutionProfile itself stays as it was.
        if (SameKey(KeyOf(fragment.ResolutionProfile), deviceKey))
        {
            var first = fragment.Skins.FirstOrDefault();
            fragment.ScreenshotFile = first?.ScreenshotFile ?? string.Empty;
            fragment.WorkRect = first?.WorkRect?.Clone() ?? new SiteRect();
            fragment.ExcludeRects = CloneRects(first?.ExcludeRects);
        }
        return fragment.Skins.Count != before;
    }

    /// <summary>
    /// Trims and lowercases before splitting on x, so " 1152X864" gives 1152 and 864. "1152x864x2",
    /// "0x600" or non-numeric parts return false.
    /// </summary>
    public static bool TryParseKey(string? key, out int width, out int height)
    {
        width = 0; height = 0;
        if (string.IsNullOrWhiteSpace(key)) return false;
        var parts = key.Trim().ToLowerInvariant().Split('x');
        if (parts.Length != 2) return false;
        return int.TryParse(parts[0], out width) && int.TryParse(parts[1], out height) && width > 0 && height > 0;
    }

    /// <summary>
    /// Null input gives an empty list. Each rect goes through SiteRect.Clone.
    /// </summary>
    private static List<SiteRect> CloneRects(IEnumerable<SiteRect>? rects)
        => (rects ?? Array.Empty<SiteRect>()).Select(rect => rect.Clone()).ToList();
}

/// <summary>
/// Независимый способ поиска: эталонные данные и сценарий.
/// Шаги хранятся тем же ScenarioStep, что и в событиях.
/// </summary>
public sealed class Fragment
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Новый фрагмент";
    public string Emoji { get; set; } = "🧩";
    public string TileColor { get; set; } = "#0F766E";
    public string TileCover { get; set; } = "ocean";
    public string PageId { get; set; } = string.Empty;
    public bool UsePagePrelude { get; set; }
    /// <summary>
    /// ScreenshotFile, WorkRect and ExcludeRects are rewritten by FragmentLayout.Upsert and Remove
    /// whenever the native skin changes.
    /// </summary>
    public string ScreenshotFile { get; set; } = string.Empty;
    /// <summary>Разрешение PNG-скина фрагмента, не экрана в момент запуска.</summary>
    public ResolutionProfile ResolutionProfile { get; set; } = ResolutionProfile.Empty();
    public List<SiteRect> ExcludeRects { get; set; } = new();
    public SiteRect WorkRect { get; set; } = new();
    /// <summary>
    /// Несколько разрешений фрагмента. WorkRect/ExcludeRects выше являются
    /// кэшем основного разрешения, оставленным для старого формата.
    /// </summary>
    public List<FragmentLayoutSkin> Skins { get; set; } = new();
    public List<ObjectReference> ObjectReferences { get; set; } = new();
    public bool ProcessEachFound { get; set; } = true;
    public int SearchTolerance { get; set; }
    public bool RepeatScan { get; set; }
    public bool SkipRepeatCoordinates { get; set; }
    public bool IgnorePalePixels { get; set; }
    public List<EventSample> Samples { get; set; } = new();
    public ObservableCollection<ScenarioStep> Steps { get; set; } = new();
}
