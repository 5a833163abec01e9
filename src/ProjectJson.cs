/*
 * Holds a project's launch settings, display tile and cloud sync identifiers, and converts it to
 * and from JSON with the shared scenario serializer options. Loading also normalizes the
 * resolution profile. A stored size that matches a preset with no name becomes a copy of that
 * preset, and a missing or non-positive size becomes an empty profile.
 */
using System.IO;
using System.Text.Json;

namespace EvvoVio.Core;

public sealed class Project
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = "Новый проект";
    public string Emoji { get; set; } = "🎮";
    public string TileColor { get; set; } = "#1F4E79";
    public string TileCover { get; set; } = "dusk";
    public string AndroidTargetPackage { get; set; } = string.Empty;
    public string SandboxieStartPath { get; set; } = string.Empty;
    public string SandboxName { get; set; } = "DefaultBox";
    public string WindowsApplicationPath { get; set; } = string.Empty;
    public string WindowsApplicationArguments { get; set; } = string.Empty;
    public string WindowTitle { get; set; } = string.Empty;
    public ResolutionProfile ResolutionProfile { get; set; } = ResolutionProfile.Empty();
    public string CloudPublicationId { get; set; } = string.Empty;
    public string PublicationManifestJson { get; set; } = string.Empty;

    /// <summary>Облачный ключ ревизий проекта. Пустой у старых локальных проектов.</summary>
    public string CloudId { get; set; } = string.Empty;
    /// <summary>Общий id синхрониста desktop/web; история ревизий живёт только у него.</summary>
    public string SyncId { get; set; } = string.Empty;
    /// <summary>id аккаунта-автора проекта в облаке.</summary>
    public string AuthorId { get; set; } = string.Empty;
    public int AuthorUserId { get; set; }

    /// <summary>Мировая версия проекта: проставляется синхронистом, не редактируется вручную.</summary>
    public int SyncRevision { get; set; }
}

public static class ProjectJson
{
    public static string Serialize(Project project)
        => JsonSerializer.Serialize(project, ScenarioJson.Options);

    public static Project Deserialize(string json)
    {
        // A JSON literal null deserializes to null and is turned into InvalidDataException here;
        // an empty or malformed string already makes the serializer throw JsonException.
        var project = JsonSerializer.Deserialize<Project>(json, ScenarioJson.Options)
            ?? throw new InvalidDataException("Project file is empty.");
        // Normalize may return a different instance from the one read, such as a preset copy or a
        // new empty profile, so its result must be assigned back.
        project.ResolutionProfile = ResolutionProfile.Normalize(project.ResolutionProfile);
        return project;
    }
}
