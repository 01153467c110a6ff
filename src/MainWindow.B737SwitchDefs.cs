/*
 * Holds the static switch table, the display lookup tables, tray-icon wiring, the background loops
 * and a native folder picker for the main window. B737SwitchDefs maps each panel switch's input
 * pins to the variables and values of the default, PMDG and C919 profiles. ProcessSimQueues drains
 * rpnQueue and simActionQueue on its own thread and pumps SimConnect messages. PollTcaAsync reads
 * each device in tcaSnapshot, turns button changes into edges for Handle737Button and drives the
 * starter and autobrake logic. It keeps state across passes in lastTcaButtonState and
 * tcaKnobOwnerSlot. PollDeviceLiveAsync sends cloned axis and button frames to the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

using H.NotifyIcon;

using Microsoft.FlightSimulator.SimConnect;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

using Windows.UI;

using Path = System.IO.Path;

namespace BridaNo
{
    public sealed partial class MainWindow : Window
    {
        #region D指令与A指令

        /// <summary>
        /// One entry per panel switch, with fields grouped by profile: the default-aircraft values
        /// (Var, ValLow/Mid/High), the PMDG values and the C919 kind and values. The four three-way
        /// entries have both PinLow and PinHigh and a distinct middle value (ValMid 10, PmdgValMid
        /// 50). Each two-position entry has PinLow null and a middle value equal to its low value
        /// (0). APU is the only entry whose PmdgValHigh is 85 instead of 100.
        /// </summary>
        private static readonly B737LightSwitchDef[] B737SwitchDefs =
        {
            new()
            {
                // C919Var, C919ValLow and C919ValHigh are set only on Direct entries; the Position
                // and Apu kinds carry no C919Var here. C919SkipMid is set only on the two
                // landing-light entries.
                Name = "左着陆灯",
                Var = "VC_Landing_Light_1_SW_VAL",
                PinLow = "D2",
                PinHigh = "D3",
                IsThreeWay = true,
                CmdUp = 19,
                CmdDown = 18,
                TriggerVar = "VC_Miscellaneous_trigger_VAL",
                ValLow = 0,
                ValMid = 10,
                ValHigh = 20,
                PmdgSwitchId = 113,
                PmdgVar = "SWITCH_113_73X",
                PmdgValLow = 0,
                PmdgValMid = 50,
                PmdgValHigh = 100,
                PmdgWriteVar = "NGX_SWITCH_113_B",
                C919Kind = C919LightKind.Direct,
                C919Var = "C919X_LT_L_LANDING_LIGHT_SW",
                C919ValLow = 0,
                C919ValHigh = 1,
                C919SkipMid = true
            },
            new()
            {
                Name = "右着陆灯",
                Var = "VC_Landing_Light_2_SW_VAL",
                PinLow = "D4",
                PinHigh = "D5",
                IsThreeWay = true,
                CmdUp = 21,
                CmdDown = 20,
                TriggerVar = "VC_Miscellaneous_trigger_VAL",
                ValLow = 0,
                ValMid = 10,
                ValHigh = 20,
                PmdgSwitchId = 114,
                PmdgVar = "SWITCH_114_73X",
                PmdgValLow = 0,
                PmdgValMid = 50,
                PmdgValHigh = 100,
                PmdgWriteVar = "NGX_SWITCH_114_B",
                C919Kind = C919LightKind.Direct,
                C919Var = "C919X_LT_R_LANDING_LIGHT_SW",
                C919ValLow = 0,
                C919ValHigh = 1,
                C919SkipMid = true
            },
            new()
            {
                Name = "POSITION",
                Var = "VC_Position_Light_SW_VAL",
                PinLow = "D20",
                PinHigh = "D19",
                IsThreeWay = true,
                CmdUp = 31,
                CmdDown = 30,
                TriggerVar = "VC_Miscellaneous_trigger_VAL",
                ValLow = 0,
                ValMid = 10,
                ValHigh = 20,
                PmdgSwitchId = 123,
                PmdgVar = "SWITCH_123_73X",
                PmdgValLow = 0,
                PmdgValMid = 50,
                PmdgValHigh = 100,
                PmdgWriteVar = "NGX_SWITCH_123_A",
                C919Kind = C919LightKind.Position
            },
            new()
            {
                Name = "APU",
                Var = "VC_APU_SW_VAL",
                PinLow = "D10",
                PinHigh = "D9",
                IsThreeWay = true,
                CmdUp = 8,
                CmdDown = 7,
                TriggerVar = "VC_Engine_APU_trigger_VAL",
                ValLow = 0,
                ValMid = 10,
                ValHigh = 20,
                PmdgSwitchId = 118,
                PmdgVar = "SWITCH_118_73X",
                PmdgValLow = 0,
                PmdgValMid = 50,
                PmdgValHigh = 85,
                PmdgWriteVar = "NGX_SWITCH_118_B",
                C919Kind = C919LightKind.Apu
            },
            new()
            {
                Name = "左跑道脱离",
                Var = "VC_Runway_Turnoff_Light_L_SW_VAL",
                PinLow = null,
                PinHigh = "D6",
                IsThreeWay = false,
                CmdUp = 23,
                CmdDown = 22,
                TriggerVar = "VC_Miscellaneous_trigger_VAL",
                ValLow = 0,
                ValMid = 0,
                ValHigh = 10,
                PmdgSwitchId = 115,
                PmdgVar = "SWITCH_115_73X",
                PmdgValLow = 0,
                PmdgValMid = 0,
                PmdgValHigh = 100,
                PmdgWriteVar = "NGX_SWITCH_115_A",
                C919Kind = C919LightKind.Direct,
                C919Var = "C919X_LT_BELT_SW",
                C919ValLow = 0,
                C919ValHigh = 2
            },
            new()
            {
                Name = "右跑道脱离",
                Var = "VC_Runway_Turnoff_Light_R_SW_VAL",
                PinLow = null,
                PinHigh = "D7",
                IsThreeWay = false,
                CmdUp = 25,
                CmdDown = 24,
                TriggerVar = "VC_Miscellaneous_trigger_VAL",
                ValLow = 0,
                ValMid = 0,
                ValHigh = 10,
                PmdgSwitchId = 116,
                PmdgVar = "SWITCH_116_73X",
                PmdgValLow = 0,
                PmdgValMid = 0,
                PmdgValHigh = 100,
                PmdgWriteVar = "NGX_SWITCH_116_A",
                C919Kind = C919LightKind.Direct,
                C919Var = "C919X_LT_NO_SMKG_SW",
                C919ValLow = 0,
                C919ValHigh = 2
            },
            new()
            {
                Name = "滑行灯",
                Var = "VC_Taxi_Light_SW_VAL",
                PinLow = null,
                PinHigh = "D8",
                IsThreeWay = false,
                CmdUp = 27,
                CmdDown = 26,
                TriggerVar = "VC_Miscellaneous_trigger_VAL",
                ValLow = 0,
                ValMid = 0,
                ValHigh = 10,
                PmdgSwitchId = 117,
                PmdgVar = "SWITCH_117_73X",
                PmdgValLow = 0,
                PmdgValMid = 0,
                PmdgValHigh = 100,
                PmdgWriteVar = "NGX_SWITCH_117_A",
                C919Kind = C919LightKind.Direct,
                C919Var = "C919X_LT_TAXI_LIGHT_SW",
                C919ValLow = 0,
                C919ValHigh = 1
            },
            new()
            {
                Name = "LOGO灯",
                Var = "VC_Logo_Light_SW_VAL",
                PinLow = null,
                PinHigh = "D21",
                IsThreeWay = false,
                CmdUp = 29,
                CmdDown = 28,
                TriggerVar = "VC_Miscellaneous_trigger_VAL",
                ValLow = 0,
                ValMid = 0,
                ValHigh = 10,
                PmdgSwitchId = 122,
                PmdgVar = "SWITCH_122_73X",
                PmdgValLow = 0,
                PmdgValMid = 0,
                PmdgValHigh = 100,
                PmdgWriteVar = "NGX_SWITCH_122_B",
                C919Kind = C919LightKind.Direct,
                C919Var = "C919X_LT_LOGO_LIGHT_SW",
                C919ValLow = 0,
                C919ValHigh = 1
            },
            new()
            {
                Name = "防撞灯",
                Var = "VC_Beacon_Light_SW_VAL",
                PinLow = null,
                PinHigh = "D18",
                IsThreeWay = false,
                CmdUp = 33,
                CmdDown = 32,
                TriggerVar = "VC_Miscellaneous_trigger_VAL",
                ValLow = 0,
                ValMid = 0,
                ValHigh = 10,
                PmdgSwitchId = 124,
                PmdgVar = "SWITCH_124_73X",
                PmdgValLow = 0,
                PmdgValMid = 0,
                PmdgValHigh = 100,
                PmdgWriteVar = "NGX_SWITCH_124_A",
                C919Kind = C919LightKind.Direct,
                C919Var = "C919X_LT_NAV_LIGHT_SW",
                C919ValLow = 0,
                C919ValHigh = 1
            },
            new()
            {
                Name = "机翼灯",
                Var = "VC_Wing_Light_SW_VAL",
                PinLow = null,
                PinHigh = "D15",
                IsThreeWay = false,
                CmdUp = 35,
                CmdDown = 34,
                TriggerVar = "VC_Miscellaneous_trigger_VAL",
                ValLow = 0,
                ValMid = 0,
                ValHigh = 10,
                PmdgSwitchId = 125,
                PmdgVar = "SWITCH_125_73X",
                PmdgValLow = 0,
                PmdgValMid = 0,
                PmdgValHigh = 100,
                PmdgWriteVar = "NGX_SWITCH_125_A",
                C919Kind = C919LightKind.Direct,
                C919Var = "C919X_LT_WING_LIGHT_SW",
                C919ValLow = 0,
                C919ValHigh = 1
            },
            new()
            {
                Name = "轮舱灯",
                Var = "VC_Wheel_Well_Light_SW_VAL",
                PinLow = null,
                PinHigh = "D14",
                IsThreeWay = false,
                CmdUp = 37,
                CmdDown = 36,
                TriggerVar = "VC_Miscellaneous_trigger_VAL",
                ValLow = 0,
                ValMid = 0,
                ValHigh = 10,
                PmdgSwitchId = 126,
                PmdgVar = "SWITCH_126_73X",
                PmdgValLow = 0,
                PmdgValMid = 0,
                PmdgValHigh = 100,
                PmdgWriteVar = "NGX_SWITCH_126_A",
                C919Kind = C919LightKind.Direct,
                C919Var = "C919X_LT_RWY_TURNOFF_LIGHT_SW",
                C919ValLow = 0,
                C919ValHigh = 1
            }
        };

        /// <summary>C919 ENG STARTER 档位名称。</summary>
        private static readonly string[] C919EngNames = new[] { "START", "OFF", "CRANK" };
        /// <summary>TCA 按钮状态颜色：空闲 / 按下。</summary>
        private static readonly Windows.UI.Color TcaIdleBg = Windows.UI.Color.FromArgb(255, 60, 60, 60);
        /// <summary>
        /// Background colours for a TCA button tile, from TcaIdleBg when released to this green
        /// when pressed.
        /// </summary>
        private static readonly Windows.UI.Color TcaActiveBg = Windows.UI.Color.FromArgb(255, 50, 205, 50);
        /// <summary>
        /// Page slot labels for the TCA device page; WinCtrl uses its own pair on the next line.
        /// </summary>
        private static readonly string[] TcaPageSlots = { "1&2", "3&4" };
        private static readonly string[] WinCtrlPageSlots = { "L", "R" };

        // iFly / McDU：0=RTO, 10=OFF, 20=1, 30=2, 40=3, 50=MAX。
        private static readonly int[] IflyAutobrakeSteps = { 0, 10, 20, 30, 40, 50 };
        /// <summary>
        /// Parallel to IflyAutobrakeSteps by index, so a value is shown by finding its step index,
        /// e.g. 30 is index 3 and shows "2".
        /// </summary>
        private static readonly string[] IflyAutobrakeNames = { "RTO", "OFF", "1", "2", "3", "MAX" };
        // iFly 启动旋钮：0=GRD, 10=OFF, 20=CONT, 30=FLT。
        private static readonly int[] IflyEngStartSteps = { 0, 10, 20, 30 };
        /// <summary>
        /// Parallel to IflyEngStartSteps by index, e.g. 20 is index 2 and shows "CONT".
        /// </summary>
        private static readonly string[] IflyEngStartNames = { "GRD", "OFF", "CONT", "FLT" };

        #endregion

        #region 通用操作

        /// <summary>
        /// Maps the button number through TcaBtnIndex and reads the frame's button array. A
        /// negative or out-of-range index reads as released instead of throwing. The two overloads
        /// below apply the same check to the other frame types.
        /// </summary>
        private static bool IsTcaButtonDown(int buttonNumber, ref ButtonFrameA c)
        {
            int buttonIndex = TcaBtnIndex(buttonNumber);
            return buttonIndex >= 0 && buttonIndex < c.buttons.Length && c.buttons[buttonIndex];
        }

        private static bool IsTcaButtonDown(int buttonNumber, ref ButtonFrameB c)
        {
            int buttonIndex = TcaBtnIndex(buttonNumber);
            return buttonIndex >= 0 && buttonIndex < c.buttons.Length && c.buttons[buttonIndex];
        }

        private static bool IsTcaButtonDown(int buttonNumber, ref ButtonFrameC c)
        {
            int buttonIndex = TcaBtnIndex(buttonNumber);
            return buttonIndex >= 0 && buttonIndex < c.buttons.Length && c.buttons[buttonIndex];
        }

        #endregion

        #region 托盘

        /// <summary>托盘图标与菜单命令：单击/双击图标及“显示”菜单打开窗口，“退出”菜单退出程序。</summary>
        private void BindTrayCommands(TaskbarIcon trayIcon, MenuFlyoutItem showMenuItem, MenuFlyoutItem exitMenuItem)
        {
            // A single click and a double click both open the window, the same as the "show" menu
            // item.
            trayIcon.LeftClickCommand = ShowWindowCommand;
            trayIcon.DoubleClickCommand = ShowWindowCommand;
            showMenuItem.Command = ShowWindowCommand;
            exitMenuItem.Command = ExitAppCommand;
        }

        /// <summary>托盘图标由窗口在代码中创建：XAML 加载器只能构建应用类型信息中描述的类型。</summary>
        private void CreateTrayIcon()
        {
            // The menu items are built first so that BindTrayCommands can attach commands to the
            // same instances placed in the flyout.
            var showMenuItem = new MenuFlyoutItem { Text = "显示主窗口" };
            var exitMenuItem = new MenuFlyoutItem { Text = "退出" };
            // The icon is loaded from the Assets folder under the application base directory, so
            // it depends on that file shipping beside the executable.
            TrayIcon = new TaskbarIcon
            {
                ToolTipText = "BridaNo",
                Icon = new System.Drawing.Icon(Path.Combine(AppContext.BaseDirectory, "Assets", "renvitix.ico")),
                ContextFlyout = new MenuFlyout { Items = { showMenuItem, exitMenuItem } },
            };
            BindTrayCommands(TrayIcon, showMenuItem, exitMenuItem);
            // Creates the notification-area icon now, because the icon is not part of any XAML
            // tree that would create it on load.
            TrayIcon.ForceCreate();
        }

        #endregion

        #region 硬件

        /// <summary>
        /// Runs until the connection flag clears or simconnect becomes null. Each pass sends at
        /// most one RPN string, runs every queued action, pumps incoming SimConnect messages and
        /// then sleeps 10 ms. Queued actions and SimConnect callbacks therefore all run on this
        /// thread.
        /// </summary>
        private void ProcessSimQueues()
        {
            while (isSimConnected && simconnect != null)
            {
                try
                {
                    // Only one RPN string is taken per pass, so a backlog of five strings needs at
                    // least five passes, about 50 ms at the 10 ms sleep.
                    if (rpnQueue.TryDequeue(out string rpn))
                    {
                        // A string that parses as a key command is sent as a key event with its
                        // parameter; any other string goes out as custom RPN.
                        if (TryParseKeyCommand(rpn, out string keyEvent, out uint keyParam))
                        {
                            SendSimKeyEvent(keyEvent, keyParam);
                        }
                        else
                        {
                            SendCustomRPN(rpn);
                        }
                    }

                    // Unlike the RPN queue, all pending actions are drained in the same pass.
                    while (simActionQueue.TryDequeue(out var action))
                    {
                        action();
                    }

                    // Dispatches any waiting SimConnect messages, so the receive handlers run
                    // here, between queued actions.
                    simconnect?.ReceiveMessage();
                }
                catch (Exception ex)
                {
                    // Any exception from sending, from a queued action or from receiving is
                    // treated as a disconnect and ends the loop.
                    HandleSimDisconnect(ex.Message);
                    break;
                }

                Thread.Sleep(10);
            }
        }

        /// <summary>后台轮询 TCA 硬件。</summary>
        private async Task PollTcaAsync(CancellationToken token)
        {
            // Runs every 20 ms until the token is cancelled. Any other exception in a pass is
            // swallowed, so one bad frame does not stop polling.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The snapshot field is read once per pass, so this pass keeps working on one
                    // list even if the field is replaced meanwhile.
                    List<TcaQEngDevice> devs = tcaSnapshot;
                    // Only one slot owns the engine-start knobs. When ownership moves or a mapping
                    // reset is requested, the knob state is cleared and pending step sequences are
                    // cancelled, so the old device's partial steps do not carry over.
                    string owner = PickKnobOwner(devs);
                    if (deviceMappingResetRequested || owner != tcaKnobOwnerSlot)
                    {
                        deviceMappingResetRequested = false;
                        ResetTca737KnobState();
                        // Cancel can throw on an already disposed source; that is ignored so the
                        // reset still finishes.
                        try { tcaEngStepCts?.Cancel(); } catch { }
                        try { tcaAutobrakeStepCts?.Cancel(); } catch { }
                    }
                    tcaKnobOwnerSlot = owner;

                    foreach (var dev in devs)
                    {
                        // Read refreshes the device's button array. A device found dead is
                        // skipped, and its last button state stays as stored.
                        dev.Read();
                        if (!dev.IsAlive) continue;
                        var buttons = dev.Buttons;

                        if (!IsDeviceMappingEnabled(dev.Kind))
                        {
                            // 未配置功能时只同步上一帧按钮状态，避免接回映射时把历史电平当成按键沿触发。
                            lastTcaButtonState[dev.Slot] = (bool[])buttons.Clone();
                            continue;
                        }

                        // TCA Q-Eng 设备每帧更新自动刹车。
                        if (dev.Kind == FlightDeviceKind.TcaQEng) UpdateTcaAutobrake(buttons);

                        // Only the owner slot drives the starter knobs. C919 mode uses its own
                        // starter logic; other modes update both the engine starter and the PMDG
                        // start levers.
                        if (dev.Slot == tcaKnobOwnerSlot)
                        {
                            if (aircraftMode == AircraftMode.C919)
                                UpdateC919EngStarter(dev.Kind, buttons);
                            else
                            {
                                UpdateTcaEngStarter(dev.Kind, buttons);
                                UpdatePmdgStartLevers(dev.Kind, buttons);
                            }
                        }

                        // On a slot's first frame, or when its button count changes, the stored
                        // state becomes all false. Any button already held in that frame then
                        // counts as a press edge.
                        if (!lastTcaButtonState.TryGetValue(dev.Slot, out var last) || last.Length != buttons.Length)
                        {
                            last = new bool[buttons.Length];
                            lastTcaButtonState[dev.Slot] = last;
                        }

                        // Edge detection compares each button with the previous frame and passes a
                        // 1-based number. If index 4 goes from false to true, Handle737Button
                        // receives button 5 with isDown true.
                        for (int i = 0; i < buttons.Length; i++)
                        {
                            bool isDown = buttons[i];
                            bool wasDown = last[i];
                            if (isDown != wasDown)
                            {
                                // The stored state is updated before the handler runs, so if the
                                // handler throws, the same edge is not raised again on the next
                                // pass.
                                last[i] = isDown;
                                Handle737Button(dev.Kind, i + 1, isDown, buttons);
                            }
                        }
                    }
                }
                catch { }

                // Cancelling during the delay ends the loop instead of waiting for the next check
                // of the token.
                try { await Task.Delay(20, token); }
                catch (TaskCanceledException) { break; }
            }
        }

        /// <summary>单台设备实时轴/按键轮询；设备断开时移除并刷新界面。</summary>
        private async Task PollDeviceLiveAsync(string slot, TcaQEngDevice device, CancellationToken token)
        {
            // Refreshes at about 30 frames per second (33 ms) for the device page display.
            while (!token.IsCancellationRequested)
            {
                device.Read();
                if (!device.IsAlive)
                {
                    // When the device disappears, it is removed and the row and detail views are
                    // refreshed on the UI thread, where tcaDevices and the controls are used, and
                    // then the loop stops.
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        tcaDevices.Remove(slot);
                        UpdateTcaRowUi(slot, TcaRowStatusText(slot));
                        RefreshTcaDetailUi();
                    });
                    break;
                }
                // Cloned so the UI thread gets a fixed frame instead of arrays that the next Read
                // may overwrite while Apply is drawing them.
                var axes = (double[])device.Axes.Clone();
                var buttons = (bool[])device.Buttons.Clone();
                var kind = device.Kind;
                // WinCtrl slots draw into the WinCtrl page controls and all other slots draw into
                // the TCA page controls.
                var devUi = IsWinCtrlSlot(slot) ? winCtrlUi : tcaUi;
                DispatcherQueue.TryEnqueue(new TcaFrameUpdate { ui = devUi, axes = axes, buttons = buttons, kind = kind, owner = this }.Apply);
                try { await Task.Delay(33, token); }
                catch (TaskCanceledException) { break; }
            }
        }

        /// <summary>
        /// Waits 5 s before each attempt, so the first reconnect happens at the earliest 5 s after
        /// the call. The check after the delay skips the attempt if another path connected in the
        /// meantime. The loop has no cancellation, so it only ends once connected.
        /// </summary>
        private async Task EnsureHwConnected()
        {
            while (!isHwConnected)
            {
                await Task.Delay(5000);
                if (!isHwConnected)
                {
                    await TryConnectHwAsync();
                }
            }
        }

        #endregion

        #region 设备页面与实时轴/按键（TCA + WinCtrl 共用）

        /// <summary>
        /// 单台设备页面的控件集合：轴/按键实时显示面板。
        /// </summary>
        private sealed class DeviceLiveUi
        {
            /// <summary>
            /// The panels may be null, which Reset allows for with null-conditional access.
            /// </summary>
            public StackPanel AxesPanel;
            public VariableSizedWrapGrid ButtonsPanel;
            /// <summary>
            /// One border row and value text per axis, in axis order, kept so later frames can
            /// update the text without rebuilding the rows.
            /// </summary>
            public readonly List<(Border Row, TextBlock Value)> AxisRows = new();
            public readonly List<Border> ButtonBoxes = new();
            /// <summary>
            /// The last values drawn, starting empty until the first frame arrives.
            /// </summary>
            public double[] Axes = Array.Empty<double>();
            public bool[] Buttons = Array.Empty<bool>();

            public DeviceLiveUi(StackPanel axes, VariableSizedWrapGrid buttons)
            {
                AxesPanel = axes; ButtonsPanel = buttons;
            }

            /// <summary>
            /// Clears the cached rows and tiles together with the panel children, so the next frame
            /// rebuilds them from scratch. Axes and Buttons keep their old arrays.
            /// </summary>
            public void Reset()
            {
                AxisRows.Clear(); ButtonBoxes.Clear();
                AxesPanel?.Children.Clear(); ButtonsPanel?.Children.Clear();
            }
        }

        /// <summary>
        /// 发动机启动卡片：启动档位 + ENG1/ENG2 状态 + PMDG 额外信息。
        /// </summary>
        private sealed class EngPanelUi
        {
            public StackPanel Panel;
            public TextBlock Gear, Keys, Side, Eng1, Eng2, Hint;
            public StackPanel PmdgExtra;
            public TextBlock PmdgIgn, PmdgLever1, PmdgLever2;
            /// <summary>
            /// Hide and Show do nothing while Panel is still null.
            /// </summary>
            public void Hide() { if (Panel != null) Panel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; }
            public void Show() { if (Panel != null) Panel.Visibility = Microsoft.UI.Xaml.Visibility.Visible; }
        }

        #endregion

        /// <summary>
        /// Shows the classic shell folder browser through P/Invoke and returns the chosen
        /// file-system path, or null.
        /// </summary>
        public static class NativeFolderPicker
        {
            /// <summary>
            /// Field order and types must match the Win32 BROWSEINFO layout, because the struct is
            /// passed by reference to shell32.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            private struct BROWSEINFO
            {
                public IntPtr hwndOwner;
                public IntPtr pidlRoot;
                public string pszDisplayName;
                public string lpszTitle;
                public uint ulFlags;
                public IntPtr lpfn;
                public IntPtr lParam;
                public int iImage;
            }

            [DllImport("shell32.dll", CharSet = CharSet.Auto)]
            private static extern IntPtr SHBrowseForFolder(ref BROWSEINFO lpbi);

            [DllImport("shell32.dll", CharSet = CharSet.Auto)]
            private static extern bool SHGetPathFromIDList(IntPtr pidl, IntPtr pszPath);

            public static string ShowDialog(IntPtr hwnd, string title)
            {
                BROWSEINFO info = new BROWSEINFO();
                info.hwndOwner = hwnd;
                info.lpszTitle = title;
                info.ulFlags = 0x00000040 | 0x00000010;  // BIF_NEWDIALOGSTYLE | BIF_EDITBOX
                // The display-name buffer is sized to 260 characters, the Win32 MAX_PATH length.
                info.pszDisplayName = new string(' ', 260);

                // A zero item-ID list means the dialog was cancelled, which falls through to the
                // null result.
                IntPtr pidl = SHBrowseForFolder(ref info);
                if (pidl != IntPtr.Zero)
                {
                    // Buffer of 260 characters for the path text, sized in the system default
                    // character width.
                    IntPtr ptr = Marshal.AllocHGlobal(260 * Marshal.SystemDefaultCharSize);
                    // Fails for folders with no file-system path, such as virtual shell folders.
                    // That case also returns null after both buffers are freed.
                    if (SHGetPathFromIDList(pidl, ptr))
                    {
                        string path = Marshal.PtrToStringAuto(ptr);
                        Marshal.FreeHGlobal(ptr);
                        // The item-ID list comes from the shell's COM task allocator, so it is
                        // released with FreeCoTaskMem, while the path buffer is released with
                        // FreeHGlobal.
                        Marshal.FreeCoTaskMem(pidl);
                        return path;
                    }
                    Marshal.FreeHGlobal(ptr);
                    Marshal.FreeCoTaskMem(pidl); 
                }
                return null;
            }
        }

    }
}
