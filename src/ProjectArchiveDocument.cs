/*
 * Models a project pack exchanged as JSON and recognizes one inside an already parsed payload.
 * TryParse first requires an object whose Kind matches KindId ignoring case. It then deserializes
 * the payload with case-insensitive property names layered on the shared scenario options. It
 * accepts the result only if it carries files, a manifest, or the disk storage marker.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvoVio.Core;

/// <summary>
/// JSON-пакет проекта Subudai. Полный пакет переносит файлы проекта.
/// Patch-пакет содержит только изменения.
/// </summary>
public sealed class ProjectArchiveDocument
{
    public const string KindId = "subudai-project-pack";
    public const string ModeFull = "full";
    public const string ModePatch = "patch";
    public const string StorageDisk = "disk";

    public string Kind { get; set; } = KindId;
    public int Version { get; set; } = 1;
    public string Mode { get; set; } = ModeFull;
    public string Title { get; set; } = "";
    public string Emoji { get; set; } = "🎮";
    public string TileColor { get; set; } = "#1F4E79";
    public string TileCover { get; set; } = "dusk";
    public ResolutionProfile ResolutionProfile { get; set; } = ResolutionProfile.Empty();
    public List<ProjectSyncFile> Manifest { get; set; } = [];
    [JsonConverter(typeof(LooseStringDictionaryConverter))]
    public Dictionary<string, string> Files { get; set; } = new();
    [JsonConverter(typeof(LooseFilePartDictionaryConverter))]
    public Dictionary<string, ProjectArchiveFilePart> FileParts { get; set; } = new();
    public List<string> Removed { get; set; } = [];
    public string Storage { get; set; } = "";

    public static bool TryParse(JsonElement payload, out ProjectArchiveDocument document)
    {
        // Every false return leaves a fresh default document in the out parameter, never null.
        document = new ProjectArchiveDocument();
        if (payload.ValueKind != JsonValueKind.Object)
            return false;
        // Only the exact spellings "Kind" and "kind" are probed here, although the full
        // deserialization below ignores case; a Kind that is not a JSON string makes GetString
        // throw instead of returning false.
        if (!payload.TryGetProperty("Kind", out var kind) && !payload.TryGetProperty("kind", out kind))
            return false;
        if (!string.Equals(kind.GetString(), KindId, StringComparison.OrdinalIgnoreCase))
            return false;

        // The shared options are copied rather than modified, so case-insensitivity applies only
        // to this call.
        var options = new JsonSerializerOptions(ScenarioJson.Options) { PropertyNameCaseInsensitive = true };
        var parsed = JsonSerializer.Deserialize<ProjectArchiveDocument>(payload.GetRawText(), options);
        // A document with no files and no manifest is still accepted when Storage equals
        // StorageDisk in any letter case.
        if (parsed == null || (parsed.Files.Count == 0
            && parsed.Manifest.Count == 0
            && !string.Equals(parsed.Storage, StorageDisk, StringComparison.OrdinalIgnoreCase)))
            return false;

        document = parsed;
        return true;
    }
}

public sealed class ProjectArchiveFilePart
{
    public long Offset { get; set; }
    public long Total { get; set; }
}
