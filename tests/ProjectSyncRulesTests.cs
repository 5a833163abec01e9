/*
 * Checks how a project folder is packed for sync. It covers which files are included, how relative
 * paths are normalized and unsafe zip entries refused, how files are split into size-limited
 * batches, how local and remote manifests are compared, and how project and event archive JSON is
 * recognized. Tests that write files use a TempDir, which the using statements dispose.
 */
using System.IO.Compression;
using System.Text.Json;
using EvvoVio.Core;

namespace EvvoVio.Core.Tests;

/// <summary>Правила синхронизации проекта: отбор файлов, безопасная распаковка, пакеты.</summary>
public class ProjectSyncRulesTests
{
    [Fact]
    public void EnumerateFiles_SkipsDotFoldersBackupsBaselineAndOtherExtensions()
    {
        using var dir = new TempDir();
        // Of these files, only a.json and pics/b.JPG should remain. Dot folders, dot files, .bak
        // copies, the sync baseline, .exe files and files without an extension are all skipped,
        // and the extension check ignores case.
        foreach (var name in new[] { "a.json", ".git/x.json", "events/.cache/y.png", ".hidden.json", "old.json.bak",
                     "event-sync-baseline.json", "tool.exe", "README", "pics/b.JPG" })
            dir.Write(name, "x");

        var files = ProjectSyncPack.EnumerateFiles(dir.Path).Select(path => ProjectSyncPack.ToRelative(dir.Path, path)).Order();
        Assert.Equal(["a.json", "pics/b.JPG"], files);
        // A missing folder gives an empty result instead of an error.
        Assert.Empty(ProjectSyncPack.EnumerateFiles(System.IO.Path.Combine(dir.Path, "missing")));
        Assert.True(ProjectSyncPack.FitsSnapshot(dir.Path));
    }

    [Theory]
    [InlineData("../evil.json")]
    [InlineData("files/tool.exe")]
    public void ExtractZip_RefusesEntryOutsideFolderOrWithRefusedExtension(string entryName)
    {
        using var dir = new TempDir();
        var zip = System.IO.Path.Combine(dir.Path, "bad.zip");
        // Builds a zip with one entry named by the test case.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry(entryName).Open()))
            writer.Write("x");

        var target = System.IO.Path.Combine(dir.Path, "out");
        // After the refusal, no extracted file exists anywhere under the temp folder, so nothing
        // was written before the check.
        Assert.Throws<InvalidOperationException>(() => ProjectSyncPack.ExtractZip(zip, target));
        Assert.Equal(["bad.zip"], Directory.GetFiles(dir.Path, "*", SearchOption.AllDirectories).Select(System.IO.Path.GetFileName));
    }

    [Fact]
    public void NormalizePath_RefusesParentAndRootedPaths()
    {
        // Surrounding spaces and leading separators are trimmed, and backslashes become forward
        // slashes.
        Assert.Equal("events/a.json", ProjectSyncPack.NormalizePath(" \\events\\a.json"));
        Assert.Throws<InvalidOperationException>(() => ProjectSyncPack.NormalizePath("events/../a.json"));
        Assert.Throws<InvalidOperationException>(() => ProjectSyncPack.NormalizePath("/etc/a.json"));
        // A path outside the project root cannot be made relative.
        Assert.Throws<InvalidOperationException>(() => ProjectSyncPack.ToRelative("/tmp/project", "/tmp/other/a.json"));
    }

    [Fact]
    public void Batches_CloseWhenNextFileWouldPassTheCeiling()
    {
        using var dir = new TempDir();
        const int mb = 1024 * 1024;
        // The files are 7, 7 and 5 MB: a and b together make 14 MB, and adding c (19 MB) would
        // pass the ceiling, so c starts a new batch.
        foreach (var (name, size) in new[] { ("a.png", 7), ("b.png", 7), ("c.png", 5) })
            File.WriteAllBytes(System.IO.Path.Combine(dir.Path, name), new byte[size * mb]);

        var batches = ProjectSyncPack.Batches(dir.Path);
        Assert.Equal([["a.png", "b.png"], ["c.png"]], batches.Select(batch => batch.Select(item => item.Rel).ToList()).ToList());
    }

