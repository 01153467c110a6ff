/*
 * Reads text lines from one board's serial port on its own thread and turns button and
 * potentiometer messages into command strings queued on rpnQueue. A light-overhead board only
 * records its button states in the device's own StateCache. Other boards update the shared
 * hwStateCache, refresh the activity time, wake the device from sleep and drive the input
 * indicators, then dispatch on the current aircraftMode. Each mode branch maps keys such as
 * MAIN:D4 to fixed variable writes, latched toggles or short/long press logic. The loop ends on a
 * stop request, a disconnect, a closed port or any read error other than a timeout, and it then
 * clears dev.ReadThreadRunning.
 */
using H.NotifyIcon;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.IO.Ports;
using System.Management;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using static BridaNo.MainWindow;
using System.Collections.Generic;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.Graphics;
using WinRT.Interop;
using Windows.ApplicationModel;
using Windows.System;
using BridaNo;

namespace BridaNo
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// The loop condition is only checked again after ReadLine returns a line or times out, so
        /// a stop request takes effect after the next line or timeout. A null port skips the loop
        /// entirely but still reaches the ReadThreadRunning reset at the end.
        /// </summary>
        private void DedicatedSerialReadLoop(HwDevice dev)
        {
            // 让多线程自己拿到它绑定的硬件实例，后台循环里想用 dev.Port 也行，port 也行，一模一样了
            System.IO.Ports.SerialPort port = dev.Port;

            // 独立读取循环
            while (!dev.StopRequested && dev.IsConnected && port != null && port.IsOpen)
            {
                // Each pass handles exactly one line. A TimeoutException keeps looping, and any
                // other exception reports the failure and leaves the loop.
                try
                {
                    // 阻塞等待这块板子串口的数据
                    string line = port.ReadLine().Trim();

                    // 如果是発光模块，合并状态后直接跳出/跳过所有 INI/RPN 的全局派发
                    if (dev.Type == HwDeviceType.B737_LightOverhead)
                    {
                        // Light-overhead boards only send BTN:PIN:STATE here; every other line
                        // from them, POT lines included, is dropped by the continue below.
                        if (line.StartsWith("BTN:"))
                        {
                            string[] parts = line.Split(':');
                            // Only three fields are accepted: "BTN:D3:1" gives pin "D3" pressed.
                            // Any state text other than "1" counts as released.
                            if (parts.Length == 3)
                            {
                                string cleanPin = parts[1];
                                bool pressed = parts[2] == "1";
                                // The key is the bare pin with no board prefix, kept per device
                                // and apart from the shared hwStateCache.
                                dev.StateCache[cleanPin] = pressed; // 缓存物理开关状态
                            }
                        }
                        // This also skips the activity time and wake-up below, so light-overhead
                        // input never wakes a sleeping device.
                        continue; // 这一次光板收完了，跳到下一次，不走下面的全局系统解析
                    }

                    // 忽略对 LED 赋值时灯板返回的 OK 回复，避免循环干扰
                    if (line.StartsWith("LED CMD") || line.StartsWith("Writing"))
                    {
                        // These lines are echoes of LED writes sent to the board; passing them on
                        // would feed replies back into input handling.
                        continue;
                    }

                    if (line.StartsWith("POT:") || line.StartsWith("BTN:"))
                    {
                        // Only POT and BTN lines count as activity; the echo lines above are
                        // already filtered out.
                        _lastActivityTime = DateTime.Now; // 更新最后活跃时间

                        // 如果正在休眠，立刻唤醒！
                        if (isDeviceSleeping)
                        {
                            // Wakes the device only when it is currently sleeping, so a stream of
                            // input does not call SetSleepState over and over.
                            SetSleepState(false);
                        }
                    }

                    if (line.StartsWith("POT:"))
                    {
                        // Open这些是纯飞机专属功能，当前舱单若不支持则拒绝转发
                        if (aircraftMode != AircraftMode.Fenix)
                            continue;

                        // Expected form is POT:PIN:VALUE. Other field counts, non-integer values
                        // and pins missing from potConfig are ignored.
                        string[] parts = line.Split(':');
                        if (parts.Length == 3)
                        {
                            string pin = parts[1];
                            if (int.TryParse(parts[2], out int val) && potConfig.ContainsKey(pin))
                            {
                                PotDef def = potConfig[pin];
                                // Maps the raw reading linearly onto MinVal..MaxVal: with MinVal
                                // 0, MaxVal 100 and val 512, 512/1023 ≈ 0.5005 gives 50.05. Values
                                // are not clamped, so a reading above 1023 goes past MaxVal.
                                double finalVal = def.MinVal + (def.MaxVal - def.MinVal) * (val / 1023.0);
                                // Rounds to two decimals and formats with the invariant culture so
                                // the decimal point is always "." whatever the system locale, e.g.
                                // "50.05 (>L:name)".
                                rpnQueue.Enqueue($"{Math.Round(finalVal, 2).ToString(CultureInfo.InvariantCulture)} (>L:{def.VarName})");
                            }
                        }
                    }
                    else if (line.StartsWith("BTN:"))
                    {
                        string[] parts = line.Split(':');
                        // The empty key is never used: unknown field counts leave through the
                        // continue below.
                        string hardwareKey = "";
                        bool isPressed = false;

                        // 4-part: BTN:BOARD:PIN:STATE (Open多USB设备)
                        // 3-part: BTN:PIN:STATE (Open原设备，默认视为 MAIN 板)
                        if (parts.Length == 4)
                        {
                            // Four fields carry a board name: "BTN:AUX:D3:1" gives key "AUX:D3",
                            // pressed.
                            hardwareKey = $"{parts[1]}:{parts[2]}";
                            isPressed = parts[3] == "1";
                        }
                        else if (parts.Length == 3)
                        {
                            // Three fields are treated as the main board: "BTN:D6:1" gives key
                            // "MAIN:D6".
                            hardwareKey = $"MAIN:{parts[1]}";
                            isPressed = parts[2] == "1";
                        }
                        else continue;

                        // A repeated report of an unchanged state is dropped. The first report of
                        // any key always passes because nothing is cached for it yet.
                        if (hwStateCache.TryGetValue(hardwareKey, out bool oldState) && oldState == isPressed)
                            continue;

                        // The cache is written before dispatch so the three-way lookup below
                        // already sees this pin's new state.
                        hwStateCache[hardwareKey] = isPressed;

                        // 控件指示灯联动（利用 hardwareKey）
                        UpdateGenericFeedback(inputIndicators, hardwareKey, isPressed);

                        // Every branch below only enqueues command strings; a different consumer
                        // of rpnQueue sends them on.
                        if (aircraftMode == AircraftMode.Fenix)
                        {
                            //  Open检查是否为飞机通用起落架按键 (D6/D4 常通常在 standard_pins 中)
                            if (isPressed)
                            {
                                // Gear keys act only on press and continue past the generic maps.
                                // Their releases fall through to the maps below.
                                if (hardwareKey == "MAIN:D6")
                                {
                                    rpnQueue.Enqueue("1 (>L:S_MIP_GEAR)");
                                    continue;
                                }
                                else if (hardwareKey == "MAIN:D4")
                                {
                                    rpnQueue.Enqueue("0 (>L:S_MIP_GEAR)");
                                    continue;
                                }
                            }

                            //  Open原有通用动态短接映射 (利用 hardwareKey)
                            if (threeWaySwitches.ContainsKey(hardwareKey))
                            {
                                ThreeWayDef def = threeWaySwitches[hardwareKey];
                                // Both pins of the pair are read from hwStateCache, and a pin that
                                // has never been reported counts as released.
                                bool p1 = hwStateCache.ContainsKey(def.Pin1) && hwStateCache[def.Pin1];
                                bool p2 = hwStateCache.ContainsKey(def.Pin2) && hwStateCache[def.Pin2];

                                // Pin1 pressed with Pin2 released sends Val1, the reverse sends
                                // Val2, and both released or both pressed send ValMid.
                                if (p1 && !p2) rpnQueue.Enqueue($"{def.Val1} (>L:{def.VarName})");
                                else if (p2 && !p1) rpnQueue.Enqueue($"{def.Val2} (>L:{def.VarName})");
                                else rpnQueue.Enqueue($"{def.ValMid} (>L:{def.VarName})");
                            }
                            else if (toggleSwitches.ContainsKey(hardwareKey))
                            {
                                // MAIN:D5 writes 1 while pressed; every other toggle key writes
                                // the inverse, 0 while pressed and 1 when released.
                                if (hardwareKey == "MAIN:D5")
                                {
                                    rpnQueue.Enqueue($"{(isPressed ? 1 : 0)} (>L:{toggleSwitches[hardwareKey]})");
                                }
                                else
                                {
                                    rpnQueue.Enqueue($"{(isPressed ? 0 : 1)} (>L:{toggleSwitches[hardwareKey]})");
                                }
                            }
                            else if (korrySwitches.ContainsKey(hardwareKey) && isPressed)
                            {
                                // Korry keys act only on press.
                                string var = korrySwitches[hardwareKey];
                                // MAIN:D10 flips the variable with a logical not of its current
                                // simulator value.
                                if (hardwareKey == "MAIN:D10")
                                {
                                    rpnQueue.Enqueue($"(L:{var}) ! (>L:{var})");
                                }
                                else
                                {
                                    // The same increment is enqueued twice, so each press raises
                                    // the variable by two.
                                    rpnQueue.Enqueue($"(L:{var}) 1 + (>L:{var})");
                                    rpnQueue.Enqueue($"(L:{var}) 1 + (>L:{var})");
                                }
                            }
                        }
                        else if (aircraftMode == AircraftMode.FlyByWire)
                        {
                            if (hardwareKey == "MAIN:D5")
                            {
                                // The simulator's antiskid value counts as on above 0.5.
                                bool fbwIsOn = game_fbw_antiskid > 0.5;
                                // The toggle event is sent only when the switch is released while
                                // antiskid is off, or pressed while it is on; the other two
                                // combinations send nothing.
                                if (!isPressed && !fbwIsOn)
                                {
                                    rpnQueue.Enqueue("1 (>K:ANTISKID_BRAKES_TOGGLE)");
                                }
                                else if (isPressed && fbwIsOn)
                                {
                                    rpnQueue.Enqueue("1 (>K:ANTISKID_BRAKES_TOGGLE)");
                                }
                            }

                            if (isPressed)
                            {
                                if (hardwareKey == "MAIN:D10" || hardwareKey == "MAIN:D14" || hardwareKey == "MAIN:D15")
                                {
                                    // The latch lives only in fbwLatchStates and starts at 0, so
                                    // the first press sends 1 and the next sends 0, whatever the
                                    // simulator currently shows.
                                    int state = fbwLatchStates.ContainsKey(hardwareKey) ? fbwLatchStates[hardwareKey] : 0;
                                    state = state == 0 ? 1 : 0;
                                    fbwLatchStates[hardwareKey] = state;

                                    if (hardwareKey == "MAIN:D10") rpnQueue.Enqueue($"{state} (>L:A32NX_BRAKE_FAN_BTN_PRESSED)");
                                    else if (hardwareKey == "MAIN:D14") rpnQueue.Enqueue($"{state} (>L:A32NX_EFIS_TERR_L_ACTIVE)");
                                    else if (hardwareKey == "MAIN:D15") rpnQueue.Enqueue($"{state} (>L:A32NX_EFIS_TERR_R_ACTIVE)");
                                }
                            }

                            // These three keys mirror the physical state: 1 while held and 0 on
                            // release.
                            if (hardwareKey == "MAIN:D16")
                            {
                                rpnQueue.Enqueue(isPressed ? "1 (>L:A32NX_OVHD_AUTOBRK_LOW_ON_IS_PRESSED)" : "0 (>L:A32NX_OVHD_AUTOBRK_LOW_ON_IS_PRESSED)");
                            }
                            if (hardwareKey == "MAIN:D8")
                            {
                                rpnQueue.Enqueue(isPressed ? "1 (>L:A32NX_OVHD_AUTOBRK_MED_ON_IS_PRESSED)" : "0 (>L:A32NX_OVHD_AUTOBRK_MED_ON_IS_PRESSED)");
                            }
                            if (hardwareKey == "MAIN:D7")
                            {
                                rpnQueue.Enqueue(isPressed ? "1 (>L:A32NX_OVHD_AUTOBRK_MAX_ON_IS_PRESSED)" : "0 (>L:A32NX_OVHD_AUTOBRK_MAX_ON_IS_PRESSED)");
                            }

                            // 起落架常通开关
                            if (hardwareKey == "MAIN:D4" && isPressed) rpnQueue.Enqueue("0 (>K:GEAR_SET)");
                            else if (hardwareKey == "MAIN:D6" && isPressed) rpnQueue.Enqueue("1 (>K:GEAR_SET)");

                        }
                        else if (aircraftMode == AircraftMode.FlyByWireA380)
                        {
                            // 防滑常通开关
                            if (hardwareKey == "MAIN:D5")
                            {
                                bool fbwIsOn = game_fbw_antiskid > 0.5;
                                // Sends the toggle under the same two conditions as the previous
                                // mode, written as one equality.
                                if (isPressed == fbwIsOn)
                                {
                                    rpnQueue.Enqueue("1 (>K:ANTISKID_BRAKES_TOGGLE)");
                                }
                            }

                            if (isPressed)
                            {
                                if (hardwareKey == "MAIN:D14")
                                {
                                    // Unlike the local latches, this toggle reads the simulator's
                                    // current overlay value: 2 becomes 0 and anything else becomes
                                    // 2.
                                    rpnQueue.Enqueue(game_terr_capt == 2 ? "0 (>L:A380X_EFIS_L_ACTIVE_OVERLAY)" : "2 (>L:A380X_EFIS_L_ACTIVE_OVERLAY)");
                                }
                                else if (hardwareKey == "MAIN:D15")
                                {
                                    rpnQueue.Enqueue(game_terr_fo == 2 ? "0 (>L:A380X_EFIS_R_ACTIVE_OVERLAY)" : "2 (>L:A380X_EFIS_R_ACTIVE_OVERLAY)");
                                }
                            }

                            // 起落架
                            if (hardwareKey == "MAIN:D4" && isPressed)
                            {
                                // Gear keys act only on press.
                                rpnQueue.Enqueue("0 (>K:GEAR_SET)");
                            }
                            else if (hardwareKey == "MAIN:D6" && isPressed)
                            {
                                rpnQueue.Enqueue("1 (>K:GEAR_SET)");
                            }

                            // 自动刹车
                            if (hardwareKey == "MAIN:D10" && isPressed) rpnQueue.Enqueue(game_a380_autobrake_mode == 1 ? "0 (>L:A32NX_AUTOBRAKES_SELECTED_MODE)" : "1 (>L:A32NX_AUTOBRAKES_SELECTED_MODE)");
                            else if (hardwareKey == "MAIN:D16" && isPressed) rpnQueue.Enqueue(game_a380_autobrake_mode == 2 ? "0 (>L:A32NX_AUTOBRAKES_SELECTED_MODE)" : "2 (>L:A32NX_AUTOBRAKES_SELECTED_MODE)");
                            else if (hardwareKey == "MAIN:D8")
                            {
                                // Press starts a 500 ms timer. If it is not cancelled first, it
                                // marks a long press and clears the mode to 0. A release cancels
                                // the timer, and a release under 500 ms without a long press
                                // selects mode 4 if the current mode is 3, otherwise 3. Example:
                                // with mode 3, a release after 200 ms sends 4.
                                if (isPressed)
                                {
                                    btnPressTimes[hardwareKey] = DateTime.Now;
                                    btnLongPressHandled[hardwareKey] = false;
                                    
                                    var cts = new CancellationTokenSource();
                                    // A new token source replaces any earlier entry for this key,
                                    // so a later release cancels only the newest timer.
                                    btnLongPressCts[hardwareKey] = cts;
                                    
                                    Task.Run(async () =>
                                    {
                                        // A cancelled delay throws, and the catch drops the
                                        // long-press action.
                                        try { await Task.Delay(500, cts.Token); }
                                        catch { return; }
                                        
                                        // Covers a cancel that lands after the delay has already
                                        // finished.
                                        if (cts.Token.IsCancellationRequested) return;
                                        
                                        btnLongPressHandled[hardwareKey] = true;
                                        rpnQueue.Enqueue("0 (>L:A32NX_AUTOBRAKES_SELECTED_MODE)");
                                    });
                                }
                                else
                                {
                                    if (btnLongPressCts.TryGetValue(hardwareKey, out var cts))
                                    {
                                        cts.Cancel();
                                        btnLongPressCts.Remove(hardwareKey);
                                    }
                                    
                                    // After a long press the release only resets the flag, so it
                                    // does not also count as a short press.
                                    if (btnLongPressHandled.TryGetValue(hardwareKey, out bool handled) && handled)
                                    {
                                        btnLongPressHandled[hardwareKey] = false;
                                    }
                                    else if (btnPressTimes.ContainsKey(hardwareKey))
                                    {
                                        // A release at or after 500 ms whose timer has not yet set
                                        // the flag sends nothing.
                                        if ((DateTime.Now - btnPressTimes[hardwareKey]).TotalMilliseconds < 500)
                                        {
                                            int targetMode = (game_a380_autobrake_mode == 3) ? 4 : 3;
                                            rpnQueue.Enqueue($"{targetMode} (>L:A32NX_AUTOBRAKES_SELECTED_MODE)");
                                        }
                                    }
                                }
                            }
                            else if (hardwareKey == "MAIN:D7")
                            {
                                // Same timer pattern as the previous key. A long press on the
                                // ground switches mode 5 on or off, and in the air it clears the
                                // mode to 0.
                                if (isPressed)
                                {
                                    btnPressTimes[hardwareKey] = DateTime.Now;
                                    btnLongPressHandled[hardwareKey] = false;
                                    
                                    var cts = new CancellationTokenSource();
                                    btnLongPressCts[hardwareKey] = cts;
                                    
                                    Task.Run(async () =>
                                    {
                                        try { await Task.Delay(500, cts.Token); }
                                        catch { return; }
                                        
                                        if (cts.Token.IsCancellationRequested) return;
                                        
                                        btnLongPressHandled[hardwareKey] = true;
                                        if (game_sim_on_ground)
                                            rpnQueue.Enqueue(game_a380_autobrake_mode == 5 ? "0 (>L:A32NX_AUTOBRAKES_SELECTED_MODE)" : "5 (>L:A32NX_AUTOBRAKES_SELECTED_MODE)"); // LONG PRESS: RTO
                                        else
                                            rpnQueue.Enqueue("0 (>L:A32NX_AUTOBRAKES_SELECTED_MODE)");
                                    });
                                }
                                else
                                {
                                    if (btnLongPressCts.TryGetValue(hardwareKey, out var cts))
                                    {
                                        cts.Cancel();
                                        btnLongPressCts.Remove(hardwareKey);
                                    }
                                    
                                    if (btnLongPressHandled.TryGetValue(hardwareKey, out bool handled) && handled)
                                    {
                                        btnLongPressHandled[hardwareKey] = false;
                                    }
                                    else if (btnPressTimes.ContainsKey(hardwareKey))
                                    {
                                        if ((DateTime.Now - btnPressTimes[hardwareKey]).TotalMilliseconds < 500)
                                        {
                                            // A short press on the ground pulses the arm variable:
                                            // 1 now, then 0 from a separate task after 100 ms. In
                                            // the air it switches mode 5 on or off instead.
                                            if (game_sim_on_ground)
                                            {
                                                rpnQueue.Enqueue("1 (>L:A32NX_OVHD_AUTOBRK_RTO_ARM_IS_PRESSED)"); // SHORT PRESS: RTO ARM
                                                Task.Run(async () =>
                                                {
                                                    await Task.Delay(100);
                                                    rpnQueue.Enqueue("0 (>L:A32NX_OVHD_AUTOBRK_RTO_ARM_IS_PRESSED)");
                                                });
                                            }
                                            else
                                                rpnQueue.Enqueue(game_a380_autobrake_mode == 5 ? "0 (>L:A32NX_AUTOBRAKES_SELECTED_MODE)" : "5 (>L:A32NX_AUTOBRAKES_SELECTED_MODE)");
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // INI 标准模式
                            if (hardwareKey == "MAIN:D4" && isPressed) rpnQueue.Enqueue("0 (>L:INI_GEAR_HANDLE_STATUS)");
                            else if (hardwareKey == "MAIN:D6" && isPressed) rpnQueue.Enqueue("1 (>L:INI_GEAR_HANDLE_STATUS)");
                            else if (hardwareKey == "MAIN:D5") rpnQueue.Enqueue($"{(isPressed ? 1 : 0)} (>L:INI_ANTISKID_SWITCH)");
                            else if (hardwareKey == "MAIN:D16" && isPressed) rpnQueue.Enqueue(currentIniAutobrakeLevel == 1 ? "0 (>L:INI_AUTOBRAKE_LEVEL)" : "1 (>L:INI_AUTOBRAKE_LEVEL)");
                            else if (hardwareKey == "MAIN:D8" && isPressed) rpnQueue.Enqueue(currentIniAutobrakeLevel == 2 ? "0 (>L:INI_AUTOBRAKE_LEVEL)" : "2 (>L:INI_AUTOBRAKE_LEVEL)");
                            else if (hardwareKey == "MAIN:D7" && isPressed) rpnQueue.Enqueue(currentIniAutobrakeLevel == 3 ? "0 (>L:INI_AUTOBRAKE_LEVEL)" : "3 (>L:INI_AUTOBRAKE_LEVEL)");
                            else if (isPressed)
                            {
                                // This else-if chain catches presses of these keys only. Releases
                                // of D16, D8 and D7 reach this check with isPressed false and send
                                // nothing.
                                if (hardwareKey == "MAIN:D14" || hardwareKey == "MAIN:D15" || hardwareKey == "MAIN:D10")
                                {
                                    // Same press-to-flip latch as before, kept apart in
                                    // iniToggleStates and starting from 0.
                                    int state = iniToggleStates.ContainsKey(hardwareKey) ? iniToggleStates[hardwareKey] : 0;
                                    state = state == 0 ? 1 : 0;
                                    iniToggleStates[hardwareKey] = state;
                                    if (hardwareKey == "MAIN:D14") rpnQueue.Enqueue($"{state} (>L:INI_TERR_ON_CAPT)");
                                    else if (hardwareKey == "MAIN:D15") rpnQueue.Enqueue($"{state} (>L:INI_TERR_ON_FO)");
                                    else if (hardwareKey == "MAIN:D10") rpnQueue.Enqueue($"{state} (>L:INI_BRAKE_FAN_ON)");
                                }
                            }
                        }
                    }
                }
                catch (TimeoutException)
                {
                    // 读取超时，继续监听
                }
                catch (Exception ex)
                {
                    // A light-overhead failure is only logged. Other devices go through
                    // HandleHwDisconnect. Either way the loop ends with the break.
                    if (dev.Type == HwDeviceType.B737_LightOverhead)
                    {
                        AddLog($"B737 灯光顶板连接断开: {ex.Message}");
                    }
                    else
                    {
                        HandleHwDisconnect(ex.Message);
                    }
                    break;
                }
            }
            // Cleared on every exit: when the loop condition fails and after the break.
            dev.ReadThreadRunning = false;
        }
    }
}
