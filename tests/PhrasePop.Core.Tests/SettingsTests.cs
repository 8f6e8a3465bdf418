/*
 * Round-trips AppSettings through System.Text.Json. Unknown keys must survive, null or missing
 * lists must not be written, known values must be kept and absent ones must get defaults.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PhrasePop.Core.Models;

namespace PhrasePop.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsRoundTripKeepsUnknownKeysOmitsNullListsAndFillsDefaults()
    {
        // future_option is not a known key, and custom_placeholders is an explicit null.
        const string json = """
            {"language":"en","future_option":{"a":[1,2]},"custom_placeholders":null,
             "snippet_usage":{"s1":{"count":3}},"insert_history":[{"id":"s1","at":5}]}
            """;

        var settings = JsonSerializer.Deserialize<AppSettings>(json)!;
        var written = JsonNode.Parse(JsonSerializer.Serialize(settings))!.AsObject();

        Assert.Equal("en", settings.Language);
        // Position mode and hotkey are absent from the input, so these values are the defaults.
        Assert.Equal("mouse", settings.PopupPositionMode);
        Assert.Equal("Ctrl+Shift", settings.PopupHotkey.Modifiers);
        Assert.Equal("Space", settings.PopupHotkey.Key);
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{"a":[1,2]}"""), written["future_option"]));
        // Neither the null list nor the absent category_order may appear in the output.
        Assert.False(written.ContainsKey("custom_placeholders"));
        Assert.False(written.ContainsKey("category_order"));
        Assert.Equal(3, (int)written["snippet_usage"]!["s1"]!["count"]!);
        Assert.Equal(5, (int)written["insert_history"]![0]!["at"]!);
        Assert.Equal("Space", (string)written["popup_hotkey"]!["key"]!);
    }
}
