namespace PhrasePop.Core.Cloud
{
    /// <summary>Typed result so callers can branch without scraping status codes.</summary>
    public enum ApiError
    {
        /// <summary>Offline / timeout / DNS — safe to retry later.</summary>
        Network,

        /// <summary>401 — token missing/expired; re-login.</summary>
        Unauthorized,

        /// <summary>409 — another device won; refetch + merge.</summary>
        Conflict,

        /// <summary>400 — our payload was rejected; surface, don't retry blindly.</summary>
        Invalid,

        /// <summary>429 — DO NOT hammer; back off.</summary>
        RateLimited,

        /// <summary>412 — this client predates a mandatory upgrade.
        /// Update the app; do not retry.</summary>
        PreconditionFailed,

        /// <summary>5xx — transient server trouble.</summary>
        Server
    }
}
