/*
 * Manages two kinds of add-on from the main window: a WASM plugin installed into the MSFS 2020 and
 * 2024 Community folders, and firmware flashed over serial to the connected panel. Version lists
 * come from JSON documents on the update server. WASM installs download a zip, delete the old
 * renvitix_wasm folder and extract the new one. Firmware installs download a hex file, release or
 * reset the open serial port, run avrdude, then reconnect. The isWasmInstalling and isFwInstalling
 * flags keep a second install from starting while one is running, since repeated runs reuse the
 * same temp paths. A polling loop puts the panel to sleep after idle time.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using WinRT;
using WinRT.Interop;
using Windows.UI;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;

namespace BridaNo
{
    public sealed partial class MainWindow : Window
    {

        /// <summary>
        /// Fills the WASM version combo box from the server's list and treats the first entry as
        /// the newest, both for the "(最新)" label and in EvaluateWasmUpdateBadge. Every UI change is
        /// queued on the DispatcherQueue so it runs on the UI thread wherever the awaited
        /// continuation resumes.
        /// </summary>
        private async Task FetchWasmServerInfoAsync()
        {
            try
            {
                DispatcherQueue.TryEnqueue(() => { CmbWasmVersions.PlaceholderText = "正在拉取..."; });
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(15);
                    // The Ticks query value and the no-cache header make each request ask for a
                    // fresh copy of the version file.
                    string versionUrl = $"https://www.update-host.example/ContinummLink/wasm_version.json?t={DateTime.Now.Ticks}";
                    client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };

                    string json = await client.GetStringAsync(versionUrl);
                    var updateInfo = JsonSerializer.Deserialize(json, WasmJsonContext.Default.WasmUpdateInfo);

                    // When the list is missing or empty, nothing is queued, so the combo box keeps
                    // the "正在拉取..." placeholder.
                    if (updateInfo != null && updateInfo.versions != null && updateInfo.versions.Count > 0)
                    {
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            availableWasmVersions = updateInfo.versions;
                            CmbWasmVersions.Items.Clear();

                            for (int i = 0; i < availableWasmVersions.Count; i++)
                            {
                                var v = availableWasmVersions[i];
                                string displayTag = i == 0 ? $"v{v.version} (最新)" : $"v{v.version}";
                                CmbWasmVersions.Items.Add(new ComboBoxItem { Content = displayTag, Tag = v.version });
                            }

                            // Selecting index 0 raises CmbWasmVersions_SelectionChanged, which
                            // loads the download URL and changelog for that entry.
                            CmbWasmVersions.SelectedIndex = 0;
                            // The badge check runs last because it reads availableWasmVersions,
                            // which is set a few lines above.
                            EvaluateWasmUpdateBadge();
                        });
                    }
                }
            }
            catch (TaskCanceledException)
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    CmbWasmVersions.PlaceholderText = "拉取超时";
                    TxtWasmChangelog.Text = "无法连接到服务器，请检查网络";
                });
            }
            catch (Exception ex)
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    CmbWasmVersions.PlaceholderText = "拉取失败";
                    TxtWasmChangelog.Text = "获取信息异常: " + ex.Message;
                });
            }
        }

        /// <summary>
        /// Each item's Tag holds the version string, and the matching detail is found with it. When
        /// Items.Clear empties the list and selection is lost, SelectedItem is null and the handler
        /// does nothing.
        /// </summary>
        private void CmbWasmVersions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbWasmVersions.SelectedItem is ComboBoxItem item)
            {
                string selectedVersion = item.Tag?.ToString();
                var versionDetail = availableWasmVersions.FirstOrDefault(x => x.version == selectedVersion);
                if (versionDetail != null)
                {
                    currentLatestWasmVersion = versionDetail.version;
                    // The install methods download from currentWasmDownloadUrl, so whichever
                    // version is selected here is the one that gets installed.
                    currentWasmDownloadUrl = versionDetail.downloadUrl;
                    // The changelog text holds two-character backslash-n sequences, which become
                    // real line breaks here.
                    TxtWasmChangelog.Text = versionDetail.changelog.Replace("\\n", "\n");
                }
            }
        }

        /// <summary>
        /// Shows the badge when the newest server version is higher than the installed version of
        /// either game. For example, "v1.3.0" online against a 2020 text of "v1.2.0" gives 1.3.0
        /// &gt; 1.2.0, so the badge shows.
        /// </summary>
        private void EvaluateWasmUpdateBadge()
        {
            if (WasmUpdateBadge == null || availableWasmVersions.Count == 0) return;

            bool updateAvailable = false;
            // Replace strips every "v" so the string can be parsed as a System.Version and
            // compared part by part, not as text.
            Version latestOnline = new Version(availableWasmVersions[0].version.Replace("v", ""));

            // Local versions come from the text blocks that CheckLocalWasmVersions fills. A game
            // is skipped when it has no Community path or its text reads "未安装".
            if (!string.IsNullOrEmpty(msfs2020CommunityPath) && TxtWasmLocalVer2020.Text != "未安装")
            {
                Version local2020 = new Version(TxtWasmLocalVer2020.Text.Replace("v", ""));
                if (latestOnline > local2020) updateAvailable = true;
            }

            if (!string.IsNullOrEmpty(msfs2024CommunityPath) && TxtWasmLocalVer2024.Text != "未安装")
            {
                Version local2024 = new Version(TxtWasmLocalVer2024.Text.Replace("v", ""));
                if (latestOnline > local2024) updateAvailable = true;
            }

            WasmUpdateBadge.Visibility = updateAvailable ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Runs folder detection, then the local version check, then the server fetch. The fetch
        /// task is not awaited, so the handler returns while the download is still in progress.
        /// </summary>
        private void BtnCheckWasmUpdate_Click(object sender, RoutedEventArgs e)
        {
            DetectCommunityFolders();
            CheckLocalWasmVersions();
            FetchWasmServerInfoAsync();
        }

        /// <summary>
        /// Installs the currently selected WASM version into one Community folder. Installing into
        /// both folders at once is handled by BtnInstallWasmGlobal_Click.
        /// </summary>
        private async Task PerformWasmInstallAsync(string communityPath, string gameName)
        {
            // The flag is shared with the global install, and both use the same BridaNoWasm temp
            // folder.
            if (isWasmInstalling) return;

            if (string.IsNullOrEmpty(currentWasmDownloadUrl))
            {
                ShowInAppDialog("安装失败", "无法获取下载链接，请尝试刷新 WASM 状态");
                return;
            }

            isWasmInstalling = true;
            WasmInstallProgress.Visibility = Visibility.Visible;
            WasmInstallProgress.IsIndeterminate = true;
            TxtWasmStatus.Text = $"正在下载 {gameName} WASM...";

            string tempDir = Path.Combine(Path.GetTempPath(), "BridaNoWasm");
            string zipPath = Path.Combine(tempDir, "wasm_update.zip");

            try
            {
                // Deleting and recreating the temp folder clears out files left behind by an
                // earlier run.
                if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
                Directory.CreateDirectory(tempDir);

                using (var client = new HttpClient())
                {
                    // EnsureSuccessStatusCode throws on a non-success HTTP status, so the catch
                    // block reports it and no file is extracted.
                    HttpResponseMessage response = await client.GetAsync(currentWasmDownloadUrl);
                    response.EnsureSuccessStatusCode();

                    using (var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await response.Content.CopyToAsync(fs);
                    }
                }

                TxtWasmStatus.Text = "正在安装...";
                string targetFolder = Path.Combine(communityPath, "renvitix_wasm");

                // The existing renvitix_wasm folder is removed first so that files no longer in
                // the new archive do not remain. The extract then overwrites any files that
                // collide inside the Community folder.
                if (Directory.Exists(targetFolder)) Directory.Delete(targetFolder, true);
                ZipFile.ExtractToDirectory(zipPath, communityPath, true);

                TxtWasmStatus.Text = $"{gameName} WASM 安装成功";
                ShowSystemToast("WASM 安装成功", $"{gameName}");
            }
            catch (Exception ex)
            {
                TxtWasmStatus.Text = "安装失败";
                ShowInAppDialog("安装出错", $"错误信息: {ex.Message}");
            }
            finally
            {
                // Only the zip is removed afterwards; the empty temp folder is left in place. The
                // local version check refreshes the displayed versions whether the install
                // succeeded or failed.
                if (File.Exists(zipPath)) File.Delete(zipPath);
                isWasmInstalling = false;
                WasmInstallProgress.Visibility = Visibility.Collapsed;
                CheckLocalWasmVersions();
            }
        }

        /// <summary>
        /// Deletes the renvitix_wasm folder from the given Community folder. A missing folder only
        /// shows a message and refreshes the displayed versions.
        /// </summary>
        private void PerformWasmUninstall(string communityPath, string gameName)
        {
            string targetFolder = Path.Combine(communityPath, "renvitix_wasm");
            if (Directory.Exists(targetFolder))
            {
                try
                {
                    Directory.Delete(targetFolder, true);
                    TxtWasmStatus.Text = $"{gameName} WASM 已卸载";
                    CheckLocalWasmVersions();
                    ShowSystemToast("卸载成功", $"{gameName} 的 WASM 插件已移除");
                }
                catch (Exception ex)
                {
                    // Deletion can fail partway while the simulator still holds files open, which
                    // is why the message asks for the game to be closed.
                    ShowInAppDialog("卸载失败", $"文件可能被游戏占用，请彻底关闭游戏后重试\n{ex.Message}");
                }
            }
            else
            {
                ShowInAppDialog("无法卸载", "未在社区文件夹中找到插件");
                CheckLocalWasmVersions();
            }
        }

        /// <summary>
        /// Saves the picked folder to customWasmPath2020File so the choice persists, then re-runs
        /// detection and the local version check. A cancelled picker returns an empty string, and
        /// nothing is saved.
        /// </summary>
        private void BtnBrowse2020_Click(object sender, RoutedEventArgs e)
        {
            nint hwnd = WindowNative.GetWindowHandle(this);
            string folder = NativeFolderPicker.ShowDialog(hwnd, "请选择 MSFS 2020 的 Community 文件夹");
            if (!string.IsNullOrEmpty(folder))
            {
                File.WriteAllText(customWasmPath2020File, folder);
                DetectCommunityFolders();
                CheckLocalWasmVersions();
            }
        }

        /// <summary>
        /// Works like the 2020 browse handler, but saves to customWasmPath2024File.
        /// </summary>
        private void BtnBrowse2024_Click(object sender, RoutedEventArgs e)
        {
            nint hwnd = WindowNative.GetWindowHandle(this);
            string folder = NativeFolderPicker.ShowDialog(hwnd, "请选择 MSFS 2024 的 Community 文件夹");
            if (!string.IsNullOrEmpty(folder))
            {
                File.WriteAllText(customWasmPath2024File, folder);
                DetectCommunityFolders();
                CheckLocalWasmVersions();
            }
        }

        /// <summary>
        /// Downloads the zip once and extracts it into every Community folder that exists on disk.
        /// The button stays disabled and the shared flag stays set until the finally block runs.
        /// </summary>
        private async void BtnInstallWasmGlobal_Click(object sender, RoutedEventArgs e)
        {
            if (isWasmInstalling) return;

            var targetPaths = new List<string>();
            // A path counts only when it is set and the folder exists. With both games present,
            // targetPaths holds two entries.
            if (!string.IsNullOrEmpty(msfs2020CommunityPath) && Directory.Exists(msfs2020CommunityPath))
                targetPaths.Add(msfs2020CommunityPath);
            if (!string.IsNullOrEmpty(msfs2024CommunityPath) && Directory.Exists(msfs2024CommunityPath))
                targetPaths.Add(msfs2024CommunityPath);

            if (targetPaths.Count == 0)
            {
                ShowInAppDialog("安装提示", "未检测到有效的 Community 目录，请确保游戏已安装，或点击“更改目录”手动指定 Community 文件夹位置");
                return;
            }

            if (string.IsNullOrEmpty(currentWasmDownloadUrl))
            {
                ShowInAppDialog("安装失败", "无法获取下载链接，请尝试刷新 WASM 状态");
                return;
            }

            isWasmInstalling = true;
            WasmInstallProgress.Visibility = Visibility.Visible;
            WasmInstallProgress.IsIndeterminate = true;
            BtnInstallWasmGlobal.IsEnabled = false;

            string tempDir = Path.Combine(Path.GetTempPath(), "BridaNoWasm");
            string zipPath = Path.Combine(tempDir, "wasm_update.zip");

            try
            {
                TxtWasmStatus.Text = "正在下载 WASM 插件";
                if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
                Directory.CreateDirectory(tempDir);

                using (var client = new HttpClient())
                {
                    HttpResponseMessage response = await client.GetAsync(currentWasmDownloadUrl);
                    response.EnsureSuccessStatusCode();
                    using (var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await response.Content.CopyToAsync(fs);
                    }
                }

                // Folders are handled in order. An exception in one stops the loop, so a later
                // folder is not updated after an earlier failure.
                foreach (string communityPath in targetPaths)
                {
                    // The status shows the name of the Community folder's parent directory, which
                    // tells the two game installs apart.
                    TxtWasmStatus.Text = $"正在安装到: {new DirectoryInfo(communityPath).Parent?.Name}...";
                    string targetFolder = Path.Combine(communityPath, "renvitix_wasm");

                    if (Directory.Exists(targetFolder)) Directory.Delete(targetFolder, true);
                    ZipFile.ExtractToDirectory(zipPath, communityPath, true);
                }

                TxtWasmStatus.Text = $"安装成功";

                // The toast reports how many folders received the plugin, one or two.
                ShowSystemToast("WASM 安装成功", $"已安装 {targetPaths.Count} 个版本");
            }
            catch (Exception ex)
            {
                TxtWasmStatus.Text = "安装失败";
                ShowInAppDialog("安装出错", $"在安装过程中发生错误: {ex.Message}\n请确保模拟器已彻底关闭");
            }
            finally
            {
                if (File.Exists(zipPath)) File.Delete(zipPath);
                isWasmInstalling = false;
                WasmInstallProgress.Visibility = Visibility.Collapsed;
                BtnInstallWasmGlobal.IsEnabled = true;
                CheckLocalWasmVersions();
            }
        }

        /// <summary>
        /// These four handlers bind each button to the shared install or uninstall method with that
        /// game's Community path and display name.
        /// </summary>
        private async void BtnInstallWasm2020_Click(object sender, RoutedEventArgs e) => await PerformWasmInstallAsync(msfs2020CommunityPath, "MSFS 2020");
        private async void BtnInstallWasm2024_Click(object sender, RoutedEventArgs e) => await PerformWasmInstallAsync(msfs2024CommunityPath, "MSFS 2024");
        private void BtnUninstallWasm2020_Click(object sender, RoutedEventArgs e) => PerformWasmUninstall(msfs2020CommunityPath, "MSFS 2020");
        private void BtnUninstallWasm2024_Click(object sender, RoutedEventArgs e) => PerformWasmUninstall(msfs2024CommunityPath, "MSFS 2024");


        /// <summary>
        /// Loads the per-device firmware table, keyed by device name. The dictionary is stored on
        /// the UI thread and then passed to the badge check, which also rebuilds the detail page.
        /// </summary>
        private async Task FetchFirmwareServerInfoAsync()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(15);
                    string versionUrl = $"https://www.update-host.example/ContinummLink/firmware_version.json?t={DateTime.Now.Ticks}";
                    client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };

                    string json = await client.GetStringAsync(versionUrl);
                    var fwInfo = JsonSerializer.Deserialize(json, FwJsonContext.Default.FirmwareUpdateInfo);

                    // Unlike the WASM fetch, an empty table is still stored. Devices without an
                    // entry then show "暂无固件可用" on the detail page.
                    if (fwInfo != null && fwInfo.firmwares != null)
                    {
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            allFirmwareDetails = fwInfo.firmwares;
                            EvaluateFwUpdateBadge();
                        });
                    }
                }
            }
            catch (TaskCanceledException)
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    // The null check covers the case where the firmware page controls do not exist
                    // yet when the failure is reported.
                    if (CmbFwVersions != null)
                    {
                        CmbFwVersions.Items.Clear();
                        CmbFwVersions.PlaceholderText = "拉取超时，请重试";
                        TxtFwChangelog.Text = "无法连接到服务器，检查更新超时";
                    }
                });
            }
            catch (Exception)
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (CmbFwVersions != null)
                    {
                        CmbFwVersions.Items.Clear();
                        CmbFwVersions.PlaceholderText = "检查失败";
                        TxtFwChangelog.Text = "网络异常或解析出错";
                    }
                });
            }
        }

        /// <summary>
        /// Compares the connected device's newest server firmware with currentFirmwareVersion. It
        /// skips the comparison when that version is "未知" or contains "旧版", because neither can be
        /// parsed as a Version. For example, server "v2.1" against local "2.0" shows the badge.
        /// </summary>
        private void EvaluateFwUpdateBadge()
        {
            if (FwUpdateBadge == null) return;
            bool updateAvailable = false;
            if (!string.IsNullOrEmpty(activeDeviceName) && allFirmwareDetails.TryGetValue(activeDeviceName, out var fwDetail))
            {
                if (fwDetail.versions != null && fwDetail.versions.Count > 0 && currentFirmwareVersion != "未知" && !currentFirmwareVersion.Contains("旧版"))
                {
                    var latestVer = new Version(fwDetail.versions[0].version.Replace("v", ""));
                    var localVer = new Version(currentFirmwareVersion.Replace("v", ""));
                    if (latestVer > localVer) updateAvailable = true;
                }
            }
            FwUpdateBadge.Visibility = updateAvailable ? Visibility.Visible : Visibility.Collapsed;
            // The detail page is rebuilt on every evaluation so it reflects the newly loaded
            // table.
            RefreshOtaDetailUi();
        }

        /// <summary>
        /// The clicked row's Tag carries the device name. It becomes selectedOtaDevice, and the
        /// view switches from the device list to the detail panel.
        /// </summary>
        private void OtaDeviceRow_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string deviceName)
            {
                selectedOtaDevice = deviceName;

                // 统一修改标题
                if (deviceName == "A320_402VU")
                    TxtOtaDeviceTitle.Text = $"A320 402VU(起落架)面板 固件管理";
                else
                    TxtOtaDeviceTitle.Text = $"{deviceName} 固件管理";

                RefreshOtaDetailUi();
                FwDeviceSelectionPanel.Visibility = Visibility.Collapsed;
                FwUpdateDetailPanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Clearing selectedOtaDevice makes RefreshOtaDetailUi return early until another device
        /// row is chosen.
        /// </summary>
        private void BtnOtaBack_Click(object sender, RoutedEventArgs e)
        {
            FwUpdateDetailPanel.Visibility = Visibility.Collapsed;
            FwDeviceSelectionPanel.Visibility = Visibility.Visible;
            selectedOtaDevice = "";
        }

        /// <summary>
        /// 刷新详情页UI，并判断是否为当前已连接的设备
        /// </summary>
        private void RefreshOtaDetailUi()
        {
            if (string.IsNullOrEmpty(selectedOtaDevice)) return;

            // A device counts as connected only when it is the active device and a COM port is
            // set. Flashing is only possible in that state.
            bool isCurrentDeviceConnected = activeDeviceName == selectedOtaDevice && !string.IsNullOrEmpty(activeComPort);

            TxtFwLocalVer.Text = isCurrentDeviceConnected ? $"v{currentFirmwareVersion}" : "未连接此设备";

            CmbFwVersions.Items.Clear();
            if (allFirmwareDetails.TryGetValue(selectedOtaDevice, out var fwDetail) && fwDetail.versions != null)
            {
                for (int i = 0; i < fwDetail.versions.Count; i++)
                {
                    var v = fwDetail.versions[i];
                    string displayTag = $"v{v.version}";
                    if (i == 0) displayTag += " (最新)";
                    // Here the Tag stores the whole FirmwareVersionDetail, not just a version
                    // string, so the selection handler can read it directly.
                    CmbFwVersions.Items.Add(new ComboBoxItem { Content = displayTag, Tag = v });
                }

                // Selecting the first item raises CmbFwVersions_SelectionChanged, which sets
                // selectedFwVersionDetail and the changelog.
                if (CmbFwVersions.Items.Count > 0) CmbFwVersions.SelectedIndex = 0;
            }
            else
            {
                CmbFwVersions.PlaceholderText = "暂无固件可用";
                TxtFwChangelog.Text = "无法获取固件版本信息";
            }

            // The install button needs both a connection to this device and at least one listed
            // version.
            BtnInstallFirmware.IsEnabled = isCurrentDeviceConnected && CmbFwVersions.Items.Count > 0;
        }

        /// <summary>
        /// Stores the chosen version for BtnInstallFirmware_Click, which downloads from its
        /// downloadUrl.
        /// </summary>
        private void CmbFwVersions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbFwVersions.SelectedItem is ComboBoxItem item)
            {
                if (item.Tag is FirmwareVersionDetail versionDetail)
                {
                    selectedFwVersionDetail = versionDetail;
                    TxtFwChangelog.Text = versionDetail.changelog.Replace("\\n", "\n");
                }
            }
        }

        /// <summary>
        /// Downloads the selected hex file, frees the serial port, flashes the firmware with
        /// avrdude, and then tries to reconnect. It does nothing unless a port, a device with
        /// firmware details and a selected version are all present.
        /// </summary>
        private async void BtnInstallFirmware_Click(object sender, RoutedEventArgs e)
        {
            if (isFwInstalling || string.IsNullOrEmpty(activeComPort) || string.IsNullOrEmpty(selectedOtaDevice) ||
                !allFirmwareDetails.ContainsKey(selectedOtaDevice) || selectedFwVersionDetail == null) return;

            FirmwareDetail targetFwDetail = allFirmwareDetails[selectedOtaDevice];

            isFwInstalling = true;
            BtnInstallFirmware.IsEnabled = false;
            FwInstallProgress.Visibility = Visibility.Visible;
            FwInstallProgress.IsIndeterminate = true;

            string tempDir = Path.Combine(Path.GetTempPath(), "BridaNoFw");
            string hexPath = Path.Combine(tempDir, "update.hex");

            bool isSuccess = false;

            try
            {
                TxtFwStatus.Text = "正在下载固件...";
                if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
                Directory.CreateDirectory(tempDir);

                using (var client = new HttpClient())
                {
                    HttpResponseMessage response = await client.GetAsync(selectedFwVersionDetail.downloadUrl);
                    response.EnsureSuccessStatusCode();
                    using (var fs = new FileStream(hexPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await response.Content.CopyToAsync(fs);
                    }
                }

                TxtFwStatus.Text = "准备刷写，正在重起至Bootloader...";

                // The flash uses the active port unless the atmega32u4 reset below finds a new
                // port.
                string bootloaderPort = activeComPort;

                if (arduinoPort != null && arduinoPort.IsOpen)
                {
                    if (targetFwDetail.avrMcu == "atmega32u4")
                    {

                        // The port list is recorded before the reset so that the bootloader's port
                        // can be found by comparing lists afterwards.
                        var portsBefore = SerialPort.GetPortNames().ToList();

                        arduinoPort.Close();
                        arduinoPort.Dispose();
                        await Task.Delay(200);

                        try
                        {
                            // Opening the port at 1200 baud and closing it is the usual Arduino
                            // signal that makes an ATmega32U4 board restart into its bootloader.
                            // Errors are ignored because the device may drop off the bus during
                            // this step.
                            using (var resetPort = new SerialPort(activeComPort, 1200))
                            {
                                resetPort.Open();
                                resetPort.DtrEnable = false;
                                await Task.Delay(50);
                                resetPort.Close();
                            }
                        }
                        catch { }

                        TxtFwStatus.Text = "正在等待Bootloader连接...";
                        await Task.Delay(2500);

                        var portsAfter = SerialPort.GetPortNames().ToList();
                        // Any port name that was not there before is taken as the bootloader's. If
                        // none appeared within the 2.5 seconds, the original port is used.
                        var newPorts = portsAfter.Except(portsBefore).ToList();
                        if (newPorts.Count > 0)
                        {
                            bootloaderPort = newPorts[0];
                        }
                    }
                    else
                    {
                        // Other boards have DTR and RTS dropped before the port is closed. The 600
                        // ms wait gives the port time to be released before avrdude opens it.
                        arduinoPort.DtrEnable = false;
                        arduinoPort.RtsEnable = false;
                        await Task.Delay(200);
                        arduinoPort.Close();
                        arduinoPort.Dispose();
                        await Task.Delay(600);
                    }
                }

                // The app's connection state is cleared before flashing. If the port was not open,
                // neither reset branch runs and the active port is flashed as it is.
                arduinoPort = null;
                isHwConnected = false;
                ToggleHardwareUIState(false);
                UpdateStatusIndicators(null, null, "固件升级中...", Colors.Orange);

                TxtFwStatus.Text = $"正在向 {bootloaderPort} 刷写...";

                // avrdude runs on the thread pool so the UI stays responsive while it blocks in
                // WaitForExit. The code after the await resumes on the UI thread, where the text
                // updates happen.
                await Task.Run(() =>
                {
                    string avrMcu = targetFwDetail.avrMcu;
                    string avrProtocol = targetFwDetail.avrProtocol;
                    string avrBaudRate = targetFwDetail.avrBaudRate;

                    // avrdude.exe and avrdude.conf are looked for in the application's base
                    // directory.
                    var psi = new ProcessStartInfo
                    {
                        FileName = "avrdude.exe",
                        WorkingDirectory = AppContext.BaseDirectory,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    psi.ArgumentList.Add("-C");
                    psi.ArgumentList.Add("avrdude.conf");
                    psi.ArgumentList.Add("-v");
                    psi.ArgumentList.Add($"-p{avrMcu}");
                    psi.ArgumentList.Add($"-c{avrProtocol}");
                    psi.ArgumentList.Add("-P");
                    psi.ArgumentList.Add(bootloaderPort);
                    psi.ArgumentList.Add($"-b{avrBaudRate}");
                    // -D turns off avrdude's automatic chip erase, and -U writes the file to flash
                    // in Intel hex format (the trailing ":i").
                    psi.ArgumentList.Add("-D");
                    psi.ArgumentList.Add($"-Uflash:w:{hexPath}:i");

                    using (var process = Process.Start(psi))
                    {
                        process.WaitForExit();
                        // A non-zero exit code is turned into an exception so that it follows the
                        // same failure path as download errors.
                        if (process.ExitCode != 0)
                        {
                            throw new Exception("刷写错误，请检查设备是否意外断开");
                        }
                    }
                });

                TxtFwStatus.Text = "刷写成功";

                ShowSystemToast("固件升级成功", $"{selectedOtaDevice} 已更新至最新固件并重启");
                isSuccess = true;
            }
            catch (Exception ex)
            {
                TxtFwStatus.Text = "刷写失败";
                ShowInAppDialog("固件升级错误", $"在刷写过程中发生异常: {ex.Message}\n请重试");
            }
            finally
            {
                if (File.Exists(hexPath)) File.Delete(hexPath);

                isFwInstalling = false;
                FwInstallProgress.Visibility = Visibility.Collapsed;
                // The button is re-enabled in every case. After a successful reconnect,
                // RefreshOtaDetailUi sets it again from the connection state.
                BtnInstallFirmware.IsEnabled = true;

                if (isSuccess)
                {
                    TxtFwStatus.Text = "正在重启面板并重新连接...";
                    // The 3-second wait gives the panel time to restart into the new firmware
                    // before reconnecting. After a failure, reconnecting starts right away.
                    await Task.Delay(3000);

                    await TryConnectHwAsync();

                    if (isHwConnected)
                    {
                        TxtFwStatus.Text = "更新成功，设备已就绪";
                        RefreshOtaDetailUi();
                    }
                    else
                    {
                        TxtFwStatus.Text = "刷写已完成，自动重连超时，请插拔数据线并重新连接";
                    }
                }
                else await TryConnectHwAsync();
            }
        }

        /// <summary>
        /// Checks every 2 seconds and puts the connected panel to sleep after it has been idle long
        /// enough. Cancelling the token makes Task.Delay throw, which ends the loop by passing the
        /// exception out of this method.
        /// </summary>
        private async Task StartAutoSleepMonitor(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(2000, token);

                // The idle check runs only while the hardware is connected and not already
                // sleeping. Idle time is measured from _lastActivityTime.
                if (!isDeviceSleeping && isHwConnected)
                {
                    TimeSpan idleTime = DateTime.Now - _lastActivityTime;

                    // During a hardware test the limit is 300 seconds, and the 30-second rule
                    // below is not checked.
                    if (isTestingHardware)
                    {
                        if (idleTime.TotalSeconds >= 300)
                        {
                            DispatcherQueue.TryEnqueue(() => { SetSleepState(true); });
                        }
                    }

                    else if (!isSimConnected && isA320Connected && idleTime.TotalSeconds >= 30)
                    {
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            SetSleepState(true);
                            ShowSystemToast("面板已休眠", "模拟器已断开");
                        });
                    }
                }
            }
        }
    }
}
