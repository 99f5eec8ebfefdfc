/*
 * Tolerant readers over JsonNode trees, plus the shared serializer options, depth-limited parsing
 * and hashing.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Age.Shared;

public static class JsonExtensions
{
    public static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, MaxDepth = 64 };
    /// <summary>
    /// Reads any value as its text; a missing key, JSON null or null node gives the fallback.
    /// </summary>
    public static string GetString(this JsonNode? n, string key, string fallback = "") => n?[key]?.ToString() ?? fallback;
    /// <summary>
    /// Parses the text form, so 42 and "42" both give 42, and anything unparsable gives the
    /// fallback.
    /// </summary>
    public static long GetLong(this JsonNode? n, string key, long fallback = 0) => long.TryParse(n?[key]?.ToString(), out var v) ? v : fallback;
    /// <summary>
    /// True only when the value's text parses as true; absent or unparsable gives false.
    /// </summary>
    public static bool GetBool(this JsonNode? n, string key) => bool.TryParse(n?[key]?.ToString(), out var v) && v;
    public static JsonObject GetObject(this JsonNode? n, string key) => n?[key] as JsonObject ?? new();
    public static JsonArray GetArray(this JsonNode? n, string key) => n?[key] as JsonArray ?? new();
    /// <summary>
    /// A non-object root raises InvalidDataException, while malformed text throws from
    /// JsonNode.Parse.
    /// </summary>
    public static JsonObject Parse(string text) => JsonNode.Parse(text, null, new() { MaxDepth = 64 }) as JsonObject ?? throw new InvalidDataException("Неверный формат данных");
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, always 64 characters.
    /// </summary>
    public static string Hash(string text) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    public static JsonArray Array(params IEnumerable<string> values) => new JsonArray([.. values.Select(x => (JsonNode?)JsonValue.Create(x))]);
}
