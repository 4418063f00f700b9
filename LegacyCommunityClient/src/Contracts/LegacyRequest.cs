namespace LegacyCommunityClient.Contracts
{
    /// <summary>
    /// Request wrapper for Legacy framework.
    /// </summary>
    public class LegacyRequest
    {
        /// <summary>
        /// Has no members. It is only a common base type for requests.
        /// </summary>
        public LegacyRequest()
        {
        }
    }
}
