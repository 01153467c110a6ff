/*
 * Keeps the window's two outside links alive: a SimConnect session with the simulator and serial
 * links to the hardware panels, plus the on-screen tiles that mirror panel inputs and LEDs. Each
 * connect method runs its blocking work inside Task.Run, guarded by a connected flag and a
 * reconnecting flag. Each disconnect handler tears down its state and starts a background loop
 * that retries every five seconds until the connected flag turns true. Panels are found by a WMI
 * query for matching USB serial ports, and each port is asked "WHO"; the reply picks the device
 * record and starts a dedicated read thread. The SyncOutput methods send only changed values, then
 * repaint the matching LED tiles on the UI thread.
 */
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WinRT;

namespace BridaNo
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Opens the SimConnect session, registers the aircraft-title request, both client data
        /// areas and the mapped events, then starts the queue thread and the aircraft monitor. It
        /// returns at once if a session exists or another attempt is running. The reconnecting flag
        /// is cleared in finally, so a failed attempt does not block the next retry.
        /// </summary>
        private async Task TryConnectSimAsync()
        {
            if (isSimConnected || isSimReconnecting) return;
            isSimReconnecting = true;

            UpdateStatusIndicators("正在连接...", Microsoft.UI.Colors.Orange, null, null);

            await Task.Run(() =>
            {
                try
                {
                    // If the simulator cannot be reached, this constructor throws and control
                    // jumps to the catch, which leaves the "not connected" state in place.
                    simconnect = new SimConnect("Fenix FCU Client", IntPtr.Zero, 0, null, 0);
                    isSimConnected = true;
                    AddLog("成功连接到模拟器");
                    UpdateStatusIndicators("已连接", Microsoft.UI.Colors.LimeGreen, null, null);
                    // The toast appears only on reconnections; the first successful connect stays
                    // silent because isFirstSimConnect starts out true and is cleared right after.
                    if (!isFirstSimConnect) ShowSystemToast("模拟器连接已恢复", "已重新连接");
                    isFirstSimConnect = false;

                    // Per-object replies and by-type replies both go to the same handler, so the
                    // title arrives through one code path whichever way it is requested.
                    simconnect.OnRecvSimobjectData += Simconnect_OnRecvSimobjectData;
                    simconnect.OnRecvSimobjectDataBytype += Simconnect_OnRecvSimobjectData;
                    // TITLE is read as a 256-character string into Aircraft_Data_Struct and
                    // requested once for the user aircraft.
                    simconnect.AddToDataDefinition(DATA_DEFINITIONS.DEF_AIRCRAFT, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                    simconnect.RegisterStruct<SIMCONNECT_RECV_SIMOBJECT_DATA, Aircraft_Data_Struct>(DATA_DEFINITIONS.DEF_AIRCRAFT);
                    simconnect.RequestDataOnSimObject(DATA_REQUESTS.REQ_AIRCRAFT_TITLE, DATA_DEFINITIONS.DEF_AIRCRAFT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                    // Blocks this worker thread for up to 2000 ms so the title reply can arrive
                    // before client-data setup. The wait result is ignored, so setup goes on after
                    // a timeout.
                    aircraftCheckEvent.WaitOne(2000);

                    simconnect.OnRecvClientData += Simconnect_OnRecvClientData;
                    // A quit message from the simulator goes through HandleSimDisconnect, which
                    // starts the reconnect loop.
                    simconnect.OnRecvQuit += (s, e) => { HandleSimDisconnect("游戏已关闭"); };

                    simconnect.MapClientDataNameToID("fnx_FCU_Data_source", DATA_DEFINITIONS.DEF_FCU_OUT);
                    // The definition size is the marshalled size of FCU_Data_Struct, so the bytes
                    // received match the struct registered on the next line.
                    simconnect.AddToClientDataDefinition(DATA_DEFINITIONS.DEF_FCU_OUT, 0, (uint)Marshal.SizeOf(typeof(FCU_Data_Struct)), 0.0f, 0);
                    simconnect.RegisterStruct<SIMCONNECT_RECV_CLIENT_DATA, FCU_Data_Struct>(DATA_DEFINITIONS.DEF_FCU_OUT);
                    // ON_SET with the CHANGED flag delivers the area only when it is written with
                    // different contents, not on a timer.
                    simconnect.RequestClientData(DATA_DEFINITIONS.DEF_FCU_OUT, DATA_REQUESTS.REQ_FCU_DATA, DATA_DEFINITIONS.DEF_FCU_OUT, SIMCONNECT_CLIENT_DATA_PERIOD.ON_SET, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);

                    simconnect.MapClientDataNameToID("fnx_FCU_RPN_Input", DATA_DEFINITIONS.DEF_RPN_IN);
                    // The input area is defined as 256 bytes from offset 0 and is registered as
                    // RPN_Command_Struct.
                    simconnect.AddToClientDataDefinition(DATA_DEFINITIONS.DEF_RPN_IN, 0, 256, 0.0f, 0);
                    simconnect.RegisterStruct<SIMCONNECT_RECV_CLIENT_DATA, RPN_Command_Struct>(DATA_DEFINITIONS.DEF_RPN_IN);
                    simconnect.MapClientEventToSimEvent(EVENTS.EXECUTE_RPN, "Fenix.FCU.ExecuteRPN");
                    simconnect.MapClientEventToSimEvent(EVENTS.GEAR_SET, "GEAR_SET");
                    simconnect.MapClientEventToSimEvent(EVENTS.ROTOR_BRAKE, "ROTOR_BRAKE");
                    // A new background thread runs ProcessSimQueues after every successful
                    // connect. Being a background thread, it does not keep the process alive.
                    new Thread(ProcessSimQueues) { IsBackground = true }.Start();
                    StartAircraftMonitor();
                }
                catch (Exception)
                {
                    // Clearing both fields lets a later TryConnectSimAsync pass its entry guard.
                    simconnect = null; isSimConnected = false;
                    AddLog("模拟器未就绪或未启动");
                    UpdateStatusIndicators("未连接", Windows.UI.Color.FromArgb(255, 255, 69, 0), null, null);
                }
                finally { isSimReconnecting = false; }
            });
        }

        /// <summary>
        /// Polls the process list every 5 seconds after a 3-second start delay and acts only when
        /// the running state flips. The delays sit outside the try, so cancelling the token ends
        /// the method with a cancelled task. Errors while enumerating processes are swallowed, and
        /// the next poll simply tries again.
        /// </summary>
        private async Task StartGameProcessMonitor(CancellationToken token)
        {
            await Task.Delay(3000, token);
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // A match is any process whose name starts with "FlightSimulator" or equals
                    // "Limitless", both compared case-insensitively.
                    bool isRunning = Process.GetProcesses().Any(p =>
                          p.ProcessName.StartsWith("FlightSimulator", StringComparison.OrdinalIgnoreCase) ||
                          p.ProcessName.Equals("Limitless", StringComparison.OrdinalIgnoreCase));

                    // Comparing with the stored flag means a simulator that keeps running is
                    // logged once, not every 5 seconds.
                    if (isRunning != isGameProcessRunning)
                    {
                        isGameProcessRunning = isRunning;
                        if (isRunning)
                        {
                            AddLog("模拟器已启动");
                            if (isDeviceSleeping)
                            {
                                // Resets the activity timestamp before waking, so the idle time
                                // counts from this start rather than from before sleep.
                                _lastActivityTime = DateTime.Now;
                                // SetSleepState and the toast touch the UI, so they are posted to
                                // the dispatcher instead of running on this pool thread.
                                DispatcherQueue.TryEnqueue(() =>
                                {
                                    SetSleepState(false);
                                    ShowSystemToast("已唤醒", "检测到模拟器启动");
                                });
                            }
                        }
                        else
                        {
                            AddLog("模拟器已关闭，将在 30 秒后休眠");
                            // The activity timestamp is reset here so the idle period that the log
                            // message announces starts from the moment of shutdown.
                            _lastActivityTime = DateTime.Now;
                        }
                    }
                }
                catch { }
                await Task.Delay(5000, token);
            }
        }

        /// <summary>
        /// Tears down the simulator session and starts retrying. The isSimConnected check makes
        /// repeat calls do nothing until a reconnect has succeeded.
        /// </summary>
        private void HandleSimDisconnect(string reason) 
        {
            if (!isSimConnected) return;
            isSimConnected = false;
            // Dispose errors are ignored because the session is being dropped either way.
            try { simconnect?.Dispose(); } catch { }
            simconnect = null;
            StopAircraftMonitor();
            // Emptying the stored title means the next connection starts from no known aircraft.
            lastAircraftTitle = "";
            StopB737InputLoop();

            _lastActivityTime = DateTime.Now;

            AddLog($"模拟器连接已断开 ({reason})，尝试重连");
            UpdateStatusIndicators("自动重连中...", Microsoft.UI.Colors.Orange, null, null);
            ShowSystemToast("模拟器连接已断开", "正在尝试重连...");
            // Waits 5 s and re-checks the flag before each attempt. TryConnectSimAsync itself
            // returns at once while another attempt is running. Example: if the simulator returns
            // 12 s after the drop, the attempts at about 5 s and 10 s fail and the one at about 15
            // s succeeds, which ends the loop.
            Task.Run(async () => { 
                while (!isSimConnected) { await Task.Delay(5000); if (!isSimConnected) await TryConnectSimAsync(); }
            });
        }

        /// <summary>
        /// Runs the full port scan. It counts as connected if the A320 panel port was found or the
        /// B737 light overhead is connected. Only the A320 port drives the status text and hardware
        /// UI.
        /// </summary>
        private async Task TryConnectHwAsync()
        {
            if (isHwConnected || isHwReconnecting) return;
            isHwReconnecting = true;

            UpdateStatusIndicators(null, null, "正在扫描...", Microsoft.UI.Colors.Orange);

            await Task.Run(() =>
            {
                try
                {
                    // AutoConnect also opens every recognized panel and starts its read thread;
                    // its return value is only the A320 port.
                    arduinoPort = AutoConnect();
                    if (arduinoPort != null || IsDeviceConnected(HwDeviceType.B737_LightOverhead))
                    {
                        isHwConnected = true;
                        AddLog("外设连接成功");
                        if (!isFirstHwConnect) ShowSystemToast("外设已重连", "外设正在通讯");
                        isFirstHwConnect = false;

                        if (arduinoPort != null)
                        {
                            UpdateStatusIndicators(null, null, "已连接", Microsoft.UI.Colors.LimeGreen);
                            ToggleHardwareUIState(true);
                            // Pauses 500 ms, then pushes the current game state out to the newly
                            // opened panel.
                            Thread.Sleep(500);
                            RestoreGameState();
                        }
                        else
                        {
                            // In this case isHwConnected is true, yet the status reads "not
                            // connected" and the hardware UI stays disabled, because the A320 port
                            // is absent.
                            AddLog("仅识别到 B737 灯光顶板");
                            UpdateStatusIndicators(null, null, "未连接", Windows.UI.Color.FromArgb(255, 255, 69, 0));
                            ToggleHardwareUIState(false);
                        }
                    }
                    else
                    {
                        isHwConnected = false;
                        AddLog("未发现外设，请检查连接");
                        UpdateStatusIndicators(null, null, "未连接", Windows.UI.Color.FromArgb(255, 255, 69, 0));
                        ToggleHardwareUIState(false);
                    }
                }
                catch (Exception ex)
                {
                    isHwConnected = false;
                    AddLog($"外设初始化失败: {ex.Message}");
                    UpdateStatusIndicators(null, null, "未连接", Windows.UI.Color.FromArgb(255, 255, 69, 0));
                    ToggleHardwareUIState(false);
                }
                finally { isHwReconnecting = false; }
            });
        }

        /// <summary>
        /// Drops the A320 link and starts a 5-second retry loop that mirrors the simulator one.
        /// Only arduinoPort is closed here; other entries in hwDevices are not touched.
        /// </summary>
        private void HandleHwDisconnect(string reason)
        {
            if (!isHwConnected) return;
            isHwConnected = false;
            AddLog("外设连接断开: " + reason);
            UpdateStatusIndicators(null, null, "自动重连中...", Microsoft.UI.Colors.Orange);
            ToggleHardwareUIState(false);
            ShowSystemToast("外设连接已断开", "正在尝试重连...");
            // Close errors are ignored; the field is cleared either way, so the retry starts from
            // no port.
            try { arduinoPort?.Close(); } catch { }
            arduinoPort = null;
            Task.Run(async () => { 
                while (!isHwConnected) { await Task.Delay(5000); if (!isHwConnected) await TryConnectHwAsync(); } 
            });
        }

        /// <summary>
        /// Drops the SimConnect reference without calling Dispose, and closes every registered
        /// device through CloseDevice.
        /// </summary>
        private void SafeCloseResources()
        {
            simconnect = null;
            foreach (var dev in hwDevices.Values) CloseDevice(dev);
        }

        /// <summary>
        /// Marks the device as stopped and disconnected before closing. The port is closed and
        /// disposed only if it is open, and the reference is cleared in every case.
        /// </summary>
        private void CloseDevice(HwDevice dev)
        {
            dev.StopRequested = true; dev.IsConnected = false;
            try { if (dev.Port != null && dev.Port.IsOpen) { dev.Port.Close(); dev.Port.Dispose(); } } catch { }
            dev.Port = null;
        }

        /// <summary>
        /// Tries the last used port first and accepts it only if it answers as the A320 panel;
        /// otherwise it falls back to the full scan. Unlike TryConnectHwAsync, it checks only the
        /// reconnecting flag and not isHwConnected.
        /// </summary>
        private async Task TryReconnectHwAsync()
        {
            if (isHwReconnecting) return;
            isHwReconnecting = true;
            UpdateStatusIndicators(null, null, "正在连接...", Microsoft.UI.Colors.Orange);

            await Task.Run(() =>
            {
                try
                {
                    // With no remembered port, the quick path is skipped and the method goes
                    // straight to AutoConnect.
                    if (!string.IsNullOrEmpty(activeComPort))
                    {
                        AddLog($"尝试使用上次端口 {activeComPort} 连接...");
                        // TryOpenPortAsDevice returns null on any failure or on an unknown reply,
                        // so dev may be null below.
                        HwDevice dev = TryOpenPortAsDevice(activeComPort);
                        if (dev != null && dev.Type == HwDeviceType.A320_402VU)
                        {
                            StartDeviceReadLoop(dev);
                            arduinoPort = dev.Port;
                            isHwConnected = true;
                            AddLog($"外设成功连接 {activeComPort} (快速重连)");
                            UpdateStatusIndicators(null, null, "已连接", Microsoft.UI.Colors.LimeGreen);
                            ToggleHardwareUIState(true);
                            Thread.Sleep(500);
                            RestoreGameState();
                            // The flag is cleared before the early return; the finally clears it
                            // again, which is harmless.
                            isHwReconnecting = false;
                            return;
                        }
                        // Another panel on this port keeps it open, so it gets its read loop here.
                        StartDeviceReadLoop(dev);
                        AddLog($"上次端口 {activeComPort} 连接失败，回退到自动扫描...");
                    }
                    // From here on the flow matches TryConnectHwAsync, apart from the log text.
                    arduinoPort = AutoConnect();
                    if (arduinoPort != null || IsDeviceConnected(HwDeviceType.B737_LightOverhead))
                    {
                        isHwConnected = true; AddLog("外设连接成功 (自动扫描)");
                        if (arduinoPort != null)
                        {
                            UpdateStatusIndicators(null, null, "已连接", Microsoft.UI.Colors.LimeGreen);
                            ToggleHardwareUIState(true);
                            Thread.Sleep(500);
                            RestoreGameState();
                        }
                        else
                        {
                            AddLog("仅识别到 B737 灯光顶板");
                            UpdateStatusIndicators(null, null, "未连接", Windows.UI.Color.FromArgb(255, 255, 69, 0));
                            ToggleHardwareUIState(false);
                        }
                    }
                    else 
                    {
                        isHwConnected = false; 
                        AddLog("未发现外设，请检查连接");
                        UpdateStatusIndicators(null, null, "未连接", Windows.UI.Color.FromArgb(255, 255, 69, 0));
                        ToggleHardwareUIState(false);
                    }
                }
                catch (Exception ex) 
                { 
                    isHwConnected = false; 
                    AddLog("外设初始化失败: " + ex.Message); 
                    UpdateStatusIndicators(null, null, "未连接", Windows.UI.Color.FromArgb(255, 255, 69, 0));
                    ToggleHardwareUIState(false);
                } 
                finally { isHwReconnecting = false; }
            });
        }

        /// <summary>
        /// Opens the port and performs the identification handshake. It returns the filled device
        /// record, or null if the port fails, times out or gives an unknown reply. Any port it
        /// opened is closed on every failure path.
        /// </summary>
        private HwDevice TryOpenPortAsDevice(string portName)
        {
            string fwVer = "";
            SerialPort port = null;
            try
            {
                // The port runs at 115200 baud with DTR and RTS raised. ReadTimeout bounds the
                // wait for the reply line at 1500 ms.
                port = new SerialPort(portName, 115200) { DtrEnable = true, RtsEnable = true, ReadTimeout = 1500 };
                port.Open(); 
                // Waits 1.5 s after opening, then discards both buffers, so only the answer to
                // "WHO" is read back.
                Thread.Sleep(1500); 
                port.DiscardInBuffer(); 
                port.DiscardOutBuffer();

                port.WriteLine("WHO"); 
                // ReadLine throws TimeoutException if no full line comes within 1500 ms; the catch
                // then closes the port, logs and returns null.
                string reply = port.ReadLine().Trim();

                HwDeviceType? type = null; 
                // The type is chosen by reply prefix only, so any text after the prefix is
                // allowed.
                if (reply.StartsWith("A320_402VU")) type = HwDeviceType.A320_402VU;
                else if (reply.StartsWith("B737_LIGHT_OVHD")) type = HwDeviceType.B737_LightOverhead;
                
                if (type == null) 
                { 
                    port.Close(); 
                    return null; 
                }

                // The reply is read as name and version separated by ':'. With "A320_402VU:x" the
                // name is "A320_402VU" and the version is "x". A reply without a colon keeps the
                // whole text as the name and stores a placeholder version.
                var parts = reply.Split(':');
                string deviceName = parts.Length >= 2 ? parts[0].Trim() : reply.Trim();
                // 这里覆盖为真实读到的固件版本
                fwVer = parts.Length >= 2 ? parts[1].Trim() : "未知 (旧版固件)";

                // The record for this type gets the open port and the connected state. Because the
                // record is chosen by type, a second port answering as the same type overwrites
                // these fields.
                var d = GetDevice(type.Value);
                d.DeviceName = deviceName;
                d.FirmwareVersion = fwVer;
                d.ComPort = portName; 
                d.Port = port; 
                d.IsConnected = true;

                // 针对新固件格式打印更详细的 Log
                AddLog($"外设成功连接 {portName} | 类别: {deviceName} | 固件: V{fwVer}");

                if (type.Value == HwDeviceType.A320_402VU)
                {
                    // The UI text is set on the dispatcher; FetchFirmwareServerInfoAsync is not
                    // awaited here.
                    DispatcherQueue.TryEnqueue(() => 
                    {
                        TxtFwLocalVer.Text = "v" + fwVer;
                        FetchFirmwareServerInfoAsync();
                        EvaluateFwUpdateBadge();
                    });
                }
                else if (type.Value == HwDeviceType.B737_LightOverhead) 
                { 
                    InitB737LightSwitches(); 
                    ResetB737LightState(); 
                    // After reset, SYNC_REQ is sent to the overhead through WriteTo, not through
                    // arduinoPort.
                    WriteTo(HwDeviceType.B737_LightOverhead, "SYNC_REQ\n"); 
                }
                return d;
            }
            catch (Exception ex) { try { if (port != null && port.IsOpen) port.Close(); } catch { } AddLog($"端口 {portName} 连接失败: " + ex.Message); return null; }
        }

        /// <summary>
        /// Each three-position switch uses two input pins, keyed as "board:pin" such as "20:B4".
        /// The same ThreeWayDef instance is stored under both pin keys, so an event on either pin
        /// finds the whole switch.
        /// </summary>
        private void InitThreeWaySwitches()
        {
            // The arguments give the variable name, each pin with its value, and the value for the
            // middle position.
            void Add3Way(string var, string p1, int v1, string p2, int v2, int vMid)
            {
                ThreeWayDef def = new ThreeWayDef(var, p1, v1, p2, v2, vMid);
                threeWaySwitches[p1] = def; 
                threeWaySwitches[p2] = def;
            }

            Add3Way("S_OH_EXT_LT_STROBE", "20:B4", 2, "20:B5", 0, 1);
            Add3Way("S_OH_EXT_LT_NAV_LOGO", "20:B7", 2, "20:B6", 0, 1);
            Add3Way("S_OH_EXT_LT_LANDING_L", "20:A5", 2, "20:A4", 0, 1);
            Add3Way("S_OH_EXT_LT_LANDING_R", "20:A6", 2, "20:A7", 0, 1);
            Add3Way("S_OH_EXT_LT_NOSE", "20:A2", 2, "20:A3", 0, 1);

            Add3Way("S_OH_INT_LT_DOME", "22:B7", 2, "22:A6", 0, 1);
            // This entry gives its first pin 0 and its second pin 2, the reverse of every other
            // switch in the list.
            Add3Way("S_OH_IN_LT_ANN_LT", "22:A4", 0, "22:A3", 2, 1);
            Add3Way("S_OH_INT_LT_EMER", "22:B5", 2, "22:B4", 0, 1);
            Add3Way("S_OH_PNEUMATIC_PRESS_MAN", "22:B6", 2, "22:A7", 0, 1);
            Add3Way("S_OH_SIGNS_SMOKING", "22:A2", 2, "22:A1", 0, 1);
        }

        /// <summary>
        /// Builds a 110×36 tile holding centered bold Consolas text. Its gray-on-dark colours are
        /// the same inactive colours that UpdateGenericFeedback restores.
        /// </summary>
        private Border CreateUiBorder(string text)
        {
            var border = new Border
            {
                Width = 110,
                Height = 36,
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 60, 60, 60)),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(4),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 40, 40, 40)),
                BorderThickness = new Thickness(1)
            };

            var tb = new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, 
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };

            border.Child = tb;
            return border;
        }

        /// <summary>
        /// Builds the input and LED tiles. Input keys go into a HashSet, which also removes the
        /// second copy each three-way switch leaves in threeWaySwitches.Values. Only keys starting
        /// with "MAIN" get a tile; the board-numbered keys are gathered but skipped.
        /// </summary>
        private void BuildKeyFeedbackGrid()
        {
            var allKeys = new System.Collections.Generic.HashSet<string>();
            foreach (var k in toggleSwitches.Keys) allKeys.Add(k);
            foreach (var k in korrySwitches.Keys) allKeys.Add(k);
            foreach (var def in threeWaySwitches.Values) { allKeys.Add(def.Pin1); allKeys.Add(def.Pin2); }
            
            // These two keys are added by hand so they get tiles even when no switch table lists
            // them.
            allKeys.Add("MAIN:D4"); 
            allKeys.Add("MAIN:D6");

            // Sorting gives the tiles a fixed order that does not depend on dictionary order.
            var sortedInputKeys = allKeys.OrderBy(k => k).ToList();
            foreach (var k in sortedInputKeys)
            {
                if (k.StartsWith("MAIN"))
                {
                    var border = CreateUiBorder(k); 
                    inputIndicators[k] = border; 
                    InputFeedbackPanel.Children.Add(border);
                }
            }

            // LED tiles cover the 20A and 20B names and the red LED. Names with no tile are simply
            // skipped later by the TryGetValue in UpdateGenericFeedback.
            var allLeds = new System.Collections.Generic.List<string>();
            allLeds.AddRange(ledNames20A); 
            allLeds.AddRange(ledNames20B); 
            allLeds.Add(ledNameRed);

            foreach (var ln in allLeds)
            {
                var border = CreateUiBorder(ln); 
                ledIndicators[ln] = border; 
                LedFeedbackPanel.Children.Add(border);
            }
        }

        /// <summary>
        /// Repaints one tile on the UI thread: lime background with black text when active, and the
        /// CreateUiBorder colours otherwise. A key with no tile is ignored.
        /// </summary>
        private void UpdateGenericFeedback(System.Collections.Generic.Dictionary<string, Border> dict, string key, bool isActive)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                if (dict.TryGetValue(key, out Border b)) 
                {
                    var tb = b.Child as TextBlock;
                    if (isActive) 
                    {
                        b.Background = new SolidColorBrush(Microsoft.UI.Colors.LimeGreen); 
                        tb.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Black);
                    }
                    else
                    {
                        b.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 60, 60, 60)); 
                        tb.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray);
                    }
                }
            });
        }
        /// <summary>
        /// The timestamp (hours:minutes:seconds.milliseconds) is taken when the dispatcher runs the
        /// callback, not when AddLog is called. The line is appended to txtLog.
        /// </summary>
        private void AddLog(string message)
        {
            DispatcherQueue.TryEnqueue(() => 
            { 
                // 提取系统时间
                string timestamp = DateTime.Now.ToString("HH:mm:ss.fff"); 
                
                txtLog.Text += $"[{timestamp}] {message}\n"; 
            });
        }

        /// <summary>
        /// Sends "SYNC:20:A:B" with both bytes in decimal, but only when either byte differs from
        /// the last recorded value or force is set. The last values are stored even if the port is
        /// closed, so an unchanged repeat is not resent unless force is set.
        /// </summary>
        private void SyncOutput20(byte mipA, byte mipB, bool force = false)
        {
            if (mipA != lastOut20A || mipB != lastOut20B || force) 
            {
                if (arduinoPort != null && arduinoPort.IsOpen) 
                    arduinoPort.Write($"SYNC:20:{mipA}:{mipB}\n");
                lastOut20A = mipA; 
                lastOut20B = mipB; 
                // Bit i of each byte drives tile i of its name list. Example: mipA = 5 (binary
                // 00000101) lights ledNames20A[0] and ledNames20A[2].
                for (int i = 0; i < 8; i++) 
                {
                    UpdateGenericFeedback(ledIndicators, ledNames20A[i], ((mipA >> i) & 1) != 0);
                    UpdateGenericFeedback(ledIndicators, ledNames20B[i], ((mipB >> i) & 1) != 0);
                }
            }
        }

        /// <summary>
        /// Same scheme as SyncOutput20 for board 21. The line written is "SYNC:21:A:B", and the
        /// tile names come from ledNames21A and ledNames21B.
        /// </summary>
        private void SyncOutput21(byte ohA, byte ohB, bool force = false)
        {
            if (ohA != lastOut21A || ohB != lastOut21B || force) 
            {
                if (arduinoPort != null && arduinoPort.IsOpen) 
                    arduinoPort.Write($"SYNC:21:{ohA}:{ohB}\n");
                lastOut21A = ohA; 
                lastOut21B = ohB; 
                for (int i = 0; i < 8; i++) 
                {
                    UpdateGenericFeedback(ledIndicators, ledNames21A[i], ((ohA >> i) & 1) != 0);
                    UpdateGenericFeedback(ledIndicators, ledNames21B[i], ((ohB >> i) & 1) != 0);
                }
            }
        }

        /// <summary>
        /// Change detection compares the raw double, but the output uses the 0.5 threshold.
        /// Example: 0.7 sends "L:A0:1". A move from 0.6 to 0.7 sends the same command again.
        /// </summary>
        private void SyncOutputRed(double redVal, bool force = false)
        {
            if (redVal != last_gear_red_val || force) 
            {
                if (arduinoPort != null && arduinoPort.IsOpen) 
                    arduinoPort.Write($"L:A0:{(redVal >= 0.5 ? 1 : 0)}\n");
                last_gear_red_val = redVal; 
                UpdateGenericFeedback(ledIndicators, ledNameRed, redVal >= 0.5);
            }
        }

        /// <summary>
        /// Converts the backlight value into a percentage for the UI and a 0–255 PWM value for the
        /// panel, sent as "P:n".
        /// </summary>
        private void SyncOutputBacklight(double rawValue, bool isFenixMode, bool force = false)
        {
            if (rawValue != last_ped_backlight_val || force)
            {
                // When the mode flag is true, the raw value is on a 0–2 scale; otherwise it is
                // already a percent. Example in the first mode: 1.0 gives 50%.
                double percentage = isFenixMode ? rawValue / 2.0 * 100.0 : rawValue;
                percentage = Math.Max(0.0, Math.Min(100.0, Math.Round(percentage)));
                // Example: raw 1.0 with the flag true gives Math.Round(127.5) = 128. Raw 40 with
                // the flag false gives 102. Results are clamped to 0–255.
                int pwm = isFenixMode
                    ? Math.Max(0, Math.Min(255, (int)Math.Round(rawValue / 2.0 * 255.0)))
                    : Math.Max(0, Math.Min(255, (int)Math.Round(rawValue / 100.0 * 255.0)));
                if (arduinoPort != null && arduinoPort.IsOpen)
                    arduinoPort.Write($"P:{pwm}\n");
                last_ped_backlight_val = rawValue;
                DispatcherQueue.TryEnqueue(() =>
                {
                    // A full 100% maps to a 300-pixel progress bar.
                    BacklightProgressBar.Width = percentage / 100.0 * 300.0;
                    BacklightPercentText.Text = $"{percentage}%";
                });
            }
        }

        /// <summary>
        /// Lists Plug and Play entities through WMI and keeps the serial ports whose device ID
        /// matches the given vendor and one of two product IDs. It opens each one and starts a read
        /// loop for every panel that identifies itself. Returns the A320 panel's port, or null if
        /// none was found or the scan failed.
        /// </summary>
        private System.IO.Ports.SerialPort AutoConnect()
        {
            try
            {
                string scope = @"root\CIMV2";
                string queryStr = "SELECT Caption, PNPDeviceID FROM Win32_PnPEntity";
                List<string> comPorts = new List<string>();

                using (var searcher = new ManagementObjectSearcher(scope, queryStr))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string caption = obj["Caption"]?.ToString() ?? "";
                        string pnpId = obj["PNPDeviceID"]?.ToString() ?? "";

                        if (caption.Contains("(COM") && 
                            pnpId.Contains("VID_2341") && 
                            (pnpId.Contains("PID_8036") || pnpId.Contains("PID_8037")))
                        {
                            // Example: for a caption ending in "(COM7)", start points just past
                            // "(" and end at ")", so the substring is "COM7".
                            int start = caption.LastIndexOf("(COM") + 1;
                            int end = caption.LastIndexOf(")");
                            if (start > 0 && end > start)
                            {
                                comPorts.Add(caption.Substring(start, end - start));
                            }
                        }
                    }
                }

                if (comPorts.Count == 0)
                {
                    return null;
                }

                foreach (string com in comPorts)
                {
                    HwDevice devObj = TryOpenPortAsDevice(com);
                    if (devObj != null)
                    {
                        StartDeviceReadLoop(devObj);
                    }
                }

                // Any B737 overhead found in the scan is left running, but only the A320 port is
                // returned to the caller.
                return IsDeviceConnected(HwDeviceType.A320_402VU) ? A320Device.Port : null;
            }
            catch (Exception ex)
            {
                AddLog("扫描外设时发生错误: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Starts at most one high-priority background read thread per device, guarded by
        /// ReadThreadRunning. A null device is ignored, which lets callers pass a failed
        /// TryOpenPortAsDevice result directly.
        /// </summary>
        private void StartDeviceReadLoop(HwDevice dev)
        {
            if (dev == null || dev.ReadThreadRunning) return;
            dev.ReadThreadRunning = true;
            var readThread = new Thread(() => DedicatedSerialReadLoop(dev)) { IsBackground = true, Priority = ThreadPriority.Highest };
            readThread.Start();
            AddLog($"{dev.DeviceName} 读线程已启动 ({dev.ComPort})");
        }
    }
}
