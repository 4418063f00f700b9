/*
 * Shows the main window and, once its content has rendered, loads the update panel and checks the
 * server. The state indicator goes to in-progress, PingServer calls GetAsync on the ping route,
 * and the result picks the connected or unreachable text. Settings are loaded once, when the class
 * is first used, and kept in a static field, as is a single HttpClient, so every request uses the
 * same ServerUrl.
 */
using LegacyCommunityClient.Contracts;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;

namespace LegacyCommunityClient
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public static Settings _Config = Settings.Load();

        private static readonly HttpClient _Http = new HttpClient();

        public MainWindow()
        {
            InitializeComponent();
        }

        private async void Window_ContentRendered(object sender, EventArgs e)
        {
            updatePanel.Load();

            serverState.SetInProgress();
            bool online = await PingServer();
            serverState.SetInState(online, online ? $"已连接至服务器[{_Config.ServerUrl}]" : $"无法连接至服务器[{_Config.ServerUrl}]");
        }

        public static void SaveConfig()
        {
            _Config.Save();
        }

        public static async Task<bool> PingServer()
        {
            var response = await GetAsync<LegacyResponse>("/api/v1/server/ping");
            // GetAsync turns any exception into null, so an unreachable server, an error status or
            // an unreadable body all count as offline.
            return response != null && response.Success;
        }

        /// <summary>
        /// GET {ServerUrl}{path} with the JSON body read as T; null on any failure.
        /// </summary>
        public static async Task<T> GetAsync<T>(string path)
        {
            try
            {
                return await _Http.GetFromJsonAsync<T>(_Config.ServerUrl + path);
            }
            catch (Exception)
            {
                return default;
            }
        }
    }
}
