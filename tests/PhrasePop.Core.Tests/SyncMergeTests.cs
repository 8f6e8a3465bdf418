/*
 * Tests SyncMerge.Merge(base, local, remote), which combines two payloads against their common
 * base. Snippets are matched by id and merged field by field. A clash on one snippet yields a
 * conflict copy, and items without an id are dropped. Category order, category colours and unknown
 * keys each follow their own rules.
 */
using System.Text;
using System.Text.Json;
using PhrasePop.Core.Cloud;

namespace PhrasePop.Core.Tests;

public class SyncMergeTests
{
    private static SyncPayload P(string json) => SyncPayload.FromUtf8(Encoding.UTF8.GetBytes(json));

    /// <summary>
    /// Renders snippets as id:title:text joined by commas, so a missing text shows as an empty part
    /// after the last colon.
    /// </summary>
    private static string Titles(SyncPayload p) => string.Join(",", p.Snippets.Select(s => $"{s.Id}:{s.Title}:{s.Text}"));

    [Fact]
    public void ChangesFromBothSidesAreKept()
    {
        var basis = P("""{"snippets":[{"id":"a","title":"A","text":"a"},{"id":"b","title":"B","text":"b"},{"id":"c","title":"C","text":"c"}]}""");
        var local = P("""{"snippets":[{"id":"a","title":"A1","text":"a"},{"id":"b","title":"B","text":"b"}]}""");
        var remote = P("""{"snippets":[{"id":"a","title":"A","text":"a"},{"id":"b","title":"B","text":"b2"},{"id":"c","title":"C","text":"c"},{"id":"d","title":"D","text":"d"}]}""");

        // Local renamed a and deleted c; remote changed b's text and added d. Remote left c
        // unchanged, so the local deletion holds.
        Assert.Equal("a:A1:a,b:B:b2,d:D:d", Titles(SyncMerge.Merge(basis, local, remote)));
    }

    [Fact]
    public void SnippetRulesMergeFieldsCopyConflictsAndDropItemsWithoutId()
    {
        var fields = SyncMerge.Merge(
            P("""{"snippets":[{"id":"a","title":"A","text":"a"}]}"""),
            P("""{"snippets":[{"id":"a","title":"A1","text":"a"}]}"""),
            P("""{"snippets":[{"id":"a","title":"A","text":"a2"}]}"""));
        // The title changed only locally and the text only remotely, so both edits land in one
        // snippet.
        Assert.Equal("a:A1:a2", Titles(fields));

        // With no base, the same id with different titles is a conflict. Remote keeps id x, and
        // local becomes a copy with a new id, the suffix on its title and an empty key.
        var conflict = SyncMerge.Merge(null,
            P("""{"snippets":[{"id":"x","title":"L","key":"k"}]}"""),
            P("""{"snippets":[{"id":"x","title":"R","key":"k"}]}"""));
        Assert.Equal(2, conflict.Snippets.Count);
        Assert.Equal(("x", "R", "k"), (conflict.Snippets[0].Id, conflict.Snippets[0].Title, conflict.Snippets[0].Key));
        Assert.NotEqual("x", conflict.Snippets[1].Id);
        Assert.Equal(("L" + SyncMerge.KonfliktSuffix, ""), (conflict.Snippets[1].Title, conflict.Snippets[1].Key));

        var basis = P("""{"snippets":[{"id":"a","title":"A"}]}""");
        var withNullId = P("""{"snippets":[{"id":null,"title":"x"},{"id":"a","title":"A2"}]}""");
        // The item with a null id is dropped whether it comes from local or from remote.
        Assert.Equal("a:A2:", Titles(SyncMerge.Merge(basis, withNullId, basis)));
        Assert.Equal("a:A2:", Titles(SyncMerge.Merge(basis, basis, withNullId)));
    }

    [Fact]
    public void CategoriesAndUnknownKeysFollowTheirRules()
    {
        var merged = SyncMerge.Merge(
            P("""{"category_order":["A","B","C"],"category_colors":{"A":"red","B":"blue","C":"gray"}}"""),
            P("""{"category_order":["C","A"],"category_colors":{"A":"green","B":"blue","C":"gray"},"x":1,"y":1}"""),
            P("""{"category_order":["A","B","C","D"],"category_colors":{"A":"red","B":"yellow"},"y":2,"z":2}"""));

        // Local removed B and moved C to the front, and remote added D. The result keeps local's
        // order, leaves out B and appends D.
        Assert.Equal(["C", "A", "D"], merged.CategoryOrder);
        // Local changed A, while remote changed B and removed C; each one-sided change wins.
        Assert.Equal(new Dictionary<string, string> { ["A"] = "green", ["B"] = "yellow" }, merged.CategoryColors);
        // x comes only from local and z only from remote. y has no base value and is set
        // differently on each side, and it takes remote's 2.
        Assert.Equal("""{"x":1,"y":2,"z":2}""",
            JsonSerializer.Serialize(merged.Extra!.OrderBy(e => e.Key).ToDictionary(e => e.Key, e => e.Value)));
    }
}
