namespace EvvoVio.Core;

/// <summary>
/// FamilyId and ProfileKey default to empty, so an entry without them forms its own family with no
/// profile.
/// </summary>
public sealed record ObjectLibraryEntry(
    string Id,
    string DisplayName,
    string FolderId,
    string Emoji,
    DateTime Modified,
    string TemplateFile = "",
    EventSampleKind Kind = EventSampleKind.Image,  // old json without kind => image
    int PatchWidth = 0,
    int PatchHeight = 0,
    byte ColorR = 0,
    byte ColorG = 0,
    byte ColorB = 0,
    string FamilyId = "",                         // own = same as Id
    string ProfileKey = "");
