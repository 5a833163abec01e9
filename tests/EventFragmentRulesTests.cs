/*
 * Covers how events keep empty frames per screen profile, how event normalisation caps its lists,
 * and how fragments store one layout skin per profile. Legacy single-file fields are read in and
 * adopted under a profile key. The tests show that keys match regardless of case and surrounding
 * spaces, and that the top-level fields always mirror one chosen skin. The final test pins down
 * key parsing and what ApplyTo copies.
 */
using EvvoVio.Core;

namespace EvvoVio.Core.Tests;

/// <summary>Правила событий, пустых кадров и раскладок фрагментов.</summary>
public class EventFragmentRulesTests
{
    /// <summary>
    /// Shorthand for building a SiteRect in the setup data.
    /// </summary>
    private static SiteRect Rect(int x, int y, int w, int h) => new() { X = x, Y = y, W = w, H = h };

    /// <summary>
    /// The legacy EmptyFrameFile is adopted under the key built from ResolutionProfile, 720 by 1600
    /// giving "720x1600".
    /// </summary>
    [Fact]
    public void EmptyFrame_LegacyFileAdoptedUnderEventProfileKey()
    {
        var evt = EventJson.Deserialize("""{ "ResolutionProfile": { "Width": 720, "Height": 1600 }, "EmptyFrameFile": "old.png" }""");
        var skin = Assert.Single(evt.EmptyFrames);
        Assert.Equal(("720x1600", "old.png"), (skin.ProfileKey, skin.File));
        Assert.Equal(["old.png"], EmptyFrameLayout.AllFiles(evt));
    }

    [Fact]
    public void EmptyFrame_WithoutProfileKeepsLegacyFileUntilAdoptedBySize()
    {
        // The entry with a blank ProfileKey is dropped on load. With no profile, old.png stays as
        // a legacy file: HasAny sees it, but it is not yet tied to any key.
        var evt = EventJson.Deserialize("""{ "EmptyFrameFile": "old.png", "EmptyFrames": [ { "ProfileKey": " ", "File": "x.png" } ] }""");
        Assert.Empty(evt.EmptyFrames);
        Assert.True(EmptyFrameLayout.HasAny(evt));
        Assert.False(EmptyFrameLayout.Has(evt, "1080x2400"));

        // AdoptLegacyBySize trims the key before it files the legacy picture under it.
        EmptyFrameLayout.AdoptLegacyBySize(evt, " 1080x2400 ");
        Assert.Equal("old.png", EmptyFrameLayout.FileFor(evt, "1080x2400"));

        // The uppercase X still matches the adopted key, so Upsert replaces that entry instead of
        // adding one, and EmptyFrameFile mirrors the new file.
        EmptyFrameLayout.Upsert(evt, "1080X2400", "new.png");
        Assert.Single(evt.EmptyFrames);
        Assert.Equal("new.png", evt.EmptyFrameFile);
        // Remove returns the file it dropped and clears the mirror. Removing the same key again
        // returns null.
        Assert.Equal("new.png", EmptyFrameLayout.Remove(evt, "1080x2400"));
        Assert.Empty(evt.EmptyFrameFile);
        Assert.Null(EmptyFrameLayout.Remove(evt, "1080x2400"));
    }

    [Fact]
    public void EventNormalize_CapsSamplesExclusionsAndTolerance()
    {
        // The input is over every cap: 8 samples, 1 + 14 exclusion rects and a tolerance of 120.
        var evt = new SiteEvent
        {
            Samples = Enumerable.Range(0, 8).Select(i => new EventSample { Name = $"s{i}", Kind = EventSampleKind.Image, ColorTolerance = 0 }).ToList(),
            ExcludeRects = [Rect(0, 0, 7, 20), .. Enumerable.Range(0, 14).Select(i => Rect(i, 0, 8, 8))],
            SearchTolerance = 120,
            FragmentId = "main",
            Fragments = [new EventFragmentReference { Id = "side", Name = " Side " }]
        };
        // After Normalize, samples are cut to 6, rects to 12 (the first one at X 0 survives) and
        // SearchTolerance to 80. An Image sample's tolerance of 0 stays 0. FragmentId is put at
        // the front of Fragments and the fragment names are trimmed.
        EventJson.Normalize(evt);

        Assert.Equal(6, evt.Samples.Count);
        Assert.Equal(0, evt.Samples[0].ColorTolerance);
        Assert.Equal(12, evt.ExcludeRects.Count);
        Assert.Equal(0, evt.ExcludeRects[0].X);
        Assert.Equal(80, evt.SearchTolerance);
        Assert.Equal(["main", "side"], evt.Fragments.Select(f => f.Id));
        Assert.Equal("Side", evt.Fragments[1].Name);
    }

