/*
 * Drives the client update and the launch button. Load calls InitUpdate, which reads the local
 * build, pings the server, builds a storage client from server-sent credentials and fills the
 * realm list, then enables the update grid. Picking a realm downloads that realm's build file into
 * ServerBuild and ClearCacheTimestamp. Play_Click runs UpdateClient once and launches the client
 * on later clicks. UpdateClient fetches the master patch table and one table per MPQ archive,
 * downloads missing base files whole, then replaces changed entries inside archives by comparing
 * hashes with each archive's embedded table. It then extracts fonts, stamps the executable
 * version, writes realm settings and may clear the cache; every step logs to DebugMessages for the
 * debug window.
 */
using LegacyCommunityClient.Utilities;
using MaterialDesignThemes.Wpf;
using MpqLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace LegacyCommunityClient.Controls
{

    // ---- 更新控制器 -------------------------------------------------
    // * 实际更新过程的代码所在。

    public partial class UpdatePanel : UserControl
    {

        /// <summary>
        /// Filled by InitUpdate and bound as the realm combo box's ItemsSource; stays null if the
        /// realm list request fails.
        /// </summary>
        private List<RealmList> Realms;
        /// <summary>
        /// Set while UpdateClient runs so a second Play click returns at once; cleared by
        /// ResetUpdateState and at the end of a finished update.
        /// </summary>
        private bool Updating = false;
        /// <summary>
        /// Once true, Play launches the client instead of updating; only ResetUpdateState_Click
        /// sets it back to false.
        /// </summary>
        private bool ClientUpdated = false;

        /// <summary>
        /// Built in InitUpdate from the endpoint, key, secret and bucket the server returns. The
        /// realm list is only bound after this succeeds, so the realm handlers that download with
        /// it only see a selection once it exists.
        /// </summary>
        private Legacy.OSS _OSS = null;
        /// <summary>
        /// First field of the realm's build file. It is shown in the label, written into Wow.exe
        /// and logged as the target build; a failed or empty fetch leaves the previous value in
        /// place.
        /// </summary>
        private UInt16 ServerBuild;

        /// <summary>
        /// Second field of the build file, compared with the configured LastCacheCleared after an
        /// update to decide whether the Cache folder is wiped.
        /// </summary>
        private Int64 ClearCacheTimestamp;  // 缓存强制清理时间戳

        public UpdatePanel()
        {
            InitializeComponent();
            LoadBackground();
        }

        /// <summary>
        /// Optional background: if Update.jpg is absent from the current directory, the control
        /// keeps whatever the XAML sets.
        /// </summary>
        private void LoadBackground()
        {
            var background = Environment.CurrentDirectory + "\\Update.jpg";
            if (File.Exists(background))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole file during EndInit, so WPF does not keep the file
                // locked and it can be replaced while the program runs.
                image.CacheOption = BitmapCacheOption.OnLoad;   // 实时载入此文件，以灵活更改它
                image.UriSource = new Uri(background);
                image.EndInit();
                updaterBg.Source = image;
            }
        }

        /// <summary>
        /// Grows for the life of the control; nothing here clears it, so the debug window shows
        /// every run since Load.
        /// </summary>
        private readonly List<StatusMessage> DebugMessages = new List<StatusMessage>();

        // 初始化更新组件的调用入口
        public void Load()
        {
            // InitUpdate is async void, so Load returns before initialisation finishes and these
            // labels are cleared first.
            updaterText.Content = string.Empty;
            updaterProgressText.Content = string.Empty;
            resetUpdateState.Visibility = Visibility.Hidden;

            AppendStatusMessage("初始化遗产工具箱[211104]更新模组。");
            InitUpdate();
        }

        // 判断相对路径在拼接后是否仍位于指定目录之内
        private static bool IsPathInside(string baseDir, string relative)
        {
            // The trailing separator stops a sibling folder from passing the prefix test: with
            // base C:\Game, a path resolving to C:\Game2\x would otherwise start with "C:\Game".
            // GetFullPath folds any ".." segments before the comparison.
            string basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(basePath, relative));
            // Comparison ignores case, matching Windows path rules; a rooted relative path makes
            // Combine return it unchanged, and it then fails unless it happens to lie under
            // baseDir.
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        private void UpdateClientBuild()
        {
            // A result of 0 is the marker for an unreadable build, used both here and in
            // InitUpdate.
            UInt16 build = Updater.GetClientBuild();
            clientBuildStatus.Content = build != 0 ? $"本地版本：{build}" : $"本地版本：[无法获取]";
        }

        // ---- 初始化更新组件 -----------------------------------------

        private async void InitUpdate()
        {
            // Each stage depends on the one before it. A failure writes a status, shows the debug
            // toggle and returns, leaving the update grid disabled, because it is only enabled on
            // the last line.
            var config = MainWindow._Config.Update;
            autoStart.IsChecked = config.AutoStart;     // 重置自动启动

            ResetUpdateState();
            updateInitStatus.Content = "获取客户端信息";

            // * 获取客户端信息尝试更新配置里的档案路径及Wow.exe build
            UInt16 build = Updater.GetClientBuild();
            AppendStatusMessage(build != 0 ? $"客户端版本：{build}" : $"无法获取客户端版本。如果你的客户端路径没有问题，很可能说明Wow.exe文件为不受支持的国服特供版，请手动删除后重新更新。", build != 0 ? StatusMessageType.GOOD : StatusMessageType.BAD);
            clientBuildStatus.Content = build != 0 ? $"本地版本：{build}" : $"本地版本：[无法获取]";
            // Each Task.Delay(1000) here adds one second before the next stage starts.
            await Task.Delay(1000);

            // * 尝试握手云端 （通过可用性）
            if (!await MainWindow.PingServer())
            {
                updateInitStatus.Content = "与服务器握手失败，初始化终止。";
                AppendStatusMessage("与服务器握手失败，无法继续执行后续更新任务。这可能由网络通信失败、服务器离线或工具箱过期导致。", StatusMessageType.BAD);
                updateInitDebugToggle.Visibility = Visibility.Visible;
                return;
            }

            // * 尝试获取Legacy.OSS参数并初始化
            updateInitStatus.Content = "获取存储服务信息";
            // A null result counts as failure; _OSS is only assigned on success, and UpdateClient
            // and the build lookup depend on it.
            var ossData = await MainWindow.GetAsync<OSSData>("/api/v1/server/oss_info");
            if (ossData != null)
            {
                _OSS = new Legacy.OSS(ossData.Endpoint, ossData.Key, ossData.Secret, ossData.Bucket);
                AppendStatusMessage($"更新服务初始化成功，连接至数据集[{ossData.Endpoint}/{ossData.Bucket}]。", StatusMessageType.GOOD);
                await Task.Delay(1000);
            }
            else
            {
                updateInitStatus.Content = "无法连接至更新服务，初始化终止。";
                AppendStatusMessage($"无法初始化更新服务，无法继续执行后续更新任务。", StatusMessageType.BAD);
                updateInitDebugToggle.Visibility = Visibility.Visible;
                return;
            }

            // * 尝试获取服务器列表
            updateInitStatus.Content = "获取服务器列表";
            Realms = await MainWindow.GetAsync<List<RealmList>>("/api/v1/server/realmlist");
            // A null list and an empty list both abort initialisation.
            if (Realms != null && Realms.Count > 0)
            {
                AppendStatusMessage($"已获取服务器列表，共{Realms.Count}项", StatusMessageType.GOOD);
                realmlist.ItemsSource = Realms;

                // 无需选择服务器。不要画蛇添足，现在没有分区服务器。
                realmlist.SelectedValue = Realms.Count == 1 ? Realms[0].Id : MainWindow._Config.Update.RealmId;
                // Not awaited (async void), so initialisation carries on while the build file
                // downloads.
                UpdateSelectedRealmlistUpdateBuild();
                await Task.Delay(1000);
            }
            else
            {
                updateInitStatus.Content = "无法获取服务器列表，初始化终止。";
                AppendStatusMessage($"未获取服务器列表，无法继续执行后续更新任务。", StatusMessageType.BAD);
                updateInitDebugToggle.Visibility = Visibility.Visible;
                return;
            }
   
            // * 准备并开放更新界面
            updateInitStatus.Content = "更新服务初始化成功。";
            updateInitGrid.Visibility = Visibility.Hidden;
            updateGrid.IsEnabled = true;
        }

        // 写入文本调试消息
        private void AppendStatusMessage(string content, StatusMessageType type = StatusMessageType.INFO)
        {
            // Time is taken when the message is added, so the debug window shows when each step
            // ran.
            DebugMessages.Add(new StatusMessage { Message = content, Type = type, Time = DateTime.Now });
        }

        // 在下拉菜单鼠标移开时更新右下角的检索版本标签
        private async void UpdateSelectedRealmlistUpdateBuild()
        {
            // The build file is text such as "12340:42": the part before the colon becomes
            // ServerBuild (12340), the part after becomes ClearCacheTimestamp (42).
            if (realmlist.SelectedItem is RealmList realm)
            {
                string path = $"updates/{realm.Id}/build";
                // Play is disabled only for the download, so an update cannot start while
                // ServerBuild is being replaced.
                play.IsEnabled = false;     // 获取更新版本前不可开始更新
                string result = await _OSS.DownloadTextAsync(path);
                // Play is re-enabled whether or not the fetch returned anything.
                play.IsEnabled = true;
                // An empty string is the failure result; ServerBuild and ClearCacheTimestamp then
                // keep their earlier values.
                if (result == string.Empty)
                {
                    updateBuildStatus.Content = "更新版本：[无法获取]";
                }
                else
                {
                    string[] result_data = result.Split(':');
                    ServerBuild = Convert.ToUInt16(result_data[0]);
                    ClearCacheTimestamp = Convert.ToInt64(result_data[1]);
                    updateBuildStatus.Content = $"更新版本：{ServerBuild}";
                }
            }
            else
            {
                updateBuildStatus.Content = "更新版本：[未选择服务器]";
            }
        }

        // ---- 更新按钮 ---------------------------------------------

        private async void Play_Click(object sender, RoutedEventArgs e)
        {
            // Without this guard, a click during an update would start a second UpdateClient on
            // the same fields and archives.
            if(Updating)
            {
                return;     // 不要造成用户的想象
            }

            if(!ClientUpdated)
            {
                try
                {
                    // FileNotFoundException from a failed download and any IO error from archive
                    // or file work end up here. ClientUpdated stays false, so the next click
                    // retries the full update.
                    await UpdateClient();
                }
                catch (Exception ex)
                {
                    AppendStatusMessage($"更新失败：{ex.Message}", StatusMessageType.BAD);
                    ResetUpdateState();
                    updaterProgressText.Content = "更新失败，请通过调试窗口了解详细信息。";
                }
            }
            else
            {
                // Reached only after a finished update, until the reset button clears
                // ClientUpdated.
                Updater.StartClient();
            }
        }

        private async Task UpdateClient()
        {
            // With no realm selected, it returns before Updating is set, so the panel stays idle.
            var realm = realmlist.SelectedItem as RealmList;
            if (realm == null) return;  // 可以更改这句，用于自动启用的情况
            Updating = true;
            updaterIcon.Kind = PackIconKind.Timer;
            updaterText.Content = "正在更新";
            updaterProgressBar.Visibility = Visibility.Visible;
            updaterProgressBar.IsIndeterminate = true;
            updaterProgressBar.Value = 0;
            updaterProgressText.Content = "准备更新...";

            // 随后从配置里写入以下信息字段：
            // 客户端根目录、服务器编号、字体配置

            byte verHigh = 0;
            byte verMid = 0;
            byte verLow = 1;    // 暂时支持4字节，
            // Updates are written under the process's current directory; the two cleanup menu
            // handlers below use the configured ClientDir instead.
            string client_dir = Environment.CurrentDirectory;

            // 通过服务器编号获取参数：
            // 远程仓库根目录路径

            string remote_root = realm.UpdateRepo;

            // 通过约定获取参数：
            // 编码表名
            string lpt_file_name = "legacy.lpt";

            # region 1. 构建本地配置

            AppendStatusMessage("客户端根目录[" + client_dir + "]", StatusMessageType.INFO);
            // A missing Wow.exe only warns. The version step later opens it with OpenOrCreate, so
            // the file is created if still absent.
            if (!File.Exists(client_dir + "\\Wow.exe"))
            {
                AppendStatusMessage("在指定的客户端根目录中未发现主程序，工具箱可能无法将此目录更新为可用状态。", StatusMessageType.WARNING);
            }

            AppendStatusMessage("更新服务节点[" + remote_root + "]", StatusMessageType.INFO);
            updaterProgressText.Content = "验证服务...";

            AppendStatusMessage($"指定更新的档案版本为[{ServerBuild}]", StatusMessageType.GOOD);

            // 从编码表里构建更新数据...

            string update_dir = client_dir + "/Updates";
            AppendStatusMessage("初始化更新工作目录[" + update_dir + "]", StatusMessageType.INFO);
            // Updates is a scratch folder for tables and downloaded entries; it is deleted
            // recursively once the update succeeds.
            if (!Directory.Exists(update_dir))
                Directory.CreateDirectory(update_dir);

            # endregion

            # region 2. 获取主编码表

            updaterProgressText.Content = "获取编码表...";
            AppendStatusMessage("尝试获取主编码表", StatusMessageType.INFO);
            // A missing master table ends the update without an exception, so Play_Click's catch
            // does not run and the state is reset here instead.
            if (!await _OSS.DownloadAsync($"{remote_root}/{lpt_file_name}", update_dir + "/" + lpt_file_name, false))
            {
                AppendStatusMessage("无法获取主编码表，更新终止", StatusMessageType.BAD);
                ResetUpdateState();
                updaterProgressText.Content = "更新失败，请通过调试窗口了解详细信息。";
                return;
            }
            string lpt_text_remote_root = File.ReadAllText(update_dir + "/" + lpt_file_name);
            // ParsePatchTable yields a map from relative path to PatchEntry; keys are unique, so
            // each later Add keyed by them cannot collide.
            var lpt_remote = Updater.ParsePatchTable(lpt_text_remote_root);  // 远程编码表
            AppendStatusMessage($"成功获取主编码表，已解析{lpt_remote.Count}项文档信息", StatusMessageType.GOOD);

            // 提前获取已有补丁档案的编码表，准备全面更新
            var lpt_patches_remote = new Dictionary<string, Dictionary<string, PatchEntry>>();
            foreach (var entry_remote in lpt_remote)
            {
                // A key containing ".MPQ" (case-sensitive) marks an archive that has its own table
                // at remote_root/key/legacy.lpt, saved under Updates/key/legacy.lpt.
                if (entry_remote.Key.Contains(".MPQ"))
                {
                    // The key is used both under the client folder and under Updates, so it must
                    // stay inside both.
                    if (!IsPathInside(client_dir, entry_remote.Key) || !IsPathInside(update_dir, entry_remote.Key))
                    {
                        AppendStatusMessage($"忽略路径超出客户端目录的条目[{entry_remote.Key}]", StatusMessageType.WARNING);
                        continue;
                    }
                    // If an archive's own table cannot be downloaded, the archive is left out of
                    // the inner comparison in step 4 and is only handled as a base file.
                    if(await _OSS.DownloadAsync($"{remote_root}/{entry_remote.Key}/{lpt_file_name}", update_dir + "/" + entry_remote.Key + "/" + lpt_file_name, false))
                    {
                        string patch_lpt_text = File.ReadAllText(update_dir + "/" + entry_remote.Key + "/" + lpt_file_name);
                        var patch_lpt = Updater.ParsePatchTable(patch_lpt_text);
                        lpt_patches_remote.Add(entry_remote.Key, patch_lpt);
                        AppendStatusMessage($"成功获取[{entry_remote.Key}]的编码表，已解析{patch_lpt.Count}项文档信息", StatusMessageType.GOOD);
                    }
                }
            }
            
            # endregion

            # region 3. 扫描并获取缺失或不正确的基础文档

            updaterProgressText.Content = "检查文件...";
            AppendStatusMessage("检查本地文档", StatusMessageType.INFO);
            var archive_update = new Dictionary<string, PatchEntry>();
            // Second pass over the same master table. A file that already exists is left as it is
            // in this step whatever its hash; only the MPQ entries compared in step 4 are checked
            // further.
            foreach (var entry_remote in lpt_remote)
            {
                // 对基础更新文件，这里只做文件是否存在检查
                // 其内部文件将会在之后的步骤中检查
                // 尽量避免编写重复的检查代码
                // 不存在，加进更新列表
                if (!IsPathInside(client_dir, entry_remote.Key))
                {
                    AppendStatusMessage($"忽略路径超出客户端目录的条目[{entry_remote.Key}]", StatusMessageType.WARNING);
                    continue;
                }
                if (!File.Exists(client_dir + "\\" + entry_remote.Key))
                {
                    archive_update.Add(entry_remote.Key, entry_remote.Value);
                    continue;
                }
            }

            // The bar switches from indeterminate to byte counts, with Maximum set to the summed
            // sizes of the queued base files.
            updaterProgressBar.IsIndeterminate = false;

            long update_files = archive_update.Count;
            long total_size = Updater.GetTotalDataSize(archive_update);
            long downloaded_size = 0;
            updaterProgressBar.Maximum = total_size;
            AppendStatusMessage($"发现{update_files}项基础文档更新需求，总下载数据量{total_size}B", StatusMessageType.GOOD);
            // Adds each chunk's Delta and pushes the total to the UI thread through
            // Dispatcher.Invoke. For example, 512 of 2048 bytes shows 25.00%.
            Legacy.OSS.OSSTransferEventHandler archive_progress = (sender, args) =>
            {
                downloaded_size += args.Delta;
                Dispatcher.Invoke(() =>
                {
                    updaterProgressBar.Value = downloaded_size;
                    updaterProgressText.Content = $"获取基础文档 {((double)downloaded_size / total_size * 100):F2}% ({downloaded_size}/{total_size})";
                });
            };
            // Attached only around this loop, so step 4 can count its bytes with its own handler
            // and totals.
            _OSS.OnDownloaded += archive_progress;
            // 先更新补丁档案本体
            foreach (var archive in archive_update)
            {
                // Base files go straight to their final place under the client folder; the entry's
                // Compressed flag is passed through to the download.
                if (!await _OSS.DownloadAsync($"{remote_root}/{archive.Key}", $"{client_dir}/{archive.Key}", archive.Value.Compressed))
                {
                    // Ends the whole update; Play_Click catches it and resets the state.
                    throw new FileNotFoundException($"无法获取基础文档[{archive.Key}]");
                }
            }
            _OSS.OnDownloaded -= archive_progress;

            # endregion

            # region 4. 按文档扫描+更新需求

            // The same counters and bar are reused for the archive-content phase.
            update_files = 0;
            total_size = 0;
            downloaded_size = 0;
            updaterProgressBar.Value = 0;
            updaterProgressBar.IsIndeterminate = true;
            updaterProgressText.Content = $"检查本地基础文档...";

            // 现在开始比较赖文件内部数据
            // 程序调用的幅度有点难看
            // 先列出需要检查的幅度 -> 准备读取Legacy.lpt -> 比对本地Legacy.lpt（注意不存在/读取失败的情况） -> 添加至需要更新的文件列表
            // 列表<补丁档案文件名, <子文件名, 编码条目>>
            var lpt_patches_update = new Dictionary<string, Dictionary<string, PatchEntry>>();
            // Archives with a remote table that exist on disk are compared, including ones just
            // downloaded in step 3.
            foreach (var patch in lpt_patches_remote)
            {
                var file_path = $"{client_dir}\\{patch.Key}";
                if (File.Exists(file_path))
                { 
                    // Opened read-only for comparison; it is disposed before the same file is
                    // reopened read-write below.
                    var archive_local = new MpqArchive(file_path, FileAccess.Read);
                    // No embedded table means nothing can be compared, so the archive's whole
                    // remote table is queued and every listed entry is downloaded and inserted.
                    if (!archive_local.HasFile(lpt_file_name))
                    {
                        // MPQ内没有Legacy.lpt，意味着他（大概率）很旧。直接禁止读取它，令调用者跳转至retrieve逻辑。
                        lpt_patches_update.Add(patch.Key, patch.Value);
                    }
                    else
                    {
                        var update_patch = new Dictionary<string, PatchEntry>();
                        lpt_patches_update.Add(patch.Key, update_patch);

                        // 注意以上的push操作仅交出dictionary的引用，即使updatePatch是空的，下面也可以向里推入新的对象

                        var lpt_local = Updater.ParsePatchTable(archive_local.ReadAllText(lpt_file_name));  // 本地编码表
                        foreach (var file_remote in patch.Value)
                        {
                            // An entry is queued when the local table lacks it or its FileHash
                            // differs. Entries only in the local table are left in the archive.
                            if (!lpt_local.TryGetValue(file_remote.Key, out var file_local) || file_local.FileHash != file_remote.Value.FileHash)
                            {
                                update_patch.Add(file_remote.Key, file_remote.Value);
                            }
                        }
                    }
                    // Flushing and disposing here releases the file before the install loop opens
                    // it for writing.
                    archive_local.Flush();
                    archive_local.Dispose();
                    await Task.Delay(1000);
                }

                // 这样可以收集起幅度下待更新文件的总数及大小（给自己看方便调试）
            }

            // Sums counts and sizes across all archives for a single progress range.
            foreach(var patch_update in lpt_patches_update)
            {
                update_files += patch_update.Value.Count;
                total_size += Updater.GetTotalDataSize(patch_update.Value);
            }
            updaterProgressBar.Maximum = total_size;
            AppendStatusMessage($"发现{update_files}项更新文档安装需求，总下载数据量{total_size}B", StatusMessageType.GOOD);
            updaterProgressBar.IsIndeterminate = false;
            // Same counting scheme as in step 3, with a different label.
            Legacy.OSS.OSSTransferEventHandler patch_progress = (sender, args) =>
            {
                downloaded_size += args.Delta;
                Dispatcher.Invoke(() =>
                {
                    updaterProgressBar.Value = downloaded_size;
                    updaterProgressText.Content = $"安装更新文档 {((double)downloaded_size / total_size * 100):F2}% ({downloaded_size}/{total_size})";
                });
            };
            _OSS.OnDownloaded += patch_progress;
            // 更新补丁档案内容（这一步会逐一下载补丁档案内缺失的文件，并将它随plt一起推入档案里归位）
            foreach (var patch_update in lpt_patches_update)
            {
                updaterProgressBar.IsIndeterminate = false;
                // An empty set leaves the archive and its embedded table untouched.
                if (patch_update.Value.Count == 0)
                {
                    AppendStatusMessage($"补丁档案{patch_update.Key}无需更新（内部文件皆与云端同步）", StatusMessageType.INFO);
                    continue;
                }
                else
                {
                    AppendStatusMessage($"安装补丁档案{patch_update.Key}，共{patch_update.Value.Count}项待更新", StatusMessageType.INFO);
                    // Opened read-write so downloaded entries can be written in under their table
                    // keys.
                    using var patch_archive = new MpqArchive(client_dir + "\\" + patch_update.Key, FileAccess.ReadWrite);
                    foreach (var file_remote in patch_update.Value)
                    {
                        // Skipped entries are neither downloaded nor inserted, but the remote
                        // table is still pushed below.
                        if (!IsPathInside(update_dir, file_remote.Key))
                        {
                            AppendStatusMessage($"忽略路径超出更新目录的条目[{file_remote.Key}]", StatusMessageType.WARNING);
                            continue;
                        }
                        // Each entry is downloaded into Updates at the same relative path, then
                        // added to the archive under that same key.
                        string dest = update_dir + "/" + file_remote.Key;
                        if (!await _OSS.DownloadAsync($"{remote_root}/{file_remote.Key}", dest, file_remote.Value.Compressed))
                        {
                            throw new FileNotFoundException($"无法获取更新文档[{file_remote.Key}]");
                        }
                        await patch_archive.AddFileFromDiskExAsync(dest, file_remote.Key);
                    }
                    // 推入编码表
                    await patch_archive.AddFileFromDiskExAsync(update_dir + "\\" + patch_update.Key + "\\" + lpt_file_name, lpt_file_name);
                    // The table is inserted only after every entry. If a download throws first,
                    // the old table stays in the archive, so the next run compares those entries
                    // again.
                    updaterProgressText.Content = $"清理更新文档[" + patch_update.Key + "]...";
                    updaterProgressBar.IsIndeterminate = true;
                    // The archive is flushed and disposed before the next archive opens.
                    patch_archive.Flush();
                    patch_archive.Dispose();
                    await Task.Delay(1000);
                }
            }
            // Detached once the progress counting for archive contents is finished.
            _OSS.OnDownloaded -= patch_progress;

            # endregion

            # region 5. 额外文件

            // 调整标题和图示，不过这失去了实际意义
            updaterProgressBar.IsIndeterminate = false;
            // Set again here so that the final step, which sets Value to Maximum, shows a full
            // bar.
            updaterProgressBar.Maximum = total_size;

            updaterText.Content = $"正在更新";
            // Cog icon marks the post-download steps.
            updaterIcon.Kind = PackIconKind.Cog;

            // 解压Legacy.ttf，ARIALN.ttf到目标位置
            string dest_fonts = client_dir + "\\Fonts";
            // The Fonts folder is created so the extractions and copies below have a target.
            if (!Directory.Exists(dest_fonts))
            {
                Directory.CreateDirectory(dest_fonts);
            }
            // Fonts are read from the base zhCN archive opened read-only.
            var font_archive = new MpqArchive(client_dir + "\\Data\\zhCN\\patch-zhCN-M.MPQ", FileAccess.Read);
            // Existing font files are never overwritten; each file is extracted only if it is
            // absent locally and present in the archive.
            if (!File.Exists(dest_fonts + "\\Legacy.ttf") && font_archive.HasFile("Fonts\\Legacy.ttf")) font_archive.ExtractFile("Fonts\\Legacy.ttf", dest_fonts + "\\Legacy.ttf");
            // The five copies of ARIALN.ttf are only made in a run that extracts ARIALN.ttf; each
            // copy is skipped if its target already exists.
            if (!File.Exists(dest_fonts + "\\ARIALN.ttf") && font_archive.HasFile("Fonts\\ARIALN.ttf"))
            {
                font_archive.ExtractFile("Fonts\\ARIALN.ttf", dest_fonts + "\\ARIALN.ttf");
                // 复制ARIALN.ttf，分别命名为FRIZQT__.ttf，ZYHei.ttf，ZYKai.ttf，ZYKai_C.ttf，ZYKai_T.ttf
                if (!File.Exists(dest_fonts + "\\FRIZQT__.ttf")) File.Copy(dest_fonts + "\\ARIALN.ttf", dest_fonts + "\\FRIZQT__.ttf");
                if (!File.Exists(dest_fonts + "\\ZYHei.ttf")) File.Copy(dest_fonts + "\\ARIALN.ttf", dest_fonts + "\\ZYHei.ttf");
                if (!File.Exists(dest_fonts + "\\ZYKai.ttf")) File.Copy(dest_fonts + "\\ARIALN.ttf", dest_fonts + "\\ZYKai.ttf");
                if (!File.Exists(dest_fonts + "\\ZYKai_C.ttf")) File.Copy(dest_fonts + "\\ARIALN.ttf", dest_fonts + "\\ZYKai_C.ttf");
                if (!File.Exists(dest_fonts + "\\ZYKai_T.ttf")) File.Copy(dest_fonts + "\\ARIALN.ttf", dest_fonts + "\\ZYKai_T.ttf");
            }
            // Released before Wow.exe is written.
            font_archive.Dispose();
            // The message names all seven files whatever was actually written.
            AppendStatusMessage("以下文件已解压至Fonts目录下（未覆盖已有文件）：Legacy.ttf, ARIALN.ttf, FRIZQT__.ttf, ZYHei.ttf, ZYKai.ttf, ZYKai_C.ttf, ZYKai_T.ttf。", StatusMessageType.GOOD);

            // 调整客户端版本号
            using (var fs = File.Open(client_dir + "\\Wow.exe", FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                // Writes the version parts into the executable's bytes through the open stream.
                Updater.UpdateClientVersion(fs, verHigh, verMid, verLow, ServerBuild);
            }
            // Logged in the same order the version is written, e.g. 0.0.1.12340.
            AppendStatusMessage($"客户端更新至{verHigh}.{verMid}.{verLow}.{ServerBuild}", StatusMessageType.GOOD);

            // 写入realmlist.wtf
            Updater.UpdateRealmlist($"SET realmlist {realm.Address}:{realm.AuthPort}");
            // Besides the realmlist line, realm address, port and name go to the WTF settings.
            Updater.UpdateWTF(realm.Address, realm.AuthPort, realm.Name);
            AppendStatusMessage($"服务器配置设定为[{realm.Address}:{realm.AuthPort}/{realm.Name}]", StatusMessageType.GOOD);

            #endregion

            // 清理更新目录
            AppendStatusMessage("清理更新目录[" + update_dir + "]", StatusMessageType.INFO);
            // Removes every downloaded table and entry, so the next run downloads everything it
            // compares again.
            Directory.Delete(update_dir, true);

            // 清除缓存目录
            if(MainWindow._Config.Update.LastCacheCleared < ClearCacheTimestamp)
            {
                // Runs only when the server's timestamp is newer than the last clearing. With
                // LastCacheCleared 100 and ClearCacheTimestamp 200, the cache is wiped and the
                // stamp is set to now.
                AppendStatusMessage("清理缓存目录[" + client_dir + "\\Cache]", StatusMessageType.INFO);
                if (Directory.Exists(client_dir + "\\Cache")) Directory.Delete(client_dir + "\\Cache", true);
                // Saved at once so the wipe is not repeated until the server raises
                // ClearCacheTimestamp.
                MainWindow._Config.Update.LastCacheCleared = Updater.GetTimestampsNow();
                MainWindow.SaveConfig();
            }

            // Cleared before the UI updates; ResetUpdateState below clears it again.
            Updating = false;

            // 结果的收尾显示
            updaterProgressBar.Value = updaterProgressBar.Maximum;
            // The bar stays visible at full to show completion.
            updaterProgressBar.Visibility = Visibility.Visible;
            updaterProgressText.Content = $"更新完成。";
            // Rereads the build from the stamped Wow.exe so the local label matches the new
            // version.
            UpdateClientBuild();

            AppendStatusMessage("更新完成", StatusMessageType.GOOD);

            // ResetUpdateState sets the text and icon for starting the game; the next two lines
            // must come after it to show the launch state.
            ResetUpdateState();
            updaterText.Content = "启动游戏";
            updaterIcon.Kind = PackIconKind.Gamepad;
            // From here Play_Click calls StartClient instead of updating.
            ClientUpdated = true;
            resetUpdateState.Visibility = Visibility.Visible;

            // 自动启动
            if(MainWindow._Config.Update.AutoStart)
            {
                // Honours the checkbox saved by AutoStart_Click.
                Updater.StartClient();
            }
        }

        /// <summary>
        /// Does not touch ClientUpdated or the progress bar; callers set those themselves.
        /// </summary>
        private void ResetUpdateState()
        {
            Updating = false;
            play.IsEnabled = true;
            updaterText.Content = "开始游戏";
            updaterIcon.Kind = PackIconKind.Play;
        }

        // ---- 更新控件事件 ---------------------------------------------

        // 在关闭下拉菜单时读取并存储选中的服务器编号，然后更新检索
        private void RealmList_DropDownClosed(object sender, EventArgs e)
        {
            // Not awaited: the build download runs while the selected Id is saved.
            UpdateSelectedRealmlistUpdateBuild();
            if (realmlist.SelectedItem is RealmList realm)
            {
                // Persisted so InitUpdate can restore it when there is more than one realm.
                MainWindow._Config.Update.RealmId = realm.Id;
                MainWindow.SaveConfig();
            }
        }

        // 自动启动选项
        private void AutoStart_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable; null counts as off.
            MainWindow._Config.Update.AutoStart = autoStart.IsChecked == true;
            MainWindow.SaveConfig();
        }

        private void ResetUpdateState_Click(object sender, RoutedEventArgs e)
        {
            // Lets the next Play click run a full update again.
            ClientUpdated = false;
            ResetUpdateState();
            resetUpdateState.Visibility = Visibility.Hidden;
        }

        private void ShowUpdateDebugWindow_Click(object sender, RoutedEventArgs e)
        {
            // Each click opens another window showing the messages collected so far.
            new UpdateDebugWindow(DebugMessages).Show();
        }

        // 菜单项：清理基础更新文档
        private void DeleteArchiveFiles_Click(object sender, RoutedEventArgs e)
        {
            // Deletes the two base archives and the executable under the configured ClientDir, so
            // the next update finds them missing and downloads them whole, if the master table
            // lists them.
            if (MessageBox.Show("删除本地的基础更新文档和执行程序，以在下次更新时由云端获取健康数据。", "清理基础更新文档", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                // 三个基础更新文档
                var files = new List<string>
                {
                    @"Data\patch-M.MPQ",
                    @"Data\zhCN\patch-zhCN-M.MPQ",
                    @"Wow.exe"
                };
                // This handler resolves paths from the configured ClientDir rather than the
                // current directory.
                string client_directory = MainWindow._Config.Update.ClientDir;
                foreach (string file in files)
                {
                    if (File.Exists(client_directory + "\\" + file))
                    {
                        try
                        {
                            File.Delete(client_directory + "\\" + file);
                        }
                        catch (Exception)
                        {
                            // Stops at the first failure; files deleted before it stay deleted.
                            MessageBox.Show("此文件可能正在使用中或工具箱没有移除此文件的权限，无法删除。清理终止。", $"清除{file}失败");
                            return;
                        }
                    }
                }
                MessageBox.Show("基础更新文档已清理，在下次更新时将由云端获取健康数据。", "搞定");
            }
        }

        // 菜单项：清理非遗产文件
        private void DeleteNonLegacyFiles_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the previous handler, failures are counted and the loop continues. patch-M
            // and patch-zhCN-M are not in the list, so the base archives survive.
            if (MessageBox.Show("清理会干扰遗产内容正常载入和文件和目录。如果你能正常完成更新但游戏内信息仍存在严重错误（如果进得去的话），请尝试使用这一功能。" + 
                                $"{Environment.NewLine}{Environment.NewLine}" + 
                                $"* 此功能不会检测及清理Data下的patch-6至patch-9文件（这些文件并非遗产数据），你的串门及果体补丁以此命名即可逃过清洗。", "清理非遗产文件", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                // 清理非标准补丁档案
                var files = new List<string>
                {
                    @"Data\patch-A.MPQ",
                    @"Data\patch-B.MPQ",
                    @"Data\patch-C.MPQ",
                    @"Data\patch-D.MPQ",
                    @"Data\patch-E.MPQ",
                    @"Data\patch-F.MPQ",
                    @"Data\patch-G.MPQ",
                    @"Data\patch-H.MPQ",
                    @"Data\patch-J.MPQ",
                    @"Data\patch-L.MPQ",
                    @"Data\patch-N.MPQ",
                    @"Data\patch-O.MPQ",
                    @"Data\patch-P.MPQ",
                    @"Data\patch-Q.MPQ",
                    @"Data\patch-R.MPQ",
                    @"Data\patch-S.MPQ",
                    @"Data\patch-T.MPQ",
                    @"Data\patch-U.MPQ",
                    @"Data\patch-V.MPQ",
                    @"Data\patch-W.MPQ",
                    @"Data\patch-X.MPQ",
                    @"Data\patch-Y.MPQ",
                    @"Data\patch-Z.MPQ",
                    @"Data\zhCN\patch-zhCN-A.MPQ",
                    @"Data\zhCN\patch-zhCN-B.MPQ",
                    @"Data\zhCN\patch-zhCN-C.MPQ",
                    @"Data\zhCN\patch-zhCN-D.MPQ",
                    @"Data\zhCN\patch-zhCN-E.MPQ",
                    @"Data\zhCN\patch-zhCN-F.MPQ",
                    @"Data\zhCN\patch-zhCN-G.MPQ",
                    @"Data\zhCN\patch-zhCN-H.MPQ",
                    @"Data\zhCN\patch-zhCN-J.MPQ",
                    @"Data\zhCN\patch-zhCN-K.MPQ",
                    @"Data\zhCN\patch-zhCN-L.MPQ",
                    @"Data\zhCN\patch-zhCN-N.MPQ",
                    @"Data\zhCN\patch-zhCN-O.MPQ",
                    @"Data\zhCN\patch-zhCN-P.MPQ",
                    @"Data\zhCN\patch-zhCN-Q.MPQ",
                    @"Data\zhCN\patch-zhCN-R.MPQ",
                    @"Data\zhCN\patch-zhCN-S.MPQ",
                    @"Data\zhCN\patch-zhCN-T.MPQ",
                    @"Data\zhCN\patch-zhCN-U.MPQ",
                    @"Data\zhCN\patch-zhCN-V.MPQ",
                    @"Data\zhCN\patch-zhCN-W.MPQ",
                    @"Data\zhCN\patch-zhCN-X.MPQ",
                    @"Data\zhCN\patch-zhCN-Y.MPQ",
                    @"Data\zhCN\patch-zhCN-Z.MPQ"
                };
                string client_directory = MainWindow._Config.Update.ClientDir;
                // Counts delete errors on files that exist; missing files are not counted.
                int files_failed = 0;
                foreach (string file in files)
                {
                    if (File.Exists(client_directory + "\\" + file))
                    {
                        try
                        {
                            File.Delete(client_directory + "\\" + file);
                        }
                        catch (Exception)
                        {
                            files_failed++;
                        }
                    }
                }
                // Counted separately so the final message reports files and folders apart.
                int folders_failed = 0;
                var folders = new List<string>
                {
                    @"DBFilesClient",
                    @"Interface/FrameXML",
                    @"Interface/GlueXML",
                    @"Interface/Glues",
                    @"Interface/Icons",
                    @"Interface/Addons/LegacyPanel"
                };
                foreach (string folder in folders)
                {
                    if (Directory.Exists(client_directory + "\\" + folder))
                    {
                        try
                        {
                            // Recursive, so each folder is removed with its contents.
                            Directory.Delete(client_directory + "\\" + folder, true);
                        }
                        catch (Exception)
                        {
                            folders_failed++;
                        }
                    }
                }
                // The dialog only reports success when both counters are zero.
                if (files_failed == 0 && folders_failed == 0)
                {
                    MessageBox.Show("多余文件清理完成。", "搞定");
                }
                else
                {
                    MessageBox.Show($"有{files_failed}个多余文件及{folders_failed}个多余目录未能清理，一般是因为目标仍在使用中或工具箱没有删除权限。", "搞定但没完全搞定");
                }
            }
        }
    }
}
