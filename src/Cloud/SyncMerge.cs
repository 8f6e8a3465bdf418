/*
 * Three-way merges two diverged sync payloads against their common base. Each payload member goes
 * to a helper suited to its shape: id-keyed item lists, ordered string lists, a string map, a
 * single value or unknown JSON fields. Items and single values count as changed when their JSON
 * serialization differs from the base. Item lists and string lists both use Umsortiert and
 * Verschraenken, first to decide which side's order leads and then to weave in the other side's
 * additions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PhrasePop.Core.Cloud;

public static class SyncMerge
{
    /// <summary>
    /// Marks the extra copy that keeps the local version when both sides hold the same id and there
    /// is no common base.
    /// </summary>
    public const string KonfliktSuffix = " (Konflikt)";

    /// <summary>
    /// Baut aus dem gemeinsamen Grund und den beiden voneinander abweichenden Staenden einen
    /// einzigen, in dem nichts zugrundegeht.
    /// </summary>
    public static SyncPayload Merge(SyncPayload? basis, SyncPayload local, SyncPayload remote)
    {
        // Captured before the null base is replaced, because only then does MergeItems turn
        // differing same-id items into two items instead of keeping one.
        bool ohneBasis = basis == null;
        if (basis == null) basis = new SyncPayload();

        return new SyncPayload
        {
            Schema = System.Math.Max(local.Schema, remote.Schema),
            Snippets = MergeItems(basis.Snippets, local.Snippets, remote.Snippets,
                (PhrasePop.Core.Models.Snippet s) => s.Id,
                (s, id) => { s.Id = id; s.Title += KonfliktSuffix; s.Key = ""; }, ohneBasis),
            CustomPhrasePops = MergeItems(basis.CustomPhrasePops, local.CustomPhrasePops, remote.CustomPhrasePops,
                (PhrasePop.Core.Models.CustomPhrasePop c) => c.Id,
                (c, id) => { c.Id = id; c.Name += KonfliktSuffix; }, ohneBasis),
            CategoryOrder = MergeOrderedSet(basis.CategoryOrder, local.CategoryOrder, remote.CategoryOrder),
            CategoryColors = MergeDictionary(basis.CategoryColors, local.CategoryColors, remote.CategoryColors),
            HiddenCategories = MergeOrderedSet(basis.HiddenCategories, local.HiddenCategories, remote.HiddenCategories),
            UncategorizedIndex = Pick(basis.UncategorizedIndex, local.UncategorizedIndex, remote.UncategorizedIndex),
            CustomPlaceholders = MergeOrderedSet(basis.CustomPlaceholders, local.CustomPlaceholders, remote.CustomPlaceholders),
            HiddenBuiltinPlaceholders = MergeOrderedSet(basis.HiddenBuiltinPlaceholders, local.HiddenBuiltinPlaceholders, remote.HiddenBuiltinPlaceholders),
            Extra = MergeExtra(local.Extra, remote.Extra),
        }.Clone();
    }

    /// <summary>
    /// Local wins only if it moved away from the base; otherwise remote is taken. Example: base 3,
    /// local 3, remote 5 gives 5.
    /// </summary>
    private static T Pick<T>(T basis, T local, T remote) =>
        !SyncPayload.Same(local, basis) ? local : remote;

    /// <summary>
    /// Ids are visited in local order and then new remote ones, and each is resolved against its
    /// base entry. The order is then rebuilt, and conflict copies follow their remote counterpart.
    /// </summary>
    private static List<T> MergeItems<T>(
        List<T> basis, List<T> local, List<T> remote,
        System.Func<T, string?> idOf, System.Action<T, string> setId, bool ohneBasis) where T : class
    {
        // Null or empty ids are skipped, and for a duplicate id only the first occurrence counts.
        Dictionary<string, T> ById(List<T> list, System.Func<T, string?> idOf)
        {
            var dict = new Dictionary<string, T>();
            foreach (var item in list)
            {
                string id = idOf(item) ?? "";
                if (id.Length > 0) dict.TryAdd(id, item);
            }
            return dict;
        }

        var basisById = ById(basis, idOf);
        var localById = ById(local, idOf);
        var remoteById = ById(remote, idOf);

        var localOrder = local.Select(idOf).OfType<string>().Where(localById.ContainsKey).Distinct().ToList();
        var remoteOrder = remote.Select(idOf).OfType<string>().Where(remoteById.ContainsKey).Distinct().ToList();

        var result = new Dictionary<string, T>();
        var copyIds = new Dictionary<string, string>(); // Quellkennung -> neue Kennung (Kopie im Konflikt)
        foreach (var id in localOrder.Concat(remoteOrder).Distinct())
        {
            localById.TryGetValue(id, out var l);
            remoteById.TryGetValue(id, out var r);
            basisById.TryGetValue(id, out var b);

            if (b == null)
            {
                // Without any base, two differing versions conflict: remote keeps the id and the
                // local one is emitted later as a copy. With a base, an id new to it takes the
                // local version.
                if (ohneBasis && l != null && r != null && !SyncPayload.Same(l, r))
                {
                    result[id] = r;
                    copyIds[id] = System.Guid.NewGuid().ToString("N");
                }
                else result[id] = l ?? r!;
            }
            else
            {
                bool lChanged = l == null || !SyncPayload.Same(l, b);
                bool rChanged = r == null || !SyncPayload.Same(r, b);
                if (l == null && r == null) continue;
                // A deletion against an unchanged base drops the item, but an edit on the other
                // side survives it. When both sides edited the item, MergeFields combines them.
                if (l == null) { if (rChanged) result[id] = r!; }
                else if (r == null) { if (lChanged) result[id] = l; }
                else result[id] = !lChanged ? r : !rChanged ? l : MergeFields(b, l, r);
            }
        }

        var basisOrder = basis.Select(idOf).ToList();
        bool lMoved = Umsortiert(basisOrder, localOrder);
        bool rMoved = Umsortiert(basisOrder, remoteOrder);
        List<string> starke, schwache;
        // Remote order leads unless only local reordered the ids it shares with the base;
        // additions and deletions alone don't count as reordering.
        if (!lMoved || rMoved) { starke = remoteOrder; schwache = localOrder; }
        else { starke = localOrder; schwache = remoteOrder; }
        var merged = Verschraenken(starke, schwache, result.ContainsKey);
        var output = new List<T>();
        foreach (var id in merged)
        {
            output.Add(result[id]);
            // The copy is a fresh deep copy of the local item, re-identified and renamed through
            // setId.
            if (copyIds.TryGetValue(id, out var neu))
            {
                var kopie = Kopie(localById[id]);
                setId(kopie, neu);
                output.Add(kopie);
            }
        }
        return output;
    }

    /// <summary>
    /// For each JSON property, the local state wins if local changed it from the base by value,
    /// addition or removal; otherwise the remote state is used. Properties only the base has are
    /// dropped. Example: base {a:1,b:1}, local {a:2,b:1}, remote {a:1,b:3} gives {a:2,b:3}.
    /// </summary>
    private static T MergeFields<T>(T basis, T local, T remote)
    {
        var b = JsonSerializer.SerializeToNode(basis) as JsonObject;
        var l = JsonSerializer.SerializeToNode(local) as JsonObject;
        var r = JsonSerializer.SerializeToNode(remote) as JsonObject;
        var merged = new JsonObject();
        var felder = l.Select(p => p.Key).Concat(r.Select(p => p.Key)).Distinct().ToList();
        foreach (var feld in felder)
        {
            JsonNode? lv = l.TryGetPropertyValue(feld, out var x) ? x : null;
            JsonNode? rv = r.TryGetPropertyValue(feld, out var y) ? y : null;
            JsonNode? bv = b.TryGetPropertyValue(feld, out var z) ? z : null;
            bool haveL = l.ContainsKey(feld), haveR = r.ContainsKey(feld), haveB = b.ContainsKey(feld);
            bool lChanged = haveL != haveB || !JsonNode.DeepEquals(lv, bv);
            var chosen = lChanged ? (haveL ? lv : null) : (haveR ? rv : null);
            bool havePresent = lChanged ? haveL : haveR;
            // Cloned because a JsonNode can have only one parent.
            if (havePresent) merged[feld] = chosen?.DeepClone();
        }
        return JsonSerializer.Deserialize<T>(merged)!;
    }

    /// <summary>
    /// Felder, die die jeweilige App nicht kennt, bleiben erhalten. Im Konflikt gewinnt die Gegenseite.
    /// </summary>
    private static Dictionary<string, JsonElement>? MergeExtra(
        Dictionary<string, JsonElement>? local, Dictionary<string, JsonElement>? remote)
    {
        if (local == null) return remote;
        if (remote == null) return local;
        var res = new Dictionary<string, JsonElement>(remote);
        foreach (var (k, v) in local) res.TryAdd(k, v);
        return res;
    }

    private static T Kopie<T>(T item) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(item))!;

    /// <summary>
    /// True when the ids shared with the base appear in a different relative order. Example: base
    /// [A,B,C] and side [C,A,D] compare [A,C] with [C,A], so it returns true.
    /// </summary>
    private static bool Umsortiert(List<string> basis, List<string> seite)
    {
        var basisSet = new HashSet<string>(basis);
        var seiteSet = new HashSet<string>(seite);
        return !basis.Where(seiteSet.Contains).SequenceEqual(seite.Where(basisSet.Contains));
    }

    /// <summary>
    /// Starts from the filtered primary order and inserts each missing secondary id right after the
    /// secondary id before it, or at the front if none came before. Secondary ids after the last
    /// one already present are appended. Example: primary [A,C] and secondary [X,A,Y,C,Z] give
    /// [X,A,Y,C,Z].
    /// </summary>
    private static List<string> Verschraenken(List<string> primaer, List<string> sekundaer,
        System.Func<string, bool> behalten)
    {
        var ergebnis = primaer.Where(behalten).ToList();
        var drin = new HashSet<string>(ergebnis);
        var sekundaerBehalten = sekundaer.Where(behalten).ToList();
        int anhangAb = sekundaerBehalten.Count;
        while (anhangAb > 0 && !drin.Contains(sekundaerBehalten[anhangAb - 1])) anhangAb--;
        string? vorher = null;
        for (int i = 0; i < sekundaerBehalten.Count; i++)
        {
            string id = sekundaerBehalten[i];
            if (!ergebnis.Contains(id))
            {
                if (i >= anhangAb) ergebnis.Add(id);
                else ergebnis.Insert(vorher == null ? 0 : ergebnis.IndexOf(vorher) + 1, id);
            }
            vorher = id;
        }
        return ergebnis;
    }

    /// <summary>
    /// An entry is kept if both sides have it or if one side added it. If one side removed a base
    /// entry, it is dropped even when the other side kept it.
    /// </summary>
    private static List<string> MergeOrderedSet(List<string> basis, List<string> local, List<string> remote)
    {
        var bSet = new HashSet<string>(basis);
        var lSet = new HashSet<string>(local);
        var rSet = new HashSet<string>(remote);
        var localList = local.Distinct().ToList();
        var remoteList = remote.Distinct().ToList();
        List<string> primaer, sekundaer;
        if (Umsortiert(basis, localList) && !Umsortiert(basis, remoteList))
        { primaer = localList; sekundaer = remoteList; }
        else { primaer = remoteList; sekundaer = localList; }

        return Verschraenken(primaer, sekundaer, id =>
            (lSet.Contains(id) && rSet.Contains(id)) || (lSet.Contains(id) && !bSet.Contains(id)) || (rSet.Contains(id) && !bSet.Contains(id)));
    }

    /// <summary>
    /// For each key, a local value equal to the base defers to remote; otherwise local wins,
    /// including a local removal, and a null result drops the key. Example: base red, local red,
    /// remote blue gives blue. Keys found only in the base disappear.
    /// </summary>
    private static Dictionary<string, string> MergeDictionary(
        Dictionary<string, string> basis, Dictionary<string, string> local, Dictionary<string, string> remote)
    {
        var res = new Dictionary<string, string>();
        foreach (var key in local.Keys.Concat(remote.Keys).Distinct())
        {
            basis.TryGetValue(key, out var b);
            local.TryGetValue(key, out var l);
            remote.TryGetValue(key, out var r);
            string? value = l == b ? r : l;
            if (value != null) res[key] = value;
        }
        return res;
    }
}
