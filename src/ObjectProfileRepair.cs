namespace EvvoVio.Core;

/// <summary>
/// Repairs a family whose copies all carry the 720x1600 profile: the smallest copy keeps it,
/// the larger ones get the wide or tablet profile by patch size.
/// </summary>
public static class ObjectProfileRepair
{
    public const string StampKey = "720x1600";
    public const string TabletKey = "2456x1600";
    public const string WideKey = "2712x1220";

    public readonly record struct Copy(string Id, int PatchW, int PatchH, string ProfileKey);

    /// <summary>
    /// Needs at least two copies, every one tagged with the stamp key; a single copy or any blank
    /// key means no repair.
    /// </summary>
    public static bool FamilyNeedsRepair(IEnumerable<string> keys)
    {
        var list = keys.Select(key => (key ?? "").Trim()).ToList();
        return list.Count >= 2 && list.All(key => ObjectProfile.SameKey(key, StampKey));
    }

    /// <summary>
    /// For each copy: what ProfileKey it should get. Empty list: leave the family alone.
    /// </summary>
    public static IReadOnlyList<(string Id, string ProfileKey)> AssignKeys(IReadOnlyList<Copy> copies)
    {
        if (copies.Count < 2) return Array.Empty<(string, string)>();
        if (!FamilyNeedsRepair(copies.Select(item => item.ProfileKey))) return Array.Empty<(string, string)>();
        if (copies.Count == 2) return AssignPair(copies[0], copies[1]);

        // The smallest patch by area keeps the stamp key; of the rest, the widest becomes wide and
        // the next becomes tablet.
        var sorted = copies.OrderBy(Area).ToList();
        var small = sorted[0];
        var larger = sorted.Skip(1).OrderByDescending(item => item.PatchW).ToList();
        var result = new List<(string, string)> { (small.Id, StampKey) };
        if (larger.Count > 0) result.Add((larger[0].Id, WideKey));
        if (larger.Count > 1) result.Add((larger[1].Id, TabletKey));
        foreach (var extra in larger.Skip(2))
        {
            // Returning the current key keeps every copy in the result, so callers see a full
            // assignment.
            result.Add((extra.Id, extra.ProfileKey)); // rare 4+ copies: keep the current key, do not guess
        }
        return result;
    }

    private static List<(string, string)> AssignPair(Copy a, Copy b)
    {
        // On equal areas the first copy counts as the small one.
        var small = Area(a) <= Area(b) ? a : b;
        var notSmall = string.Equals(small.Id, a.Id, StringComparison.OrdinalIgnoreCase) ? b : a;
        // A larger copy with area 0 gives ratio 1; a small copy with area 0 is divided by 1, so
        // any positive larger area passes 1.6.
        var ratio = Area(notSmall) <= 0 ? 1d : (double)Area(notSmall) / Math.Max(1, Area(small));
        // Areas 100x100 and 130x130 give ratio 1.69, so the pair becomes stamp plus tablet; below
        // 1.6 neither keeps the stamp.
        if (ratio >= 1.6) return [(small.Id, StampKey), (notSmall.Id, TabletKey)];
        var wide = a.PatchW >= b.PatchW ? a : b;
        var other = string.Equals(wide.Id, a.Id, StringComparison.OrdinalIgnoreCase) ? b : a;
        return [(wide.Id, WideKey), (other.Id, TabletKey)];
    }

    /// <summary>
    /// Negative sides count as 0 so a bad patch never gives a negative or flipped area.
    /// </summary>
    private static int Area(Copy item) => Math.Max(0, item.PatchW) * Math.Max(0, item.PatchH);
}
