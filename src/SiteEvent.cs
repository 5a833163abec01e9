namespace EvvoVio.Core;

using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class EmptyFrameSkin
{
    /// <summary>Canonical ResolutionProfile.Key экрана, для которого подготовлен skin.</summary>
    public string ProfileKey { get; set; } = string.Empty;

    /// <summary>Файл только в контейнере события, без абсолютных путей.</summary>
    public string File { get; set; } = string.Empty;
}

/// <summary>
/// Keeps the per-resolution EmptyFrames list and the single EmptyFrameFile field consistent.
/// </summary>
public static class EmptyFrameLayout
{
    public static void Normalize(SiteEvent evt)
    {
        evt.EmptyFrames ??= [];
        evt.EmptyFrameFile ??= string.Empty;
        foreach (var skin in evt.EmptyFrames)
        {
            skin.ProfileKey = (skin.ProfileKey ?? string.Empty).Trim();
            skin.File ??= string.Empty;
        }

        // Старый формат хранил один skin: если список пуст, он получает ключ
        // текущего профиля разрешения события.
        evt.EmptyFrames = evt.EmptyFrames
            .Where(skin => !string.IsNullOrWhiteSpace(skin.ProfileKey)
                && !string.IsNullOrWhiteSpace(skin.File))
            .GroupBy(skin => skin.ProfileKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .ToList();
        // The legacy file is only adopted when no keyed skins survive and the event's profile
        // yields a key.
        if (evt.EmptyFrames.Count == 0 && !string.IsNullOrWhiteSpace(evt.EmptyFrameFile))
        {
            var key = FragmentLayout.KeyOf(evt.ResolutionProfile);
            if (!string.IsNullOrWhiteSpace(key))
                evt.EmptyFrames.Add(new EmptyFrameSkin { ProfileKey = key, File = evt.EmptyFrameFile });
        }
        // Must run after the list is rebuilt so EmptyFrameFile mirrors its first entry.
        SyncLegacyFile(evt);
    }

    /// <summary>
    /// Старый проект мог хранить один skin без ключа. Он получает ключ, определённый
    /// по PNG, только если других skin нет.
    /// </summary>
    public static void AdoptLegacyBySize(SiteEvent evt, string? profileKeyFromPng)
    {
        // Normalize runs first, so a legacy file already keyed by the event profile is not adopted
        // again here.
        Normalize(evt);
        if (evt.EmptyFrames.Count > 0 || string.IsNullOrWhiteSpace(evt.EmptyFrameFile)) return;
        if (string.IsNullOrWhiteSpace(profileKeyFromPng)) return;
        evt.EmptyFrames.Add(new EmptyFrameSkin
        {
            ProfileKey = profileKeyFromPng.Trim(),
            File = evt.EmptyFrameFile
        });
        SyncLegacyFile(evt);
    }

    public static EmptyFrameSkin? Find(SiteEvent evt, string profileKey) =>
        (evt.EmptyFrames ?? []).FirstOrDefault(skin => FragmentLayout.SameKey(skin.ProfileKey, profileKey));

    public static IReadOnlyList<string> Keys(SiteEvent evt) => (evt.EmptyFrames ?? [])
        .Select(skin => skin.ProfileKey)
        .Where(key => !string.IsNullOrWhiteSpace(key))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
        .ToList();

    public static string? FileFor(SiteEvent evt, string profileKey) => Find(evt, profileKey)?.File;

    public static IEnumerable<string> AllFiles(SiteEvent evt)
    {
        foreach (var skin in evt.EmptyFrames ?? [])
            if (!string.IsNullOrWhiteSpace(skin.File)) yield return skin.File;
        // The legacy file is listed only if no skin already refers to it, compared ignoring case,
        // so cleanup sees each file once.
        if (!string.IsNullOrWhiteSpace(evt.EmptyFrameFile)
            && (evt.EmptyFrames ?? []).All(skin => !string.Equals(skin.File, evt.EmptyFrameFile, StringComparison.OrdinalIgnoreCase)))
            yield return evt.EmptyFrameFile;
    }

    /// <summary>
    /// Empty keys or files are ignored; an existing key, matched via FragmentLayout.SameKey, gets
    /// its file replaced instead of a second entry.
    /// </summary>
    public static void Upsert(SiteEvent evt, string profileKey, string file)
    {
        var normalized = (profileKey ?? "").Trim();
        if (normalized.Length == 0 || string.IsNullOrWhiteSpace(file)) return;
        evt.EmptyFrames ??= [];
        var existing = Find(evt, normalized);
        if (existing is null) evt.EmptyFrames.Add(new EmptyFrameSkin { ProfileKey = normalized, File = file });
        else existing.File = file;
        SyncLegacyFile(evt);
    }

    /// <summary>Возвращает имя файла для последующей надёжной очистки.</summary>
    public static string? Remove(SiteEvent evt, string profileKey)
    {
        var skin = Find(evt, profileKey);
        if (skin is null) return null;
        // Relies on EmptyFrames being non-null, which Find finding a skin guarantees.
        evt.EmptyFrames.Remove(skin);
        // The legacy field must not keep naming the removed file, which the caller deletes.
        if (string.Equals(evt.EmptyFrameFile, skin.File, StringComparison.OrdinalIgnoreCase)) evt.EmptyFrameFile = string.Empty;
        SyncLegacyFile(evt);
        return skin.File;
    }

    public static bool HasAny(SiteEvent evt) => (evt.EmptyFrames ?? []).Any(skin => !string.IsNullOrWhiteSpace(skin.File))
        || !string.IsNullOrWhiteSpace(evt.EmptyFrameFile);

    public static bool Has(SiteEvent evt, string profileKey) => !string.IsNullOrWhiteSpace(FileFor(evt, profileKey));

    /// <summary>
    /// With an empty list the legacy file is kept as is; Remove clears it first when it names
    /// the removed skin's file.
    /// </summary>
    private static void SyncLegacyFile(SiteEvent evt) =>
        evt.EmptyFrameFile = evt.EmptyFrames is { Count: > 0 }
            ? evt.EmptyFrames[0].File ?? string.Empty
            : evt.EmptyFrameFile ?? string.Empty;
}

/// <summary>
/// Самодостаточный пакет события для обмена через ZIP-архив.
/// </summary>
public sealed class EventArchiveDocument
{
    public const string KindId = "subudai-event-pack";

