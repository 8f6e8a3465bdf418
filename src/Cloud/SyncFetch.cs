namespace PhrasePop.Core.Cloud
{
    /// <summary>Outcome of fetching the cloud copy.</summary>
    public enum SyncFetch
    {
        /// <summary>A stored box was returned.</summary>
        Ok,
        /// <summary>304: passed version is current; nothing to merge.</summary>
        NotModified,
        /// <summary>No cloud box yet: push our snapshot.</summary>
        NotFound
    }
}
