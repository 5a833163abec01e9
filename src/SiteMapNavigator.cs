using System.Collections.Generic;
using System.Linq;

namespace EvvoVio.Core
{
    /// <summary>
    /// Навигация по карте сайта: кратчайший путь по переходам.
    /// </summary>
    public static class SiteMapNavigator
    {
        /// <summary>
        /// Кратчайший путь по переходам от <paramref name="fromPageId"/> к
        /// <paramref name="toPageId"/> (BFS). Каждый элемент — выполняемый ход,
        /// выбранный из группы переходов страницы к одной цели (см. <see cref="Outgoing"/>).
        /// <para>Пустой <paramref name="fromPageId"/> или <paramref name="toPageId"/>,
        /// страница, которой нет в карте, скрытая цель или отсутствие маршрута →
        /// null. Совпадающие id → пустой список. Скрытые страницы в маршрут не
        /// входят.</para>
        /// </summary>
        public static List<SiteTransition> FindPath(SiteMap map, string fromPageId, string toPageId)
        {
            // Blank ids are rejected before the equality check, so two blank ids give null rather
            // than an empty route.
            if (string.IsNullOrWhiteSpace(fromPageId) || string.IsNullOrWhiteSpace(toPageId))
            {
                return null;
            }
            if (fromPageId == toPageId)
            {
                return new List<SiteTransition>();
            }
            // ToDictionary throws on duplicate page ids, so a map with repeated ids cannot be
            // routed.
            var pages = map.Pages.ToDictionary(page => page.Id);
            if (!pages.ContainsKey(fromPageId) || !pages.ContainsKey(toPageId))
            {
                return null;
            }
            // скрытая цель — не часть маршрута
            if (map.IsHidden(toPageId))
            {
                return null;
            }
            var queue = new Queue<string>();
            // Each reached page stores the page it came from and the hop used, which is enough to
            // walk the route back.
            var previous = new Dictionary<string, (string pageId, SiteTransition hop)>();
            var visited = new HashSet<string> { fromPageId };
            queue.Enqueue(fromPageId);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (pages.TryGetValue(current, out var page))
                {
                    foreach (var hop in Outgoing(page))
                    {
                        // скрытая страница в маршрут не входит
                        if (map.IsHidden(hop.TargetPageId) || !visited.Add(hop.TargetPageId))
                        {
                            continue;
                        }
                        previous[hop.TargetPageId] = (current, hop);
                        // Checking the target on discovery rather than on dequeue saves a full
                        // level of expansion.
                        if (hop.TargetPageId == toPageId)
                        {
                            return Reconstruct(previous, fromPageId, toPageId);
                        }
                        queue.Enqueue(hop.TargetPageId);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Название страницы карты по Id; пусто для пустого id, для страницы,
        /// которой нет в карте, — сам id.
        /// </summary>
        public static string PageName(SiteMap map, string pageId)
        {
            if (string.IsNullOrWhiteSpace(pageId))
            {
                return "";
            }
            // An id missing from the map is shown as itself, so a dangling reference is still
            // readable.
            return map.Pages.FirstOrDefault(page => page.Id == pageId)?.Name ?? pageId;
        }

        /// <summary>true — на карте задана точка выхода.</summary>
        public static bool HasExit(SiteMap map)
        {
            return map.ExitPoint?.IsSet ?? false;
        }

        /// <summary>
        /// Тап точки выхода карты или null, если она не задана.
        /// </summary>
        public static (int x, int y)? ExitTap(SiteMap map)
        {
            return HasExit(map) ? map.ExitPoint.Tap : null;
        }

        /// <summary>
        /// Кнопка карты по Id страницы и Id кнопки; null — если не нашлись.
        /// </summary>
        public static SiteButton FindButton(SiteMap map, string pageId, string buttonId)
        {
            if (string.IsNullOrWhiteSpace(pageId) || string.IsNullOrWhiteSpace(buttonId))
            {
                return null;
            }
            var page = map.Pages.FirstOrDefault(p => p.Id == pageId);
            return page?.Buttons.FirstOrDefault(b => b.Id == buttonId);
        }

        /// <summary>Имя кнопки карты; если кнопка не найдена — сам Id.</summary>
        public static string ButtonName(SiteMap map, string pageId, string buttonId)
        {
            // Falls back to the id, and to an empty string when the id is null too, so callers
            // always get text.
            return FindButton(map, pageId, buttonId)?.Name ?? buttonId ?? string.Empty;
        }

        /// <summary>
        /// Исходящие ходы страницы: один на каждую страницу-цель. В группе
        /// переходов к одной цели берётся последний переход с заданным тапом,
        /// иначе — последний переход группы.
        /// </summary>
        public static IEnumerable<SiteTransition> Outgoing(SitePage page)
        {
            // Ordinal grouping keeps ids that differ only by case as separate targets.
            return (page.Transitions ?? new List<SiteTransition>())
                .Where(hop => !string.IsNullOrWhiteSpace(hop.TargetPageId))
                .GroupBy(hop => hop.TargetPageId, System.StringComparer.Ordinal)
                .Select(PickHop);
        }

        private static SiteTransition PickHop(IEnumerable<SiteTransition> hops)
        {
            var ordered = hops.ToList();
            // Groups from GroupBy are never empty, so the last-element fallback cannot index out
            // of range.
            return ordered.LastOrDefault(hop => hop.HasTap) ?? ordered[ordered.Count - 1];
        }

        private static List<SiteTransition> Reconstruct(
            Dictionary<string, (string pageId, SiteTransition hop)> previous,
            string fromId,
            string toId)
        {
            var path = new List<SiteTransition>();
            var node = toId;
            // Terminates because every page in previous was reached from fromId; walking back
            // always ends at it.
            while (node != fromId)
            {
                var step = previous[node];
                path.Add(step.hop);
                node = step.pageId;
            }
            // Hops are collected target-first, so reversing gives the order in which they are
            // tapped.
            path.Reverse();
            return path;
        }
    }
}