    public static bool TryParse(JsonElement payload, out EventArchiveDocument document)
    {
        document = new EventArchiveDocument();
        if (payload.ValueKind != JsonValueKind.Object) return false;
        // Both capitalisations of the kind property are accepted before full deserialisation.
        if (!payload.TryGetProperty("Kind", out var kind)
            && !payload.TryGetProperty("kind", out kind)) return false;
        if (!string.Equals(kind.GetString(), KindId, StringComparison.OrdinalIgnoreCase)) return false;

        // Copies the shared options so enabling case-insensitive names does not change
        // ScenarioJson.Options.
        var options = new JsonSerializerOptions(ScenarioJson.Options) { PropertyNameCaseInsensitive = true };
        var parsed = JsonSerializer.Deserialize<EventArchiveDocument>(payload.GetRawText(), options);
        // A pack without a root event id or any files is rejected, and document stays as an empty
        // instance.
        if (parsed is null || string.IsNullOrWhiteSpace(parsed.RootEventId) || parsed.Files.Count == 0) return false;
        document = parsed;
        return true;
    }

    public string Kind { get; set; } = KindId;
    public int Version { get; set; } = 1;
    public string RootEventId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;

    /// <summary>Относительные пути внутри ZIP, например <c>files/searchmask-xxx.png</c>.</summary>
    [JsonConverter(typeof(LooseStringDictionaryConverter))]
    public Dictionary<string, string> Files { get; set; } = [];
}

/// <summary>Точка контура в координатах снимка события.</summary>
public sealed class SitePoint
{
    public int X { get; set; }
    public int Y { get; set; }
}

/// <summary>
/// Эталонный образец события (один из до шести). Каждый образец хранит собственный
/// прямоугольник, файл шаблона и файл области, цветовые параметры и параметры
/// «пустой» области.
/// </summary>
public sealed class EventSample
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public EventSampleKind Kind { get; set; }
    public SiteRect Rect { get; set; } = new();
    public string TemplateFile { get; set; } = string.Empty;
    public string MaskFile { get; set; } = string.Empty;
    public List<SitePoint> Contour { get; set; } = [];
    public int ColorTolerance { get; set; } = 24;
    /// <summary>
    /// -1 means no hint point has been chosen.
    /// </summary>
    public int ColorHintX { get; set; } = -1;
    public int ColorHintY { get; set; } = -1;
    public byte ColorR { get; set; }
    public byte ColorG { get; set; }
    public byte ColorB { get; set; }
    public int ColorHint { get; set; }
    public int DeadW { get; set; }
    public int DeadH { get; set; }

