/*
 * The JSON settings every stored file and the control pipe share: enums are written as their
 * names, property names keep their case, and reading ignores case. DeepClone copies an object by a
 * JSON round trip, so a copy never shares lists with its original.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenrezo.VaultGuard.Core.Storage;

public static class JsonOptions
{
    /// <summary>One-line JSON, for the pipe, archive manifests and history lines.</summary>
    public static JsonSerializerOptions Compact { get; } = Create(false);

    /// <summary>Indented JSON, for files a person may read or edit (configuration, state).</summary>
    public static JsonSerializerOptions Indented { get; } = Create(true);

    private static JsonSerializerOptions Create(bool indented) => new()
    {
        WriteIndented = indented,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>A deep copy of <paramref name="value"/>.</summary>
    public static T DeepClone<T>(this T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Compact), Compact)!;
}
