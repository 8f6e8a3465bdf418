namespace PhrasePop.Core.Cloud
{
    using System.Threading.Tasks;

    /// <summary>Seam between the sync engine and the local store, which
    /// implements this.</summary>
    public interface ISyncHost
    {
        /// <summary>Snapshot everything the active user owns.</summary>
        Task<SyncPayload> CaptureAsync();

        /// <summary>Write a merged snapshot back.</summary>
        Task<SyncApply> ApplyAsync(SyncPayload expectedLocal, SyncPayload merged);
    }

    /// <summary>Outcome of a guarded local apply.</summary>
    public enum SyncApply
    {
        /// <summary>Merged snapshot written locally.</summary>
        Applied,

        /// <summary>Local data changed since sync started; skip for now and let the next
        /// cycle merge the newer state.</summary>
        LocalChanged,

        /// <summary>The apply was deliberately put off; report it as such, not as
        /// a failure.</summary>
        Deferred
    }
}
