using System;
using System.IO.Compression;

namespace EvvoVio.Core
{
    /// <summary>
    /// Сравнение серых выборок кадра и шаблона (MAE, 0..255 = полная разница).
    /// </summary>
    public static class TemplateMatcher
    {
        /// <summary>Сторона выборки кадра и шаблона.</summary>
        public const int Size = 24;

        /// <summary>MAE (0..255), до которого выборки считаются совпавшими.</summary>
        public const double MatchThreshold = 20.0;

        /// <summary>Буфер уверенности сверх порога.</summary>
        public const double MatchMargin = 6.0;

        /// <summary>
        /// Средняя абсолютная разница яркости двух серых выборок; для пустой
        /// выборки — 255.
        /// </summary>
        public static double MeanAbsDiff(byte[] a, byte[] b)
        {
            // Only the common prefix is compared; extra bytes in the longer sample are ignored.
            var count = Math.Min(a.Length, b.Length);
            if (count == 0)
            {
                // An empty sample scores the worst possible difference, so it never counts as a
                // match.
                return 255.0;
            }
            double sum = 0;
            for (var i = 0; i < count; i++)
            {
                sum += Math.Abs(a[i] - b[i]);
            }
            // Example: differences 10, 0 and 20 over three pixels give an MAE of 10, within the
            // default threshold of 20.
            return sum / count;
        }

        /// <summary>true — выборки одинаковые в пределах <paramref name="threshold"/>.</summary>
        public static bool IsMatch(byte[] sample, byte[] template, double threshold = MatchThreshold)
        {
            return MeanAbsDiff(sample, template) <= threshold;
        }

        /// <summary>
        /// Вес пикселя для различительного подсчёта: 1 плюс отрыв от средней
        /// яркости выборки, делённый на 96. Однотонный фон даёт вес около 1,
        /// контрастные детали — больше.
        /// </summary>
        public static double DistinctPixelWeight(double lum, double meanLum)
        {
            // Example: a pixel at 200 with a mean of 104 is 96 away, so it weighs 2.0.
            return 1.0 + Math.Abs(lum - meanLum) / 96.0;
        }

        /// <summary>
        /// true — шаблон широкого ряда: не меньше 40×20 и ширина не меньше
        /// двойной высоты.
        /// </summary>
        public static bool IsWideRowGrid(int tw, int th)
        {
            // Example: 60×24 qualifies (60 ≥ 48); 40×24 does not (40 < 48).
            return tw >= 40 && th >= 20 && tw >= th * 2;
        }

        /// <summary>Колонки иконной части широкого ряда.</summary>
        public static int WideRowIconColumns(int tw)
        {
            // At least 8 columns, so narrow rows still keep an icon part; for a width of 90 it is
            // 30.
            return Math.Max(8, tw / 3);
        }

        /// <summary>
        /// Сумма MAE для широкого ряда: иконка и подпись оценены отдельно; если
        /// у одной части меньше 8 использованных пикселей, берётся другая.
        /// </summary>
        public static double CombineWideRowMae(
            double iconMae, double iconUsed, double textMae, double textUsed)
        {
            // Under 8 used pixels a part's MAE is treated as unreliable; the icon is checked
            // first, so if both are small the text score is returned.
            if (iconUsed < 8)
            {
                return textMae;
            }
            if (textUsed < 8)
            {
                return iconMae;
            }
            // Example: an icon MAE of 10 and a text MAE of 20 give 0.4×10 + 0.6×20 = 16.
            return 0.4 * iconMae + 0.6 * textMae;
        }

        /// <summary>
        /// true — пиксель бледно-серый: нейтральный по насыщению (разброс
        /// каналов не больше 38) и яркий.
        /// </summary>
        public static bool IsPaleRgb(byte r, byte g, byte b)
        {
            int max = r, min = r;
            if (g > max) max = g;
            if (b > max) max = b;
            if (g < min) min = g;
            if (b < min) min = b;
            if (max - min > 38)
            {
                return false;
            }
            // Integer weights times 1000 give Rec. 601 luma; 118 000 means a luma of at least 118.
            // Example: (130,130,130) gives 130 000 and passes.
            return r * 299 + g * 587 + b * 114 >= 118_000;
        }
    }
}
