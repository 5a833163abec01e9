using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvoVio.Core
{
    /// <summary>
    /// Массив текста: пользовательский список вариантов реплики («минуточку»/«одну минутку»).
    /// </summary>
    public sealed class TextBank
    {
        /// <summary>Лимит длины фразы в символах.</summary>
        public const int MaxPhraseLength = 200;

        /// <summary>
        /// Each bank gets a fresh 32-character hex id unless deserialisation overwrites it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Массив";
        public string FolderId { get; set; } = string.Empty;

        /// <summary>Эмодзи для отображения массива.</summary>
        public string Emoji { get; set; } = "💬";

        /// <summary>
        /// Варианты фразы, по одному на строку.
        /// </summary>
        public List<string> Lines { get; set; } = new List<string>();

        /// <summary>Непустые строки без \r с обрезкой пробелов и лимитом длины.</summary>
        public IReadOnlyList<string> UsableLines()
        {
            return (Lines ?? new List<string>())
                .Select(line => line.TrimEnd('\r'))
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line =>
                {
                    var trimmed = line.Trim();
                    // Trimming happens before the limit, so surrounding spaces do not use up the
                    // 200 characters.
                    return trimmed.Length > MaxPhraseLength ? trimmed.Substring(0, MaxPhraseLength) : trimmed;
                })
                .ToList();
        }
    }

    /// <summary>
    /// Категории массивов текста.
    /// </summary>
    public sealed class TextBankIndex
    {
        public List<ObjectFolder> Folders { get; set; } = new List<ObjectFolder>();
    }
}
