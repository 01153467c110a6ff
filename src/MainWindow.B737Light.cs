/*
 * Mirrors a physical light-overhead panel onto the simulator's light switches and drives the panel
 * backlight. A background loop runs every 20 ms. It reads pin states from the device state cache
 * and debounces each switch into a level: 0 is low, 1 is middle and 2 is high. The first settled
 * switch primes the panel by pushing every settled device position to the game. After that, user
 * moves are pushed at once, and game-side drift is corrected while the device stays still. Pushing
 * a level sends one up or down step, then waits for the game readback to move before sending the
 * next. Each switch owns a cancellation source, so a newer target cancels an older stepping task.
 * A separate 100 ms loop rebuilds the status page on the UI dispatcher. A C919 section debounces
 * an engine-start knob the same way and writes the knob value directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace BridaNo
{
    public partial class MainWindow
    {
        // ====== 初始化 / 开关状态构建 ======

        private void InitB737LightSwitches()
        {
            var light = B737LightDevice.Light;
            // The states are rebuilt only when their count differs from the definition table, so
            // repeated calls keep the existing debounce and readback state.
            if (light.Switches.Count == B737SwitchDefs.Length) return;

            light.Switches.Clear();
            foreach (var def in B737SwitchDefs)
                light.Switches.Add(new B737LightSwitchState { Def = def });
            light.Primed            = false;
            // Setting Brightness and LastBacklightPwm to -1 makes them differ from any PWM in
            // 0..255, so the next backlight pass always writes.
            light.Brightness        = -1;
            light.LastBacklightPwm  = -1;
        }

        private void ResetB737LightState()
        {
            var light = B737LightDevice.Light;
            foreach (var sw in light.Switches)
            {
                // Any running step task is cancelled before its token source is dropped, so it
                // cannot keep stepping after a reset.
                try { sw.StepCts?.Cancel(); } catch { }
                try { sw.StepCts?.Dispose(); } catch { }
                sw.StepCts        = null;
                // A LastLevel of -2 means never settled, and the page shows it as uninitialised.
                // It also makes the next settle report positionChanged, whatever level is read.
                sw.LastLevel      = -2;
                // A PendingLevel of -1 never equals an observed level 0..2, so the next read
                // restarts the debounce timer.
                sw.PendingLevel   = -1;
                sw.PendingSince   = DateTime.MinValue;
                sw.GameLevel      = -1;
                // Setting LastReconcileAt to MinValue makes the drift check's recent-fix window
                // already expired.
                sw.LastReconcileAt = DateTime.MinValue;
            }
            // With Primed cleared, the next switch that settles triggers a full re-prime from the
            // device positions.
            light.Primed           = false;
            light.LastBacklightPwm = -1;
            ResetC919Readback(); // C919：外设档读回状态也复位
        }

        // ====== 轮询 ======

        private void StartB737InputLoop()
        {
            // The previous loop is stopped first, so at most one polling task runs from this
            // method.
            StopB737InputLoop();
            b737InputCts = new CancellationTokenSource();
            var token = b737InputCts.Token;

            if (B737LightDevice.Light.Switches.Count == 0)
                InitB737LightSwitches();

            Task.Run(async () =>
            {
                // 设备轮询间隔 20ms
                while (!token.IsCancellationRequested)
                {
                    // Exceptions are swallowed so that one failing poll does not end the loop.
                    try
                    {
                        if (IsLightPanelMode && IsDeviceConnected(HwDeviceType.B737_LightOverhead))
                            UpdateB737LightPanel();
                    }
                    catch { }

                    // Cancellation makes the delay throw TaskCanceledException, which ends the
                    // loop at once instead of waiting for the next check.
                    try { await Task.Delay(20, token); }
                    catch (TaskCanceledException) { break; }
                }
            }, token);
        }

        private void StopB737InputLoop()
        {
            try { b737InputCts?.Cancel(); } catch { }
            try { b737InputCts?.Dispose(); } catch { }
            b737InputCts = null;
        }

        private void UpdateB737LightPanel()
        {
            // C919 mode takes its own path and returns, so the B737 switch and backlight logic
            // below is skipped.
            if (aircraftMode == AircraftMode.C919)
            {
                UpdateC919LightPanel();
                return;
            }
            var light = B737LightDevice.Light;
            var sc    = B737LightDevice.StateCache;

            foreach (var sw in light.Switches)
                UpdateB737Switch(sw, sc);

            UpdateB737Backlight();
        }

        /// <summary>
        /// A pin whose cache entry is true counts as active, and a missing key counts as inactive.
        /// On a three-way switch, only PinHigh active gives 2, only PinLow active gives 0, and
        /// neither or both gives 1. A two-way switch gives 2 when PinHigh is active and 0
        /// otherwise. For example, PinHigh true with PinLow false reads 2.
        /// </summary>
        private static int ReadB737ObservedLevel(B737LightSwitchDef def, Dictionary<string, bool> sc)
        {
            if (def.IsThreeWay)
            {
                bool highLow = sc.TryGetValue(def.PinHigh, out var hl) && hl;
                bool lowLow  = sc.TryGetValue(def.PinLow,  out var ll) && ll;
                if (highLow && !lowLow)  return 2;
                if (lowLow && !highLow)  return 0;
                return 1;
            }
            bool low = sc.TryGetValue(def.PinHigh, out var lv) && lv;
            return low ? 2 : 0;
        }

        /// <summary>
        /// The observed level must repeat for settleMs before it counts. The first read of a new
        /// level stores it and stamps the time, then returns false. Later reads of the same level
        /// return true once settleMs has passed. positionChanged is true only on the first settled
        /// read that differs from LastLevel. Because a settled level keeps returning true, the
        /// caller runs on every poll while the switch stays still.
        /// </summary>
        private static bool B737LevelSettled(B737LightSwitchState sw, int observed, int settleMs, out bool positionChanged)
        {
            positionChanged = false;
            if (observed != sw.PendingLevel)
            {
                sw.PendingLevel = observed;
                sw.PendingSince = DateTime.Now;
                return false;
            }
            // Covers a level that already matches PendingLevel but has no start time yet; the
            // timer starts here rather than settling at once.
            if (sw.PendingSince == DateTime.MinValue)
            {
                sw.PendingSince = DateTime.Now;
                return false;
            }
            if ((DateTime.Now - sw.PendingSince).TotalMilliseconds < settleMs) return false;

            positionChanged = observed != sw.LastLevel;
            if (positionChanged) sw.LastLevel = observed;
            return true;
        }

        private void UpdateB737Switch(B737LightSwitchState sw, Dictionary<string, bool> sc)
        {
            var def = sw.Def;
            int observed  = ReadB737ObservedLevel(def, sc);
            // The middle position of a three-way switch uses B737MidSettleMs. Every other reading
            // uses B737SettleMs.
            int debounceMs = def.IsThreeWay && observed == 1 ? B737MidSettleMs : B737SettleMs;

            if (!B737LevelSettled(sw, observed, debounceMs, out bool positionChanged)) return;

            var light = B737LightDevice.Light;

            // ---- 基准建立：以外设当前物理位置为准下发 ----
            if (!light.Primed)
            {
                // Priming happens once, on the first settle of any switch. Only switches whose
                // LastLevel is already 0..2 are pushed. A switch still at -2 gets positionChanged
                // on its later settle and goes through the user-move path.
                light.Primed = true;
                AddLog("B737 灯光顶板: 建立基准，以外设为准下发");
                foreach (var s2 in light.Switches)
                {
                    if (s2.LastLevel >= 0) ReconcileB737LightTo(s2, s2.LastLevel);
                }
                return;
            }

            // ---- 外设没动：漂移检测 ----
            if (!positionChanged)
            {
                // A game level of -1 (unreadable or unmatched) never counts as drift. A correction
                // is also held back for B737ReconcileRetryMs after the last reconcile, which gives
                // a running step task time to finish.
                int gameLevel = GetB737GameLevel(sw);
                bool drifted    = gameLevel >= 0 && gameLevel != observed;
                bool recentFix  = (DateTime.Now - sw.LastReconcileAt).TotalMilliseconds < B737ReconcileRetryMs;
                if (drifted && !recentFix) ReconcileB737LightTo(sw, observed);
                return;
            }

            // ---- 用户刚拨开关：直接下发目标档 ----
            AddLog($"B737 {def.Name}: 外设 → {B737LevelName(def, observed)}");
            ReconcileB737LightTo(sw, observed);
        }

        private void ReconcileB737LightTo(B737LightSwitchState sw, int targetLevel)
        {
            // The timestamp is set even when no step is sent, so the drift retry window always
            // starts from this call.
            sw.LastReconcileAt = DateTime.Now;
            try { sw.StepCts?.Cancel(); } catch { }
            try { sw.StepCts?.Dispose(); } catch { }
            sw.StepCts = null;

            var def = sw.Def;

            // ---- APU 特例：目标不是高档时先发 11804；游戏侧仍在高档则不再补步 ----
            bool pmdgApu = aircraftMode == AircraftMode.PMDG737 && def.PmdgSwitchId == 118;
            if (pmdgApu && targetLevel != 2)
            {
                // This follows the switch ID*100+action scheme with action 4, outside the 1/2
                // actions used for single steps.
                rpnQueue.Enqueue("11804 (>K:ROTOR_BRAKE)");
                if (GetB737GameLevel(sw) == 2) return;
            }

            int currentGame = GetB737GameLevel(sw);

            // 游戏侧读不到：盲发到目标档
            if (currentGame < 0)
            {
                // With no readback there is nothing to step against, so a fixed count is sent and
                // no step task is started.
                SendB737StepsBlind(def, targetLevel);
                return;
            }
            // The game is already at the target, so nothing is sent and StepCts stays null.
            if (currentGame == targetLevel) return;

            var cts = new CancellationTokenSource();
            sw.StepCts = cts;

            Task.Run(async () =>
            {
                // The direction is worked out again before each step, from the last level read
                // back. For example, with the game at 0 and target 2: step up, wait for the
                // readback to leave 0 (say it reads 1), step up again, read 2, and stop. The
                // 6-step cap bounds the loop when readbacks jump around.
                for (int at = currentGame, step = 0; at != targetLevel && step < 6; step++)
                {
                    if (cts.Token.IsCancellationRequested) return;
                    bool goUp = targetLevel > at;
                    SendB737Step(def, goUp);

                    // APU 从中间档拨到高档：发出后不再等待回读
                    if (pmdgApu && targetLevel == 2 && at == 1)
                    {
                        AddLog("B737 APU: START 按下已发送");
                        return;
                    }

                    // The wait returns the start level on timeout or cancellation, so cancellation
                    // is checked before now==at is treated as no response.
                    int now = await WaitB737MoveAsync(sw, at, cts.Token);
                    if (cts.Token.IsCancellationRequested) return;
                    if (now == at)
                    {
                        AddLog($"B737 {def.Name}: 补步 {step + 1} 次未响应，停止");
                        return;
                    }
                    at = now;
                }

                // 等待一拍后再读一次游戏侧档位
                try { await Task.Delay(200, cts.Token); }
                catch (TaskCanceledException) { return; }
                // Reads the level once more after the 200 ms delay to log whether the target was
                // reached.
                int finalLevel = GetB737GameLevel(sw);
                string state = finalLevel == targetLevel
                    ? "已到位"
                    : $"未到位(实际 {B737LevelName(def, finalLevel)})";
                AddLog($"B737 {def.Name}: 补步完成，{state}");
            });
        }

        private void SendB737Step(B737LightSwitchDef def, bool goUp)
        {
            if (aircraftMode == AircraftMode.PMDG737)
            {
                // PMDG: ">K:ROTOR_BRAKE"，事件值 = 开关 ID*100 + 动作
                int pmdgEvent = def.PmdgSwitchId * 100 + (goUp ? 1 : 2);
                rpnQueue.Enqueue($"{pmdgEvent} (>K:ROTOR_BRAKE)");
            }
            else
            {
                // In the default mode, CmdUp or CmdDown is written to the switch's trigger L:
                // variable.
                int cmd = goUp ? def.CmdUp : def.CmdDown;
                rpnQueue.Enqueue($"{cmd} (>L:{def.TriggerVar})");
            }
        }

        private void SendB737StepsBlind(B737LightSwitchDef def, int targetLevel)
        {
            // 游戏侧暂时读不到变量时盲发：按目标档发送相应步数
            int steps = targetLevel;
            bool goUp = targetLevel > 0;
            for (int i = 0; i < steps; i++)
            {
                if (aircraftMode == AircraftMode.PMDG737)
                {
                    int pmdgEvent = def.PmdgSwitchId * 100 + (goUp ? 1 : 2);
                    rpnQueue.Enqueue($"{pmdgEvent} (>K:ROTOR_BRAKE)");
                }
                else
                {
                    int cmd = goUp ? def.CmdUp : def.CmdDown;
                    rpnQueue.Enqueue($"{cmd} (>L:{def.TriggerVar})");
                }
            }
        }

        private async Task<int> WaitB737MoveAsync(B737LightSwitchState sw, int from, CancellationToken token)
        {
            var sw2 = Stopwatch.StartNew();
            // Polls every 10 ms until B737StepTimeoutMs. It returns the first readable level that
            // differs from the start level. On timeout or cancellation it returns the start level.
            while (sw2.ElapsedMilliseconds < B737StepTimeoutMs)
            {
                int v = GetB737GameLevel(sw);
                if (v >= 0 && v != from) return v;
                try { await Task.Delay(10, token); }
                catch (TaskCanceledException) { return from; }
            }
            return from;
        }

        /// <summary>
        /// 返回游戏侧当前档位；读不到或与任何档位都不匹配时返回 -1。
        /// </summary>
        private int GetB737GameLevel(B737LightSwitchState sw)
        {
            // Also stores the result in sw.GameLevel, which the status page and drift display
            // read.
            var def = sw.Def;
            bool pmdg = aircraftMode == AircraftMode.PMDG737;
            double raw = pmdg ? GetB737PmdgRawVal(def.PmdgVar) : GetB737RawVal(def.Var);
            if (raw < 0)
            {
                sw.GameLevel = -1;
                return -1;
            }
            // The raw value is rounded before matching, so 9.6 matches a stored value of 10.
            int v = (int)Math.Round(raw);
            int low  = pmdg ? def.PmdgValLow  : def.ValLow;
            int mid  = pmdg ? def.PmdgValMid  : def.ValMid;
            int high = pmdg ? def.PmdgValHigh : def.ValHigh;
            int level;
            // Low is tested first, then high, then middle. The middle value counts only when it
            // differs from the low value, so a definition with ValMid equal to ValLow can never
            // yield 1. If the low and high values are equal, 0 wins.
            if (v == low)                        level = 0;
            else if (v == high)                  level = 2;
            else if (mid != low && v == mid)     level = 1;
            else                                 level = -1;
            sw.GameLevel = level;
            return level;
        }

        private double GetB737RawVal(string varName)
        {
            // Maps a variable name to its cached game field. An unknown name gives -1, which the
            // caller treats as unreadable.
            return varName switch
            {
                "VC_Landing_Light_1_SW_VAL"         => game_b737_landing_l,
                "VC_Landing_Light_2_SW_VAL"         => game_b737_landing_r,
                "VC_Position_Light_SW_VAL"          => game_b737_position,
                "VC_APU_SW_VAL"                     => game_b737_apu,
                "VC_Runway_Turnoff_Light_L_SW_VAL"  => game_b737_runway_l,
                "VC_Runway_Turnoff_Light_R_SW_VAL"  => game_b737_runway_r,
                "VC_Taxi_Light_SW_VAL"              => game_b737_taxi,
                "VC_Logo_Light_SW_VAL"              => game_b737_logo,
                "VC_Beacon_Light_SW_VAL"            => game_b737_beacon,
                "VC_Wing_Light_SW_VAL"              => game_b737_wing,
                "VC_Wheel_Well_Light_SW_VAL"        => game_b737_wheelwell,
                _                                   => -1
            };
        }

        private double GetB737PmdgRawVal(string pmdgVar)
        {
            // Same as GetB737RawVal but for PMDG switch variables. Unknown names also give -1.
            return pmdgVar switch
            {
                "SWITCH_113_73X" => game_b737_pmdg_landing_l,
                "SWITCH_114_73X" => game_b737_pmdg_landing_r,
                "SWITCH_115_73X" => game_b737_pmdg_runway_l,
                "SWITCH_116_73X" => game_b737_pmdg_runway_r,
                "SWITCH_117_73X" => game_b737_pmdg_taxi,
                "SWITCH_118_73X" => game_b737_pmdg_apu,
                "SWITCH_122_73X" => game_b737_pmdg_logo,
                "SWITCH_123_73X" => game_b737_pmdg_position,
                "SWITCH_124_73X" => game_b737_pmdg_beacon,
                "SWITCH_125_73X" => game_b737_pmdg_wing,
                "SWITCH_126_73X" => game_b737_pmdg_wheelwell,
                _                => -1
            };
        }

        private static string B737LevelName(B737LightSwitchDef def, int level, bool c919 = false)
        {
            // Two-way switches only name level 2 as ON, and any other level shows as OFF.
            if (!def.IsThreeWay) return level == 2 ? "ON" : "OFF";
            // In C919 mode, the level names depend on the switch kind. For the position light,
            // level 0 is STEADY and level 1 is OFF.
            if (c919)
                return def.C919Kind switch
                {
                    C919LightKind.Position => level switch { 0 => "STEADY", 1 => "OFF", 2 => "STROBE&STEADY", _ => "未知" },
                    C919LightKind.Apu      => level switch { 0 => "OFF", 1 => "ON", 2 => "START", _ => "未知" },
                    _                      => level switch { 0 => "OFF", 1 => "中间(忽略)", 2 => "ON", _ => "未知" },
                };
            // Level names for non-C919 three-way switches. Any value outside 0..2 shows as
            // unknown.
            return level switch { 0 => "低档", 1 => "中间", 2 => "高档", _ => "未知" };
        }

        // ====== 背光（raw → PWM 0..255）======

        private void UpdateB737Backlight()
        {
            double raw;
            int pwm;
            // PMDG brightness is scaled from 0..1. For example, raw 0.5 gives 127.5, which rounds
            // to 128. Negative raw means unread, and nothing is sent.
            if (aircraftMode == AircraftMode.PMDG737)
            {
                raw = game_b737_pmdg_brightness;
                if (raw < 0) return;
                pwm = Math.Max(0, Math.Min(255, (int)Math.Round(raw * 255)));
            }
            else
            {
                raw = game_b737_brightness;
                if (raw < 0) return;
                // The default brightness is scaled from 1..5. For example, raw 3 gives 2/4*255 =
                // 127.5, which rounds to 128. Raw 1 maps to 0, raw 5 maps to 255, and values
                // outside that range are clamped.
                pwm = Math.Max(0, Math.Min(255, (int)Math.Round((raw - 1) / 4 * 255)));
            }

            var light = B737LightDevice.Light;
            // Writes only when the PWM changes, so the 20 ms loop does not resend the same value.
            if (pwm == light.LastBacklightPwm) return;
            light.LastBacklightPwm = pwm;
            AddLog($"B737 背光: raw={raw:F2} → PWM={pwm}");
            // The device command is "P:" followed by the PWM and a newline.
            WriteTo(HwDeviceType.B737_LightOverhead, $"P:{pwm}\n");
        }

        // ====== B737 灯光页 UI ======

        private void RefreshB737LightPage()
        {
            if (B737LightDevice.Light.Switches.Count == 0)
                InitB737LightSwitches();

            // The UI changes are queued to the dispatcher because this method is called from the
            // background polling task.
            DispatcherQueue.TryEnqueue(() =>
            {
                bool simOk = isSimConnected;
                TxtB737SimStatus.Text = simOk ? "已连接" : "未连接";
                TxtB737SimStatus.Foreground = new SolidColorBrush(simOk ? Colors.LimeGreen : Windows.UI.Color.FromArgb(255, 255, 69, 0));

                bool hwOk = IsDeviceConnected(HwDeviceType.B737_LightOverhead);
                TxtB737HwStatus.Text = hwOk ? $"已连接 ({B737LightDevice.ComPort})" : "未连接";
                TxtB737HwStatus.Foreground = new SolidColorBrush(hwOk ? Colors.LimeGreen : Windows.UI.Color.FromArgb(255, 255, 69, 0));

                B737WorkingArea.Visibility      = hwOk ? Visibility.Visible : Visibility.Collapsed;
                B737DisconnectedScreen.Visibility = hwOk ? Visibility.Collapsed : Visibility.Visible;

                if (!hwOk) return;

                bool isPmdg = aircraftMode == AircraftMode.PMDG737;
                bool isC919 = aircraftMode == AircraftMode.C919;
                double raw = isC919 ? game_c919_brightness
                                    : (isPmdg ? game_b737_pmdg_brightness : game_b737_brightness);
                double brightPct;
                if (isC919)
                    brightPct = C919BacklightFraction(raw) * 100;
                else if (isPmdg)
                    brightPct = raw * 100;
                else
                    brightPct = (raw - 1) / 4 * 100;
                // The bar is shown only for a readable value. The default 737 mode also needs raw
                // ≥ 1, because anything below would give a negative percentage.
                if (raw >= 0 && (isPmdg || isC919 || raw >= 1))
                {
                    brightPct           = Math.Max(0, Math.Min(100, brightPct));
                    // The bar is 300 wide at 100%.
                    B737BacklightBar.Width = brightPct / 100 * 300;
                    // C919 的 raw 显示三位小数
                    TxtB737Brightness.Text  = isC919 ? $"{brightPct:F0}% (raw {raw:F3})" : $"{brightPct:F0}% (raw {raw:F2})";
                }
                else
                {
                    B737BacklightBar.Width = 0;
                    TxtB737Brightness.Text = "-";
                }

                // Every switch card is rebuilt on each refresh, so the panel always matches the
                // current switch list.
                B737SwitchPanel.Children.Clear();
                foreach (var sw in B737LightDevice.Light.Switches)
                {
                    var def = sw.Def;
                    int extLevel = sw.LastLevel;
                    // C919 reads its level through GetC919GameLevel, which can return -3 for AUTO.
                    // B737 uses the value cached by GetB737GameLevel.
                    int gameLevel = isC919 ? GetC919GameLevel(def) : sw.GameLevel;
                    string extName  = extLevel == -2 ? "未初始化" : B737LevelName(def, extLevel, isC919);
                    string gameName = gameLevel == -1 ? "未读到"
                                    : gameLevel == -3 ? "AUTO（外设无此档）"
                                    : B737LevelName(def, gameLevel, isC919);
                    // A match needs a settled device level (0..2) equal to the game level. The dot
                    // is grey when the game side is unreadable or AUTO, green on a match, and
                    // orange otherwise.
                    bool match    = extLevel >= 0 && extLevel == gameLevel;
                    bool gameDead = gameLevel == -1;
                    bool gameAuto = gameLevel == -3;

                    var card = new Border
                    {
                        Background      = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                        BorderBrush     = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                        BorderThickness = new Thickness(1),
                        CornerRadius    = new CornerRadius(6),
                        Padding         = new Thickness(16, 12, 16, 12),
                    };

                    var grid = new Grid();
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var nameCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    nameCol.Children.Add(new TextBlock { Text = def.Name, FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
                    nameCol.Children.Add(new TextBlock { Text = def.IsThreeWay ? "三档开关" : "两档开关", FontSize = 12, Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray) });
                    Grid.SetColumn(nameCol, 0);
                    grid.Children.Add(nameCol);

                    var stateCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 16, 0) };
                    stateCol.Children.Add(new TextBlock { Text = $"外设  {extName}", FontSize = 13, HorizontalAlignment = HorizontalAlignment.Right });
                    stateCol.Children.Add(new TextBlock
                    {
                        Text = $"游戏  {gameName}",
                        FontSize = 13,
                        Foreground = new SolidColorBrush(gameDead || gameAuto ? Colors.Gray : Colors.White),
                        HorizontalAlignment = HorizontalAlignment.Right
                    });
                    Grid.SetColumn(stateCol, 1);
                    grid.Children.Add(stateCol);

                    var dot = new Border
                    {
                        Width = 10, Height = 10, CornerRadius = new CornerRadius(5),
                        Background = new SolidColorBrush(gameDead || gameAuto ? Colors.Gray : (match ? Colors.LimeGreen : Colors.Orange)),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 0)
                    };
                    Grid.SetColumn(dot, 2);
                    grid.Children.Add(dot);

                    card.Child = grid;
                    B737SwitchPanel.Children.Add(card);
                }
            });
        }

        // ====== 定时刷新 ======

        private void StartB737PagePolling()
        {
            // Cancels any previous page loop before starting a new one. The first refresh runs at
            // once rather than after the first delay.
            b737PagePollCts?.Cancel();
            b737PagePollCts = new CancellationTokenSource();
            var token = b737PagePollCts.Token;
            RefreshB737LightPage();
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    // ContinueWith absorbs the cancellation exception, so the loop ends through
                    // the token check instead of by throwing.
                    await Task.Delay(100, token).ContinueWith(_ => { });
                    if (!token.IsCancellationRequested) RefreshB737LightPage();
                }
            });
        }

        private void StopB737PagePolling()
        {
            b737PagePollCts?.Cancel();
            b737PagePollCts = null;
        }

        /// <summary>
        /// The button is disabled during the scan and re-enabled in finally, even if AutoConnect
        /// throws.
        /// </summary>
        private async void BtnB737Reconnect_Click(object sender, RoutedEventArgs e)
        {
            if (BtnB737Reconnect != null) BtnB737Reconnect.IsEnabled = false;
            try
            {
                AddLog("B737 顶板：重新扫描外设...");
                await Task.Run(() => AutoConnect());
                RefreshB737LightPage();
            }
            finally
            {
                if (BtnB737Reconnect != null) BtnB737Reconnect.IsEnabled = true;
            }
        }

        // ====== C919 扩展区 ======

        private bool IsC919Mode => aircraftMode == AircraftMode.C919;

        // 启动方式旋钮档位直接对应变量值 0/1/2
        private static int C919EngValueFromKnob(int knobLevel) => knobLevel; // 0/1/2 直通

        /// <summary>
        /// A value outside the names table shows as unknown.
        /// </summary>
        private static string C919EngName(int value) =>
            value >= 0 && value < C919EngNames.Length ? C919EngNames[value] : "未知";

        private static string C919EngVar(bool right) => right ? "C919X_ENG_R_START_SW" : "C919X_ENG_L_START_SW";
        private static string C919FuelVar(bool right) => right ? "C919X_FUEL_R_FUEL_CONTROL_SW" : "C919X_FUEL_L_FUEL_CONTROL_SW";

        // 燃油控制开关：变量值 1=ON / 0=OFF
        private void SendC919Fuel(bool right, bool on)
        {
            if (!IsC919Mode) return;
            string side = right ? "右" : "左";
            AddLog($"C919 燃油控制: {side} → {(on ? "ON" : "OFF")}");
            // The fuel switch is written with force set to true, unlike the engine-start writes
            // below.
            WriteC919Var(C919FuelVar(right), on ? 1 : 0, force: true);
        }

        /// <summary>
        /// Uses the same debounce as B737LevelSettled, but keeps its state in tcaEng* fields. An
        /// unreadable knob resets the pending level to -1, so debouncing starts again on the next
        /// valid reading.
        /// </summary>
        private void UpdateC919EngStarter(FlightDeviceKind kind, bool[] buttons)
        {
            if (!IsC919Mode) return;
            int knob = ReadEngKnobLevel(kind, buttons);
            if (knob < 0) // 读不到有效档位：重置防抖
            {
                tcaEngPendingLevel = -1;
                tcaEngPendingSince = DateTime.Now;
                return;
            }
            if (knob != tcaEngPendingLevel)
            {
                tcaEngPendingLevel = knob;
                tcaEngPendingSince = DateTime.Now;
                return;
            }
            if (tcaEngPendingSince == DateTime.MinValue)
            {
                tcaEngPendingSince = DateTime.Now;
                return;
            }
            if ((DateTime.Now - tcaEngPendingSince).TotalMilliseconds < TcaEngSettleMs) return;

            // A settled knob level that differs from the last one clears tcaEngIgnoreUntilMove.
            // This is the only place in this method that clears it.
            bool knobChanged = knob != tcaEngKnobLevel;
            if (knobChanged)
            {
                tcaEngKnobLevel = knob;
                tcaEngIgnoreUntilMove = false;
                AddLog($"C919 启动方式: 外设旋钮 → {C919EngName(C919EngValueFromKnob(knob))}");
            }

            // Unlike the B737 panel, priming here only records the knob position. The game is not
            // written until the knob moves or drift is seen.
            if (!tcaEngStarterPrimed)
            {
                // 基准建立：只记录外设档位，不下发
                tcaEngStarterPrimed = true;
                AddLog($"C919 启动方式: 基准 → {C919EngName(C919EngValueFromKnob(knob))}");
                return;
            }
            // While the ignore flag is set, the knob writes nothing until it moves to a new
            // settled position.
            if (tcaEngIgnoreUntilMove) return;

            // tcaEngStarterRightSide picks which engine's variable receives the knob value.
            bool right = tcaEngStarterRightSide;
            int value = C919EngValueFromKnob(knob);
            string varName = C919EngVar(right);

            // 用户刚拨旋钮 → 直接下发目标档
            if (knobChanged)
            {
                AddLog($"C919 启动方式: {(right ? "右发" : "左发")} → {C919EngName(value)}");
                WriteC919Var(varName, value, force: false);
                return;
            }

            // 外设没动 → 漂移修正：档位 0 不处理；游戏档读不到时不写
            if (value == 0) return;
            double gameRaw = right ? game_c919_eng_r : game_c919_eng_l;
            if (gameRaw < 0) return;
            // The game value is rounded before comparing, so 1.9 counts as 2 and needs no write.
            if ((int)Math.Round(gameRaw) == value) return;
            // Drift corrections are limited to one every 500 ms.
            if ((DateTime.Now - tcaEngLastReconcileAt).TotalMilliseconds < 500) return;
            tcaEngLastReconcileAt = DateTime.Now;
            AddLog($"C919 启动方式: {(right ? "右发" : "左发")} 漂移修正 → {C919EngName(value)}");
            WriteC919Var(varName, value, force: false);
        }
    }
}
