/*
 * Receives cockpit indicator data from the simulator over SimConnect, packs it into bytes for
 * serial output, and also runs the supporting tools around that link. The client-data handler
 * caches the latest panel state in the game_* fields. Output is pushed only while no hardware test
 * is running and the device is not sleeping. StartHardwareTest and RestoreGameState use the same
 * cache to put the lights back after a test ends. The class also sends RPN strings and key events
 * to the simulator, classifies aircraft titles and polls for the current title. It switches
 * navigation pages and their pollers, checks an update server for a newer app version, and finds
 * the simulator Community folders to read the installed WASM package version.
 */
using H.NotifyIcon;
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Linq;
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.Graphics;

namespace BridaNo
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Acts only on REQ_FCU_DATA replies and only in AircraftMode.Fenix. Each indicator is
        /// tested against exactly 1.0, so any other value, including partial brightness, leaves its
        /// bit clear. For example, with only apu_master_l and apu_start_u at 1.0, ohA becomes 0x01
        /// | 0x08 = 0x09.
        /// </summary>
        private void Simconnect_OnRecvClientData(SimConnect sender, SIMCONNECT_RECV_CLIENT_DATA data)
        {
            if (data.dwRequestID == (uint)DATA_REQUESTS.REQ_FCU_DATA)
            {
                if (aircraftMode != AircraftMode.Fenix) return;
                FCU_Data_Struct fcuData = (FCU_Data_Struct)data.dwData[0];
                byte ohA = 0, ohB = 0, mipA = 0, mipB = 0;
                if (fcuData.i_oh_elec_apu_master_l == 1.0) ohA |= 0x01; if (fcuData.i_oh_elec_apu_master_u == 1.0) ohA |= 0x02;
                if (fcuData.i_oh_elec_apu_start_l == 1.0) ohA |= 0x04; if (fcuData.i_oh_elec_apu_start_u == 1.0) ohA |= 0x08;
                if (fcuData.i_oh_probe_heat_l == 1.0) ohA |= 0x10; if (fcuData.i_oh_pneumatic_press_mode_u == 1.0) ohA |= 0x20;
                if (fcuData.i_oh_pneumatic_press_mode_l == 1.0) ohA |= 0x40; if (fcuData.i_oh_int_lt_emer_off == 1.0) ohA |= 0x80;
                if (fcuData.i_oh_pneumatic_eng2_anti_ice_u == 1.0) ohB |= 0x01; if (fcuData.i_oh_pneumatic_eng2_anti_ice_l == 1.0) ohB |= 0x02;
                if (fcuData.i_oh_pneumatic_eng1_anti_ice_l == 1.0) ohB |= 0x04; if (fcuData.i_oh_probe_heat_u == 1.0) ohB |= 0x08;
                if (fcuData.i_oh_pneumatic_wing_anti_ice_l == 1.0) ohB |= 0x10; if (fcuData.i_oh_pneumatic_wing_anti_ice_u == 1.0) ohB |= 0x20;
                if (fcuData.i_oh_pneumatic_ditching_l == 1.0) ohB |= 0x40; if (fcuData.i_oh_pneumatic_eng1_anti_ice_u == 1.0) ohB |= 0x80;
                if (fcuData.i_mip_gear_3_u == 1.0) mipA |= 0x01; if (fcuData.i_mip_gear_3_l == 1.0) mipA |= 0x02;
                if (fcuData.i_mip_brake_fan_u == 1.0) mipA |= 0x04; if (fcuData.i_mip_brake_fan_l == 1.0) mipA |= 0x08;
                if (fcuData.i_mip_autobrake_lo_u == 1.0) mipA |= 0x10; if (fcuData.i_mip_autobrake_lo_l == 1.0) mipA |= 0x20;
                if (fcuData.i_mip_autobrake_med_l == 1.0) mipA |= 0x40; if (fcuData.i_mip_autobrake_med_u == 1.0) mipA |= 0x80;
                if (fcuData.i_mip_gpws_terrain_on_nd_fo_l == 1.0) mipB |= 0x01; if (fcuData.i_mip_gpws_terrain_on_nd_capt_l == 1.0) mipB |= 0x02;
                if (fcuData.i_mip_autobrake_max_u == 1.0) mipB |= 0x04; if (fcuData.i_mip_autobrake_max_l == 1.0) mipB |= 0x08;
                if (fcuData.i_mip_gear_2_l == 1.0) mipB |= 0x10; if (fcuData.i_mip_gear_2_u == 1.0) mipB |= 0x20;
                if (fcuData.i_mip_gear_1_l == 1.0) mipB |= 0x40; if (fcuData.i_mip_gear_1_u == 1.0) mipB |= 0x80;
                // The cache is written before the test/sleep check so that, when output is
                // suppressed, RestoreGameState can later reapply the newest values rather than
                // stale ones.
                game_ohA = ohA; game_ohB = ohB; game_mipA = mipA; game_mipB = mipB;
                game_red = fcuData.i_mip_gear_red; game_ped = fcuData.n_ped_lighting_pedestal;
                // During a hardware test or device sleep the outputs are left alone, so the test
                // pattern or the dark state is not overwritten by every data update.
                if (!isTestingHardware && !isDeviceSleeping)
                {
                    SyncOutput21(game_ohA, game_ohB);
                    SyncOutput20(game_mipA, game_mipB);
                    SyncOutputRed(game_red);
                    // The second argument is true here because this branch is reached only in
                    // Fenix mode; RestoreGameState computes the same flag from aircraftMode.
                    SyncOutputBacklight(game_ped, true);
                }
            }
        }
        /// <summary>
        /// Writes the RPN text into the DEF_RPN_IN client data area (256 bytes) and then fires
        /// EXECUTE_RPN. The data is set first so the event is raised after the new string is in
        /// place. Does nothing when there is no connection.
        /// </summary>
        private void SendCustomRPN(string rpnString)
        {
            if (simconnect == null) return;
            RPN_Command_Struct cmd = new RPN_Command_Struct { rpnCode = rpnString };
            simconnect.SetClientData(DATA_DEFINITIONS.DEF_RPN_IN, DATA_DEFINITIONS.DEF_RPN_IN, SIMCONNECT_CLIENT_DATA_SET_FLAG.DEFAULT, 256, cmd);
            simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.EXECUTE_RPN, 0, PRIORITY.HIGHEST, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        }

        /// <summary>
        /// Unlike the other title checks, this one has no null guard and does not lower-case. Only
        /// spaces are removed for the "flybywire" test, and "a32nx" is matched against the
        /// untouched string.
        /// </summary>
        private static bool IsFlyByWireAircraft(string aircraftName)
        {
            return aircraftName.Replace(" ", "").Contains("flybywire") ||
                   aircraftName.Contains("a32nx");
        }

        /// <summary>
        /// Both an "ifly" token and a 737/MAX token are required. For example, "iFly 737-8 MAX"
        /// normalizes to "ifly737-8max", which contains "ifly" and "737", so it returns true.
        /// </summary>
        private static bool IsIFly737Max(string aircraftName)
        {
            if (string.IsNullOrEmpty(aircraftName)) return false;
            string normalized = aircraftName.Replace(" ", "").ToLowerInvariant();
            bool hasIFly = normalized.Contains("ifly");
            bool looks737Max = normalized.Contains("737") || normalized.Contains("b737") ||
                               normalized.Contains("38m") || normalized.Contains("max8");
            return hasIFly && looks737Max;
        }

        /// <summary>
        /// Hyphens are removed as well as spaces, so "C-919" normalizes to "c919" and matches.
        /// </summary>
        private static bool IsC919(string aircraftName)
        {
            if (string.IsNullOrEmpty(aircraftName)) return false;
            string normalized = aircraftName.Replace(" ", "").Replace("-", "").ToLowerInvariant();
            return normalized.Contains("c919") || normalized.Contains("fycyc");
        }

        /// <summary>
        /// No maker token is checked, so any title containing 737 passes, including titles
        /// IsIFly737Max also accepts. Which mode wins therefore depends on the order in which the
        /// caller tests them.
        /// </summary>
        private static bool IsPMDG737(string aircraftName)
        {
            if (string.IsNullOrEmpty(aircraftName)) return false;
            string normalized = aircraftName.Replace(" ", "").Replace("-", "").ToLowerInvariant();
            return normalized.Contains("737") || normalized.Contains("b73") ||
                   normalized.Contains("736") || normalized.Contains("738") ||
                   normalized.Contains("739");
        }

        /// <summary>
        /// Display names for the UI; any enum value not listed falls through to "未知".
        /// </summary>
        private static string GetAircraftModeName(AircraftMode mode)
        {
            return mode switch
            {
                AircraftMode.Fenix => "Fenix A320",
                AircraftMode.FlyByWire => "FlyByWire A32NX",
                AircraftMode.FlyByWireA380 => "FlyByWire A380X",
                AircraftMode.IniFallback => "INI 通用",
                AircraftMode.IFly737Max => "iFly 737MAX",
                AircraftMode.PMDG737 => "PMDG 737",
                AircraftMode.C919 => "C919",
                _ => "未知"
            };
        }

        /// <summary>
        /// Polls the user aircraft title on a background task: once immediately, then after 2 s,
        /// then every 3 s (requests at 0, 2, 5, 8 s...). Only the request is made here; the title
        /// arrives through SimConnect's receive path. A null connection skips the request, and
        /// request errors are swallowed so the loop keeps running.
        /// </summary>
        private void StartAircraftMonitor()
        {
            // Cancels any earlier loop first, so at most one monitor loop polls at a time.
            StopAircraftMonitor();
            aircraftMonitorCts = new System.Threading.CancellationTokenSource();
            var token = aircraftMonitorCts.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    simconnect?.RequestDataOnSimObjectType(DATA_REQUESTS.REQ_AIRCRAFT_TITLE, DATA_DEFINITIONS.DEF_AIRCRAFT, 0, SIMCONNECT_SIMOBJECT_TYPE.USER);
                }
                catch { }
                // On cancellation Task.Delay throws TaskCanceledException, which ends the loop;
                // the discarded task absorbs that exception.
                await Task.Delay(2000, token);

                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        simconnect?.RequestDataOnSimObjectType(DATA_REQUESTS.REQ_AIRCRAFT_TITLE, DATA_DEFINITIONS.DEF_AIRCRAFT, 0, SIMCONNECT_SIMOBJECT_TYPE.USER);
                    }
                    catch { }
                    await Task.Delay(3000, token);
                }
            });
        }

        /// <summary>
        /// Works when no monitor was ever started because of the null-conditional calls. Clearing
        /// the field lets the next StartAircraftMonitor create a fresh token source.
        /// </summary>
        private void StopAircraftMonitor()
        {
            try { aircraftMonitorCts?.Cancel(); aircraftMonitorCts?.Dispose(); } catch { }
            aircraftMonitorCts = null;
        }

        /// <summary>
        /// Maps EVENTS.ANTISKID_BRAKES_TOGGLE to the sim event of that name. This must happen on a
        /// live connection before SendSimKeyEvent can transmit it.
        /// </summary>
        private void SetupFlyByWireEvents()
        {
            if (simconnect == null) return;

            // A32NX 防滑刹车
            simconnect.MapClientEventToSimEvent(EVENTS.ANTISKID_BRAKES_TOGGLE, "ANTISKID_BRAKES_TOGGLE");
        }

        /// <summary>
        /// Parses text of the form "&lt;uint&gt; (&gt;K:NAME)". For "1 (&gt;K:GEAR_SET)", kIdx is
        /// 2, the number part is "1", the name starts at index 6 and runs up to ')', giving
        /// GEAR_SET with data 1. It returns false when the marker or the closing parenthesis is
        /// missing, the number is not a uint (negative or empty), or the name is empty. Any text
        /// after ')' is ignored.
        /// </summary>
        private static bool TryParseKeyCommand(string cmd, out string eventName, out uint eventData)
        {
            eventName = "";
            eventData = 0;
            int kIdx = cmd.IndexOf("(>K:", StringComparison.Ordinal);
            if (kIdx < 0) return false;
            var numPart = cmd[..kIdx].Trim();
            if (!uint.TryParse(numPart, out eventData)) return false;
            int start = kIdx + 4;
            int end = cmd.IndexOf(')', start);
            if (end < 0) return false;
            eventName = cmd[start..end];
            return !string.IsNullOrEmpty(eventName);
        }

        /// <summary>
        /// Only the four listed names are sent; any other name is dropped silently. The chosen
        /// event must already be mapped to a sim event, as SetupFlyByWireEvents does for
        /// ANTISKID_BRAKES_TOGGLE.
        /// </summary>
        private void SendSimKeyEvent(string eventName, uint data)
        {
            if (simconnect == null) return;
            EVENTS? evt = eventName switch
            {
                "ANTISKID_BRAKES_SET" => EVENTS.ANTISKID_BRAKES_SET,
                "ANTISKID_BRAKES_TOGGLE" => EVENTS.ANTISKID_BRAKES_TOGGLE,
                "GEAR_SET" => EVENTS.GEAR_SET,
                "ROTOR_BRAKE" => EVENTS.ROTOR_BRAKE,
                _ => null
            };
            if (!evt.HasValue) return;
            simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, evt.Value, data, PRIORITY.HIGHEST, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        }

        /// <summary>
        /// Hides every page and then shows the one matching the item's Tag. Each of the three
        /// polled pages starts only its own poller. Both pollers are stopped only when some other
        /// page is chosen.
        /// </summary>
        private void NavView_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
        {
            Grid_402VU_GEAR.Visibility = Visibility.Collapsed;
            LogsGrid.Visibility = Visibility.Collapsed;
            SettingsGrid.Visibility = Visibility.Collapsed;
            WasmGrid.Visibility = Visibility.Collapsed;
            FirmwareGrid.Visibility = Visibility.Collapsed;
            TcaQEngGrid.Visibility = Visibility.Collapsed;
            WinCtrlGrid.Visibility = Visibility.Collapsed;
            Grid_B737_LIGHT.Visibility = Visibility.Collapsed;

            // A missing Tag gives null, which matches no page, so nothing is shown and both
            // pollers are stopped through the else branch.
            var itemTag = args.InvokedItemContainer.Tag?.ToString();
            if (itemTag == "402VU_GEAR") Grid_402VU_GEAR.Visibility = Visibility.Visible;
            if (itemTag == "Logs") LogsGrid.Visibility = Visibility.Visible;
            if (itemTag == "Settings") SettingsGrid.Visibility = Visibility.Visible;
            if (itemTag == "WasmManager") WasmGrid.Visibility = Visibility.Visible;
            if (itemTag == "FirmwareManager") FirmwareGrid.Visibility = Visibility.Visible;
            if (itemTag == "TCA_QENG")
            {
                TcaQEngGrid.Visibility = Visibility.Visible;
                _ = RefreshTcaDevicesAsync();
                StartTcaPolling();
            }
            else if (itemTag == "WINCTRL")
            {
                WinCtrlGrid.Visibility = Visibility.Visible;
                _ = RefreshTcaDevicesAsync();
                StartTcaPolling();
            }
            else if (itemTag == "B737_LIGHT")
            {
                Grid_B737_LIGHT.Visibility = Visibility.Visible;
                StartB737PagePolling();
            }
            else
            {
                StopTcaPolling();
                StopB737PagePolling();
            }
        }

        /// <summary>
        /// Works as a toggle. Pressing the running test's button stops it and restores game output.
        /// Pressing a different button cancels the running test and starts the new one. The old
        /// test's finally block sees activeTestButton no longer equal to its own button and skips
        /// cleanup, so it cannot clear the new test's state.
        /// </summary>
        private async Task StartHardwareTest(Button btn, Func<CancellationToken, Task> testLogic)
        {
            if (testCts != null)
            {
                testCts.Cancel();
                testCts = null;
                if (activeTestButton != null) activeTestButton.Content = activeTestOriginalContent;
                if (activeTestButton == btn) { isTestingHardware = false; activeTestButton = null; RestoreGameState(); return; }
            }

            testCts = new CancellationTokenSource();
            activeTestButton = btn;
            // The original label is saved so that it can be put back on stop, switch or
            // completion.
            activeTestOriginalContent = btn.Content.ToString()!;
            btn.Content = "停止测试";
            isTestingHardware = true;
            _lastActivityTime = DateTime.Now;

            // TaskCanceledException from the test's delays is the normal stop path. Any other
            // exception still runs the finally block before it propagates.
            try { await testLogic(testCts.Token); }
            catch (TaskCanceledException) { }
            finally
            {
                if (activeTestButton == btn)
                {
                    btn.Content = activeTestOriginalContent;
                    activeTestButton = null; testCts = null;
                    isTestingHardware = false;
                    RestoreGameState();
                }
            }
        }

        /// <summary>
        /// Every call passes true as the last argument, as the tests do. While sleeping, all
        /// outputs go to zero; otherwise the cached game bytes are reapplied. The backlight flag is
        /// true only in Fenix mode.
        /// </summary>
        private void RestoreGameState()
        {
            if (isDeviceSleeping) { SyncOutput20(0, 0, true); SyncOutput21(0, 0, true); SyncOutputRed(0, true); SyncOutputBacklight(0.0, aircraftMode == AircraftMode.Fenix, true); }
            else { SyncOutput20(game_mipA, game_mipB, true); SyncOutput21(game_ohA, game_ohB, true); SyncOutputRed(game_red, true); SyncOutputBacklight(game_ped, aircraftMode == AircraftMode.Fenix, true); }
        }

        /// <summary>
        /// Lights everything (0xFF on all four bytes, red 1.0, backlight 100) and holds it,
        /// checking for cancellation every 100 ms. Does nothing if the serial port is not open.
        /// </summary>
        private async void BtnTestAllOn_Click(object sender, RoutedEventArgs e)
        {
            if (arduinoPort == null || !arduinoPort.IsOpen) return;
            await StartHardwareTest(sender as Button, async (token) =>
            {
                SyncOutput20(0xFF, 0xFF, true);
                SyncOutput21(0xFF, 0xFF, true);
                SyncOutputRed(1.0, true);
                SyncOutputBacklight(100.0, false, true);
                while (!token.IsCancellationRequested) { await Task.Delay(100, token); }
            });
        }

        /// <summary>
        /// Walks one lit output at a time through 17 steps of 100 ms each, about 1.7 s per cycle,
        /// and leaves the backlight untouched. For example, "20A:3" takes Substring(4,1) = "3",
        /// giving 1 &lt;&lt; 3 = 0x08 on the first byte.
        /// </summary>
        private async void BtnTestMarquee_Click(object sender, RoutedEventArgs e)
        {
            if (arduinoPort == null || !arduinoPort.IsOpen) return;
            await StartHardwareTest(sender as Button, async (token) =>
            {
                // 100ms = 20A全8个 → 20B全8个 → A0
                string[] physicalOrder = new string[] {
                    "20A:0", "20A:1", "20A:2", "20A:3", "20A:4", "20A:5", "20A:6", "20A:7",
                    "20B:0", "20B:1", "20B:2", "20B:3", "20B:4", "20B:5", "20B:6", "20B:7",
                    "A0"
                };
                while (!token.IsCancellationRequested)
                {
                    foreach (var step in physicalOrder)
                    {
                        // The values are reset on every step so that only one output is on at a
                        // time; the 21 outputs stay off throughout.
                        byte oA = 0, oB = 0; double rb = 0;
                        if (step.StartsWith("20A:")) oA = (byte)(1 << int.Parse(step.Substring(4, 1)));
                        else if (step.StartsWith("20B:")) oB = (byte)(1 << int.Parse(step.Substring(4, 1)));
                        else if (step == "A0") rb = 1.0;
                        SyncOutput20(oA, oB, true);
                        SyncOutput21(0, 0, true);
                        SyncOutputRed(rb, true);
                        await Task.Delay(100, token);
                    }
                }
            });
        }

        /// <summary>
        /// Turns the indicator outputs off first, then ramps only the backlight up and down until
        /// cancelled.
        /// </summary>
        private async void BtnTestPulse_Click(object sender, RoutedEventArgs e)
        {
            if (arduinoPort == null || !arduinoPort.IsOpen) return;
            await StartHardwareTest(sender as Button, async (token) =>
            {
                SyncOutput20(0, 0, true); SyncOutput21(0, 0, true); SyncOutputRed(0, true);
                while (!token.IsCancellationRequested)
                {
                    // There are 21 steps up and 21 down, 0 to 100 in steps of 5, each held for
                    // 40 ms.
                    for (int i = 0; i <= 100; i += 5) { SyncOutputBacklight(i, false, true); await Task.Delay(40, token); }
                    // The peak value 100 is sent at the end of the up ramp and again at the start
                    // of the down ramp, so it holds for 80 ms. The same happens at 0 between
                    // cycles. One full cycle is 42 × 40 ms ≈ 1.68 s.
                    for (int i = 100; i >= 0; i -= 5) { SyncOutputBacklight(i, false, true); await Task.Delay(40, token); }
                }
            });
        }

        // ==========================================
        // 自动更新逻辑
        // ==========================================
        private async Task StartSequentialNetworkChecksAsync(bool isManual) { if (!isManual) await Task.Delay(1500); await CheckForUpdatesAsync(isManual); await Task.Delay(500); await FetchWasmServerInfoAsync(); await Task.Delay(500); await FetchFirmwareServerInfoAsync(); }

        /// <summary>
        /// Disables the check button, fetches version.json, and compares the server version with
        /// CurrentVersion. UI changes are queued on the dispatcher. The finally block re-enables
        /// the button on every path, including a null result.
        /// </summary>
        private async Task CheckForUpdatesAsync(bool isManual)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                if (BtnCheckUpdate != null) BtnCheckUpdate.IsEnabled = false;
                if (TxtLatestVersion != null) TxtLatestVersion.Text = "正在检查...";
            });

            // 用于所有 return 路径的安全网：任何情况下都恢复按钮可用状态
            try
            {
                using var client = new HttpClient(); client.Timeout = TimeSpan.FromSeconds(15);
                // The tick count makes each request URL unique. Together with the no-cache header,
                // this keeps an intermediate cache from returning an old version file.
                string url = $"https://updates.example/ContinummLink/version.json?t={DateTime.Now.Ticks}";
                client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                string jsonEnc = await client.GetStringAsync(url);
                // A null result updates nothing here; only the finally block's button re-enable
                // runs.
                var info = JsonSerializer.Deserialize(jsonEnc, UpdateInfoContext.Default.UpdateInfo);
                if (info != null)
                {
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        TxtLatestVersion.Text = "V" + info.latestVersion;
                        // The server sends line breaks as the two characters backslash and n,
                        // which are turned into real newlines here.
                        TxtChangelog.Text = info.changelog.Replace("\\n", "\n");
                        // Version compares component by component, so "1.10.0" counts as newer
                        // than "1.9.2", which a plain string comparison would get wrong.
                        var current = new Version(CurrentVersion);
                        if (new Version(info.latestVersion) > current)
                        {
                            TxtLatestVersion.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.LimeGreen);
                            currentAppDownloadUrl = info.downloadUrl;
                            BtnDownloadUpdate.Visibility = Visibility.Visible;
                            // 使用应用内模态提示框
                            var message = "V" + info.latestVersion + " 版本已发布！\n\n更新内容：\n" + info.changelog.Replace("\\n", "\n");
                            ShowInAppDialog("发现新版本", message, info.downloadUrl);
                        }
                        else
                        {
                            TxtLatestVersion.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray);
                            BtnDownloadUpdate.Visibility = Visibility.Collapsed;
                            if (isManual)
                            {
                                ShowInAppDialog("当前为最新版", "当前已是最新版本，无需更新", null);
                            }
                        }
                    });
                }
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its 15 s timeout as TaskCanceledException. This handler must
                // come before the general Exception handler, or the timeout message would never be
                // shown.
                DispatcherQueue.TryEnqueue(() =>
                {
                    TxtLatestVersion.Text = "连接超时";
                    TxtLatestVersion.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Red);
                    TxtChangelog.Text = "服务器响应超时，请检查网络连接";
                    if (isManual)
                    {
                        ShowInAppDialog("网络超时", "无法连接到更新服务器，请稍后重试", null);
                    }
                });
            }
            catch (Exception ex)
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    TxtLatestVersion.Text = "检查失败";
                    TxtLatestVersion.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Red);
                    TxtChangelog.Text = "错误：" + ex.Message;
                    if (isManual)
                    {
                        ShowInAppDialog("检查更新失败", "请检查网络连接或服务器状态", null);
                    }
                });
            }
            finally
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (BtnCheckUpdate != null) BtnCheckUpdate.IsEnabled = true;
                });
            }
        }
        /// <summary>
        /// Runs the check as manual, so a dialog appears even when the app is already up to date.
        /// </summary>
        private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e) => await CheckForUpdatesAsync(true);
        /// <summary>
        /// Opens the URL with the shell's default handler. The URL is set only after a newer
        /// version has been found.
        /// </summary>
        private void BtnDownloadUpdate_Click(object sender, RoutedEventArgs e) { if (!string.IsNullOrEmpty(currentAppDownloadUrl)) Process.Start(new ProcessStartInfo { FileName = currentAppDownloadUrl, UseShellExecute = true }); }

        /// <summary>
        /// Clears the version list and shows a refreshing placeholder, then starts the fetch
        /// without awaiting it.
        /// </summary>
        private void BtnCheckFirmwareUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (CmbFwVersions != null)
            {
                CmbFwVersions.Items.Clear();
                CmbFwVersions.PlaceholderText = "正在刷新...";
            }
            _ = FetchFirmwareServerInfoAsync();
        }

        // ==========================================
        // ✅ WASM 路径探测雷达
        // ==========================================
        private void DetectCommunityFolders()
        {
            // For each simulator version, a saved custom path file wins. Otherwise two UserCfg.opt
            // locations are searched, one under LocalApplicationData\Packages and one under
            // ApplicationData. The custom path is used as read, without checking that it exists.
            // An empty result disables that version's install and uninstall buttons.
            string appData2020 = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string rootAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // 优先使用自定义路径文件
            if (File.Exists(customWasmPath2020File))
                msfs2020CommunityPath = File.ReadAllText(customWasmPath2020File).Trim();
            else
            {
                string[] opt2020 = {
                    Path.Combine(appData2020, "Packages\\Microsoft.FlightSimulator_8wekyb3d8bbwe\\LocalCache\\UserCfg.opt"),
                    Path.Combine(rootAppData, "Microsoft Flight Simulator\\UserCfg.opt")
                };
                // A failed search becomes "" so that later code can rely on IsNullOrEmpty rather
                // than null checks.
                msfs2020CommunityPath = FindPathInOpts(opt2020) ?? "";
            }

            if (File.Exists(customWasmPath2024File))
                msfs2024CommunityPath = File.ReadAllText(customWasmPath2024File).Trim();
            else
            {
                string[] opt2024 = {
                    Path.Combine(appData2020, "Packages\\Microsoft.Limitless_8wekyb3d8bbwe\\LocalCache\\UserCfg.opt"),
                    Path.Combine(rootAppData, "Microsoft Flight Simulator 2024\\UserCfg.opt")
                };
                msfs2024CommunityPath = FindPathInOpts(opt2024) ?? "";
            }

            TxtWasmPath2020.Text = string.IsNullOrEmpty(msfs2020CommunityPath) ? "未检测到或未配置游戏路径" : msfs2020CommunityPath;
            ToolTipService.SetToolTip(TxtWasmPath2020, TxtWasmPath2020.Text);
            BtnInstallWasm2020.IsEnabled = !string.IsNullOrEmpty(msfs2020CommunityPath);
            BtnUninstallWasm2020.IsEnabled = !string.IsNullOrEmpty(msfs2020CommunityPath);

            TxtWasmPath2024.Text = string.IsNullOrEmpty(msfs2024CommunityPath) ? "未检测到或未配置游戏路径" : msfs2024CommunityPath;
            ToolTipService.SetToolTip(TxtWasmPath2024, TxtWasmPath2024.Text);
            BtnInstallWasm2024.IsEnabled = !string.IsNullOrEmpty(msfs2024CommunityPath);
            BtnUninstallWasm2024.IsEnabled = !string.IsNullOrEmpty(msfs2024CommunityPath);
        }

        /// <summary>
        /// Returns the first Community folder that exists on disk. For a line like
        /// InstalledPackagesPath "D:\Sim", the text between the first and last quote gives D:\Sim,
        /// so the candidate is D:\Sim\Community. A missing folder lets the scan go on through the
        /// remaining lines and files. Read errors skip to the next file, and null means nothing was
        /// found.
        /// </summary>
        private string? FindPathInOpts(string[] optPaths)
        {
            foreach (var opt in optPaths)
            {
                if (File.Exists(opt))
                {
                    try
                    {
                        foreach (var line in File.ReadAllLines(opt))
                        {
                            if (line.Contains("InstalledPackagesPath"))
                            {
                                int firstQuote = line.IndexOf('"');
                                int lastQuote = line.LastIndexOf('"');
                                if (firstQuote != -1 && lastQuote != -1 && lastQuote > firstQuote)
                                {
                                    string basePath = line.Substring(firstQuote + 1, lastQuote - firstQuote - 1);
                                    string communityPath = Path.Combine(basePath, "Community");
                                    if (Directory.Exists(communityPath)) return communityPath;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// Both version texts are set before EvaluateWasmUpdateBadge runs.
        /// </summary>
        private void CheckLocalWasmVersions()
        {
            TxtWasmLocalVer2020.Text = GetLocalWasmVersion(msfs2020CommunityPath);
            TxtWasmLocalVer2024.Text = GetLocalWasmVersion(msfs2024CommunityPath);
            EvaluateWasmUpdateBadge();
        }

        /// <summary>
        /// Reads package_version from renvitix_wasm/manifest.json and prefixes it with "v". An
        /// empty path, a missing file, unreadable JSON or an empty version all give "未安装".
        /// </summary>
        private string GetLocalWasmVersion(string communityPath)
        {
            if (string.IsNullOrEmpty(communityPath)) return "未安装";
            string manifest = Path.Combine(communityPath, "renvitix_wasm", "manifest.json");
            if (File.Exists(manifest))
            {
                try
                {
                    var manifestData = JsonSerializer.Deserialize(File.ReadAllText(manifest), WasmJsonContext.Default.WasmManifest);
                    if (manifestData != null && !string.IsNullOrEmpty(manifestData.package_version))
                        return "v" + manifestData.package_version;
                }
                catch { }
            }
            return "未安装";
        }
    }
}
