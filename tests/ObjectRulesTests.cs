/*
 * Checks the rules for catalog objects: how object JSON is normalized and judged usable, how a
 * copy is picked for a resolution profile, how stamped copies get profile keys by size, and how
 * the frame search filters hits. Search tests build 200x100 RGB frames through the SearchFrames
 * helper and call the static ObjectSearch methods directly. Each test makes its own inputs, so no
 * state is shared between them.
 */
using EvvoVio.Core;

namespace EvvoVio.Core.Tests;

/// <summary>Правила визуальных объектов, их профилей и поиска на кадре.</summary>
public class ObjectRulesTests
{
    [Fact]
    public void ObjectNormalize_ResetsOldDefaultAndChecksUsability()
    {
        // An Image object loaded with tolerance 24 and hint -3 comes back with both at 0, and a
        // null contour becomes an empty list.
        var image = ObjectJson.Deserialize("""{ "Kind": "Image", "ColorTolerance": 24, "ColorHint": -3, "PatchWidth": 8, "PatchHeight": 8, "Contour": null }""");
        Assert.Equal((0, 0), (image.ColorTolerance, image.ColorHint));
        Assert.Empty(image.Contour);
        Assert.False(ObjectJson.IsUsable(image));
        // Setting a template file is enough to make this image object usable.
        image.TemplateFile = "coin.png";
        Assert.True(ObjectJson.IsUsable(image));

        // A Color object keeps tolerance 24 and gets its profile key trimmed, yet with only these
        // fields it is not usable.
        var colour = ObjectJson.Deserialize("""{ "Kind": "Color", "ColorTolerance": 24, "ProfileKey": " 720x1600 " }""");
        Assert.Equal(24, colour.ColorTolerance);
        Assert.Equal("720x1600", colour.ProfileKey);
        Assert.False(ObjectJson.IsUsable(colour));
    }

    [Fact]
    public void ObjectProfile_FallsBackToProfilelessCopyOnlyWhenNoCopyHasProfile()
    {
        var plain = new VisualObject { Name = "plain" };
        var keyed = new VisualObject { ProfileKey = "720x1600" };
        // The only copy is returned even when its missing profile does not match, and a null key
        // picks the profile-less copy over the keyed one.
        Assert.Same(plain, ObjectProfile.Pick([plain], "1080x2400"));
        Assert.Same(plain, ObjectProfile.Pick([keyed, plain], null));
        // PickByKey gives null here, because one copy has a profile, so the profile-less copy is
        // not used as a fallback.
        Assert.Null(ObjectProfile.PickByKey([keyed, plain], "1080x2400", item => item.ProfileKey));

        var entries = new[]
        {
            new ObjectLibraryEntry("a", "A", "", "◉", DateTime.MinValue, ProfileKey: "720x1600"),
            new ObjectLibraryEntry("b", "B", "", "◉", DateTime.MinValue, ProfileKey: "720×1600")
        };
        // No entry matches 2456x1600, so Head falls back to the first entry.
        Assert.Same(entries[0], ObjectProfile.Head(entries, "2456x1600"));
        // The keys "720x1600" and "720×1600" count as one profile, which the caption shows with
        // the × sign.
        Assert.Equal("2 копий, все 720×1600", ObjectProfile.ProfilesCaption(entries));
        // A blank family falls back to the second argument.
        Assert.Equal("a", ObjectProfile.FamilyOf(" ", "a"));
    }

    [Fact]
    public void ProfileRepair_PairAndTrioRules()
    {
        const string stamp = ObjectProfileRepair.StampKey;
        // For a pair, the wider 120x50 copy gets WideKey and the square 80x80 copy gets TabletKey.
        Assert.Equal([("a", ObjectProfileRepair.WideKey), ("b", ObjectProfileRepair.TabletKey)],
            ObjectProfileRepair.AssignKeys([new("a", 120, 50, stamp), new("b", 80, 80, stamp)]));
        // For a trio, the result is ordered s, w, t: the smallest 40x40 copy keeps the stamp, the
        // 150x40 copy becomes wide and the 90x90 copy becomes tablet.
        Assert.Equal([("s", stamp), ("w", ObjectProfileRepair.WideKey), ("t", ObjectProfileRepair.TabletKey)],
            ObjectProfileRepair.AssignKeys([new("t", 90, 90, stamp), new("s", 40, 40, stamp), new("w", 150, 40, stamp)]));
        // With four copies, the fourth entry, x at 20x20, keeps the stamp.
        Assert.Equal(("x", stamp), ObjectProfileRepair.AssignKeys(
            [new("s", 10, 10, stamp), new("a", 90, 90, stamp), new("b", 80, 80, stamp), new("x", 20, 20, stamp)])[3]);
        // Nothing is reassigned when any copy already has a real key or when only one copy exists.
        Assert.Empty(ObjectProfileRepair.AssignKeys([new("a", 1, 1, stamp), new("b", 9, 9, "1080x2400")]));
        Assert.Empty(ObjectProfileRepair.AssignKeys([new("a", 1, 1, stamp)]));
    }

