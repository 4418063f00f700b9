namespace LegacyCommunityClient.Utilities
{
    /// <summary>
    /// Storage details that the server hands out for Legacy.OSS.
    /// </summary>
    public class OSSData
    {
        public string Endpoint { get; set; }
        public string Key { get; set; }
        public string Secret { get; set; }
        public string Bucket { get; set; }
    }
}
