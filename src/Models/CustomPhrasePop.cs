/*
 * A JSON record pairing an id with a name, both defaulting to empty strings.
 */
using System.Text.Json.Serialization;

namespace PhrasePop.Core.Models;

public sealed class CustomPhrasePop
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
}
