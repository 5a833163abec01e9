/*
 * Checks site-map route finding and hop selection, and how a map is split into a graph and a skin
 * and merged back. SiteMaps.Chain gives a map in which the shortest route from home to shop has
 * two hops through bag. The tests add pages and hidden ids to that map and assert the routes that
 * result.
 */
using EvvoVio.Core;

namespace EvvoVio.Core.Tests;

/// <summary>Правила маршрутов карты сайта и её разбиения на граф и скин.</summary>
public class SiteMapRulesTests
{
    [Fact]
    public void FindPath_AvoidsHiddenPages()
    {
        var map = SiteMaps.Chain();
        // Adds a three-hop detour from home to shop through alt and far.
        map.Pages[0].Transitions.Add(new SiteTransition { Id = "home→alt", TargetPageId = "alt" });
        map.Pages.Add(SiteMaps.Page("alt", "far"));
        map.Pages.Add(SiteMaps.Page("far", "shop"));

        // While bag is visible, the shorter two-hop route is chosen.
        Assert.Equal(2, SiteMapNavigator.FindPath(map, "home", "shop").Count);
        map.HiddenPageIds = ["bag"];
        // Hiding bag forces the three-hop detour.
        Assert.Equal(["home→alt", "alt→far", "far→shop"], SiteMapNavigator.FindPath(map, "home", "shop").Select(hop => hop.Id));
        // A hidden target has no route.
        Assert.Null(SiteMapNavigator.FindPath(map, "home", "bag"));
        // The same start and target give an empty route, while unknown, backward-unreachable or
        // blank ids give null.
        Assert.Empty(SiteMapNavigator.FindPath(map, "shop", "shop"));
        Assert.Null(SiteMapNavigator.FindPath(map, "home", "nowhere"));
        Assert.Null(SiteMapNavigator.FindPath(map, "shop", "home"));
        Assert.Null(SiteMapNavigator.FindPath(map, " ", " "));
    }

    [Fact]
    public void Outgoing_TakesLastHopWithTapAmongHopsToOneTarget()
    {
        var page = new SitePage
        {
            Transitions =
            [
                new() { Id = "tapped", TargetPageId = "bag", TapX = 3, TapY = 4 },
                new() { Id = "bare", TargetPageId = "bag" },
                new() { Id = "first", TargetPageId = "shop" },
                new() { Id = "second", TargetPageId = "shop" },
                new() { Id = "blank", TargetPageId = "" }
            ]
        };
        // For each target, the last hop that has a tap wins, and if none has a tap, the last hop
        // wins; so "tapped" beats the later "bare", "second" beats "first" and a blank target is
        // dropped.
        Assert.Equal(["tapped", "second"], SiteMapNavigator.Outgoing(page).Select(hop => hop.Id));
        // The tap is the rectangle centre: 4+8/2=8 and 5+8/2=9.
        Assert.Equal((8, 9), new SiteTransition { Rect = new SiteRect { X = 4, Y = 5, W = 8, H = 8 } }.Tap);
    }

    [Fact]
    public void Merge_GivesPageWithoutSkinEmptyGeometry()
    {
        var graph = new SiteGraph
        {
            Pages = [new SiteGraphPage { Id = "p", Name = "P", Transitions = [new SiteGraphHop { Id = "h", TargetPageId = "q" }] }]
        };
        var skin = new SiteSkin { HiddenPageIds = ["q"], Pages = [new SiteSkinPage { Id = "other", ScreenshotFile = "o.png" }] };
        // The skin holds no entry for page p, so p keeps only its graph data.
        var map = SiteStructurePack.Merge(graph, skin, ResolutionProfile.FromSize(720, 1600), skinIsDevice: false);

        var page = map.Pages.Single();
        // Page p gets no screenshot, a zero work rectangle and a hop without a tap.
        Assert.Equal(("", 0, 0), (page.ScreenshotFile, page.WorkRect.W, page.Transitions[0].TapX));
        Assert.False(page.Transitions[0].HasTap);
        Assert.True(map.IsHidden("q"));
        Assert.Equal(("720x1600", false), (map.SkinKey, map.SkinIsDevice));
    }

    [Fact]
    public void Skin_TakesFirstKnownPageProfileForLegacyMaps()
    {
        var map = SiteMaps.Chain();
        // The hidden ids include a duplicate and a blank.
        map.HiddenPageIds = ["bag", "bag", " "];
        map.Pages[1].ResolutionProfile = ResolutionProfile.FromSize(1080, 2400);

        // With an empty profile, the skin key is "unknown", and the hidden ids lose their
        // duplicate and blank.
        var unknown = SiteStructurePack.ToSkin(map, ResolutionProfile.Empty());
        Assert.Equal("unknown", unknown.ProfileKey);
        Assert.Equal(["bag"], unknown.HiddenPageIds);
        // A legacy map with an empty profile takes the first page that has a known profile, here
        // page 1 at 1080x2400.
        var legacy = SiteStructurePack.FromLegacyMap(map, ResolutionProfile.Empty());
        Assert.Equal(("1080x2400", 1080), (legacy.ProfileKey, legacy.Width));
        // A known profile passed in is used instead of the page's profile.
        Assert.Equal("720x1600", SiteStructurePack.FromLegacyMap(map, ResolutionProfile.FromSize(720, 1600)).ProfileKey);
    }
}
