/*
 * Holds the relative paths of changed and removed project files and condenses them into a one-line
 * summary that counts paths per top-level folder label, with the number of removed files appended.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvoVio.Core;

public sealed class ProjectArchiveDiff
{
    public List<string> Changed { get; set; } = [];
    public List<string> Removed { get; set; } = [];

    public bool IsEmpty => Changed.Count == 0 && Removed.Count == 0;

    public string Summary()
    {
        if (IsEmpty)
            return "Изменений нет.";
        // Removed paths are counted twice: once in their folder group and once in the trailing
        // total. For example, Changed ["events/a.json"] and Removed ["objects/b.png"] give two
        // groups of 1, then ", удалено файлов: 1".
        var groups = Changed.Concat(Removed)
            .Select(FolderLabel)
            .GroupBy(label => label, StringComparer.OrdinalIgnoreCase)
            .Select(group => $"{group.Key}: {group.Count()}")
            .ToList();
        var removed = Removed.Count == 0
            ? ""
            : $", удалено файлов: {Removed.Count}";
        return string.Join(" · ", groups) + removed;
    }

    public static string FolderLabel(string relative)
    {
        // Only the first path segment decides the label, and backslashes count as separators; a
        // path with no slash is its own prefix, so "readme.txt" falls into the catch-all label.
        var slash = relative.Replace('\\', '/').IndexOf('/');
        var prefix = (slash < 0 ? relative : relative[..slash]).ToLowerInvariant();
        return prefix switch
        {
            "events" => "события",
            "fragments" => "фрагменты",
            "objects" => "объекты",
            "scenarios" => "сценарии",
            "structure" or "sitemap" or "pages" => "структура",
            "conveyors" => "конвейеры",
            _ => "прочее",
        };
    }
}
