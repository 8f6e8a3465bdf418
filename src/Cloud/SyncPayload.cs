/*
 * Defines the JSON document exchanged during cloud sync, with snake_case property names and an
 * extension-data bag for properties the type doesn't declare. Reading goes through FromUtf8, which
 * replaces null collections so later code can iterate them without checks. Clone and Same use the
 * same serializer options as writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using PhrasePop.Core.Models;

namespace PhrasePop.Core.Cloud;

public sealed class SyncPayload
{
    public const int CurrentSchema = 1;

    [JsonPropertyName("schema")]
    public int Schema { get; set; } = CurrentSchema;

    [JsonPropertyName("snippets")]
    public List<Snippet> Snippets { get; set; } = [];

    [JsonPropertyName("custom_phrasepops")]
    public List<CustomPhrasePop> CustomPhrasePops { get; set; } = [];

    [JsonPropertyName("category_order")]
    public List<string> CategoryOrder { get; set; } = [];

    [JsonPropertyName("category_colors")]
    public Dictionary<string, string> CategoryColors { get; set; } = [];

    [JsonPropertyName("hidden_categories")]
    public List<string> HiddenCategories { get; set; } = [];

    [JsonPropertyName("uncategorized_index")]
    public int? UncategorizedIndex { get; set; }

    [JsonPropertyName("custom_placeholders")]
    public List<string> CustomPlaceholders { get; set; } = [];

    [JsonPropertyName("hidden_builtin_placeholders")]
    public List<string> HiddenBuiltinPlaceholders { get; set; } = [];

    /// <summary>
    /// Collects JSON properties this type doesn't declare, so they survive a read-write round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// Considers only the two item lists; category and placeholder settings are ignored.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => Snippets.Count == 0 && CustomPhrasePops.Count == 0;

    public byte[] ToUtf8() => JsonSerializer.SerializeToUtf8Bytes(this, Options);

    /// <summary>
    /// Throws JsonException when the JSON is the literal null, as the deserializer also does for
    /// malformed input.
    /// </summary>
    public static SyncPayload FromUtf8(ReadOnlySpan<byte> json)
    {
        var payload = JsonSerializer.Deserialize<SyncPayload>(json, Options)
                      ?? throw new JsonException("Leerer Sync-Inhalt");
        payload.Normalize();
        return payload;
    }

    /// <summary>Tiefe Kopie ueber den JSON-Umweg - die einzige Kopie, die auch die Extra-Felder zuverlaessig mitnimmt.</summary>
    public SyncPayload Clone() => FromUtf8(ToUtf8());

    /// <summary>
    /// Explicit JSON nulls can leave collections or list entries null; collections become empty and
    /// null entries are filtered out.
    /// </summary>
    private void Normalize()
    {
        Snippets = (Snippets ?? []).Where(s => s != null).ToList()!;
        CustomPhrasePops = (CustomPhrasePops ?? []).Where(c => c != null).ToList()!;
        CategoryOrder ??= [];
        CategoryColors ??= [];
        HiddenCategories ??= [];
        CustomPlaceholders ??= [];
        HiddenBuiltinPlaceholders ??= [];
    }

    /// <summary>
    /// Compares the serialized JSON trees, so instances with the same serialized content are equal.
    /// </summary>
    internal static bool Same<T>(T a, T b) =>
        JsonNode.DeepEquals(JsonSerializer.SerializeToNode(a, Options), JsonSerializer.SerializeToNode(b, Options));

    public bool ContentEquals(SyncPayload other) => Same(this, other);

    /// <summary>
    /// Relaxed escaping writes non-ASCII text unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
