/*
 * Splits a SiteMap into two separately stored parts and joins them back. A SiteGraph holds what
 * does not depend on screen resolution: page ids, names, map positions, transition targets and
 * button names. A SiteSkin holds what does, for one resolution profile: screenshots, work rects,
 * anchors, hit rects, tap points, the exit point and hidden pages. ToGraph and ToSkin cut a map
 * apart, and the Serialize/Deserialize pairs move each part through JSON with the scenario
 * options. Merge rebuilds a map by pairing skin entries with graph entries by Id, so Id is the
 * only link between the two parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace EvvoVio.Core
{
    /// <summary>
    /// Граф карты: структура страниц, переходов и кнопок без координат
    /// конкретного разрешения.
    /// </summary>
    public sealed class SiteGraph
    {
        /// <summary>
        /// Empty-string defaults keep these fields non-null on a new graph or when the JSON omits
        /// them.
        /// </summary>
        public string HomePageId { get; set; } = string.Empty;
        public string StaffPageId { get; set; } = string.Empty;
        public List<SiteGraphPage> Pages { get; set; } = new List<SiteGraphPage>();
    }

    /// <summary>
    /// Merge finds the SiteSkinPage for this page by an ordinal comparison of Id.
    /// </summary>
    public sealed class SiteGraphPage
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public double MapX { get; set; }
        public double MapY { get; set; }
        public List<SiteGraphHop> Transitions { get; set; } = new List<SiteGraphHop>();
        public List<SiteGraphButton> Buttons { get; set; } = new List<SiteGraphButton>();
    }

    /// <summary>
    /// Its Id must match a SiteSkinHop Id on the same page's skin for Merge to restore the rect and
    /// tap point; otherwise they come back as defaults.
    /// </summary>
    public sealed class SiteGraphHop
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string TargetPageId { get; set; } = string.Empty;
    }

    public sealed class SiteGraphButton
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// ToSkin copies ProfileKey, Width, Height and ProfileName from the normalized profile, and
    /// FromLegacyMap may overwrite them from a page.
    /// </summary>
    public sealed class SiteSkin
    {
        public string ProfileKey { get; set; } = string.Empty;
        public int Width { get; set; }
        public int Height { get; set; }
        public string ProfileName { get; set; } = string.Empty;
        public SiteExitPoint ExitPoint { get; set; } = new SiteExitPoint();
        public List<string> HiddenPageIds { get; set; } = new List<string>();
        public List<SiteSkinPage> Pages { get; set; } = new List<SiteSkinPage>();
    }

    public sealed class SiteSkinPage
    {
        public string Id { get; set; } = string.Empty;
        public string ScreenshotFile { get; set; } = string.Empty;
        public SiteRect WorkRect { get; set; } = new SiteRect();
        public SiteAnchor Anchor { get; set; } = new SiteAnchor();
        public List<SiteSkinHop> Transitions { get; set; } = new List<SiteSkinHop>();
        public List<SiteSkinButton> Buttons { get; set; } = new List<SiteSkinButton>();
    }

    public sealed class SiteSkinHop
    {
        public string Id { get; set; } = string.Empty;
        public SiteRect Rect { get; set; } = new SiteRect();
        public int TapX { get; set; }
        public int TapY { get; set; }
    }

    /// <summary>
    /// Same shape as SiteSkinHop, but MergePage looks buttons up in their own dictionary, so a
    /// button and a transition on one page may share an Id.
    /// </summary>
    public sealed class SiteSkinButton
    {
        public string Id { get; set; } = string.Empty;
        public SiteRect Rect { get; set; } = new SiteRect();
        public int TapX { get; set; }
        public int TapY { get; set; }
    }

    public static class SiteStructurePack
    {
        public static string SerializeGraph(SiteGraph graph) =>
            JsonSerializer.Serialize(graph, ScenarioJson.Options);

        /// <summary>
        /// Besides mapping a JSON null to an empty graph, the loop replaces lists that the JSON set
        /// to null, so callers can iterate pages, transitions and buttons without null checks.
        /// </summary>
        public static SiteGraph DeserializeGraph(string json)
        {
            var graph = JsonSerializer.Deserialize<SiteGraph>(json, ScenarioJson.Options) ??
                        new SiteGraph();
            graph.Pages ??= new List<SiteGraphPage>();
            foreach (var page in graph.Pages)
            {
                page.Transitions ??= new List<SiteGraphHop>();
                page.Buttons ??= new List<SiteGraphButton>();
            }
            return graph;
        }

        public static string SerializeSkin(SiteSkin skin) =>
            JsonSerializer.Serialize(skin, ScenarioJson.Options);

        public static SiteSkin DeserializeSkin(string json)
        {
            // A JSON null yields an empty skin; below, missing collections, the exit point, work
            // rects and anchors are replaced with fresh defaults.
            var skin = JsonSerializer.Deserialize<SiteSkin>(json, ScenarioJson.Options) ??
                       new SiteSkin();
            skin.Pages ??= new List<SiteSkinPage>();
            skin.HiddenPageIds ??= new List<string>();
            skin.ExitPoint ??= new SiteExitPoint();
            foreach (var page in skin.Pages)
            {
                page.WorkRect ??= new SiteRect();
                page.Anchor ??= new SiteAnchor();
                page.Transitions ??= new List<SiteSkinHop>();
                page.Buttons ??= new List<SiteSkinButton>();
            }
            return skin;
        }

        /// <summary>
        /// Copies only ids, names, map positions and transition targets; geometry goes to ToSkin. A
        /// null map.Pages is replaced with an empty list, so the input map is changed in that case.
        /// </summary>
        public static SiteGraph ToGraph(SiteMap map)
        {
            map.Pages ??= new List<SitePage>();
            return new SiteGraph
            {
                HomePageId = map.HomePageId ?? string.Empty,
                StaffPageId = map.StaffPageId ?? string.Empty,
                Pages = map.Pages.Select(page => new SiteGraphPage
                {
                    Id = page.Id,
                    Name = page.Name,
                    MapX = page.MapX,
                    MapY = page.MapY,
                    Transitions = (page.Transitions ?? new List<SiteTransition>()).Select(hop =>
                        new SiteGraphHop
                        {
                            Id = hop.Id,
                            Name = hop.Name,
                            TargetPageId = hop.TargetPageId
                        }).ToList(),
                    Buttons = (page.Buttons ?? new List<SiteButton>()).Select(button =>
                        new SiteGraphButton
                        {
                            Id = button.Id,
                            Name = button.Name
                        }).ToList()
                }).ToList()
            };
        }

        public static SiteSkin ToSkin(SiteMap map, ResolutionProfile profile)
        {
            // Normalizing first means Key, Width, Height and Name are read from the normalized
            // result; like ToGraph, the next lines write empty lists into the input map when they
            // are null.
            profile = ResolutionProfile.Normalize(profile);
            map.Pages ??= new List<SitePage>();
            map.HiddenPageIds ??= new List<string>();
            // A blank profile key is stored as "unknown"; hidden ids lose blanks and ordinal
            // duplicates, e.g. "a", "", "a", "b" keeps just "a" and "b".
            return new SiteSkin
            {
                ProfileKey = string.IsNullOrWhiteSpace(profile.Key)
                    ? "unknown"
                    : profile.Key,
                Width = profile.Width,
                Height = profile.Height,
                ProfileName = profile.Name,
                ExitPoint = map.ExitPoint ?? new SiteExitPoint(),
                HiddenPageIds = map.HiddenPageIds
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.Ordinal)
                    .ToList(),
                Pages = map.Pages.Select(page => new SiteSkinPage
                {
                    Id = page.Id,
                    ScreenshotFile = page.ScreenshotFile ?? string.Empty,
                    WorkRect = page.WorkRect ?? new SiteRect(),
                    Anchor = page.Anchor ?? new SiteAnchor(),
                    Transitions = (page.Transitions ?? new List<SiteTransition>()).Select(hop =>
                        new SiteSkinHop
                        {
                            Id = hop.Id,
                            Rect = hop.Rect ?? new SiteRect(),
                            TapX = hop.TapX,
                            TapY = hop.TapY
                        }).ToList(),
                    Buttons = (page.Buttons ?? new List<SiteButton>()).Select(button =>
                        new SiteSkinButton
                        {
                            Id = button.Id,
                            Rect = button.Rect ?? new SiteRect(),
                            TapX = button.TapX,
                            TapY = button.TapY
                        }).ToList()
                }).ToList()
            };
        }

        /// <summary>
        /// На старых одно-разрешенных картах число разрешения могло сохраниться,
        /// а строковый ключ появился позже. Для известного разрешения восстановить
        /// каноническую идентичность скина безопасно; неизвестное не угадывается.
        /// </summary>
        public static SiteSkin FromLegacyMap(SiteMap map, ResolutionProfile profile)
        {
            // ToSkin has already normalized the profile. If the width or height is still zero or
            // less, the first page whose own profile reports IsKnown supplies the key, width,
            // height and name. If no page qualifies, ToSkin's values stay, including "unknown" for
            // a blank key.
            var skin = ToSkin(map, profile);
            if (skin.Width <= 0 || skin.Height <= 0)
            {
                var page = map.Pages.FirstOrDefault(p => p.ResolutionProfile.IsKnown);
                if (page != null)
                {
                    skin.ProfileKey = page.ResolutionProfile.Key;
                    skin.Width = page.ResolutionProfile.Width;
                    skin.Height = page.ResolutionProfile.Height;
                    skin.ProfileName = page.ResolutionProfile.Name;
                }
            }
            return skin;
        }

        /// <summary>
        /// The graph decides which pages, transitions and buttons exist and their order; the skin
        /// only supplies geometry. Skin pages with no graph page are dropped, and graph pages with
        /// no skin page get an empty screenshot, default rect and anchor, and taps of zero. The
        /// skin may be null, but graph and viewing are dereferenced directly.
        /// </summary>
        public static SiteMap Merge(
            SiteGraph graph,
            SiteSkin skin,
            ResolutionProfile viewing,
            bool skinIsDevice)
        {
            graph.Pages ??= new List<SiteGraphPage>();
            // ToDictionary throws if two skin pages share an Id; ids compare ordinally, so ids
            // that differ only in case count as different pages.
            var skinPages = (skin?.Pages ?? new List<SiteSkinPage>()).ToDictionary(
                page => page.Id,
                StringComparer.Ordinal);
            // SkinKey and every page's profile come from viewing, not from the skin's ProfileKey.
            // HiddenPageIds is copied with ToList, so later edits to the map's list do not reach
            // the skin.
            var map = new SiteMap
            {
                HomePageId = graph.HomePageId ?? string.Empty,
                StaffPageId = graph.StaffPageId ?? string.Empty,
                ExitPoint = skin?.ExitPoint ?? new SiteExitPoint(),
                HiddenPageIds = skin?.HiddenPageIds?.ToList() ?? new List<string>(),
                SkinKey = viewing.Key,
                SkinIsDevice = skinIsDevice,
                Pages = graph.Pages.Select(page => MergePage(
                    page,
                    skinPages.GetValueOrDefault(page.Id),
                    viewing)).ToList()
            };
            return map;
        }

        private static SitePage MergePage(
            SiteGraphPage page,
            SiteSkinPage skin,
            ResolutionProfile viewing)
        {
            // Per-page geometry lookup; duplicate transition ids or duplicate button ids within
            // one skin page make ToDictionary throw.
            var hops = (skin?.Transitions ?? new List<SiteSkinHop>()).ToDictionary(
                item => item.Id,
                StringComparer.Ordinal);
            var buttons = (skin?.Buttons ?? new List<SiteSkinButton>()).ToDictionary(
                item => item.Id,
                StringComparer.Ordinal);
            return new SitePage
            {
                Id = page.Id,
                Name = page.Name,
                MapX = page.MapX,
                MapY = page.MapY,
                ScreenshotFile = skin?.ScreenshotFile ?? string.Empty,
                ResolutionProfile = ResolutionProfile.Clone(viewing),
                WorkRect = skin?.WorkRect ?? new SiteRect(),
                Anchor = skin?.Anchor ?? new SiteAnchor(),
                Transitions = (page.Transitions ?? new List<SiteGraphHop>()).Select(hop =>
                {
                    // When no skin hop has this Id, location stays null and the transition gets an
                    // empty rect and tap (0, 0); buttons below use the same fallback.
                    hops.TryGetValue(hop.Id, out var location);
                    return new SiteTransition
                    {
                        Id = hop.Id,
                        Name = hop.Name,
                        TargetPageId = hop.TargetPageId,
                        Rect = location?.Rect ?? new SiteRect(),
                        TapX = location?.TapX ?? 0,
                        TapY = location?.TapY ?? 0
                    };
                }).ToList(),
                Buttons = (page.Buttons ?? new List<SiteGraphButton>()).Select(button =>
                {
                    buttons.TryGetValue(button.Id, out var location);
                    return new SiteButton
                    {
                        Id = button.Id,
                        Name = button.Name,
                        Rect = location?.Rect ?? new SiteRect(),
                        TapX = location?.TapX ?? 0,
                        TapY = location?.TapY ?? 0
                    };
                }).ToList()
            };
        }
    }
}
