/*
 * Makes a string safe to use as a file name: it trims the value, replaces each invalid character
 * with '_', and falls back to "item" when nothing visible remains.
 */
namespace EvvoVio.Core;
using System.IO;

public static class LibraryNames
{
    public static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var text = new string(value.Trim().Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        return string.IsNullOrWhiteSpace(text) ? "item" : text;
    }
}
