/*
 * Builds short advice strings that explain why a search, tap or step failed at run time and what
 * setting to change. FromScan and FromTapRejected return null when there is nothing to advise, so
 * callers must handle null. The other builders always return text. Screen keys are shown through
 * ObjectProfile.Label. Both near-miss cases get their proposed tolerance from SuggestTolerance.
 */
using System.Linq;

namespace EvvoVio.Core;

public static class RunAdvice
{
    public const string Mark = "⚠  ";

    public static string WithMark(string text)
    {
        // Null or blank text yields an empty string rather than a bare mark.
        if (string.IsNullOrWhiteSpace(text)) return "";
        return Mark + text.Trim();
    }

    public static string FromScan(
        string name,
        bool byColor,
        int raw,
        int kept,
        double bestDiff,
        double threshold,
        bool tooGeneric,
        bool tinyPatch)
    {
        // A blank name is replaced by a generic word, and a real name is trimmed and put in
        // guillemets.
        var n = string.IsNullOrWhiteSpace(name) ? "объект" : "«" + name.Trim() + "»";

        // Checks run in order and the first match wins, so a too-generic template outranks every
        // other outcome, including finding nothing.
        if (tooGeneric)
        {
            return tinyPatch
                ? $"Эталон {n} слишком мелкий — совпадает с фоном. Обведите весь значок целиком."
                : $"Эталон {n} слишком общий. Обведите плотнее или уменьшите допуск поиска на этом экране.";
        }

        // Hits were found but none were kept, and this case is reported as the dead zone having
        // filtered them all out.
        if (raw > 0 && kept == 0)
            return $"Нашла {n}, но все попадания в мёртвой зоне. Уменьшите мёртвую зону объекта на этом экране.";

        // This is a near miss: the best difference is under 250 and at most 10 above the
        // threshold. With threshold 20 and bestDiff 27.4, it suggests 29.
        if (kept == 0 && bestDiff < 250 && bestDiff > threshold && bestDiff <= threshold + 10)
        {
            var tol = SuggestTolerance(bestDiff);
            return byColor
                ? $"Почти нашла цвет {n}, допуск чуть мал. Допуск поиска этого экрана поставьте {tol}."
                : $"Почти нашла {n}, допуск чуть мал. Объект → Допуск поиска (этот экран) поставьте {tol}.";
        }

        if (raw == 0)
            return $"Не нашла {n} на этом экране. Снимите эталон для этого разрешения или проверьте раскладку зоны шага.";

        // Reached, for example, when hits were both found and kept, so there is no advice.
        return null;
    }

    public static string FromTapRejected(string name, double bestDiff, double tapLimit)
    {
        var n = string.IsNullOrWhiteSpace(name) ? "окно" : "«" + name.Trim() + "»";
        // A difference within the limit means the tap was allowed, so there is no advice.
        if (bestDiff <= tapLimit) return null;

        // A difference up to 10 over the limit gets a tolerance hint. With limit 15 and diff 18.2,
        // it suggests 20. Anything further over is treated as the wrong match.
        if (bestDiff <= tapLimit + 10)
        {
            var tol = SuggestTolerance(bestDiff);
            return $"Нашла {n}, но не жму — допуск слишком строгий, можно ткнуть не туда. Допуск этого экрана поставьте {tol}.";
        }

        return $"Нашла что-то похожее на {n}, но это, скорее всего, не оно. Переснимите эталон для этого экрана, обведите вплотную.";
    }

    public static string FromPresenceBackground(bool wallpaper, bool tightClip)
    {
        // The wallpaper case takes precedence over tightClip.
        if (wallpaper)
            return "Кнопка, скорее всего, уже пропала — цикл «Пока» останавливаю. Если она ещё на экране, сузьте раскладку шага.";
        if (tightClip)
            return "В узкой зоне много похожих кусков фона. Обведите эталон плотнее или чуть поднимите допуск только этого экрана.";
        return "Зона совпала с фоном, не с надписью. Сузьте раскладку шага этого экрана — не ищите по всему полю.";
    }

    public static string FromMissingScreen(string name, string wantKey, System.Collections.Generic.IEnumerable<string> haveKeys)
    {
        // Labels are de-duplicated case-insensitively, so keys with the same label appear once.
        // With no keys, the "Есть" tail is dropped.
        var have = string.Join(", ", haveKeys.Select(ObjectProfile.Label).Distinct(System.StringComparer.OrdinalIgnoreCase));
        var tail = have.Length == 0 ? "" : $" Есть {have}.";
        return $"Нет эталона {ObjectProfile.Label(wantKey)} для «{name}».{tail} Объекты → этот объект → «Снять для этого экрана».";
    }

    public static string FromMissingTap(string screenKey, string haveSlots)
    {
        // Blank slot text is replaced by a fixed "пока пусто".
        var have = string.IsNullOrWhiteSpace(haveSlots) ? "пока пусто" : haveSlots.Trim();
        return $"Нет точки касания для {ObjectProfile.Label(screenKey)}. Есть: {have}. Карточка шага → координаты профиля → этот экран → щуп.";
    }

    public static string FromMissingEmptyFrame(string wantKey, System.Collections.Generic.IEnumerable<string> haveKeys)
    {
        // Unlike FromMissingScreen, labels are not de-duplicated here.
        var have = string.Join(", ", haveKeys.Select(ObjectProfile.Label));
        var tail = have.Length == 0 ? "" : $" Есть {have}.";
        return $"Пустой эталон {ObjectProfile.Label(wantKey)} не снят.{tail} Снимите пустой кадр уже на этом экране.";
    }

    public static string FromMissingFragmentLayout(string fragmentName, string screenKey)
    {
        return $"У «{fragmentName}» нет раскладки {ObjectProfile.Label(screenKey)} — ищет по всему экрану и может промахнуться. Карточка фрагмента → раскладка этого экрана.";
    }

    public static int SuggestTolerance(double bestDiff)
    {
        // Ceiling plus one always proposes a value above bestDiff, clamped to 1–80. For example,
        // 12.0 gives 13, 95 gives 80, and a negative value gives 1.
        return System.Math.Clamp((int)System.Math.Ceiling(bestDiff) + 1, 1, 80);
    }
}
