namespace LegacyCommunityClient.Contracts
{
    /// <summary>
    /// Request body for a account registration.
    /// </summary>
    public class RegisterRequest
    {
        /// <summary>
        /// Plain settable properties. No check is made here on length, format or presence of any
        /// field.
        /// </summary>
        public string Username { get; set; }
        public string Password { get; set; }
        public string Email { get; set; }
        public string RecruiterCode { get; set; }
    }
}