    [Fact]
    public void FragmentLayout_OldSingleLayoutMigratedAsNativeSkin()
    {
        // The old single layout sits beside two skins whose keys differ only in case and a
        // trailing space.
        var fragment = FragmentJson.Deserialize("""
            { "ResolutionProfile": { "Width": 720, "Height": 1600 }, "ScreenshotFile": "old.png",
              "WorkRect": { "X": 5, "Y": 5, "W": 100, "H": 90 }, "ExcludeRects": [ { "W": 10, "H": 10 } ],
              "Skins": [ { "ProfileKey": "1080x2400", "ScreenshotFile": "a.png" }, { "ProfileKey": "1080X2400 ", "ScreenshotFile": "b.png" } ] }
            """);

        // The two near-duplicate skins collapse into one entry that keeps the later spelling and
        // b.png. The old layout is added as a 720x1600 skin.
        Assert.Equal(["1080X2400", "720x1600"], FragmentLayout.Keys(fragment));
        Assert.Equal("b.png", FragmentLayout.Find(fragment, "1080x2400")!.ScreenshotFile);
        var native = FragmentLayout.Find(fragment, "720x1600")!;
        Assert.Equal(("old.png", 100, 1), (native.ScreenshotFile, native.WorkRect.W, native.ExcludeRects.Count));
        // UsesPng compares file names without regard to case.
        Assert.True(FragmentLayout.UsesPng(fragment, "B.PNG"));

        // A layout with a WorkRect but no screenshot is not turned into a skin.
        var empty = FragmentJson.Deserialize("""{ "ResolutionProfile": { "Width": 720, "Height": 1600 }, "WorkRect": { "W": 20, "H": 100 } }""");
        Assert.Empty(empty.Skins);
    }

    [Fact]
    public void FragmentLayout_RemovingNativeSkinTakesNextSkinsFields()
    {
        // The first skin added becomes the native one, so the top-level fields show small.png.
        var fragment = new Fragment();
        FragmentLayout.Upsert(fragment, "720x1600", new SiteEvent { ScreenshotFile = "small.png", WorkRect = Rect(1, 1, 50, 50) });
        FragmentLayout.Upsert(fragment, "1080x2400", new SiteEvent { ScreenshotFile = "big.png", WorkRect = Rect(2, 2, 80, 80) });
        Assert.Equal("small.png", fragment.ScreenshotFile);

        // Removing the native skin (key given in another case) copies the next skin's fields to
        // the top level. ResolutionProfile keeps its old key, 720x1600.
        Assert.True(FragmentLayout.Remove(fragment, "720X1600"));
        Assert.Equal(("big.png", 80), (fragment.ScreenshotFile, fragment.WorkRect.W));
        Assert.Equal("720x1600", fragment.ResolutionProfile.Key);
        // A key with no skin makes Remove return false.
        Assert.False(FragmentLayout.Remove(fragment, "2456x1600"));
        // AllPngs lists the top-level file and each skin's file, so big.png appears twice.
        Assert.Equal(["big.png", "big.png"], FragmentLayout.AllPngs(fragment));
    }

    [Fact]
    public void FragmentLayout_ParsesOnlyTwoPositiveParts()
    {
        // The key is trimmed and an uppercase X is accepted.
        Assert.True(FragmentLayout.TryParseKey(" 1920X1080 ", out var w, out var h));
        Assert.Equal((1920, 1080), (w, h));
        // A key with three parts, or a zero side, is rejected.
        Assert.False(FragmentLayout.TryParseKey("1920x1080x2", out _, out _));
        Assert.False(FragmentLayout.TryParseKey("0x1080", out _, out _));
        // Blank keys never count as the same key.
        Assert.False(FragmentLayout.SameKey(" ", " "));

        // ApplyTo finds the "tablet" skin despite the case difference. It copies the WorkRect but
        // leaves the probe's own 1x1 profile alone.
        var probe = new SiteEvent { ResolutionProfile = ResolutionProfile.FromSize(1, 1) };
        var fragment = new Fragment { Skins = [new FragmentLayoutSkin { ProfileKey = "tablet", WorkRect = Rect(0, 0, 30, 30) }] };
        FragmentLayout.ApplyTo(probe, fragment, "TABLET");
        Assert.Equal(("1x1", 30), (probe.ResolutionProfile.Key, probe.WorkRect.W));
    }
}
