/*
 * These two System.Text.Json converters read a dictionary-shaped property leniently. A null or an
 * array yields an empty case-insensitive dictionary, and entries whose value has the wrong type
 * are skipped. Any other non-object token raises an error. Writing always emits a plain object,
 * and a null dictionary is written as an empty object. The second converter hands each part object
 * to the serializer with the same options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvoVio.Core;

public sealed class LooseStringDictionaryConverter : JsonConverter<Dictionary<string, string>>
{
    // Without this the serializer stores a JSON null itself and Read never sees it.
    public override bool HandleNull => true;

    public override Dictionary<string, string> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (reader.TokenType == JsonTokenType.Null) return result;
        // Skip moves past the whole array, so a stray array is read as empty instead of breaking
        // the rest of the document.
        if (reader.TokenType == JsonTokenType.StartArray) { reader.Skip(); return result; }
        if (reader.TokenType != JsonTokenType.StartObject) throw new JsonException("Files должен быть объектом.");
        while (reader.Read())
        {
            // Returning on EndObject leaves the reader on the closing token, which a converter
            // must do for the serializer to carry on.
            if (reader.TokenType == JsonTokenType.EndObject) return result;
            if (reader.TokenType != JsonTokenType.PropertyName) throw new JsonException();
            var name = reader.GetString() ?? "";
            if (!reader.Read()) throw new JsonException();
            // Keys are case-insensitive, so a later "A" overwrites an earlier "a". Numbers,
            // booleans, nulls, objects and arrays are skipped whole.
            if (reader.TokenType == JsonTokenType.String) result[name] = reader.GetString() ?? "";
            else reader.Skip();
        }
        return result;
    }

    public override void Write(Utf8JsonWriter writer, Dictionary<string, string> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var item in value ?? new()) writer.WriteString(item.Key, item.Value);
        writer.WriteEndObject();
    }
}

public sealed class LooseFilePartDictionaryConverter : JsonConverter<Dictionary<string, ProjectArchiveFilePart>>
{
    // Without this the serializer stores a JSON null itself and Read never sees it.
    public override bool HandleNull => true;

    public override Dictionary<string, ProjectArchiveFilePart> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var result = new Dictionary<string, ProjectArchiveFilePart>(StringComparer.OrdinalIgnoreCase);
        if (reader.TokenType == JsonTokenType.Null) return result;
        if (reader.TokenType == JsonTokenType.StartArray) { reader.Skip(); return result; }
        if (reader.TokenType != JsonTokenType.StartObject) throw new JsonException("FileParts должен быть объектом.");
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject) return result;
            if (reader.TokenType != JsonTokenType.PropertyName) throw new JsonException();
            var name = reader.GetString() ?? "";
            if (!reader.Read()) throw new JsonException();
            if (reader.TokenType == JsonTokenType.StartObject)
            {
                // Each part object is read by the serializer with the same options, so any
                // converters registered there also apply inside it; values of any other type are
                // skipped.
                result[name] = JsonSerializer.Deserialize<ProjectArchiveFilePart>(ref reader, options) ?? new();
            }
            else reader.Skip();
        }
        return result;
    }

    public override void Write(Utf8JsonWriter writer, Dictionary<string, ProjectArchiveFilePart> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var item in value ?? new())
        {
            writer.WritePropertyName(item.Key);
            JsonSerializer.Serialize(writer, item.Value, options);
        }
        writer.WriteEndObject();
    }
}
