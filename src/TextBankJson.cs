/*
 * Reads and writes text banks as JSON with the shared scenario serializer options, repairing each
 * loaded bank so callers never see blank identity fields or null collections. Deserialize always
 * runs Normalize, while Serialize writes the object as given.
 */
using System.IO;
using System.Text.Json;

namespace EvvoVio.Core;

public static class TextBankJson
{
    public static string Serialize(TextBank item) => JsonSerializer.Serialize(item, ScenarioJson.Options);

    public static TextBank Deserialize(string json)
    {
        // JSON whose top-level value is null deserializes to null and is rejected here, so callers
        // never get a null bank.
        var item = JsonSerializer.Deserialize<TextBank>(json, ScenarioJson.Options) ?? throw new InvalidDataException("Text bank file is empty.");
        Normalize(item);
        return item;
    }

    public static void Normalize(TextBank item)
    {
        // A blank id is replaced by a fresh GUID in "N" form, which is 32 hex digits with no
        // hyphens.
        item.Id = string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id;
        item.Name = string.IsNullOrWhiteSpace(item.Name) ? "Массив" : item.Name.Trim();
        item.Emoji = string.IsNullOrWhiteSpace(item.Emoji) ? "💬" : item.Emoji;
        item.FolderId ??= string.Empty;
        item.Lines ??= [];
        // Lines longer than 200 characters after trimming are trimmed and cut to that length
        // rather than dropped, as in UsableLines.
        item.Lines = item.Lines.Select(line =>
        {
            var trimmed = line.Trim();
            // Short lines are kept unchanged, surrounding spaces included, so "  hi  " stays as
            // is; only an overlong line loses its outer whitespace before being cut.
            return trimmed.Length <= TextBank.MaxPhraseLength ? line : trimmed[..TextBank.MaxPhraseLength];
        }).ToList();
    }
}
