namespace EvvoVio.Core;

/// <summary>Каталог библиотеки объектов; им же делятся категории массивов текста.</summary>
public sealed class ObjectFolder
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Каталог";
    public string Emoji { get; set; } = "📁";
}
