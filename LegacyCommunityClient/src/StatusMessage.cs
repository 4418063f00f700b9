using System;

namespace LegacyCommunityClient
{
    /// <summary>
    /// One line of the update's debug log.
    /// </summary>
    public class StatusMessage
    {
        public string Message { get; set; }
        public StatusMessageType Type { get; set; }
        public DateTime Time { get; set; }
    }
}
