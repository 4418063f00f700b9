using System;
using System.IO;
using System.Text.Json;

namespace LegacyCommunityClient
{
    /// <summary>
    /// The client's settings, kept as config.json in the client folder.
    /// </summary>
    public class Settings
    {
        private static readonly string FilePath = Path.Combine(Environment.CurrentDirectory, "config.json");

        public string ServerUrl { get; set; } = "http://localhost:5000";
        public UpdateSettings Update { get; set; } = new UpdateSettings();

        public class UpdateSettings
        {
            public bool AutoStart { get; set; }
            public int RealmId { get; set; }
            public Int64 LastCacheCleared { get; set; }
            public string ClientDir { get; set; } = Environment.CurrentDirectory;
        }

        /// <summary>
        /// Reads the file, or writes it with the defaults when it is absent.
        /// </summary>
        public static Settings Load()
        {
            if (!File.Exists(FilePath))
            {
                var defaults = new Settings();
                defaults.Save();
                return defaults;
            }
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath));
        }

        public void Save()
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
