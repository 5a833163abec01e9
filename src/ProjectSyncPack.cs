/*
 * Scans a project folder for syncable files and uses them to build a hashed manifest, write a zip,
 * split uploads into batches, or compare manifests; it also unpacks a zip into a folder. Every
 * scan goes through EnumerateFiles, which drops hidden, backup and baseline files and any
 * extension outside the allow list. ToRelative and NormalizePath turn each path into a
 * forward-slash path relative to the project root. Count and size limits are enforced while
 * zipping and batching, and a separate, larger total cap applies while extracting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace EvvoVio.Core;

/// <summary>Файл проекта для синхронизации (без абсолютных путей машины).</summary>
public sealed class ProjectSyncFile
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

public sealed class ProjectSyncManifest
{
    public string Id { get; set; } = "";
    public int Revision { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public List<ProjectSyncFile> Files { get; set; } = [];
}

public static class ProjectSyncPack
{
    /// <summary>Потолок снимка проекта в облаке.</summary>
    public const long MaxSnapshotBytes = 80L * 1024 * 1024;
    /// <summary>Потолок одной порции файлов.</summary>
    public const long MaxBatchBytes = 16L * 1024 * 1024;
    /// <summary>Максимум файлов в снимке проекта.</summary>
    public const int MaxFiles = 4000;
    /// <summary>Потолок размера одного файла.</summary>
    public const long MaxFileBytes = 8L * 1024 * 1024;

    /// <summary>
    /// Extensions match ignoring case, so ".PNG" passes.
    /// </summary>
    private static readonly HashSet<string> AllowedExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".json", ".png", ".jpg", ".jpeg", ".webp", ".txt",
    };

    public static IReadOnlyList<ProjectSyncFile> BuildManifest(string projectDir)
    {
        var files = new List<ProjectSyncFile>();
        foreach (var path in EnumerateFiles(projectDir))
        {
            var rel = ToRelative(projectDir, path);
            // Each file is read whole to hash it; unlike CreateZip and Batches, no per-file or
            // total size limit is checked here.
            var bytes = File.ReadAllBytes(path);
            files.Add(new ProjectSyncFile
            {
                Path = rel,
                Size = bytes.Length,
                Sha256 = HashHex(bytes),
            });
        }

        // Sorting by path ignoring case gives an order that does not depend on how the directory
        // enumerates.
        return files.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static void CreateZip(string projectDir, string zipPath)
    {
        var paths = EnumerateFiles(projectDir).ToList();
        // The file count is checked before anything is written, so an over-limit project leaves
        // any existing zip at zipPath untouched.
        if (paths.Count > MaxFiles)
            throw new InvalidOperationException($"В проекте слишком много файлов ({paths.Count}). Лимит {MaxFiles}.");

        var parent = Path.GetDirectoryName(zipPath);
        if (!string.IsNullOrWhiteSpace(parent))
            Directory.CreateDirectory(parent);
        // Create mode needs a file that does not exist yet, so an older archive at the same path
        // is removed first.
        if (File.Exists(zipPath))
            File.Delete(zipPath);

        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        long total = 0;
        foreach (var path in paths)
        {
            var info = new FileInfo(path);
            total += info.Length;
            // The running total is checked before the per-file limit. A file that pushes the total
            // past 80 MB therefore reports the folder-size summary, even when that file alone is
            // also over 8 MB.
            if (total > MaxSnapshotBytes)
                throw new InvalidOperationException(OversizeMessage(projectDir, total));
            if (info.Length > MaxFileBytes)
                throw new InvalidOperationException("Файл больше 8 МБ: " + ToRelative(projectDir, path));
            archive.CreateEntryFromFile(path, ToRelative(projectDir, path), CompressionLevel.Fastest);
        }
    }

    public static void ExtractZip(string zipPath, string destDir)
        => ExtractZip(zipPath, destDir, null);

    /// <summary>onFile вызывается после каждого извлечённого файла, чтобы показывать живой лог.</summary>
    public static void ExtractZip(string zipPath, string destDir, Action<string, string>? onFile)
    {
        Directory.CreateDirectory(destDir);
        using var archive = ZipFile.OpenRead(zipPath);
        if (archive.Entries.Count > MaxFiles)
            throw new InvalidOperationException("В снимке слишком много файлов.");
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            // Directory entries have an empty Name and zero length and are skipped.
            if (string.IsNullOrWhiteSpace(entry.Name) && entry.Length == 0)
                continue;
            var rel = NormalizePath(entry.FullName);
            if (rel.Length == 0)
                continue;
            // Unlike EnumerateFiles, which silently skips disallowed extensions, extraction stops
            // at the first one; entries already extracted stay on disk.
            if (!IsAllowed(rel))
                throw new InvalidOperationException("Недопустимый файл в снимке: " + rel);
            total += entry.Length;
            // This cap is 512 MB of declared uncompressed entry lengths, far above
            // MaxSnapshotBytes.
            if (total > 512L * 1024 * 1024)
                throw new InvalidOperationException("Снимок проекта слишком большой.");

            // The resolved target must be the root or lie under it. Comparing against root plus a
            // separator means a sibling such as "proj2" does not pass as being inside "proj".
            var dest = Path.GetFullPath(Path.Combine(destDir, rel.Replace('/', Path.DirectorySeparatorChar)));
            var root = Path.GetFullPath(destDir);
            if (!dest.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(dest, root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Снимок содержит путь вне проекта.");

            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Existing files are overwritten; files in destDir that are not in the archive are
            // left as they are.
            entry.ExtractToFile(dest, overwrite: true);
            onFile?.Invoke(rel, dest);
        }
    }

    public static long TotalBytes(string projectDir)
        => EnumerateFiles(projectDir).Sum(path => new FileInfo(path).Length);

    public static bool FitsSnapshot(string projectDir)
        => TotalBytes(projectDir) <= MaxSnapshotBytes;

    public static string OversizeMessage(string projectDir, long total)
    {
        // Files are grouped by first path segment, with root-level files under a fixed root label.
        // The three heaviest groups are reported in MB to one decimal using the current culture;
        // for example, 12,582,912 bytes shows as 12.0.
        var heaviest = EnumerateFiles(projectDir)
            .Select(path => new FileInfo(path))
            .GroupBy(info =>
            {
                var rel = ToRelative(projectDir, info.FullName);
                var slash = rel.IndexOf('/');
                return slash >= 0 ? rel[..slash] : "корень";
            })
            .Select(group => (Key: group.Key, Bytes: group.Sum(item => item.Length)))
            .OrderByDescending(item => item.Bytes)
            .Take(3)
            .Select(item => $"{item.Key} {item.Bytes / 1048576.0:0.0} МБ");
        return $"Проект {total / 1048576.0:0.0} МБ. Крупнее всего: {string.Join(", ", heaviest)}.";
    }

    /// <summary>Файлы проекта, разложенные по порциям, каждую можно залить и скачать отдельно.</summary>
    public static IReadOnlyList<IReadOnlyList<(string Rel, string Abs)>> Batches(string projectDir)
    {
        // Files are taken in case-insensitive path order and packed greedily. For example, 10, 5
        // and 4 MB files give [10, 5] then [4], because 15 fits in 16 MB but 19 does not. An empty
        // folder yields an empty list.
        var batches = new List<List<(string Rel, string Abs)>>();
        var current = new List<(string Rel, string Abs)>();
        long currentBytes = 0;
        foreach (var path in EnumerateFiles(projectDir).OrderBy(path => ToRelative(projectDir, path), StringComparer.OrdinalIgnoreCase))
        {
            var rel = ToRelative(projectDir, path);
            var size = new FileInfo(path).Length;
            if (size > MaxFileBytes)
                throw new InvalidOperationException("Файл больше 8 МБ: " + rel);
            // The Count check keeps a batch from ever being empty; a lone file cannot exceed the
            // batch cap anyway, because anything over 8 MB has already thrown.
            if (current.Count > 0 && currentBytes + size > MaxBatchBytes)
            {
                batches.Add(current);
                current = [];
                currentBytes = 0;
            }
            current.Add((rel, path));
            currentBytes += size;
        }
        if (current.Count > 0)
            batches.Add(current);
        return batches;
    }

    public static (List<string> Changed, List<string> Removed, List<string> Added) Diff(
        IReadOnlyList<ProjectSyncFile> local,
        IReadOnlyList<ProjectSyncFile> remote)
    {
        // Paths that differ only by letter case in one list make ToDictionary throw.
        var localMap = local.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        var remoteMap = remote.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        var changed = new List<string>();
        var removed = new List<string>();

        // A path that exists on both sides with different content lands in both changed and
        // removed. For local {a: h1} and remote {a: h2, b}, the result is changed [a], removed [a,
        // b], added [b].
        foreach (var (path, file) in localMap)
        {
            if (!remoteMap.TryGetValue(path, out var other) || !Same(file, other))
                changed.Add(path);
        }

        foreach (var (path, file) in remoteMap)
        {
            if (!localMap.TryGetValue(path, out var other) || !Same(file, other))
                removed.Add(path);
        }

        // Added lists remote-only paths, and each of them is also in removed.
        var added = remoteMap.Keys.Where(path => !localMap.ContainsKey(path)).ToList();
        return (changed, removed, added);
    }

    public static IEnumerable<string> EnumerateFiles(string projectDir)
    {
        // The enumeration is lazy, so this check runs on first iteration; a missing folder yields
        // nothing instead of throwing.
        if (!Directory.Exists(projectDir))
            yield break;
        foreach (var path in Directory.GetFiles(projectDir, "*", SearchOption.AllDirectories))
        {
            var file = Path.GetFileName(path);
            if (file.StartsWith(".", StringComparison.Ordinal) || file.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
                || string.Equals(file, "event-sync-baseline.json", StringComparison.OrdinalIgnoreCase))
                continue;
            var rel = ToRelative(projectDir, path);
            // This skips any file under a dot-named folder at any depth, such as ".git/config" or
            // "a/.cache/x.json".
            if (rel.Contains("/.") || rel.StartsWith(".", StringComparison.Ordinal))
                continue;
            if (!IsAllowed(rel))
                continue;
            yield return path;
        }
    }

    public static string ToRelative(string projectDir, string fullPath)
    {
        // Trailing separators are trimmed, so a root given with or without a final slash yields
        // the same relative paths.
        var root = Path.GetFullPath(projectDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var full = Path.GetFullPath(fullPath);
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Файл вне папки проекта.");
        // The result goes through NormalizePath, so it uses forward slashes and has no leading
        // slash.
        return NormalizePath(full[root.Length..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    }

    public static string NormalizePath(string path)
    {
        // Backslashes become slashes and surrounding whitespace and leading slashes are stripped,
        // so "events\a.json " becomes "events/a.json". Any ".." substring is rejected, even inside
        // a name like "a..b.json", and the rooted test uses the original string.
        var value = path.Replace('\\', '/').Trim().TrimStart('/');
        if (value.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(path))
            throw new InvalidOperationException("Недопустимый путь: " + path);
        return value;
    }

    public static bool IsAllowed(string relativePath)
    {
        var ext = Path.GetExtension(relativePath);
        return !string.IsNullOrWhiteSpace(ext) && AllowedExt.Contains(ext);
    }

    public static string HashHex(byte[] bytes)
        => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static bool Same(ProjectSyncFile a, ProjectSyncFile b)
        => a.Size == b.Size && string.Equals(a.Sha256, b.Sha256, StringComparison.OrdinalIgnoreCase);
}
