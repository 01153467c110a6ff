/*
 * Turns a throttle quadrant's engine-start knob and keys into stepped changes of the simulator's
 * engine start switches and autobrake selector, and draws the live device panels. Each input frame
 * feeds UpdateTcaEngStarter, which debounces the knob, watches for the FLT gesture and long
 * presses, and calls ReconcileEngStartTo. The reconcile methods step the game's switch one notch
 * at a time on a background task until the game reports the target, and each new call cancels the
 * last. The render methods read the same shared fields to show knob state, game state and hints. A
 * small device map backs the serial port properties at the end.
 */
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.IO.Ports;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.UI.Notifications;
using WinRT.Interop;
using WPF = System.Windows;

namespace BridaNo;

public sealed partial class MainWindow : Window
{
    private void ReconcileEngStartTo(int targetIndex)
    {
        // Stamped before any early return, so UpdateTcaEngStarter waits 500 ms before it
        // re-reconciles on a mismatch alone, even when no steps were sent.
        tcaEngLastReconcileAt = DateTime.Now;
        // Cancels any stepping task still running so two loops never push the same switch at once.
        try { tcaEngStepCts?.Cancel(); } catch { }
        try { tcaEngStepCts?.Dispose(); } catch { }
        tcaEngStepCts = null;
        bool right = tcaEngStarterRightSide;
        string which = right ? "右发" : "左发";
        int current = GameEngStartIndex(right);
        // A negative index means the game value is not known yet, so there is nothing to step
        // from.
        if (current < 0)
        {
            AddLog($"启动方式: 目标 {which} {EngStartName(targetIndex)}，不作动");
            return;
        }
        if (targetIndex == current)
        {
            AddLog($"启动方式: {which} ： {EngStartName(targetIndex)}，不作动");
            // On the iFly 737 MAX, target 0 at the matching position still sends a ground-start
            // pulse.
            if (aircraftMode == AircraftMode.IFly737Max && targetIndex == 0)
                PulseIflyGroundStartAsync(right);
            return;
        }
        AddLog($"启动方式: {which} {EngStartName(current)} → {EngStartName(targetIndex)}，开始补步");
        var cts = new CancellationTokenSource();
        tcaEngStepCts = cts;
        var sw = Stopwatch.StartNew();
        _ = Task.Run(async () =>
        {
            int now = current;
            // At most 8 steps. Each step waits for the game to report a new index before the next
            // is sent, so presses do not run ahead of the sim. Example: current 1 and target 3
            // give two plus steps.
            for (int step = 0; now != targetIndex && step < 8; step++)
            {
                if (cts.Token.IsCancellationRequested)
                    return;
                bool goPlus = targetIndex > now;
                SendEngStartStep(right, goPlus);
                int after = await WaitEngStartMoveAsync(right, now, cts.Token);
                if (cts.Token.IsCancellationRequested)
                    return;
                // The game did not move within the step timeout, for example because it is at an
                // end stop, so the loop gives up instead of pressing again.
                if (after == now)
                {
                    AddLog($"启动方式: {step + 1} ： {which} ： {EngStartName(now)}，停止");
                    return;
                }
                now = after;
            }
            // A short pause lets the final game value arrive before the result is logged.
            try { await Task.Delay(300, cts.Token); }
            catch (TaskCanceledException) { return; }
            int final = GameEngStartIndex(right);
            string stat = final == targetIndex ? "已到位" : $"未到位： {EngStartName(final)})";
            AddLog($"启动方式: 完成 {sw.ElapsedMilliseconds}ms，{which} {stat}");
        });
    }

