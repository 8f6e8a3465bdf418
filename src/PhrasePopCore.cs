using System.Text.Json;
using PhrasePop.Core.Models;

namespace PhrasePop.Core;

/// <summary>The local snippet store: snippets.json (a JSON array of snippets) in the data folder.</summary>
public sealed class PhrasePopCore
{
    private readonly string _dataDirectory;

    public List<Snippet> Snippets { get; }

    /// <summary>Loads snippets.json from the folder when it exists.</summary>
    public PhrasePopCore(string dataDirectory)
    {
        _dataDirectory = dataDirectory;
        var path = SnippetsPath;
        Snippets = File.Exists(path)
            ? JsonSerializer.Deserialize<List<Snippet>>(File.ReadAllBytes(path)) ?? []
            : [];
    }

    private string SnippetsPath => Path.Combine(_dataDirectory, "snippets.json");

    /// <summary>Writes the list back, creating the folder.</summary>
    public void SaveSnippets()
    {
        Directory.CreateDirectory(_dataDirectory);
        File.WriteAllBytes(SnippetsPath, JsonSerializer.SerializeToUtf8Bytes(Snippets));
    }
}
