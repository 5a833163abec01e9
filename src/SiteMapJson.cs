/*
 * Converts a SiteMap to and from JSON with the scenario's shared options; after reading, it fills
 * in missing page, transition and button lists and normalizes each page's resolution profile.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvoVio.Core
{
    /// <summary>
    /// Сериализация карты сайта по тем же опциям, что и сценарий.
    /// </summary>
    public static class SiteMapJson
    {
        public static string Serialize(SiteMap map)
        {
            return JsonSerializer.Serialize(map, ScenarioJson.Options);
        }

        public static SiteMap Deserialize(string json)
        {
            // A JSON literal null deserializes to null, so it becomes an empty map and callers
            // never receive null.
            var map = JsonSerializer.Deserialize<SiteMap>(json, ScenarioJson.Options) ?? new SiteMap();
            map.Pages ??= new List<SitePage>();
            foreach (var page in map.Pages)
            {
                page.ResolutionProfile = ResolutionProfile.Normalize(page.ResolutionProfile);
                page.Transitions ??= new List<SiteTransition>();
                page.Buttons ??= new List<SiteButton>();
            }
            return map;
        }
    }
}