    private void UpdateTcaEngStarter(FlightDeviceKind kind, bool[] buttons)
    {
        if (!Is737Mode)
            return;
        CheckEngLongPress();
        int level = ReadEngKnobLevel(kind, buttons);
        // Leaving level 2 clears the FLT latch, so FLT lasts only while the knob stays at level 2.
        if (level != 2)
        {
            tcaEngFltLatched = false;
        }
        // A detected FLT gesture sets level 2 and acts at once, with target 3, without waiting for
        // the settle time.
        if (!tcaEngFltLatched && DetectEngFltGesture(kind, buttons))
        {
            tcaEngFltLatched = true;
            tcaEngStarterPrimed = true;
            tcaEngIgnoreUntilMove = false;
            tcaEngKnobLevel = 2;
            ReconcileEngStartTo(3);
            return;
        }
        // A negative level means the knob is between detents. It restarts the debounce, so the
        // next real level needs a full settle period.
        if (level < 0)
        {
            tcaEngPendingLevel = -1;
            tcaEngPendingSince = DateTime.Now;
            return;
        }
        if (level != tcaEngPendingLevel)
        {
            tcaEngPendingLevel = level;
            tcaEngPendingSince = DateTime.Now;
            return;
        }
        if (tcaEngPendingSince == DateTime.MinValue)
        {
            tcaEngPendingSince = DateTime.Now;
            return;
        }
        if ((DateTime.Now - tcaEngPendingSince).TotalMilliseconds < TcaEngSettleMs)
            return;
        bool levelChanged = level != tcaEngKnobLevel;
        if (levelChanged)
        {
            tcaEngKnobLevel = level;
            tcaEngIgnoreUntilMove = false;
            AddLog($"启动方式: 外设旋钮 ： {EngStartName(level)}");
        }
        // The first settled reading after start only records the knob position. The game is not
        // changed until the knob moves or later drifts away from it.
        if (!tcaEngStarterPrimed)
        {
            tcaEngStarterPrimed = true;
            AddLog($"启动方式: 基准 ： {EngStartName(level)}");
            return;
        }
        // Set when the side is switched. It is cleared once the knob settles on a new level, so
        // the newly chosen engine is not forced to the old knob position.
        if (tcaEngIgnoreUntilMove)
            return;
        bool right = tcaEngStarterRightSide;
        int want = tcaEngFltLatched ? 3 : level;
        int liveNow = GameEngStartIndex(right);
        // Also corrects the game when it drifts from the knob, but only after 500 ms have passed
        // since the last reconcile, so a move still in progress is not fought.
        bool diverged = liveNow >= 0 && liveNow != want;
        bool inSettle = (DateTime.Now - tcaEngLastReconcileAt).TotalMilliseconds < 500;
        if (levelChanged || (diverged && !inSettle))
            ReconcileEngStartTo(want);
    }

    private void CheckEngLongPress()
    {
        var now = DateTime.Now;
        if (tcaEng5DownAt != DateTime.MinValue && !tcaEng5LongFired && (now - tcaEng5DownAt).TotalMilliseconds >= TcaEngLongPressMs)
        {
            tcaEng5LongFired = true;
            AddLog(aircraftMode == AircraftMode.PMDG737 ? "启动方式: 5 号键长按 ： 点火选择 IGN L(左)" : "启动方式: 5 号键长按 ： 左发起动机接通");
            SendStarterEngage(false);
        }
        if (tcaEng6DownAt != DateTime.MinValue && !tcaEng6LongFired && (now - tcaEng6DownAt).TotalMilliseconds >= TcaEngLongPressMs)
        {
            tcaEng6LongFired = true;
            AddLog(aircraftMode == AircraftMode.PMDG737 ? "启动方式: 6 号键长按 ： 点火选择 IGN R(右)" : "启动方式: 6 号键长按 ： 右发起动机接通");
            SendStarterEngage(true);
        }
    }

    private static int ReadEngKnobLevel(FlightDeviceKind kind, bool[] buttons)
    {
        if (kind == FlightDeviceKind.WinCtrlThrottle)
        {
            bool g = TcaButtonActive(7, buttons), o = TcaButtonActive(8, buttons), c = TcaButtonActive(9, buttons);
            int n = (g ? 1 : 0) + (o ? 1 : 0) + (c ? 1 : 0);
            if (n != 1) return -1;
            return g ? TcaEngKnobGrd : (o ? TcaEngKnobOff : TcaEngKnobCont);
        }
        bool grd = TcaButtonActive(7, buttons), cont = TcaButtonActive(8, buttons);
        if (grd && cont) return -1;
        return grd ? TcaEngKnobGrd : (cont ? TcaEngKnobCont : TcaEngKnobOff);
    }

