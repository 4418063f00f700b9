namespace LegacyCommunityClient.Contracts
{
    /// <summary>
    /// Response body for a account registration.
    /// </summary>
    public class RegisterResponse : LegacyResponse
    {
        /// <summary>
        /// Adds to the inherited Success and Message. It stays 0 when no id is set.
        /// </summary>
        public long AccountId { get; set; }
    }
}