    /// <summary>
    /// Размер «пустой» области. Без явного значения — вдвое больше образца,
    /// но не меньше чем образец плюс 32.
    /// </summary>
    public (int W, int H) ResolvedDeadSize()
    {
        // Example: a 20 px wide sample gives max(40, 52) = 52; a 100 px one gives 200.
        var w = DeadW > 0 ? DeadW : Math.Max(Rect.W * 2, Rect.W + 32);
        var h = DeadH > 0 ? DeadH : Math.Max(Rect.H * 2, Rect.H + 32);
        // Never smaller than 8 in either dimension, even with a zero-size rect.
        return (Math.Max(8, w), Math.Max(8, h));
    }
}

/// <summary>Событие клика по сайту.</summary>
public sealed class SiteEvent
{
    public const int MaxSamples = 6;

    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Последняя известная идентичность этого события в облачном каталоге.</summary>
    public string CloudPublicationId { get; set; } = string.Empty;
    public string Name { get; set; } = "Событие";
    public string Emoji { get; set; } = "⚡";
    public string TileColor { get; set; } = "#625BF6";
    public string TileCover { get; set; } = "dusk";
    public string FolderId { get; set; } = string.Empty;
    public string PageId { get; set; } = string.Empty;
    public bool UsePagePrelude { get; set; }
    public string ScreenshotFile { get; set; } = string.Empty;
    public ResolutionProfile ResolutionProfile { get; set; } = ResolutionProfile.Empty();
    public SiteRect WorkRect { get; set; } = new();
    public List<SiteRect> ExcludeRects { get; set; } = [];

    /// <summary>Ссылки на объекты снимка события.</summary>
    public List<ObjectReference> ObjectReferences { get; set; } = [];

    public string FragmentId { get; set; } = string.Empty;
    public string FragmentName { get; set; } = string.Empty;

    /// <summary>Выбранные фрагменты события.</summary>
    public List<EventFragmentReference> Fragments { get; set; } = [];
    public bool ProcessEachFound { get; set; } = true;

    public bool SkipRepeatCoordinates { get; set; }

    public bool IgnorePalePixels { get; set; }

    /// <summary>До шести эталонных образцов события (см. EventSample).</summary>
    public List<EventSample> Samples { get; set; } = [];
    public int SearchTolerance { get; set; }
    public bool RepeatScan { get; set; }
    public ObservableCollection<ScenarioStep> Steps { get; set; } = [];
    /// <summary>
    /// Legacy single skin; EmptyFrameLayout keeps it equal to the first EmptyFrames file.
    /// </summary>
    public string EmptyFrameFile { get; set; } = string.Empty;

    /// <summary>Отдельный точный skin для каждого ключа ResolutionProfile.</summary>
    public List<EmptyFrameSkin> EmptyFrames { get; set; } = [];

    /// <summary>Область поиска — весь экран; значение не сохраняется.</summary>
    [JsonIgnore]
    public bool SearchWholeScreen { get; set; }
}

/// <summary>Ссылка на фрагмент, выбранный для события.</summary>
public sealed class EventFragmentReference
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

/// <summary>Ссылка на объект библиотеки или на целый каталог объектов.</summary>
public sealed class ObjectReference
{
    public string Id { get; set; } = string.Empty;
    public ObjectReferenceKind Kind { get; set; }
}
