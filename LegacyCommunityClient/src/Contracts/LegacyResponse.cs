using System.Collections.Generic;

namespace LegacyCommunityClient.Contracts
{
    /// <summary>
    /// Response wrapper for Legacy framework.
    /// </summary>
    public class LegacyResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// Nothing here initializes this list, so it may be null when the server sends none.
        /// </summary>
        public List<string> Message { get; set; }
    }
}
