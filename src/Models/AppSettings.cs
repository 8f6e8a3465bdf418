/*
 * Defines the JSON shape of the persisted application settings, with snake_case keys set by
 * attributes so renaming a C# property doesn't change the stored key. AppSettings is the root and
 * nests UsageStats, a Hotkey, per-snippet usage entries and history entries. When a key is absent
 * on load, its property keeps its initializer value, so the initializers act as defaults.
 * Extension-data dictionaries hold keys the classes don't declare, so those keys are written back
 * on save rather than dropped.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhrasePop.Core.Models;

public sealed class AppSettings
{
    [JsonPropertyName("hotstrings_enabled")]
    public bool HotstringsEnabled { get; set; }

    [JsonPropertyName("language")]
    public string Language { get; set; } = "de";

    /// <summary>
    /// An absent key leaves 0, and no range is enforced here.
    /// </summary>
    [JsonPropertyName("typing_cpm")]
    public int TypingCpm { get; set; }

    /// <summary>
    /// This and the other mode settings are plain strings: any text in the file loads unchanged,
    /// and nothing here limits them to values like the defaults.
    /// </summary>
    [JsonPropertyName("insert_click_mode")]
    public string InsertClickMode { get; set; } = "single";

    [JsonPropertyName("popup_transparency")]
    public int PopupTransparency { get; set; } = 6;

    [JsonPropertyName("popup_animation")]
    public bool PopupAnimationEnabled { get; set; } = true;

    [JsonPropertyName("popup_font_scale")]
    public int PopupFontScale { get; set; } = 100;

    [JsonPropertyName("snippet_sort_mode")]
    public string SnippetSortMode { get; set; } = "fixed";

    [JsonPropertyName("snippet_usage")]
    public Dictionary<string, SnippetUsage> SnippetUsage { get; set; } = new();

    /// <summary>
    /// Null and empty differ for every WhenWritingNull member: null leaves the key out on save,
    /// while an empty list is written as [].
    /// </summary>
    [JsonPropertyName("insert_history")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<InsertHistoryEntry>? InsertHistory { get; set; }

    [JsonPropertyName("usage_stats")]
    public UsageStats Statistics { get; set; } = new();

    [JsonPropertyName("hotkey_intro_shown")]
    public bool HotkeyIntroShown { get; set; }

    [JsonPropertyName("tour_hotkey_include_clipboard")]
    public bool TourHotkeyIncludeClipboard { get; set; } = true;

    [JsonPropertyName("theme_mode")]
    public string ThemeMode { get; set; } = "auto";

    /// <summary>
    /// The factory gives each AppSettings its own Hotkey, so changing one instance's hotkey leaves
    /// other defaults untouched. A popup_hotkey object in the file replaces this default entirely,
    /// and any field missing from it becomes an empty string.
    /// </summary>
    [JsonPropertyName("popup_hotkey")]
    public Hotkey PopupHotkey { get; set; } = Hotkey.DefaultPopup();

    [JsonPropertyName("popup_position_mode")]
    public string PopupPositionMode { get; set; } = "mouse";

    [JsonPropertyName("custom_placeholders")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? CustomPlaceholders { get; set; }

    [JsonPropertyName("hidden_builtin_placeholders")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? HiddenBuiltinPlaceholders { get; set; }

    [JsonPropertyName("custom_phrasepops")]
    public List<CustomPhrasePop> CustomPhrasePops { get; set; } = new();

    [JsonPropertyName("category_colors")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string>? CategoryColors { get; set; }

    [JsonPropertyName("category_order")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? CategoryOrder { get; set; }

    [JsonPropertyName("hidden_categories")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? HiddenCategories { get; set; }

    /// <summary>
    /// Null means no stored position and the key is left out on save; 0 is a real position and is
    /// written.
    /// </summary>
    [JsonPropertyName("uncategorized_index")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? UncategorizedIndex { get; set; }

    /// <summary>
    /// Unknown top-level keys are collected here on load and written again at the root on save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; set; } = new();
}

public sealed class UsageStats
{
    [JsonPropertyName("insert_count")]
    public long InsertCount { get; set; }

    [JsonPropertyName("characters_inserted")]
    public long CharactersInserted { get; set; }

    /// <summary>
    /// All three counters are long and stay 0 when their keys are absent.
    /// </summary>
    [JsonPropertyName("since_unix")]
    public long SinceUnix { get; set; }
}

/// <summary>Nothing here reads its fields; they round-trip unchanged.</summary>
public sealed class SnippetUsage
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; set; } = new();
}

/// <summary>Nothing here reads its fields; they round-trip unchanged.</summary>
public sealed class InsertHistoryEntry
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; set; } = new();
}

public sealed class Hotkey
{
    /// <summary>Modifier names joined by '+', e.g. "Ctrl+Shift".</summary>
    [JsonPropertyName("modifiers")]
    public string Modifiers { get; set; } = "";

    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    /// <summary>A new instance of the default popup hotkey, Ctrl+Shift+Space.</summary>
    public static Hotkey DefaultPopup() => new() { Modifiers = "Ctrl+Shift", Key = "Space" };
}