    [Fact]
    public void Diff_RemoteOnlyFilesAreRemovedAndAdded()
    {
        // This local function hides System.IO.File within the test.
        ProjectSyncFile File(string path, string hash) => new() { Path = path, Sha256 = hash, Size = 1 };
        // Paths and hashes are compared without regard to case, so same.json/Same.json with BB/bb
        // is unchanged; remote.json exists only remotely and is reported as both removed and
        // added.
        var (changed, removed, added) = ProjectSyncPack.Diff(
            [File("local.json", "aa"), File("same.json", "BB")],
            [File("Same.json", "bb"), File("remote.json", "cc")]);

        Assert.Equal(["local.json"], changed);
        Assert.Equal(["remote.json"], removed);
        Assert.Equal(["remote.json"], added);
    }

    [Theory]
    [InlineData("""{ "Kind": "other-pack", "Files": { "a.json": "x" } }""", false)]
    [InlineData($$"""{ "Kind": "{{ProjectArchiveDocument.KindId}}" }""", false)]
    [InlineData($$"""{ "kind": "{{ProjectArchiveDocument.KindId}}", "storage": "Disk" }""", true)]
    [InlineData($$"""{ "Kind": "{{ProjectArchiveDocument.KindId}}", "Manifest": [ { "Path": "a.json" } ], "Files": null }""", true)]
    [InlineData($$"""[ "{{ProjectArchiveDocument.KindId}}" ]""", false)]
    public void ProjectPack_NeedsKindAndFilesManifestOrDiskStorage(string json, bool expected)
    {
        // A document is accepted when the kind matches and there is a Files object, a Manifest or
        // Disk storage; lower-case property names still match, while a wrong kind or an array root
        // gives false.
        using var doc = JsonDocument.Parse(json);
        Assert.Equal(expected, ProjectArchiveDocument.TryParse(doc.RootElement, out var document));
        // Files is never null after TryParse, even when parsing fails or the JSON has "Files":
        // null.
        Assert.NotNull(document.Files);
    }

    [Fact]
    public void EventPack_NeedsRootEventAndFiles()
    {
        // An empty file list fails, and RootEventId is left empty rather than set to "e1".
        using var noFiles = JsonDocument.Parse($$"""{ "kind": "{{EventArchiveDocument.KindId}}", "rootEventId": "e1", "files": [] }""");
        Assert.False(EventArchiveDocument.TryParse(noFiles.RootElement, out var document));
        Assert.Equal("", document.RootEventId);

        using var scalar = JsonDocument.Parse($$"""{ "Kind": "{{EventArchiveDocument.KindId}}", "RootEventId": "e1", "Files": 5 }""");
        // A number where Files should be throws JsonException instead of returning false.
        Assert.Throws<JsonException>(() => EventArchiveDocument.TryParse(scalar.RootElement, out _));
    }

    [Fact]
    public void ArchiveDiff_LabelsFoldersByFirstSegment()
    {
        Assert.Equal("Изменений нет.", new ProjectArchiveDiff().Summary());
        // The label comes from the first path segment even with backslashes, and a file at the
        // root is labelled "прочее".
        Assert.Equal("структура", ProjectArchiveDiff.FolderLabel("SiteMap\\graph.json"));
        Assert.Equal("прочее", ProjectArchiveDiff.FolderLabel("events.json"));
        // One removed file under objects/ is counted both under objects and as a removed file.
        Assert.Equal("объекты: 1, удалено файлов: 1", new ProjectArchiveDiff { Removed = ["objects/a.json"] }.Summary());
    }
}