    private static int EngContKeyNumber(FlightDeviceKind kind) => kind == FlightDeviceKind.WinCtrlThrottle ? 9 : 8;

    private bool DetectEngFltGesture(FlightDeviceKind kind, bool[] buttons)
    {
        int idx = TcaBtnIndex(EngContKeyNumber(kind));
        bool contNow = idx >= 0 && idx < buttons.Length && buttons[idx];
        if (contNow != tcaEng8Raw)
        {
            tcaEng8Raw = contNow;
            tcaEng8RawSince = DateTime.Now;
            return false;
        }
        if (tcaEng8RawSince == DateTime.MinValue)
        {
            tcaEng8RawSince = DateTime.Now;
            return false;
        }
        if ((DateTime.Now - tcaEng8RawSince).TotalMilliseconds < 40)
            return false;
        if (contNow == tcaEng8Stable)
            return false;
        tcaEng8Stable = contNow;
        // On release, the time is recorded only if the knob was settled at CONT. Only that release
        // can start the gesture.
        if (!contNow)
        {
            if (tcaEngKnobLevel == TcaEngKnobCont) tcaEng8LeftAt = DateTime.Now;
            return false;
        }
        if (tcaEng8LeftAt == DateTime.MinValue) return false;
        // If the knob settled on another level while it was away, the turn was a real move and not
        // the gesture.
        if (tcaEngKnobLevel != TcaEngKnobCont)
        {
            tcaEng8LeftAt = DateTime.MinValue;
            return false;
        }
        double awayMs = (DateTime.Now - tcaEng8LeftAt).TotalMilliseconds;
        tcaEng8LeftAt = DateTime.MinValue;
        // The time away must be at least 40 ms and no more than TcaEngFltMaxAwayMs. For example,
        // 300 ms away counts if that limit is larger.
        if (awayMs < 40) return false;
        if (awayMs > TcaEngFltMaxAwayMs) return false;
        AddLog($"启动方式: CONT  {awayMs:F0}ms : FLT");
        return true;
    }

    private void SwitchEngStarterSide(bool right)
    {
        if (tcaEngStarterRightSide == right)
            return;
        tcaEngStarterRightSide = right;
        tcaEngIgnoreUntilMove = true;
        AddLog($"启动方式: {(right ? "右发(2)" : "左发(1)")}");
    }