    [Fact]
    public void Search_DropsExcludedHitsAndKeepsToClip()
    {
        var (frame, sample) = SearchFrames.SquareScene();
        var overSquare = new SiteRect { X = SearchFrames.SquareX, Y = SearchFrames.SquareY, W = 30, H = 30 };
        // An exclude rectangle placed over the square removes its only hit.
        Assert.Empty(ObjectSearch.FindHits(frame, 200, 100, [sample], excludes: [overSquare]));
        // The square is not inside the 50x50 clip at the origin, but it does lie inside the clip
        // spanning X 70–130 and Y 20–80.
        Assert.Empty(ObjectSearch.FindHits(frame, 200, 100, [sample], clip: new SiteRect { X = 0, Y = 0, W = 50, H = 50 }));
        Assert.Single(ObjectSearch.FindHits(frame, 200, 100, [sample], clip: new SiteRect { X = 70, Y = 20, W = 60, H = 60 }));
    }

    [Fact]
    public void Search_WithEmptyFrameFindsOnlyWhatChanged()
    {
        // A dark background: an empty frame makes the search skip pale pixels.
        var (frame, sample) = SearchFrames.SquareScene(background: 60);
        // An empty frame equal to the frame means nothing changed, so no hits are found.
        Assert.Empty(ObjectSearch.FindHits(frame, 200, 100, [sample], emptyRgb: frame));
        // A uniform 60-grey empty frame matches the background, so only the square differs and it
        // is found once.
        Assert.Single(ObjectSearch.FindHits(frame, 200, 100, [sample], emptyRgb: SearchFrames.Frame(200, 100, 60, 60, 60)));
        // A 128-grey empty frame differs from the 60 background everywhere, and the search still
        // finds nothing.
        Assert.Empty(ObjectSearch.FindHits(frame, 200, 100, [sample], emptyRgb: SearchFrames.Frame(200, 100, 128, 128, 128)));
    }

    [Fact]
    public void Search_ColourSampleMergesOneSpotAndHintFiltersTemplate()
    {
        // The frame is 40-grey with a 3x3 patch of colour 200,30,30 at (20,30).
        var frame = SearchFrames.Frame(200, 100, 40, 40, 40);
        SearchFrames.Fill(frame, 200, 20, 30, 3, 3, 200, 30, 30);
        var red = new ObjectSearchSample("red", 3, 3, [], 0, 0, true, 200, 30, 30, 10, [], 0, 0);
        // Several matching pixels merge into one hit whose X falls within the patch's columns 20
        // to 22.
        var hit = Assert.Single(ObjectSearch.FindHits(frame, 200, 100, [red]));
        Assert.InRange(hit.X, 20, 22);

        var (scene, sample) = SearchFrames.SquareScene();
        // A colour hint of 10 keeps the template hit, but moving the hint colour to 20,220 in red
        // and green rejects it.
        Assert.Single(ObjectSearch.FindHits(scene, 200, 100, [sample with { ColorHint = 10 }]));
        Assert.Empty(ObjectSearch.FindHits(scene, 200, 100, [sample with { ColorHint = 10, ColorR = 20, ColorG = 220 }]));
    }

    [Fact]
    public void ColorHint_GreyAndColouredTargets()
    {
        // A near-grey target passes against 95,105,112 with tolerance 10, but a blue difference of
        // 11 (110 against 121) fails.
        Assert.True(ColorHintMatch.Passes(100, 100, 110, 95, 105, 112, 10));
        Assert.False(ColorHintMatch.Passes(100, 100, 110, 100, 100, 121, 10));
        // A red target fails against grey 190 and against green even at tolerance 80, yet passes a
        // similar red with green and blue swapped at 15.
        Assert.False(ColorHintMatch.Passes(200, 30, 30, 190, 190, 190, 80));
        Assert.True(ColorHintMatch.Passes(200, 30, 40, 200, 40, 30, 15));
        Assert.False(ColorHintMatch.Passes(200, 30, 30, 30, 200, 30, 80));
        // With tolerance 0, black is asserted to pass against white.
        Assert.True(ColorHintMatch.Passes(0, 0, 0, 255, 255, 255, 0));
    }

