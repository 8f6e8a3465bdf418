namespace PhrasePop.Core.Cloud
{
    /// <summary>State for the sync indicator.</summary>
    public enum SyncState
    {
        /// <summary>Signed out: nothing to do.</summary>
        Off,
        /// <summary>Signed in, no work in flight.</summary>
        Ready,
        /// <summary>Pull / merge / push in flight.</summary>
        Syncing,
        /// <summary>Password unavailable.</summary>
        NeedsPassword,
        /// <summary>
        /// Sync failed. A put-off local apply shows as Deferred and an outdated build as
        /// NeedsUpdate, not as this.
        /// </summary>
        Error,
        /// <summary>This build predates a mandatory upgrade; sync resumes after
        /// the user installs an update.</summary>
        NeedsUpdate,
        /// <summary>Sync settled but applying locally was put off; nothing failed.</summary>
        Deferred
    }
}
