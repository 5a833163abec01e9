/*
 * Applies FragmentLayout's skin operations to a step's object-search skins by wrapping the step's
 * list in a throwaway Fragment for each call. Methods that change skins write frag.Skins back to
 * the step afterwards. That way, whatever list the layout call leaves in the fragment ends up on
 * the step, including a new one created for a null field. Read-only methods leave the step
 * untouched.
 */
using System.Collections.Generic;

namespace EvvoVio.Core
{
    /// <summary>
    /// Операции над скинами действия «поиск объекта».
    /// </summary>
    public static class StepObjectSearch
    {
        /// <summary>
        /// Нормализует скины поиска объекта шага общей механикой фрагментов.
        /// </summary>
        public static void Normalize(ScenarioStep step)
        {
            // A null list is replaced first, so FragmentLayout.Normalize never receives a fragment
            // with null skins.
            step.ObjectSearchSkins ??= new List<FragmentLayoutSkin>();
            var frag = new Fragment { Skins = step.ObjectSearchSkins };
            FragmentLayout.Normalize(frag);
            step.ObjectSearchSkins = frag.Skins;
        }

        /// <summary>
        /// With null skins, the lookup runs on a temporary empty list and the step keeps its null.
        /// </summary>
        public static FragmentLayoutSkin Find(ScenarioStep step, string profileKey)
            => FragmentLayout.Find(new Fragment { Skins = step.ObjectSearchSkins ?? new() }, profileKey);

        /// <summary>Ключи разрешений скинов действия.</summary>
        public static IReadOnlyList<string> Keys(ScenarioStep step)
            => FragmentLayout.Keys(new Fragment { Skins = step.ObjectSearchSkins ?? new() });

        /// <summary>
        /// Убирает скин разрешения.
        /// </summary>
        public static bool Remove(ScenarioStep step, string deviceKey)
        {
            // A step with null skins ends up with an empty list after this call, even when nothing
            // is removed.
            var frag = new Fragment { Skins = step.ObjectSearchSkins ?? new() };
            var removed = FragmentLayout.Remove(frag, deviceKey);
            step.ObjectSearchSkins = frag.Skins;
            return removed;
        }

        /// <summary>Накладывает выбранный скин на пробное событие.</summary>
        public static void ApplyTo(SiteEvent probe, ScenarioStep step, string deviceKey)
            => FragmentLayout.ApplyTo(probe, new Fragment { Skins = step.ObjectSearchSkins ?? new() }, deviceKey);

        /// <summary>
        /// Добавляет или обновляет скин разрешения по данным события.
        /// </summary>
        public static void Upsert(ScenarioStep step, string deviceKey, SiteEvent source)
        {
            var frag = new Fragment { Skins = step.ObjectSearchSkins ?? new() };
            FragmentLayout.Upsert(frag, deviceKey, source);
            step.ObjectSearchSkins = frag.Skins;
        }

        /// <summary>PNG-файлы скинов действия.</summary>
        public static IEnumerable<string> Pngs(ScenarioStep step)
        {
            // Runs lazily: the list is read when enumeration starts, and skins with a blank
            // screenshot name are skipped.
            foreach (var skin in step.ObjectSearchSkins ?? new List<FragmentLayoutSkin>())
            {
                if (!string.IsNullOrWhiteSpace(skin.ScreenshotFile))
                {
                    yield return skin.ScreenshotFile;
                }
            }
        }
    }
}
