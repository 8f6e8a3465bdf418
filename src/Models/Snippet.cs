using System.Text.Json.Serialization;

namespace PhrasePop.Core.Models;

/// <summary>A text snippet. Category null means uncategorized; Key is the hotstring key.</summary>
public sealed class Snippet
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    [JsonPropertyName("category")]
    public string? Category { get; set; }

    [JsonPropertyName("key")]
    public string Key { get; set; } = "";
}
