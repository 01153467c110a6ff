/*
 * Renders the C919 engine-starter panel, mirrors a light-overhead device's switch levels onto C919
 * L variables, and handles throttle device discovery and persisted settings. Switch writes are
 * queued on rpnQueue as RPN strings. Cached game readbacks in the game_c919_* fields, where -1
 * means no data, are used both to skip redundant writes and to re-apply levels when the game
 * drifts from the hardware. Brightness is sent to the overhead as a PWM line. A presence loop
 * refreshes the tcaDevices slot dictionary every three seconds and re-renders the row labels and,
 * while selectedTcaSlot is non-empty, the open detail page. Mapping, spoiler and autobrake toggles
 * are saved as True/False text files and read back at load.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BridaNo
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// Fills one engine-starter panel, TCA or WinCtrl, from the knob state, the raw button
        /// array and the cached engine readbacks; the same EngPanelUi shape lets both pages share
        /// this code.
        /// </summary>
        private void RenderC919EngStarter(EngPanelUi? ui, FlightDeviceKind kind, bool[] buttons)
        {
            // A null ui or a ui without a panel is a silent no-op; otherwise the panel is made
            // visible before its texts are filled.
            if (ui?.Panel == null) return;
            ui.Show();

            // 期望旋钮位（乐观叠加）
            bool pendingActive = tcaEngPendingLevel >= 0
                                 && tcaEngPendingLevel != tcaEngKnobLevel
                                 && (DateTime.Now - tcaEngPendingSince).TotalMilliseconds < TcaEngSettleMs;

            // The gear shows a dash until the starter is primed and a knob level of 0 or more is
            // known; after that the knob level is converted by C919EngValueFromKnob and then
            // named.
            string gear;
            if (!tcaEngStarterPrimed || tcaEngKnobLevel < 0)
                gear = "—";
            else
                gear = C919EngName(C919EngValueFromKnob(tcaEngKnobLevel));

            string keys;
            if (kind == FlightDeviceKind.WinCtrlThrottle)
            {
                var names = new List<string>();
                // On the WinCtrl throttle, buttons 7 to 9 are the three knob detents. More than
                // one active reads as a gear change. For example, 7 and 8 together show the
                // changing text, and 9 alone shows "(激活: 9)". With none active, pendingActive
                // still shows the changing text while a requested level differs from the knob
                // level and TcaEngSettleMs has not yet elapsed.
                for (int i = 7; i <= 9; i++)
                {
                    if (!TcaButtonActive(i, buttons)) continue;
                    names.Add(i.ToString());
                }
                keys = names.Count > 1 ? "(换挡中…)" : names.Count == 1 ? $"(激活: {names[0]})" : pendingActive ? "(换挡中…)" : "(无按键激活)";
            }
            else
            {
                // On the TCA only buttons 7 and 8 are read, and having neither active is itself
                // the OFF position. Both active is treated as a transition.
                bool s = TcaButtonActive(7, buttons);
                bool c = TcaButtonActive(8, buttons);
                keys = s && c ? "(换挡中…)" : s ? "(激活: 7 → START)" : c ? "(激活: 8 → CRANK)" : pendingActive ? "(换挡中…)" : "(无按键激活 → OFF)";
            }

            ui.Gear.Text = gear;
            ui.Keys.Text = keys;
            ui.Side.Text = tcaEngStarterRightSide ? "右发 (2)" : "左发 (1)";

            // Negative readbacks are the no-data marker set by ResetC919Readback. Other values are
            // rounded before naming, so 1.6 becomes 2.
            int l = game_c919_eng_l < 0 ? -1 : (int)Math.Round(game_c919_eng_l);
            int r = game_c919_eng_r < 0 ? -1 : (int)Math.Round(game_c919_eng_r);
            ui.Eng1.Text = l < 0 ? "左发 无数据" : $"左发 {C919EngName(l)}";
            ui.Eng2.Text = r < 0 ? "右发 无数据" : $"右发 {C919EngName(r)}";
            // The PMDG-only line shares this panel and is hidden while the C919 is shown.
            if (ui.PmdgExtra != null) ui.PmdgExtra.Visibility = Visibility.Collapsed;

            // The hint text depends on the device kind because the two throttles wire the knob and
            // the fuel buttons differently.
            string hint = kind == FlightDeviceKind.WinCtrlThrottle
                ? "外设三挡旋钮：7=START，8=OFF，9=CRANK；按键 5 短按切左发、6 短按切右发；"
                : "外设三挡旋钮：7=START，8=CRANK，都不激活=OFF；按键 5 短按切左发、6 短按切右发；";
            ui.Hint.Text = hint + (kind == FlightDeviceKind.WinCtrlThrottle
                ? "燃油 1=左ON 2=左OFF 3=右ON 4=右OFF"
                : "燃油：3 按住=左ON 松开=左OFF，4 按住=右ON 松开=右OFF");
        }
        // ------------------------------------------------------------------
        // C919 灯光：回读游戏变量
        // ------------------------------------------------------------------
        private static double C919BacklightFraction(double raw)
        {
            // A negative raw value passes through as -1, meaning no data. Otherwise raw /
            // C919BacklightMax is clamped to 0..1, so anything above the maximum becomes 1.0.
            if (raw < 0) return -1;
            return Math.Max(0.0, Math.Min(1.0, raw / C919BacklightMax));
        }

        private void ResetC919Readback()
        {
            // Every cached C919 value returns to -1. Each reader here treats -1 as no data and
            // skips reconciliation, while WriteC919Var always writes when the cache is unknown.
            game_c919_landing_l = game_c919_landing_r = game_c919_landing_c = -1;
            game_c919_taxi = game_c919_logo = game_c919_nav = -1;
            game_c919_wing = game_c919_runway = game_c919_belt = -1;
            game_c919_no_smkg = game_c919_beacon = game_c919_strobe = -1;
            game_c919_apu_master = game_c919_apu_start = -1;
            game_c919_brightness = -1;
            // 燃油 / 发动机
            game_c919_fuel_l = game_c919_fuel_r = -1;
            game_c919_eng_l = game_c919_eng_r = -1;
        }

        /// <summary>
        /// For each switch, the settle, prime or reconcile logic runs first. Then the centre
        /// landing light is derived from the left and right readbacks, and last the backlight is
        /// synced.
        /// </summary>
        private void UpdateC919LightPanel()
        {
            var light = B737LightDevice.Light;
            var sc = B737LightDevice.StateCache;

            foreach (var sw in light.Switches)
                UpdateC919Switch(sw, sc);

            UpdateC919CenterLanding();
            UpdateC919Backlight();
        }

        /// <summary>center = L AND R（仅当两侧均有读数时）</summary>
        private void UpdateC919CenterLanding()
        {
            // Nothing is written before the panel is primed, so the centre switch is never changed
            // before the hardware baseline has been pushed.
            if (!B737LightDevice.Light.Primed) return;
            if (game_c919_landing_l < 0 || game_c919_landing_r < 0) return; // 数据缺失，跳过以免误触发
            // Both sides must read 0.5 or more to press the centre switch; for example, L=1 and
            // R=0 releases it. The unforced write is dropped when the cached centre value already
            // matches.
            bool pressed = game_c919_landing_l >= 0.5 && game_c919_landing_r >= 0.5;
            WriteC919Var("C919X_LT_C_LANDING_LIGHT_SW", pressed ? 1 : 0, false);
        }

        /// <summary>
        /// Runs on every panel update for one switch and proceeds in this order: wait until the
        /// level is stable, prime once, apply newly settled levels, and otherwise re-apply the
        /// hardware level if the game disagrees.
        /// </summary>
        private void UpdateC919Switch(B737LightSwitchState sw, Dictionary<string, bool> sc)
        {
            var def = sw.Def;
            if (def.C919Kind == C919LightKind.None) return; // 非 C919 开关，忽略

            int observed = ReadB737ObservedLevel(def, sc);
            // A three-way switch sitting in its middle position uses the separate C919MidSettleMs
            // quiet time; every other position uses C919SettleMs.
            int quiet = def.IsThreeWay && observed == 1 ? C919MidSettleMs : C919SettleMs;
            // B737LevelSettled returns false while the observed level is not yet usable. Its out
            // value flags a freshly settled change.
            if (!B737LevelSettled(sw, observed, quiet, out bool settled)) return;

            var light = B737LightDevice.Light;
            // The first usable reading primes the whole panel. Every switch with a known LastLevel
            // is pushed with immediate=true, which bypasses the cache check so the game is forced
            // to match the hardware. This call then returns without evaluating this switch any
            // further.
            if (!light.Primed)
            {
                light.Primed = true;
                AddLog("C919 灯光顶板: 建立基准，以外设为准下发");
                foreach (var item in light.Switches)
                {
                    if (item.LastLevel < 0 || item.Def.C919Kind == C919LightKind.None) continue;
                    ApplyC919Light(item, item.LastLevel, true);
                }
                return;
            }

            // A freshly settled level is logged and applied without forcing, so a value the cache
            // already holds is not enqueued again.
            if (settled)
            {
                AddLog($"C919 {def.Name}: 外设 → {B737LevelName(def, observed, true)}");
                ApplyC919Light(sw, observed, false);
                return;
            }

            // APU ON 不参与回读校正
            if (def.C919Kind == C919LightKind.Apu && observed == 2) return;

            // GetC919GameLevel returns -1 when data is missing, and that case is ignored. A -3
            // conflict never equals an observed level, so it counts as a mismatch. Middle levels
            // that the config skips are not reconciled.
            int gameLevel = GetC919GameLevel(def);
            bool needsReconcile = gameLevel != -1 && gameLevel != observed && !C919LevelSkipped(def, observed);
            // LastReconcileAt limits re-application to at most once per 500 ms per switch. This
            // stops a lagging readback from producing a burst of duplicate writes.
            bool recentlyReconciled = (DateTime.Now - sw.LastReconcileAt).TotalMilliseconds < 500;
            if (needsReconcile && !recentlyReconciled)
            {
                sw.LastReconcileAt = DateTime.Now;
                ApplyC919Light(sw, observed, false);
            }
        }

        /// <summary>把单个开关状态映射到 C919 变量；immediate=true 跳过去重便于强制同步</summary>
        private void ApplyC919Light(B737LightSwitchState sw, int level, bool immediate)
        {
            var def = sw.Def;
            // A skipped middle level writes nothing, so the game keeps whatever the previous
            // position set.
            if (C919LevelSkipped(def, level)) return;

            switch (def.C919Kind)
            {
                case C919LightKind.Direct:
                    // Any level other than 2 writes C919ValLow, so an unskipped middle position of
                    // a three-way switch maps to the low value.
                    WriteC919Var(def.C919Var!, level == 2 ? def.C919ValHigh : def.C919ValLow, immediate);
                    break;

                case C919LightKind.Position:
                    // MIDDLE=灯关: beacon=OFF, strobe=OFF
                    // NAV=导航:     beacon=ON,  strobe=OFF
                    // ALL=全开:     beacon=ON,  strobe=ON
                    {
                        // Beacon is on for every level except 1, and strobe is on only at level 2.
                        WriteC919Var("C919X_LT_BEACON_LIGHT_SW", level != 1 ? 1 : 0, immediate);
                        WriteC919Var("C919X_LT_STROBE_LIGHT_SW", level == 2 ? 1 : 0, immediate);
                    }
                    break;

                case C919LightKind.Apu:
                    // 映射：OFF   → MASTER=0
                    //       IDLE  → MASTER=1
                    //       ON    → MASTER=1，并脉冲 START
                    if (level == 0)
                    {
                        WriteC919Var("C919X_APU_MASTER_SW", 0, immediate);
                    }
                    else if (level == 1)
                    {
                        WriteC919Var("C919X_APU_MASTER_SW", 1, immediate);
                    }
                    else // 2 = ON
                    {
                        // Only non-forced applies pulse START, so priming with a switch already at
                        // ON sets MASTER but does not trigger a start.
                        WriteC919Var("C919X_APU_MASTER_SW", 1, immediate);
                        // 强制重下发时不脉冲 START
                        if (!immediate) PulseC919ApuStart();
                    }
                    break;
            }
        }

        /// <summary>去重后写入 C919 LVar</summary>
        private void WriteC919Var(string var, int value, bool force)
        {
            // The write is skipped when it is not forced, the cached value is known and the cached
            // value rounds to the target. For example, cached 0.97 with value 1 is skipped, while
            // a cached -1 always enqueues.
            double cur = C919RawValue(var);
            if (!force && cur >= 0 && Math.Round(cur) == value) return;
            // Writes are not sent directly; they are queued as RPN text such as "1 (>L:name)" for
            // the rpnQueue consumer.
            rpnQueue.Enqueue($"{value} (>L:{var})");
        }

        /// <summary>脉冲写 APU START (1 → 延时 → 0)</summary>
        private void PulseC919ApuStart()
        {
            // Sets START to 1 now, then queues 0 after C919ApuPulseMs on a background task. If the
            // delay throws, the task returns without queuing the release.
            rpnQueue.Enqueue("1 (>L:C919X_APU_START_SW)");
            _ = Task.Run(async () =>
            {
                try { await Task.Delay(C919ApuPulseMs); } catch { return; }
                rpnQueue.Enqueue("0 (>L:C919X_APU_START_SW)");
            });
        }

        /// <summary>三挡开关配置为跳过中间档时，忽略中间档</summary>
        private static bool C919LevelSkipped(B737LightSwitchDef def, int level)
            => def.IsThreeWay && level == 1 && def.C919SkipMid;

        /// <summary>按变量名取缓存里的原始 double</summary>
        private double C919RawValue(string varName)
        {
            // Names not listed here return -1. WriteC919Var therefore treats them as unknown and
            // always enqueues them.
            return varName switch
            {
                "C919X_LT_L_LANDING_LIGHT_SW" => game_c919_landing_l,
                "C919X_LT_R_LANDING_LIGHT_SW" => game_c919_landing_r,
                "C919X_LT_C_LANDING_LIGHT_SW" => game_c919_landing_c,
                "C919X_LT_TAXI_LIGHT_SW" => game_c919_taxi,
                "C919X_LT_LOGO_LIGHT_SW" => game_c919_logo,
                "C919X_LT_NAV_LIGHT_SW" => game_c919_nav,
                "C919X_LT_WING_LIGHT_SW" => game_c919_wing,
                "C919X_LT_RWY_TURNOFF_LIGHT_SW" => game_c919_runway,
                "C919X_LT_BELT_SW" => game_c919_belt,
                "C919X_LT_NO_SMKG_SW" => game_c919_no_smkg,
                "C919X_LT_BEACON_LIGHT_SW" => game_c919_beacon,
                "C919X_LT_STROBE_LIGHT_SW" => game_c919_strobe,
                "C919X_APU_MASTER_SW" => game_c919_apu_master,
                "C919X_APU_START_SW" => game_c919_apu_start,
                "C919X_FUEL_L_FUEL_CONTROL_SW" => game_c919_fuel_l,
                "C919X_FUEL_R_FUEL_CONTROL_SW" => game_c919_fuel_r,
                "C919X_ENG_L_START_SW" => game_c919_eng_l,
                "C919X_ENG_R_START_SW" => game_c919_eng_r,
                _ => -1,
            };
        }

        /// <summary>
        /// 从缓存计算当前"游戏实际处于"的档位。-1 表示数据缺失或冲突无法判定。
        /// 返回 -3 表示冲突（值在两个合法档之外），-1 表示缺数据。
        /// </summary>
        private int GetC919GameLevel(B737LightSwitchDef def)
        {
            // Converts the cached game values into the same 0/1/2 level scale that the hardware
            // reports, so the two can be compared.
            switch (def.C919Kind)
            {
                case C919LightKind.Direct:
                    {
                        double raw = C919RawValue(def.C919Var!);
                        if (raw < 0) return -1;
                        // Direct switches compare the rounded value with the configured low and
                        // high values. For example, if low=0 and high=1, a reading of 2 returns
                        // -3.
                        int v = (int)Math.Round(raw);
                        if (v == def.C919ValLow) return 0;
                        if (v == def.C919ValHigh) return 2;
                        return -3;
                    }

                case C919LightKind.Position:
                    {
                        if (game_c919_beacon < 0 || game_c919_strobe < 0) return -1;
                        // Both beacon and strobe are thresholded at 0.5. Beacon on with strobe off
                        // is level 0, both off is level 1, and both on is level 2.
                        bool b = game_c919_beacon >= 0.5, s = game_c919_strobe >= 0.5;
                        if (!b && !s) return 1;
                        if (b && !s) return 0;
                        if (b && s) return 2;
                        return -1;  // 异常组合: !b && s（数据矛盾）
                    }

                case C919LightKind.Apu:
                    {
                        // START is read only after MASTER is on. An unknown START of -1 falls
                        // below 0.5 and counts as IDLE.
                        if (game_c919_apu_master < 0) return -1;
                        double m = game_c919_apu_master;
                        if (m < 0.5) return 0;  // MASTER=0 → OFF
                        double st = game_c919_apu_start;
                        // MASTER>=1 & START<=0 (or unset) → IDLE
                        if (st < 0.5) return 1;
                        // MASTER>=1 & START>=1 → ON
                        return 2;
                    }
            }
            return -1;
        }

        /// <summary>C919 背光同步: 0~1 分数 → 0~255 PWM</summary>
        private void UpdateC919Backlight()
        {
            // A missing brightness readback sends nothing and keeps the last PWM value.
            double frac = C919BacklightFraction(game_c919_brightness);
            if (frac < 0) return;

            // The fraction is scaled to 0..255 with default banker's rounding, so 0.5 gives 127.5,
            // which rounds to 128.
            int pwm = (int)Math.Round(frac * 255);
            var light = B737LightDevice.Light;
            // LastBacklightPwm lives on the shared device state, so an unchanged brightness
            // produces no serial traffic.
            if (pwm == light.LastBacklightPwm) return;   // 去重: 仅 PWM 变化时发送
            light.LastBacklightPwm = pwm;

            AddLog($"C919 背光: raw={game_c919_brightness:F3} → PWM={pwm}");
            // The overhead receives a newline-terminated text command such as "P:128".
            WriteTo(HwDeviceType.B737_LightOverhead, $"P:{pwm}\n");
        }
        /// <summary>
        /// One refresh runs right away. The loop then waits three seconds between refreshes until
        /// the token is cancelled, and cancellation during the delay ends the loop.
        /// </summary>
        private async Task StartTcaPresenceMonitor(CancellationToken token)
        {
            await RefreshTcaDevicesAsync();
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(3000, token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }

                if (token.IsCancellationRequested) break;

                // Changes are detected by comparing the comma-joined FullName lists from before
                // and after. The comparison is order-sensitive, so a reordered list is also logged
                // as a change.
                string before = string.Join(",", tcaSnapshot.Select(d => d.FullName));
                await RefreshTcaDevicesAsync();
                string after = string.Join(",", tcaSnapshot.Select(d => d.FullName));
                if (before != after)
                    AddLog($"TCA Q-Eng 设备变化: [{before}] ： [{after}]");
            }
        }

        private async Task RefreshTcaDevicesAsync()
        {
            // tcaDevices is rebuilt from scratch on each refresh. If two found devices report the
            // same slot, the later one wins.
            var found = await TcaQEng.DiscoverAsync();
            tcaDevices.Clear();
            foreach (var d in found) tcaDevices[d.Slot] = d;
            tcaSnapshot = found;

            // All four row labels are redrawn. A slot whose label lookup returns null is skipped
            // by UpdateTcaRowUi.
            foreach (string slot in TcaPageSlots) UpdateTcaRowUi(slot, TcaRowStatusText(slot));
            foreach (string slot in WinCtrlPageSlots) UpdateTcaRowUi(slot, WinCtrlRowStatusText(slot));

            // An open detail page, meaning a non-empty selectedTcaSlot, is redrawn and its polling
            // restarted, so a device that is unplugged or replugged shows up there as well.
            if (!string.IsNullOrEmpty(selectedTcaSlot))
            {
                RefreshTcaDetailUi();
                StartTcaPolling();
            }
        }

        /// <summary>
        /// A detected slot shows its axis and button counts in green, and an absent slot shows gray
        /// text.
        /// </summary>
        private void UpdateTcaRowUi(string slot, TextBlock? statusText)
        {
            if (statusText == null) return;
            if (tcaDevices.TryGetValue(slot, out var dev))
            {
                statusText.Text = $"已检测到 · {dev.AxisCount} 轴 · {dev.ButtonCount} 按钮";
                statusText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.LimeGreen);
            }
            else
            {
                statusText.Text = "未检测到";
                statusText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray);
            }
        }

        /// <summary>
        /// Only "1&amp;2" and "3&amp;4" have labels on the TCA page. Any other slot returns null.
        /// </summary>
        private TextBlock? TcaRowStatusText(string slot) => slot switch
        {
            "1&2" => TxtTcaRow12Status,
            "3&4" => TxtTcaRow34Status,
            _ => null,
        };

        private TextBlock? WinCtrlRowStatusText(string slot) => slot switch
        {
            "L" => TxtWinCtrlRowLStatus,
            "R" => TxtWinCtrlRowRStatus,
            _ => null,
        };

        /// <summary>
        /// This fallback title is used when the slot has no detected device. Unknown slots echo the
        /// slot string itself.
        /// </summary>
        private static string DeviceDisplayName(string slot) => slot switch
        {
            "1&2" => "TCA Q-Eng 1&2",
            "3&4" => "TCA Q-Eng 3&4",
            "L" => "URSA MINOR 32 Throttle Metal L",
            "R" => "URSA MINOR 32 Throttle Metal R",
            _ => slot,
        };

        private void TcaDeviceRow_Click(object sender, RoutedEventArgs e)
        {
            // The clicked row's Tag carries the slot string. A sender that is not a Button, or a
            // Tag that is not a string, is ignored.
            if (sender is not Button btn || btn.Tag is not string slot) return;
            selectedTcaSlot = slot;
            // 标题与详情 UI 全部按当前设备即时计算，避免复用上一次设备的 UI
            if (IsWinCtrlSlot(slot))
            {
                // A detected device's reported FullName takes precedence over the fixed display
                // name.
                TxtWinCtrlDeviceTitle.Text = tcaDevices.TryGetValue(slot, out var d) ? d.FullName : DeviceDisplayName(slot);
                WinCtrlSelectionPanel.Visibility = Visibility.Collapsed;
                WinCtrlDetailPanel.Visibility = Visibility.Visible;
            }
            else
            {
                TxtTcaDeviceTitle.Text = tcaDevices.TryGetValue(slot, out var d) ? d.FullName : DeviceDisplayName(slot);
                TcaDeviceSelectionPanel.Visibility = Visibility.Collapsed;
                TcaDetailPanel.Visibility = Visibility.Visible;
            }
            RefreshTcaDetailUi();
            StartTcaPolling();
        }

        /// <summary>
        /// Clearing selectedTcaSlot tells RefreshTcaDevicesAsync that no detail page needs
        /// redrawing.
        /// </summary>
        private void BtnTcaBack_Click(object sender, RoutedEventArgs e)
        {
            TcaDetailPanel.Visibility = Visibility.Collapsed;
            TcaDeviceSelectionPanel.Visibility = Visibility.Visible;
            selectedTcaSlot = "";
            StopTcaPolling();
        }

        private void BtnWinCtrlBack_Click(object sender, RoutedEventArgs e)
        {
            WinCtrlDetailPanel.Visibility = Visibility.Collapsed;
            WinCtrlSelectionPanel.Visibility = Visibility.Visible;
            selectedTcaSlot = "";
            StopTcaPolling();
        }

        private static bool IsWinCtrlSlot(string slot) => slot == "L" || slot == "R";

        /// <summary>
        /// This async void event handler lets the UI thread stay responsive while discovery is
        /// awaited.
        /// </summary>
        private async void BtnTcaRefresh_Click(object sender, RoutedEventArgs e) => await RefreshTcaDevicesAsync();

        private async void BtnReconnectSim_Click(object sender, RoutedEventArgs e)
        {
            // While isSimReconnecting is true, a second click only logs a message.
            if (isSimReconnecting)
            {
                AddLog("模拟器正在重连中，请稍候");
                return;
            }
            AddLog("重连模拟器...");
            // 按钮可能有两个页面：TCA 详情页和 WinCtrl 详情页，都要禁用
            if (BtnTcaReconnectSim != null) BtnTcaReconnectSim.IsEnabled = false;
            if (BtnWinCtrlReconnectSim != null) BtnWinCtrlReconnectSim.IsEnabled = false;
            // The old connection is marked down and disposed, with disposal errors ignored. The
            // aircraft monitor and its detection state are reset before TryConnectSimAsync starts
            // a fresh attempt.
            isSimConnected = false;
            try { simconnect?.Dispose(); } catch { }
            simconnect = null;
            StopAircraftMonitor();
            lastAircraftTitle = "";
            aircraftCheckEvent.Reset();
            await TryConnectSimAsync();
            if (BtnTcaReconnectSim != null) BtnTcaReconnectSim.IsEnabled = true;
            if (BtnWinCtrlReconnectSim != null) BtnWinCtrlReconnectSim.IsEnabled = true;
        }

        /// <summary>
        /// Each device kind has its own enable flag. Any kind other than WinCtrlThrottle uses the
        /// TCA flag.
        /// </summary>
        private bool IsDeviceMappingEnabled(FlightDeviceKind kind)
            => kind == FlightDeviceKind.WinCtrlThrottle ? winCtrlMappingEnabled : tcaMappingEnabled;

        /// <summary>
        /// Each kind stores its flag in its own file under the user's local application data
        /// folder.
        /// </summary>
        private string DeviceMappingSettingPath(FlightDeviceKind kind)
            => System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                kind == FlightDeviceKind.WinCtrlThrottle
                    ? "BridaNo_WinCtrlMapping.txt"
                    : "BridaNo_TcaMapping.txt");

        /// <summary>
        /// Each flag defaults to true. A missing file, unparsable text or an I/O error leaves the
        /// flag true, and the matching toggle is set to the same value.
        /// </summary>
        private void LoadDeviceMappingSettings()
        {
            foreach (FlightDeviceKind kind in new[] { FlightDeviceKind.TcaQEng, FlightDeviceKind.WinCtrlThrottle })
            {
                bool value = true;
                try
                {
                    string path = DeviceMappingSettingPath(kind);
                    if (System.IO.File.Exists(path) && bool.TryParse(System.IO.File.ReadAllText(path).Trim(), out bool saved))
                        value = saved;
                }
                catch { }
                if (kind == FlightDeviceKind.TcaQEng)
                {
                    tcaMappingEnabled = value;
                    TcaMappingToggle.IsOn = value;
                }
                else
                {
                    winCtrlMappingEnabled = value;
                    WinCtrlMappingToggle.IsOn = value;
                }
            }
        }

        private void DeviceMappingToggle_Toggled(object sender, RoutedEventArgs e)
        {
            // Toggle events raised while isInitializingUI is set are ignored, so loading a saved
            // value does not write it back or request a reset.
            if (isInitializingUI) return;
            var toggle = (ToggleSwitch)sender;
            bool wc = toggle == WinCtrlMappingToggle;
            FlightDeviceKind kind = wc ? FlightDeviceKind.WinCtrlThrottle : FlightDeviceKind.TcaQEng;
            if (wc) winCtrlMappingEnabled = toggle.IsOn;
            else tcaMappingEnabled = toggle.IsOn;
            // deviceMappingResetRequested asks the mapping logic to reset after the flag changes.
            // The value is saved as "True" or "False", which bool.TryParse reads back.
            deviceMappingResetRequested = true;
            try { System.IO.File.WriteAllText(DeviceMappingSettingPath(kind), toggle.IsOn.ToString()); } catch { }
            AddLog((wc ? "WINCTRL" : "TCA") + " 映射" + (toggle.IsOn ? "已启用" : "已关闭"));
        }

        private void LoadTcaSpoilerModSetting()
        {
            // The spoiler option defaults to off. A failed TryParse also writes false into
            // enabled, so any bad text reads as off.
            bool enabled = false;
            try
            {
                if (System.IO.File.Exists(tcaSpoilerModFilePath))
                    bool.TryParse(System.IO.File.ReadAllText(tcaSpoilerModFilePath).Trim(), out enabled);
            }
            catch { }

            tcaSpoilerModEnabled = enabled;
            if (TcaSpoilerModToggle != null)
                TcaSpoilerModToggle.IsOn = enabled;
        }

        private void LoadTcaAutobrakeMapSetting()
        {
            // The autobrake option defaults to on. bool.Parse throws on bad text before the
            // assignment, so after the exception is caught, enabled stays true.
            bool enabled = true;
            try
            {
                if (System.IO.File.Exists(tcaAutobrakeMapFilePath))
                    enabled = bool.Parse(System.IO.File.ReadAllText(tcaAutobrakeMapFilePath).Trim());
            }
            catch { }

            tcaAutobrakeMapEnabled = enabled;
            if (TcaAutobrakeMapToggle != null)
                TcaAutobrakeMapToggle.IsOn = enabled;
        }

        private void TcaAutobrakeMapToggle_Toggled(object sender, RoutedEventArgs e)
        {
            // The setting is saved, and the 737 knob state is reset so that the knob is read again
            // under the new setting.
            tcaAutobrakeMapEnabled = TcaAutobrakeMapToggle.IsOn;
            try { System.IO.File.WriteAllText(tcaAutobrakeMapFilePath, tcaAutobrakeMapEnabled.ToString()); } catch { }
            ResetTca737KnobState();
            AddLog(tcaAutobrakeMapEnabled ? "自动刹车映射已启用" : "自动刹车映射已关闭");
        }

        private void TcaSpoilerModToggle_Toggled(object sender, RoutedEventArgs e)
        {
            // The setting is saved, and the 737 knob state is reset, as with the autobrake toggle.
            tcaSpoilerModEnabled = TcaSpoilerModToggle.IsOn;
            try { System.IO.File.WriteAllText(tcaSpoilerModFilePath, tcaSpoilerModEnabled.ToString()); } catch { }
            ResetTca737KnobState();
            AddLog(tcaSpoilerModEnabled ? "扰流板改装已启用" : "扰流板改装已关闭");
        }

        /// <summary>
        /// 模拟器状态：TCA 与 WinCtrl 页同时更新。
        /// </summary>
        private void UpdateTcaSimStatusUi()
        {
            // One text and one brush are computed and applied to both pages' status labels, with
            // each label null-checked.
            string text = isSimConnected
                ? "模拟器: 已连接 · " + GetAircraftModeName(aircraftMode)
                : "模拟器: 未连接";
            var brush = isSimConnected
                ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.LimeGreen)
                : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray);

            if (TxtTcaSimStatus != null)
            {
                TxtTcaSimStatus.Text = text;
                TxtTcaSimStatus.Foreground = brush;
            }
            if (TxtWinCtrlSimStatus != null)
            {
                TxtWinCtrlSimStatus.Text = text;
                TxtWinCtrlSimStatus.Foreground = brush;
            }
        }

        private void RefreshTcaDetailUi()
        {
            // When no slot is selected the slot is the empty string. It is not a WinCtrl slot and
            // has no entry in tcaDevices, so the TCA page shows the disconnected screen.
            bool winCtrl = IsWinCtrlSlot(selectedTcaSlot);
            bool connected = tcaDevices.TryGetValue(selectedTcaSlot, out var dev);

            UpdateTcaSimStatusUi();

            if (winCtrl)
            {
                // The disconnected screen and the live area are mutually exclusive. On disconnect
                // the live controls are reset, so stale axes from an earlier device do not remain.
                WinCtrlDisconnectedScreen.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
                WinCtrlLiveArea.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;

                if (!connected)
                {
                    TxtWinCtrlDeviceInfo.Text = "设备未连接";
                    winCtrlUi.Reset();
                    return;
                }

                TxtWinCtrlDeviceInfo.Text = DeviceInfoLine(dev);
                // The axes and buttons are rebuilt from the connected device's own counts on every
                // refresh.
                BuildTcaAxes(winCtrlUi, dev);
                BuildTcaButtons(winCtrlUi, dev);
                return;
            }

            TcaDisconnectedScreen.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
            TcaLiveArea.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
            BtnTcaReconnect.IsEnabled = true;

            if (!connected)
            {
                TxtTcaDeviceInfo.Text = "设备未连接";
                tcaUi.Reset();
                return;
            }

            TxtTcaDeviceInfo.Text = DeviceInfoLine(dev);
            BuildTcaAxes(tcaUi, dev);
            BuildTcaButtons(tcaUi, dev);
        }


        /// <summary>
        /// IDs are shown as four hex digits, so a product ID of 10 prints as 0x000A.
        /// </summary>
        private static string DeviceInfoLine(TcaQEngDevice dev)
            => $"VID 0x{dev.VendorId:X4} · PID 0x{dev.ProductId:X4} · {dev.AxisCount} 轴 · {dev.ButtonCount} 按钮";

        // ------------------------------------------------------------------
        // TCA Q-Eng 实时页
        // ------------------------------------------------------------------

        private void InitDeviceLiveUi()
        {
            // Each page's live UI wraps its own axis and button panels, so BuildTcaAxes and
            // BuildTcaButtons can target either page.
            tcaUi = new DeviceLiveUi(TcaAxesPanel, TcaButtonsPanel);
            winCtrlUi = new DeviceLiveUi(WinCtrlAxesPanel, WinCtrlButtonsPanel);
        }

        private void InitEngPanelUi()
        {
            // Both panels are gathered into EngPanelUi objects, so the rendering code, such as
            // RenderC919EngStarter, can draw to either page. The PMDG fields are included even
            // though the C919 view only hides PmdgExtra.
            tcaEngUi = new EngPanelUi
            {
                Panel = TcaEngStarterPanel,
                Gear = TxtTcaEngGear,
                Keys = TxtTcaEngKeys,
                Side = TxtTcaEngSide,
                Eng1 = TxtTcaEng1,
                Eng2 = TxtTcaEng2,
                Hint = TxtTcaEngHint,
                PmdgExtra = TxtTcaPmdgExtra,
                PmdgIgn = TxtTcaPmdgIgn,
                PmdgLever1 = TxtTcaPmdgLever1,
                PmdgLever2 = TxtTcaPmdgLever2,
            };
            winCtrlEngUi = new EngPanelUi
            {
                Panel = WinCtrlEngPanel,
                Gear = TxtWinCtrlEngGear,
                Keys = TxtWinCtrlEngKeys,
                Side = TxtWinCtrlEngSide,
                Eng1 = TxtWinCtrlEng1,
                Eng2 = TxtWinCtrlEng2,
                Hint = TxtWinCtrlEngHint,
                PmdgExtra = TxtWinCtrlPmdgExtra,
                PmdgIgn = TxtWinCtrlPmdgIgn,
                PmdgLever1 = TxtWinCtrlPmdgLever1,
                PmdgLever2 = TxtWinCtrlPmdgLever2,
            };
        }

    }
}
