/*
 * Keeps one shared set of serializer options and two wrappers, so protocol messages are written
 * and read with the same snake_case names and escaping.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cydetra.Core;

/// <summary>Common rules for the pairing/status protocol JSON: snake_case without magic.</summary>
public static class CydetraJson {
    /// <summary>
    /// Names are matched case-sensitively on read, so JSON keys must be in exact snake_case; null
    /// properties are still written.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new() {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNameCaseInsensitive = false,
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
    /// <summary>
    /// The JSON text "null" returns null here despite the non-nullable return type.
    /// </summary>
    public static T Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options)!;
}