    [Fact]
    public void SearchRules_ClipToleranceGridsAndOverlap()
    {
        // A work rectangle covering almost all of the 200x100 frame gives no clip (null).
        var evt = new SiteEvent { WorkRect = new SiteRect { X = 4, Y = 4, W = 190, H = 95 } };
        Assert.Null(ObjectSearch.AccessClip(evt, 200, 100));
        // A 100x50 rectangle is returned as the clip itself, and narrowing it to width 20 gives
        // null again.
        evt.WorkRect = new SiteRect { X = 40, Y = 4, W = 100, H = 50 };
        Assert.Same(evt.WorkRect, ObjectSearch.AccessClip(evt, 200, 100));
        evt.WorkRect.W = 20;
        Assert.Null(ObjectSearch.AccessClip(evt, 200, 100));

        // With an event tolerance of 30, a colour sample with tolerance 0 resolves to 24 and an
        // image sample resolves to 30; with the event at 0, a sample's own 50 is used.
        evt.SearchTolerance = 30;
        Assert.Equal(24, ObjectSearch.ResolveTolerance(evt, new EventSample { Kind = EventSampleKind.Color, ColorTolerance = 0 }));
        Assert.Equal(30, ObjectSearch.ResolveTolerance(evt, new EventSample { Kind = EventSampleKind.Image, ColorTolerance = 0 }));
        evt.SearchTolerance = 0;
        Assert.Equal(50, ObjectSearch.ResolveTolerance(evt, new EventSample { ColorTolerance = 50 }));

        // Sample outcomes of the template grid: 192x64 gives 96x24, 100x20 gives 48x10, 20x60
        // gives 16x48 and 20x20 gives 24x24.
        Assert.Equal((96, 24), ObjectSearch.TemplateGrid(192, 64));
        Assert.Equal((48, 10), ObjectSearch.TemplateGrid(100, 20));
        Assert.Equal((16, 48), ObjectSearch.TemplateGrid(20, 60));
        Assert.Equal((24, 24), ObjectSearch.TemplateGrid(20, 20));
        // Presence grid outcomes: 160x90 gives 48x18 and 40x40 gives 48x48.
        Assert.Equal((48, 18), ObjectSearch.PresenceGrid(160, 90));
        Assert.Equal((48, 48), ObjectSearch.PresenceGrid(40, 40));
        // Of the two excludes, the 8x8 one is kept and the 7x80 one is dropped.
        Assert.Single(ObjectSearch.ExcludeRects(new SiteEvent { ExcludeRects = [new() { W = 8, H = 8 }, new() { W = 7, H = 80 }] }));

        // A 1200x600 frame limited to 560 keeps its 2:1 ratio at 560x280, while a 100x50 frame
        // under the limit is not resized.
        var (_, w, h) = ObjectSearch.Downsample(new byte[1200 * 600 * 3], 1200, 600, 560);
        Assert.Equal((560, 280), (w, h));
        (_, w, h) = ObjectSearch.Downsample(new byte[100 * 50 * 3], 100, 50, 560);
        Assert.Equal((100, 50), (w, h));

        var a = new ObjectHit("s", "s", 100, 100, 0, 40, 40);
        // With DeadW 0, shifting X by 19 still overlaps and shifting it by 20 does not.
        Assert.True(ObjectSearch.HitsOverlap(a, a with { X = 119, DeadW = 0 }));
        Assert.False(ObjectSearch.HitsOverlap(a, a with { X = 120, DeadW = 0 }));

        // An image sample with a 20x20 rectangle and nothing else is not usable, while a 1x1
        // colour sample is.
        Assert.False(ObjectSearch.HasUsableSample(new EventSample { Rect = new SiteRect { W = 20, H = 20 } }));
        Assert.True(ObjectSearch.HasUsableSample(new EventSample { Kind = EventSampleKind.Color, Rect = new SiteRect { W = 1, H = 1 } }));
    }
}
