/*
 * Groups copies of one object into families by id, chooses which copy to use for a screen profile
 * key, and builds the user-facing captions and hints around that choice. Every key comparison goes
 * through SameKey, so blank keys never count as a match.
 */
namespace EvvoVio.Core;

/// <summary>
/// Picks the copy of an object family for a screen profile: the exact profile first,
/// a copy without profile only when no copy of the family has a profile.
/// No scaling to another screen.
/// </summary>
public static class ObjectProfile
{
    /// <summary>
    /// An object with no family id forms a family of one under its own id.
    /// </summary>
    public static string FamilyOf(string? familyId, string id) =>
        string.IsNullOrWhiteSpace(familyId) ? id : familyId.Trim();

    // trimmed, case-insensitive; an empty key never matches
    public static bool SameKey(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) &&
        !string.IsNullOrWhiteSpace(b) &&
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For example, "720x1600" is shown as "720×1600". A blank key gets the fixed no-profile label.
    /// </summary>
    public static string Label(string? profileKey) =>
        string.IsNullOrWhiteSpace(profileKey) ? "без профиля" : profileKey.Replace("x", "×", StringComparison.OrdinalIgnoreCase);

    public static T? PickByKey<T>(IEnumerable<T> family, string? profileKey, Func<T, string?> profileOf)
    {
        // The input is materialized once so the lookups below do not enumerate it several times.
        IList<T> copies = family as IList<T> ?? family.ToList();
        if (copies.Count == 0) return default;
        if (!string.IsNullOrWhiteSpace(profileKey))
        {
            var exact = copies.FirstOrDefault(item => SameKey(profileOf(item), profileKey));
            if (exact is not null) return exact;
            // For example, with copies "720x1600" and "" and the key "2712x1220", this returns
            // nothing instead of the unprofiled copy.
            if (copies.Any(item => !string.IsNullOrWhiteSpace(profileOf(item)))) return default; // there is a source copy, but another size
        }
        // This is reached with a blank key, or when no copy has a profile. It returns the first
        // unprofiled copy, or default if every copy has a profile.
        return copies.FirstOrDefault(item => string.IsNullOrWhiteSpace(profileOf(item)));
    }

    public static ObjectLibraryEntry? Pick(IEnumerable<ObjectLibraryEntry> family, string? profileKey) =>
        PickByKey(family, profileKey, item => item.ProfileKey);

    public static VisualObject? Pick(IEnumerable<VisualObject> family, string? profileKey) =>
        PickByKey(family, profileKey, item => item.ProfileKey);

    public static ObjectLibraryEntry Head(IEnumerable<ObjectLibraryEntry> family, string? profileKey)
    {
        IList<ObjectLibraryEntry> copies = family as IList<ObjectLibraryEntry> ?? family.ToList();
        // If no copy is picked, this falls back to the first copy. An empty family throws here.
        return Pick(copies, profileKey) ?? copies[0];
    }

    public static string ProfilesCaption(IEnumerable<ObjectLibraryEntry> family)
    {
        var keys = family.Select(item => Label(item.ProfileKey)).ToList();
        // Labels are deduplicated case-insensitively and keep the order in which they first
        // appear.
        var distinct = keys.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (keys.Count == 0) return Label("");
        // Several copies that share one label get a count-and-label caption. Otherwise the
        // distinct labels are joined with " · ".
        if (keys.Count > 1 && distinct.Count == 1) return $"{keys.Count} копий, все {distinct[0]}";
        return string.Join(" · ", distinct);
    }

    /// <summary>
    /// Because SameKey rejects blanks, a blank profileKey always gives false.
    /// </summary>
    public static bool HasExact(IEnumerable<ObjectLibraryEntry> family, string? profileKey) =>
        family.Any(item => SameKey(item.ProfileKey, profileKey));

    public static string MissHint(string displayName, string wantKey, IEnumerable<string> haveKeys)
    {
        // When haveKeys is empty, the family part of the message is left out.
        var have = string.Join(", ", haveKeys.Select(Label).Distinct(StringComparer.OrdinalIgnoreCase));
        return $"«{displayName}»: нет эталона {Label(wantKey)}{(have.Length == 0 ? "" : ", в семье: " + have)}. Объект → «Снять для этого экрана».";
    }

    /// <summary>
    /// Builds the warning for a reference copy without a profile, naming the wanted profile through
    /// Label.
    /// </summary>
    public static string EmptyOnDeviceHint(string displayName, string wantKey) =>
        $"«{displayName}»: эталон без профиля, на {Label(wantKey)} сверка часто не проходит. Задайте профиль того экрана, где снимали, затем «Снять для этого экрана».";
}
