/*
 * Describes a target screen size with a key, a display name and a reduced aspect ratio, alongside
 * a fixed preset list. FromSize builds a profile from a width and height. Normalize repairs a
 * loaded profile using fallbacks and presets, and Clone copies one so two owners never share an
 * instance. A width or height of zero or less means "no profile", which IsKnown reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace EvvoVio.Core;

public sealed class ResolutionProfile
{
    public static readonly IReadOnlyList<ResolutionProfile> Presets =
    [
        FromSize(720, 1600, "720×1600 · 20:9"),
        FromSize(720, 1640, "720×1640 · 20.5:9"),
        FromSize(1080, 2340, "1080×2340 · 19.5:9"),
        FromSize(1080, 2400, "1080×2400 · 20:9"),
        FromSize(2436, 1080, "Планшет 2436×1080"),
        FromSize(2456, 1600, "Huawei 2456×1600"),
    ];

    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Width { get; set; }
    public int Height { get; set; }
    public string AspectRatio { get; set; } = string.Empty;

    [JsonIgnore]
    public bool IsKnown => Width > 0 && Height > 0;

    [JsonIgnore]
    public string DisplayName => IsKnown ? $"{Width}×{Height}" : "Без профиля";

    public static ResolutionProfile Empty() => new();

    public static ResolutionProfile FromSize(int width, int height, string name = "")
    {
        // A non-positive dimension yields an empty profile, so FromSize(0, 1080) has a blank Key
        // and Name.
        if (width <= 0 || height <= 0)
            return Empty();
        return new ResolutionProfile
        {
            Width = width,
            Height = height,
            Key = $"{width}x{height}",
            Name = string.IsNullOrWhiteSpace(name) ? $"{width}×{height}" : name.Trim(),
            AspectRatio = Aspect(width, height),
        };
    }

    public static ResolutionProfile Normalize(ResolutionProfile? profile, int fallbackWidth = 0, int fallbackHeight = 0)
    {
        if (profile == null)
            return FromSize(fallbackWidth, fallbackHeight);
        // Each dimension falls back on its own; a profile of 0×2400 with fallbackWidth 1080
        // becomes 1080×2400.
        var width = profile.Width > 0 ? profile.Width : fallbackWidth;
        var height = profile.Height > 0 ? profile.Height : fallbackHeight;
        if (width <= 0 || height <= 0)
            return Empty();
        var preset = Presets.FirstOrDefault(item => item.Width == width && item.Height == height);
        // A size matching a preset and a blank name return a copy of the preset, including its Key
        // and AspectRatio. Otherwise the profile passed in is changed in place and returned, and
        // its non-blank Key, Name and AspectRatio are kept trimmed, even if they do not match the
        // size.
        if (preset != null && string.IsNullOrWhiteSpace(profile.Name))
            return Clone(preset);
        profile.Width = width;
        profile.Height = height;
        profile.Key = string.IsNullOrWhiteSpace(profile.Key) ? $"{width}x{height}" : profile.Key.Trim();
        profile.Name = string.IsNullOrWhiteSpace(profile.Name) ? $"{width}×{height}" : profile.Name.Trim();
        profile.AspectRatio = string.IsNullOrWhiteSpace(profile.AspectRatio) ? Aspect(width, height) : profile.AspectRatio.Trim();
        return profile;
    }

    public static ResolutionProfile Clone(ResolutionProfile? profile)
        => profile == null
            ? Empty()
            : new ResolutionProfile
            {
                Key = profile.Key,
                Name = profile.Name,
                Width = profile.Width,
                Height = profile.Height,
                AspectRatio = profile.AspectRatio,
            };

    public bool SameSize(ResolutionProfile? other)
        => other != null && Width > 0 && Height > 0 && Width == other.Width && Height == other.Height;

    private static string Aspect(int width, int height)
    {
        // Both sides are divided by their greatest common divisor, so 1080×2400 gives 9:20. A
        // divisor of zero happens only for 0×0 and yields an empty string.
        var divisor = Gcd(Math.Abs(width), Math.Abs(height));
        return divisor <= 0 ? string.Empty : $"{width / divisor}:{height / divisor}";
    }

    private static int Gcd(int a, int b)
    {
        // Euclid's algorithm: for 2400 and 1080, the remainders run 240, 120, 0, so the result is
        // 120.
        while (b != 0)
        {
            var value = b;
            b = a % b;
            a = value;
        }
        return a;
    }
}
