/*
 * An immutable summary of one library fragment; its cover defaults to "ocean".
 */
namespace EvvoVio.Core;

public sealed record FragmentLibraryEntry(string Id, string DisplayName, string Emoji, string TileColor, DateTime Modified, string TileCover = "ocean");
