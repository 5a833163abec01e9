namespace EvvoVio.Core;

/// <summary>
/// Визуальный объект библиотеки: эталон (шаблон или цвет), который ищется на кадре.
/// Копии одного объекта для разных экранов делят FamilyId и различаются ProfileKey.
/// </summary>
public sealed class VisualObject
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Объект";
    public string Emoji { get; set; } = "◉";
    public EventSampleKind Kind { get; set; }
    public string TemplateFile { get; set; } = string.Empty;
    public string MaskFile { get; set; } = string.Empty;
    public List<SitePoint> Contour { get; set; } = [];
    public int PatchWidth { get; set; }
    public int PatchHeight { get; set; }
    /// <summary>
    /// 0 by default; ObjectJson.Normalize reads 24 on a non-colour object as the old default.
    /// </summary>
    public int ColorTolerance { get; set; }
    public int ColorHint { get; set; }
    /// <summary>
    /// -1 means no hint point: the search then reads the patch centre.
    /// </summary>
    public int ColorHintX { get; set; } = -1;
    public int ColorHintY { get; set; } = -1;
    public byte ColorR { get; set; }
    public byte ColorG { get; set; }
    public byte ColorB { get; set; }
    public int DeadW { get; set; }
    public int DeadH { get; set; }
    /// <summary>Семья копий одного объекта; пусто — объект сам себе семья.</summary>
    public string FamilyId { get; set; } = string.Empty;
    /// <summary>Профиль экрана копии, например "1080x2400"; пусто — без профиля.</summary>
    public string ProfileKey { get; set; } = string.Empty;
}
