/*
 * Reads and writes scenarios as indented JSON with enum names as strings. Deserialize throws on a
 * JSON null document and normalizes the result, so callers receive a scenario without null step or
 * function lists.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvoVio.Core;

public static class ScenarioJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        MaxDepth = 256,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Serialize(Scenario scenario) => JsonSerializer.Serialize(scenario, Options);

    public static Scenario Deserialize(string json)
    {
        var scenario = JsonSerializer.Deserialize<Scenario>(json, Options)
                       ?? throw new InvalidDataException("Scenario file is empty.");
        ScenarioNormalizer.Normalize(scenario);
        return scenario;
    }
}
