namespace LegacyCommunityClient.Utilities
{
    /// <summary>
    /// A realm as the server's realm list gives it, with the storage folder its updates come from.
    /// </summary>
    public class RealmList
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string UpdateRepo { get; set; }
        public string Address { get; set; }
        public int AuthPort { get; set; }
    }
}
