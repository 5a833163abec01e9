/*
 * Converts a VisualObject to and from JSON using the shared ScenarioJson options, and repairs each
 * deserialized object so later code can rely on non-null fields and bounded values. IsUsable then
 * decides whether the object's patch and template are enough to match against.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvoVio.Core;

public static class ObjectJson
{
    public static string Serialize(VisualObject item) => JsonSerializer.Serialize(item, ScenarioJson.Options);

    public static VisualObject Deserialize(string json)
    {
        // A JSON literal null deserializes to null, which is turned into an exception here rather
        // than returned.
        var item = JsonSerializer.Deserialize<VisualObject>(json, ScenarioJson.Options)
            ?? throw new InvalidDataException("Object file is empty.");
        Normalize(item);
        return item;
    }

    public static void Normalize(VisualObject item)
    {
        item.Id = string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id;
        item.Name = string.IsNullOrWhiteSpace(item.Name) ? "Объект" : item.Name.Trim();
        item.Emoji = string.IsNullOrWhiteSpace(item.Emoji) ? "◉" : item.Emoji;
        item.Contour ??= [];
        item.FamilyId ??= string.Empty;
        item.ProfileKey = (item.ProfileKey ?? string.Empty).Trim();
        // Negative patch sizes become 0, which IsUsable then rejects.
        item.PatchWidth = Math.Max(0, item.PatchWidth);
        item.PatchHeight = Math.Max(0, item.PatchHeight);
        if (item.Kind != EventSampleKind.Color && item.ColorTolerance == 24)
        {
            // старый дефолт; явную настройку уже не отличить
            item.ColorTolerance = 0;
        }
        // Both ColorTolerance and ColorHint are clamped to 0..80, so 120 becomes 80 and -5 becomes
        // 0.
        if (item.ColorTolerance < 0) item.ColorTolerance = 0;
        if (item.ColorTolerance > 80) item.ColorTolerance = 80;
        if (item.ColorHint < 0) item.ColorHint = 0;
        if (item.ColorHint > 80) item.ColorHint = 80;
    }

    /// <summary>
    /// A Color object needs only a non-empty patch of at least 1×1. Any other kind needs at least
    /// 8×8 and a named template file.
    /// </summary>
    public static bool IsUsable(VisualObject item) =>
        item.Kind == EventSampleKind.Color
            ? item.PatchWidth >= 1 && item.PatchHeight >= 1
            : item.PatchWidth >= 8 && item.PatchHeight >= 8 && !string.IsNullOrWhiteSpace(item.TemplateFile);
}
