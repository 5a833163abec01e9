/*
 * Positional record summarizing one text bank for listings; equality compares all six fields.
 */
namespace EvvoVio.Core;

public sealed record TextBankLibraryEntry(
    string Id,
    string DisplayName,
    string FolderId,
    string Emoji,
    int LineCount,
    DateTime Modified);
