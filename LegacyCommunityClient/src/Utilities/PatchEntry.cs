namespace LegacyCommunityClient.Utilities
{
    /// <summary>
    /// One line of a patch table (legacy.lpt).
    /// </summary>
    public class PatchEntry
    {
        public string FileHash { get; set; }
        public long FileSize { get; set; }
        public bool Compressed { get; set; }
    }
}
