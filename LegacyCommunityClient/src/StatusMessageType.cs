namespace LegacyCommunityClient
{
    /// <summary>
    /// Types of status messages.
    /// </summary>
    public enum StatusMessageType
    {
        /// <summary>
        /// Values run 0 to 3 in this order. Reordering changes the numbers.
        /// </summary>
        GOOD, BAD, WARNING, INFO
    }
}