    private async Task<int> WaitAutobrakeMoveAsync(int from, CancellationToken token)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < TcaStepTimeoutMs)
        {
            int now = GameAutobrakeIndex();
            if (now >= 0 && now != from)
                return now;
            try { await Task.Delay(10, token); }
            catch (TaskCanceledException) { return from; }
        }
        return from;
    }

    private void ReconcileAutobrakeTo(int targetIndex)
    {
        // Records the time of this reconcile.
        tcaLastReconcileAt = DateTime.Now;
        // Cancels any autobrake stepping task still running so two loops never push the selector
        // at once.
        try { tcaAutobrakeStepCts?.Cancel(); } catch { }
        try { tcaAutobrakeStepCts?.Dispose(); } catch { }
        tcaAutobrakeStepCts = null;
        int current = GameAutobrakeIndex();
        if (current < 0)
        {
            AddLog("自动刹车:  " + IflyAutobrakeNames[targetIndex]);
            return;
        }
        if (targetIndex == current)
        {
            AddLog("自动刹车: " + IflyAutobrakeNames[targetIndex]);
            return;
        }
        AddLog("自动刹车:  " + IflyAutobrakeNames[current] + " : " + IflyAutobrakeNames[targetIndex]);
        var cts = new CancellationTokenSource();
        tcaAutobrakeStepCts = cts;
        var sw = Stopwatch.StartNew();
        _ = Task.Run(async () =>
        {
            int now = current;
            for (int step = 0; now != targetIndex && step < 8; step++)
            {
                if (cts.Token.IsCancellationRequested) return;
                bool goPlus = targetIndex > now;
                SendAutobrakeStep(goPlus);
                int after = await WaitAutobrakeMoveAsync(now, cts.Token);
                if (cts.Token.IsCancellationRequested) return;
                if (after == now)
                {
                    AddLog($"自动刹车:  {step + 1} : {GearName(now)}");
                    return;
                }
                now = after;
            }
            try { await Task.Delay(300, cts.Token); }
            catch (TaskCanceledException) { return; }
            int final = GameAutobrakeIndex();
            string stat = final == targetIndex ? "已到位" : $"未到位(实际 {GearName(final)})";
            AddLog($"自动刹车: 补步完成 {sw.ElapsedMilliseconds}ms，{stat}");
        });
    }

    private void RenderTcaAutobrake(bool[] buttons)
    {
        if (TcaAutobrakePanel == null) return;
        if (aircraftMode != AircraftMode.IFly737Max && aircraftMode != AircraftMode.PMDG737)
        {
            TcaAutobrakePanel.Visibility = Visibility.Collapsed;
            if (TcaIflyMapSection != null) TcaIflyMapSection.Visibility = Visibility.Collapsed;
            return;
        }
        TcaAutobrakePanel.Visibility = Visibility.Visible;
        if (TcaIflyMapSection != null) TcaIflyMapSection.Visibility = Visibility.Visible;
        int shown = lastTcaKnobIndex;
        // A pending RTO position uses its own dwell time, TcaRtoSettleMs. "Shifting" shows only
        // while a different pending index is still inside that dwell.
        int dwellMs = tcaPendingIndex == 0 ? TcaRtoSettleMs : TcaSettleMs;
        bool settling = tcaPendingIndex != lastTcaKnobIndex && tcaPendingIndex != -1
            && (DateTime.Now - tcaPendingSince).TotalMilliseconds < dwellMs;
        // With the spoiler mod on and MAX latched, the knob shows index 5 whatever the raw key
        // position is.
        bool specialMaxActive = tcaSpoilerModEnabled && tcaModMaxLatched;
        var active = new List<string>();
        // Collects the active keys 22 to 26 so the hint line can show which detent keys are
        // pressed.
        for (int k = 22; k <= 26; k++)
        {
            int idx = TcaBtnIndex(k);
            if (idx >= 0 && idx < buttons.Length && buttons[idx])
                active.Add(k.ToString());
        }
        bool anyKey = active.Count > 0;
        if (!tcaKnobPrimed || shown == TcaKnobUnprimed)
        {
            TxtTcaKnobGear.Text = "—";
            TxtTcaKnobKeys.Text = "(等待首次读取)";
        }
        else if (shown == -1)
        {
            TxtTcaKnobGear.Text = "未知";
            TxtTcaKnobKeys.Text = "(停在 25 号键位置)";
        }
        else
        {
            int knobShown = specialMaxActive ? 5 : shown;
            TxtTcaKnobGear.Text = IflyAutobrakeNames[knobShown];
            TxtTcaKnobKeys.Text = settling ? "(换挡中…)" : (anyKey ? "(激活: " + string.Join(" ", active) + ")" : "(无按键激活)");
        }
        int gameIdx = GameAutobrakeIndex();
        string varName = GameAutobrakeVarName();
        if (gameIdx < 0)
        {
            TxtTcaGameGear.Text = "无数据";
            // A negative raw value means SimConnect has sent nothing yet. Any other raw value that
            // does not map to an index is shown as unexpected.
            TxtTcaGameRaw.Text = GameAutobrakeRaw() < 0
                ? "(还没收到 SimConnect 数据)"
                : $"({varName} = {GameAutobrakeRaw()}，不是预期值)";
        }
        else
        {
            TxtTcaGameGear.Text = IflyAutobrakeNames[gameIdx];
            TxtTcaGameRaw.Text = $"({varName} = {GameAutobrakeRaw()})";
        }
        TxtTcaAbHint.Text = (tcaAutobrakeMapEnabled ? "" : "[映射已关闭] ")
            + (tcaSpoilerModEnabled
                ? "扰流板改装已启用，拧走再拧回（1 秒内）进入 MAX"
                : "标准映射：无键=RTO，22=OFF，23=1，24=2，25=3，26=MAX");
    }

    private void RenderTcaEngStarter(EngPanelUi ui, FlightDeviceKind kind, bool[] buttons)
    {
        if (ui?.Panel == null)
            return;
        if (!Is737Mode)
        {
            ui.Hide();
            return;
        }
        ui.Show();
        // Counts as settling only while a valid pending level differs from the accepted one and is
        // still inside the settle time.
        bool settling = tcaEngPendingLevel >= 0 && tcaEngPendingLevel != tcaEngKnobLevel
            && (DateTime.Now - tcaEngPendingSince).TotalMilliseconds < TcaEngSettleMs;
        string gear = (!tcaEngStarterPrimed || tcaEngKnobLevel < 0) ? "—"
            : (tcaEngFltLatched ? "FLT" : EngStartName(tcaEngKnobLevel));
        string keys;
        if (kind == FlightDeviceKind.WinCtrlThrottle)
        {
            var on = new List<string>();
            for (int n = 7; n <= 9; n++)
                if (TcaButtonActive(n, buttons)) on.Add(n.ToString());
            // More than one active key means the knob is between detents on the three-key WinCtrl
            // device.
            keys = on.Count > 1 ? "(换挡中…)" : (on.Count == 1 ? "(激活: " + on[0] + ")" : (settling ? "(换挡中…)" : "(无按键激活)"));
        }
        else
        {
            bool g7 = TcaButtonActive(7, buttons), g8 = TcaButtonActive(8, buttons);
            keys = g7 && g8 ? "(换挡中…)" : (g7 ? "(激活: 7)" : (g8 ? "(激活: 8)" : (settling ? "(换挡中…)" : "(无按键激活 → OFF)")));
        }
        ui.Gear.Text = gear;
        ui.Keys.Text = keys;
        ui.Side.Text = tcaEngStarterRightSide ? "右发 (2)" : "左发 (1)";
        int e1 = GameEngStartIndex(false);
        int e2 = GameEngStartIndex(true);
        ui.Eng1.Text = e1 < 0 ? "左发 无数据" : "左发 " + IflyEngStartNames[e1];
        ui.Eng2.Text = e2 < 0 ? "右发 无数据" : "右发 " + IflyEngStartNames[e2];
        string knobTip = kind == FlightDeviceKind.WinCtrlThrottle
            ? "外设三挡旋钮：7=GRD，8=OFF，9=CONT；在 CONT 拧走再拧回=FLT手柄：1=左发 ON，2=左发 OFF，3=右发 ON，4=右发 OFF"
            : "外设三挡旋钮：7=GRD，8=CONT，都不激活=OFF；在 CONT 拧走再拧回=FLT按键 3/4 = 左右发启动手柄（按住 IDLE，松开 CUTOFF）";
        ui.Hint.Text = knobTip + " 按键 5 短按切左发、6 短按切右发；长按 5/6 " + (aircraftMode == AircraftMode.PMDG737 ? "点火选择 IGN L / R" : "接通左/右发起动机");
        if (ui.PmdgExtra != null)
        {
            bool pmdg = aircraftMode == AircraftMode.PMDG737;
            ui.PmdgExtra.Visibility = pmdg ? Visibility.Visible : Visibility.Collapsed;
            if (pmdg)
            {
                // PMDG only: shows the raw ignition selector value and both start levers. A
                // negative value means no data yet.
                ui.PmdgIgn.Text = game_pmdg_ign_sel_val < 0 ? "无数据" : $"SWITCH_120_73X = {game_pmdg_ign_sel_val}";
                int leftIdx = PmdgLeverIndexOf(false), rightIdx = PmdgLeverIndexOf(true);
                ui.PmdgLever1.Text = leftIdx < 0 ? "左发 无数据" : "左发 " + PmdgLeverName(leftIdx);
                ui.PmdgLever2.Text = rightIdx < 0 ? "右发 无数据" : "右发 " + PmdgLeverName(rightIdx);
            }
        }
    }

        private void RenderTcaFrame(FlightDeviceKind kind, DeviceLiveUi ui, bool[] buttons)
    {
        bool isWinCtrl = kind == FlightDeviceKind.WinCtrlThrottle;
        if (!isWinCtrl)
            RenderTcaAutobrake(buttons);
        if (IsC919Mode)
            RenderC919EngStarter(isWinCtrl ? winCtrlEngUi : tcaEngUi, kind, buttons);
        else
            RenderTcaEngStarter(isWinCtrl ? winCtrlEngUi : tcaEngUi, kind, buttons);
        var mapSection = isWinCtrl ? WinCtrlMapSection : TcaIflyMapSection;
        if (mapSection != null)
            mapSection.Visibility = (Is737Mode || IsC919Mode) ? Visibility.Visible : Visibility.Collapsed;
        // Each axis is clamped to 0 to 1, and NaN becomes 0. Bar width is set only once the parent
        // grid has a width. Example: 0.456 gives "46%".
        for (int i = 0; i < ui.AxisRows.Count && i < ui.Axes.Length; i++)
        {
            double value = ui.Axes[i];
            if (double.IsNaN(value) || value < 0) value = 0;
            if (value > 1) value = 1;
            var (bar, label) = ui.AxisRows[i];
            if (bar.Parent is Grid parentGrid && parentGrid.ActualWidth > 0)
                bar.Width = parentGrid.ActualWidth * value;
            label.Text = $"{Math.Round(value * 100)}%";
        }
        // Rebuilds each button's brushes every frame from its pressed state.
        for (int i = 0; i < ui.ButtonBoxes.Count && i < ui.Buttons.Length; i++)
        {
            var border = ui.ButtonBoxes[i];
            var state = ui.Buttons[i];
            var tb = border.Child as TextBlock;
            if (state)
            {
                border.Background = new SolidColorBrush(TcaActiveBg);
                if (tb != null)
                    tb.Foreground = new SolidColorBrush(Colors.Black);
            }
            else
            {
                border.Background = new SolidColorBrush(TcaIdleBg);
                if (tb != null)
                    tb.Foreground = new SolidColorBrush(Colors.Gray);
            }
        }
    }

    // ---- About / version ----

    private string CurrentVersion
    {
        get
        {
            // Builds a three-part version string; the revision number is not shown.
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    #region Tray Support

    public System.Windows.Input.ICommand ShowWindowCommand { get; }

    public System.Windows.Input.ICommand ExitAppCommand { get; }

    private HwDevice GetDevice(HwDeviceType type)
    {
        if (!hwDevices.TryGetValue(type, out var d))
        {
            d = new HwDevice { Type = type };
            hwDevices[type] = d;
        }
        return d;
    }

    private HwDevice A320Device => GetDevice(HwDeviceType.A320_402VU);

    public HwDevice B737LightDevice => GetDevice(HwDeviceType.B737_LightOverhead);

    public bool IsDeviceConnected(HwDeviceType type) {
        // Counts as connected only if the record exists, its flag is set, and its port is open. It
        // never creates a record.
        return hwDevices.TryGetValue(type, out var d) && d.IsConnected && d.Port != null && d.Port.IsOpen;
    }

    /// <summary>
    /// Proxy to the A320 device's port, so reading it creates that record if needed.
    /// </summary>
    private SerialPort arduinoPort
    {
        get => A320Device.Port;
        set => A320Device.Port = value;
    }

    private Dictionary<string, bool> hwStateCache => A320Device.StateCache;

    private void WriteTo(HwDeviceType type, string cmd)
    {
        if (!hwDevices.TryGetValue(type, out var d))
            return;
        var port = d.Port;
        if (port == null || !port.IsOpen)
            return;
        try
        {
            lock (d.WriteLock)
            {
                port.Write(cmd);
            }
        }
        catch { }
    }

    private string activeDeviceName
    {
        get => A320Device.DeviceName;
        set => A320Device.DeviceName = value;
    }

    private string currentFirmwareVersion
    {
        get => A320Device.FirmwareVersion;
        set => A320Device.FirmwareVersion = value;
    }

    private string activeComPort
    {
        get => A320Device.ComPort;
        set => A320Device.ComPort = value;
    }

    #endregion
}
