/*
 * Handles throttle-quadrant devices: it builds the live axis and button display, starts and stops
 * background polling tasks, and turns device buttons into simulator commands. Button handlers pick
 * a path by device kind and aircraft mode, then queue command strings on rpnQueue. The autobrake
 * knob is read as a bit mask of five keys, debounced, and compared with the value the game
 * reports, with a MAX gesture layered on top. PMDG start levers are moved by a retrying background
 * task that checks the game's lever value after each send. The many tca* fields hold state shared
 * across polls, and ResetTca737KnobState returns them to their unprimed state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace BridaNo;

/// <summary>
/// TCA Q-Eng throttle quadrant support: live axis/button display, autobrake
/// knob and engine start switch mapping.
/// </summary>
public sealed partial class MainWindow
{
    private void BuildTcaAxes(DeviceLiveUi ui, TcaQEngDevice dev)
    {
        // Rebuilds only when the row count differs from the device's axis count, so repeated calls
        // keep the same bar and text pairs for live updates. For example, a 6-axis device with 6
        // rows returns at once.
        if (ui.AxisRows.Count == dev.AxisCount) return;

        // The panel and the list are cleared together so that AxisRows[i], panel child i and axis
        // i stay aligned.
        ui.AxesPanel.Children.Clear();
        ui.AxisRows.Clear();

        for (int ax = 0; ax < dev.AxisCount; ax++)
        {
            // Three columns: a fixed 90 for the name, a star-sized bar, and a fixed 55 for the
            // percentage.
            Grid row = new Grid { ColumnSpacing = 15 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55) });

            TextBlock nameText = new() { Text = TcaQEng.AxisName(ax), FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(nameText, 0);

            // The outer grid is the semi-transparent track. The inner border is left-aligned and
            // starts at width 0, so setting its Width fills the bar from the left edge.
            Grid barOuter = new()
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(51, 0x88, 0x88, 0x88)),
                CornerRadius = new CornerRadius(3),
                VerticalAlignment = VerticalAlignment.Center,
                Height = 6
            };
            Border barInner = new()
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 0x78, 0xD7)),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 0,
                CornerRadius = new CornerRadius(3)
            };
            barOuter.Children.Add(barInner);
            Grid.SetColumn(barOuter, 1);

            TextBlock valText = new() { Text = "0%", FontSize = 14, Foreground = new SolidColorBrush(Colors.Gray), VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
            Grid.SetColumn(valText, 2);

            row.Children.Add(nameText);
            row.Children.Add(barOuter);
            row.Children.Add(valText);
            ui.AxesPanel.Children.Add(row);

            // The tuple is stored in axis order, so code that updates the display can index it by
            // axis number.
            ui.AxisRows.Add((barInner, valText));
        }
    }

    private void BuildTcaButtons(DeviceLiveUi ui, TcaQEngDevice dev)
    {
        // Uses the same count check as the axes, so an unchanged button count keeps the existing
        // boxes.
        if (ui.ButtonBoxes.Count == dev.ButtonCount) return;

        ui.ButtonsPanel.Children.Clear();
        ui.ButtonBoxes.Clear();

        for (int btn = 0; btn < dev.ButtonCount; btn++)
        {
            Border box = new()
            {
                Width = 68,
                Height = 36,
                Background = new SolidColorBrush(TcaIdleBg),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(4),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 40, 40, 40)),
                BorderThickness = new Thickness(1),
            };
            // The label is the 1-based display number, so box 0 shows "1", matching the numbering
            // that TcaBtnIndex converts.
            TextBlock txt = new()
            {
                Text = (btn + 1).ToString(),
                Foreground = new SolidColorBrush(Colors.Gray),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            box.Child = txt;
            ui.ButtonsPanel.Children.Add(box);
            // ButtonBoxes index equals the zero-based raw button index.
            ui.ButtonBoxes.Add(box);
        }
    }

    private void StartTcaInputLoop()
    {
        // Stopping first leaves at most one input loop. The token is copied to a local so the task
        // keeps its own token after the field is replaced.
        StopTcaInputLoop();
        tcaInputCts = new CancellationTokenSource();
        CancellationToken token = tcaInputCts.Token;
        // If the token is already cancelled when Task.Run schedules the work, the delegate does
        // not run.
        _ = Task.Run(() => PollTcaAsync(token), token);
    }

    /// <summary>Shared axis owner: Win ctrl takes precedence when its mapping is on.</summary>
    private string PickKnobOwner(List<TcaQEngDevice> devices)
    {
        // A WinCtrl throttle wins only while winCtrlMappingEnabled is set. Otherwise the first
        // TcaQEng device counts, and only while tcaMappingEnabled is set.
        TcaQEngDevice? winCtrl = devices.FirstOrDefault(d => d.Kind == FlightDeviceKind.WinCtrlThrottle && winCtrlMappingEnabled);
        if (winCtrl != null)
        {
            return winCtrl.Slot;
        }

        TcaQEngDevice? tca = devices.FirstOrDefault(d => d.Kind == FlightDeviceKind.TcaQEng && tcaMappingEnabled);
        // Returns an empty string when no device qualifies.
        return tca?.Slot ?? "";
    }

    private void StopTcaInputLoop()
    {
        // Exceptions are swallowed and the field is nulled, so stopping can be called repeatedly,
        // even when nothing was ever started.
        try { tcaInputCts?.Cancel(); } catch { }
        try { tcaInputCts?.Dispose(); } catch { }
        tcaInputCts = null;
    }

    private void StartTcaPolling()
    {
        StopTcaPolling();
        // When no slot is selected or the slot is not in tcaDevices, polling stays stopped.
        if (string.IsNullOrEmpty(selectedTcaSlot)) return;
        if (!tcaDevices.TryGetValue(selectedTcaSlot, out TcaQEngDevice? device)) return;

        // The slot is copied so that later changes to selectedTcaSlot do not affect the running
        // task.
        string slot = selectedTcaSlot;
        tcaPollCts = new CancellationTokenSource();
        CancellationToken token = tcaPollCts.Token;
        _ = Task.Run(() => PollDeviceLiveAsync(slot, device, token), token);
    }

    private void StopTcaPolling()
    {
        try { tcaPollCts?.Cancel(); } catch { }
        try { tcaPollCts?.Dispose(); } catch { }
        tcaPollCts = null;
    }

    /// <summary>
    /// Display numbers are 1-based and arrays are 0-based: display 1 becomes index 0, and display 0
    /// becomes -1, which callers reject.
    /// </summary>
    private static int TcaBtnIndex(int displayNumber) => displayNumber - 1;

    /// <summary>A 1-based key is down when its index lies inside the array and is set.</summary>
    private static bool TcaButtonActive(int displayNumber, bool[] buttons)
    {
        int i = TcaBtnIndex(displayNumber);
        // The bounds check makes out-of-range keys read as released instead of throwing.
        return i >= 0 && i < buttons.Length && buttons[i];
    }

    /// <summary>Exact-step lookup: raw value rounded to tens must equal a defined start position.</summary>
    private static int IflyEngStartIndexOf(int value)
    {
        if (value < 0) return -1;
        // Rounds to the nearest ten with Math.Round's default to-even rule. For example, 27 gives
        // 2.7, then 3, then 30, and is accepted. 25 gives 2.5, then 2, then 20. 35 gives 3.5, then
        // 4, then 40, which fails the upper bound.
        int steps = (int)Math.Round(value / 10.0) * 10;
        if (steps < 0 || steps > 30) return -1;
        if (Math.Abs(value - steps) > 5) return -1;
        // Returns the position of the rounded step in IflyEngStartSteps, or -1 if that step is not
        // listed.
        for (int i = 0; i < IflyEngStartSteps.Length; i++)
        {
            if (IflyEngStartSteps[i] == steps) return i;
        }
        return -1;
    }

    private static string EngStartName(int index)
    {
        // Any out-of-range index, including -1, gets the placeholder name.
        if (index < 0 || index >= IflyEngStartNames.Length) return "未知";
        return IflyEngStartNames[index];
    }

    private bool Is737Mode => aircraftMode == AircraftMode.IFly737Max || aircraftMode == AircraftMode.PMDG737;

    /// <summary>True for every mode that wants the light panel.</summary>
    private bool IsLightPanelMode => Is737Mode || aircraftMode == AircraftMode.C919;

    /// <summary>Raw autobrake value from the active aircraft's packet.</summary>
    private int GameAutobrakeRaw()
    {
        // Every mode other than PMDG737 reads the ifly field, including modes that are not 737s.
        return aircraftMode == AircraftMode.PMDG737 ? game_pmdg_autobrake_val : game_ifly_autobrake_val;
    }

    /// <summary>Autobrake index using the active aircraft packet.</summary>
    private int GameAutobrakeIndex() => IflyAutobrakeIndexOf(GameAutobrakeRaw());

    /// <summary>Raw engine start switch value from the active aircraft's packet.</summary>
    private int GameEngStartRaw(bool right)
    {
        if (aircraftMode == AircraftMode.PMDG737)
        {
            return right ? game_pmdg_eng2_start_val : game_pmdg_eng1_start_val;
        }
        return right ? game_ifly_eng2_start_val : game_ifly_eng1_start_val;
    }

    /// <summary>Engine starter index for the active packet.</summary>
    private int GameEngStartIndex(bool right) => IflyEngStartIndexOf(GameEngStartRaw(right));

    /// <summary>Variable name of the autobrake switch for the active aircraft.</summary>
    private string GameAutobrakeVarName()
        => aircraftMode == AircraftMode.PMDG737 ? "SWITCH_460_73X" : "VC_AUTOBRAKE_SW_VAL";

    private string GameEngStartVarName(bool right)
    {
        // PMDG uses 119 for the left switch and 121 for the right, the same numbers
        // SendEngStartStep builds into its event strings.
        if (aircraftMode == AircraftMode.PMDG737)
        {
            return right ? "SWITCH_121_73X" : "SWITCH_119_73X";
        }
        return right ? "VC_ENGINE_2_START_SW_VAL" : "VC_ENGINE_1_START_SW_VAL";
    }

    private void SendAutobrakeStep(bool up)
    {
        // Needs the same master switch as the axes, otherwise events are
        // injected even when mapping is off.
        if (!tcaMappingEnabled) return;
        // PMDG steps are sent as fixed event strings that differ only in the last two digits: 07
        // for up and 08 for down.
        if (aircraftMode == AircraftMode.PMDG737)
        {
            rpnQueue.Enqueue(up
                ? "46007 (>K:ROTOR_BRAKE)"
                : "46008 (>K:ROTOR_BRAKE)");
            return;
        }

        // Other aircraft write the trigger L-var: 10 steps up, 9 steps down.
        rpnQueue.Enqueue(up ? "10 (>L:VC_Gear_trigger_VAL)" : "9 (>L:VC_Gear_trigger_VAL)");
    }

    /// <summary>
    /// True when the device owning the knob has its mapping switched on.
    /// </summary>
    private bool IsKnobOwnerMappingEnabled()
        => tcaSnapshot.Any(d => d.Slot == tcaKnobOwnerSlot && IsDeviceMappingEnabled(d.Kind));

    /// <summary>
    /// Momentary ground-start pulse: step up, wait 120 ms, step back.
    /// </summary>
    private async Task PulseIflyGroundStartAsync(bool right)
    {
        // Each step passes through the mapping check in SendEngStartStep on its own. If mapping
        // turns off during the delay, the up step is sent without its matching down step.
        SendEngStartStep(right, up: true);
        try { await Task.Delay(120); } catch { return; }
        SendEngStartStep(right, up: false);
    }

    private void SendEngStartStep(bool right, bool up)
    {
        if (!IsKnobOwnerMappingEnabled()) return;
        if (aircraftMode == AircraftMode.PMDG737)
        {
            // Builds the event from slot and suffix. For example, right and up give "12107
            // (>K:ROTOR_BRAKE)", and left and down give "11908 (>K:ROTOR_BRAKE)".
            int slot = right ? 121 : 119; // SWITCH_119_73X left, SWITCH_121_73X right
            rpnQueue.Enqueue(up
                ? $"{slot}07 (>K:ROTOR_BRAKE)"
                : $"{slot}08 (>K:ROTOR_BRAKE)");
            return;
        }

        // Trigger values: left down 3, left up 4, right down 5, right up 6.
        int key = right ? (up ? 6 : 5) : (up ? 4 : 3);
        rpnQueue.Enqueue($"{key} (>L:VC_Engine_APU_trigger_VAL)");
    }

    private void SendStarterEngage(bool right)
    {
        if (aircraftMode == AircraftMode.PMDG737)
        {
            // Both sides use the same base number and differ only in the suffix, 07 for right and
            // 08 for left.
            rpnQueue.Enqueue(right
                ? "12007 (>K:ROTOR_BRAKE)"
                : "12008 (>K:ROTOR_BRAKE)");
            return;
        }

        // The trigger value is 2 for the right engine and 1 for the left.
        rpnQueue.Enqueue(right ? "2 (>L:VC_Engine_APU_trigger_VAL)" : "1 (>L:VC_Engine_APU_trigger_VAL)");
    }

    private void SendStartLever(bool right, bool pressed)
    {
        // Nothing is queued for PMDG. SetStartLever and HandleTcaIflyButton send PMDG levers
        // through ReconcilePmdgStartLever instead.
        if (aircraftMode == AircraftMode.PMDG737)
        {
            return;
        }

        // Values: left released 11, left pressed 12, right released 13, right pressed 14.
        int step = right ? (pressed ? 14 : 13) : (pressed ? 12 : 11);
        rpnQueue.Enqueue($"{step} (>L:VC_ENGINE_APU_TRIGGER_VAL)");
    }

    /// <summary>
    /// PMDG start lever: moves the lever toward target (1=idle, 0=cutoff),
    /// retrying up to three times until the game reports a change.
    /// </summary>
    private void ReconcilePmdgStartLever(bool right, int target)
    {
        if (aircraftMode != AircraftMode.PMDG737) return;
        // The time is stamped before the task starts, so CheckPmdgLeverDrift's 500 ms gate also
        // counts from reconciles started by button handlers.
        if (right) tcaLever2LastReconcileAt = DateTime.Now;
        else tcaLever1LastReconcileAt = DateTime.Now;

        // Cancels the previous run for this side, so only the latest target is pursued. The new
        // source is stored before the task starts.
        CancellationTokenSource? prev = right ? tcaLever2Cts : tcaLever1Cts;
        try { prev?.Cancel(); } catch { }
        try { prev?.Dispose(); } catch { }
        var cts = new CancellationTokenSource();
        if (right) tcaLever2Cts = cts; else tcaLever1Cts = cts;
        string which = right ? "右发" : "左发";
        // The event string is this id followed by "01". For example, the left lever sends "68801
        // (>K:ROTOR_BRAKE)".
        int id = right ? 689 : 688;

        _ = Task.Run(async () =>
        {
            // Reads the lever from the latest game values when the task starts. An unknown
            // position (-1) is logged and the task stops.
            int current = PmdgLeverIndexOf(right);
            if (current < 0) { AddLog("启动手柄: " + which + " "); return; }
            if (current == target) { AddLog("启动手柄: " + which + " ： " + PmdgLeverName(target) + "，无需动作"); return; }
            AddLog("启动手柄: " + which + " " + PmdgLeverName(current) + " ： " + PmdgLeverName(target) + "，作动");
            // Sends at most three times. Before each send it rechecks cancellation and the knob
            // owner's mapping. The same event is sent whatever the target, and any reported change
            // away from current counts as success.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (cts.Token.IsCancellationRequested || !IsKnobOwnerMappingEnabled()) return;
                rpnQueue.Enqueue(id + "01 (>K:ROTOR_BRAKE)");
                int after = await WaitPmdgLeverMoveAsync(right, current, cts.Token);
                if (cts.Token.IsCancellationRequested) return;
                if (after != current) { AddLog("启动手柄: " + which + " ： " + PmdgLeverName(after)); return; }
            }
            // Reached after three waits that saw no change; it logs the unchanged position and
            // gives up.
            AddLog("启动手柄: " + which + " ： " + PmdgLeverName(current) + "，停止");
        });
    }

    private void UpdatePmdgStartLevers(FlightDeviceKind kind, bool[] buttons)
    {
        if (aircraftMode != AircraftMode.PMDG737) return;

        // The local K uses the same bounds check as TcaButtonActive.
        bool K(int n) { int i = TcaBtnIndex(n); return i >= 0 && i < buttons.Length && buttons[i]; }

        if (kind == FlightDeviceKind.WinCtrlThrottle)
        {
            // Key 1 means idle and key 2 means cutoff; if both are held, key 1 wins. With neither
            // held the value is -1 and no target is set. Keys 3 and 4 do the same for the right
            // lever.
            int intended1 = K(1) ? 1 : (K(2) ? 0 : -1);  // 1=idle, 0=cutoff
            int intended2 = K(3) ? 1 : (K(4) ? 0 : -1);
            if (intended1 >= 0) CheckPmdgLeverDrift(false, intended1, ref tcaLever1LastReconcileAt);
            if (intended2 >= 0) CheckPmdgLeverDrift(true, intended2, ref tcaLever2LastReconcileAt);
        }
        else
        {
            // Q-Eng: key 3/4 held = idle, released = cutoff.
            CheckPmdgLeverDrift(false, K(3) ? 1 : 0, ref tcaLever1LastReconcileAt);
            // Q-Eng always produces a target, so a released key keeps pulling the lever toward
            // cutoff on every poll.
            CheckPmdgLeverDrift(true, K(4) ? 1 : 0, ref tcaLever2LastReconcileAt);
        }
    }

    private void CheckPmdgLeverDrift(bool right, int target, ref DateTime lastAt)
    {
        int current = PmdgLeverIndexOf(right);
        // Does nothing when the lever is unknown or already at the target. Reconciles are limited
        // to one per 500 ms per side through the ref timestamp.
        if (current < 0 || current == target) return;
        if ((DateTime.Now - lastAt).TotalMilliseconds < 500) return;
        lastAt = DateTime.Now;
        ReconcilePmdgStartLever(right, target);
    }

    /// <summary>
    /// PMDG engine start lever position: 1 = idle, 0 = cutoff, -1 = unknown.
    /// </summary>
    private int PmdgLeverIndexOf(bool right)
    {
        // Raw 0 and 1 are returned as they are. Larger values are split at 50: for example, 75
        // gives 1 (idle) and 30 gives 0 (cutoff).
        int v = right ? game_pmdg_eng2_lever_val : game_pmdg_eng1_lever_val;
        if (v < 0) return -1;
        if (v <= 1) return v;
        return v >= 50 ? 1 : 0; // >=50 = Idle, <50 = Cutoff
    }

    private static string PmdgLeverName(int index) => index == 1 ? "IDLE" : "CUTOFF";

    /// <summary>
    /// Waits up to 250 ms for the lever to report a position other than <paramref name="from"/>.
    /// </summary>
    private async Task<int> WaitPmdgLeverMoveAsync(bool right, int from, CancellationToken token)
    {
        // Polls every 10 ms until TcaLeverStepTimeoutMs has elapsed.
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < TcaLeverStepTimeoutMs)
        {
            int cur = PmdgLeverIndexOf(right);
            if (cur >= 0 && cur != from) return cur;
            // On cancellation it returns from, which the caller reads as no change before it sees
            // the cancelled token.
            try { await Task.Delay(10, token); } catch (TaskCanceledException) { return from; }
        }
        return from;
    }

    /// <summary>Reset 737 knob/switch state for a fresh selection.</summary>
    private void ResetTca737KnobState()
    {
        // Unprimed means the next stable knob reading becomes a baseline and does not move the
        // game.
        tcaKnobPrimed = false;
        lastTcaKnobIndex = TcaKnobUnprimed;
        tcaPendingIndex = -1;
        // DateTime.MinValue is the "not set" marker that the debounce and gesture checks test for.
        tcaPendingSince = DateTime.MinValue;
        tcaModMaxLatched = false;
        tcaKey26Raw = false;
        tcaKey26RawSince = DateTime.MinValue;
        tcaKey26Stable = false;
        tcaLeftKey26At = DateTime.MinValue;
        tcaLastReconcileAt = DateTime.MinValue;
        tcaEngStarterPrimed = false;
        tcaEngKnobLevel = -1;
        tcaEngPendingLevel = -1;
        tcaEngPendingSince = DateTime.MinValue;
        tcaEngFltLatched = false;
        tcaEng8Raw = false;
        tcaEng8RawSince = DateTime.MinValue;
        tcaEng8Stable = false;
        tcaEng8LeftAt = DateTime.MinValue;
        tcaEngLastReconcileAt = DateTime.MinValue;
        tcaEngStarterRightSide = false;
        tcaEngIgnoreUntilMove = false;
        tcaEng5DownAt = DateTime.MinValue;
        tcaEng6DownAt = DateTime.MinValue;
        tcaEng5LongFired = false;
        tcaEng6LongFired = false;
        // Pending lever moves must not survive a device switch.
        try { tcaLever1Cts?.Cancel(); } catch { }
        try { tcaLever1Cts?.Dispose(); } catch { }
        tcaLever1Cts = null;
        try { tcaLever2Cts?.Cancel(); } catch { }
        try { tcaLever2Cts?.Dispose(); } catch { }
        tcaLever2Cts = null;
        // Clearing these lets the drift check reconcile at once on the newly selected device.
        tcaLever1LastReconcileAt = DateTime.MinValue;
        tcaLever2LastReconcileAt = DateTime.MinValue;
    }

    /// <summary>
    /// Rounds the raw value to tens and maps it to a defined autobrake step.
    /// </summary>
    private static int IflyAutobrakeIndexOf(int value)
    {
        if (value < 0) return -1;
        // Same rounding as the engine start lookup, with an upper bound of 50. For example, 42
        // gives 4.2, then 4, then 40.
        int steps = (int)Math.Round(value / 10.0) * 10;
        if (steps < 0 || steps > 50) return -1;
        if (Math.Abs(value - steps) > 5) return -1;
        for (int i = 0; i < IflyAutobrakeSteps.Length; i++)
        {
            if (IflyAutobrakeSteps[i] == steps) return i;
        }
        return -1;
    }

    private bool Handle737Button(FlightDeviceKind kind, int displayNumber, bool isPressed, bool[] buttons)
    {
        // Any kind other than WinCtrlThrottle goes to the TCA handler.
        if (kind == FlightDeviceKind.WinCtrlThrottle)
        {
            return HandleWinCtrlButton(displayNumber, isPressed, buttons);
        }
        return HandleTcaIflyButton(displayNumber, isPressed, buttons);
    }

    /// <summary>Dedicated controller's 9 physical buttons.</summary>
    private bool HandleWinCtrlButton(int displayNumber, bool isPressed, bool[] buttons)
    {
        // Returns true for each of keys 1 to 9, even when nothing is sent, and false for any other
        // number.
        switch (displayNumber)
        {
            case 1:
                // Keys 1 to 4 act only on press and ignore release. C919 sends a fuel command;
                // other modes go to SetStartLever, which itself ignores modes that are not 737s.
                if (isPressed && IsC919Mode) SendC919Fuel(false, true);
                else if (isPressed) SetStartLever(false, true);
                return true;
            case 2:
                if (isPressed && IsC919Mode) SendC919Fuel(false, false);
                else if (isPressed) SetStartLever(false, false);
                return true;
            case 3:
                if (isPressed && IsC919Mode) SendC919Fuel(true, true);
                else if (isPressed) SetStartLever(true, true);
                return true;
            case 4:
                if (isPressed && IsC919Mode) SendC919Fuel(true, false);
                else if (isPressed) SetStartLever(true, false);
                return true;
            case 5:
                // Key 5 passes isFive true, and its release switches the starter with
                // SwitchEngStarterSide(false). Key 6 passes true to that call.
                if (Is737Mode || IsC919Mode)
                    HandleSideKey(true, isPressed);
                return true;
            case 6:
                if (Is737Mode || IsC919Mode)
                    HandleSideKey(false, isPressed);
                return true;
            case 7:
            case 8:
            case 9:
                return true; // unassigned
            default:
                return false;
        }
    }

    /// <summary>Side keys 5/6: on release, switch the starter side unless a long press already fired.</summary>
    private void HandleSideKey(bool isFive, bool isPressed)
    {
        if (isFive)
        {
            if (isPressed)
            {
                // The press records when the key went down and clears the long-press flag for this
                // press.
                tcaEng5DownAt = DateTime.Now;
                tcaEng5LongFired = false;
                return;
            }
            // The flag is read before it is cleared, so a release after a long press only resets
            // state and does not switch sides.
            bool lockedOut = tcaEng5LongFired;
            tcaEng5DownAt = DateTime.MinValue;
            tcaEng5LongFired = false;
            if (!lockedOut) SwitchEngStarterSide(false);
            return;
        }

        if (isPressed)
        {
            tcaEng6DownAt = DateTime.Now;
            tcaEng6LongFired = false;
            return;
        }
        bool lockedOut6 = tcaEng6LongFired;
        tcaEng6DownAt = DateTime.MinValue;
        tcaEng6LongFired = false;
        if (!lockedOut6) SwitchEngStarterSide(true);
    }

    private void SetStartLever(bool right, bool idle)
    {
        // Modes other than 737 are ignored.
        if (!Is737Mode) return;
        if (aircraftMode == AircraftMode.PMDG737)
        {
            ReconcilePmdgStartLever(right, idle ? 1 : 0);
            return;
        }
        SendStartLever(right, idle);
    }

    private bool HandleTcaIflyButton(int displayNumber, bool isPressed, bool[] buttons)
    {
        switch (displayNumber)
        {
            // key 3/4 = Eng 1/2 start switch.
            case 3:
                // On the TCA, keys 3 and 4 act on both press and release. Held means idle (target
                // 1), released means cutoff (target 0) for PMDG. The pressed flag is passed
                // straight on for the other modes.
                if (aircraftMode == AircraftMode.PMDG737)
                    ReconcilePmdgStartLever(false, isPressed ? 1 : 0);
                else if (Is737Mode) SendStartLever(false, isPressed);
                else if (IsC919Mode) SendC919Fuel(false, isPressed);
                return true;
            case 4:
                if (aircraftMode == AircraftMode.PMDG737)
                    ReconcilePmdgStartLever(true, isPressed ? 1 : 0);
                else if (Is737Mode) SendStartLever(true, isPressed);
                else if (IsC919Mode) SendC919Fuel(true, isPressed);
                return true;
            case 5:
                if (Is737Mode || IsC919Mode)
                    HandleSideKey(true, isPressed);
                return true;
            case 6:
                if (Is737Mode || IsC919Mode)
                    HandleSideKey(false, isPressed);
                return true;
            case 7:
            case 8:
                return true; // unassigned
            // These keys are consumed here but act through the mask that UpdateTcaAutobrake builds
            // on each poll.
            case 22:
            case 23:
            case 24:
            case 25:
            case 26:
                return true; // autobrake knob, handled by UpdateTcaAutobrake
        }
        return false;
    }

    private void UpdateTcaAutobrake(bool[] buttons)
    {
        // Only 737 modes read the knob.
        if (!Is737Mode) return;

        // Bits: 0=TCA22, 1=23, 2=24, 3=25, 4=26
        int mask = 0;
        // Builds a five-bit mask. For example, keys 22 and 24 down set bits 0 and 2, giving mask
        // 5.
        for (int t = 22; t <= 26; t++)
        {
            int idx = TcaBtnIndex(t);
            if (idx >= 0 && idx < buttons.Length && buttons[idx])
            {
                mask |= 1 << (t - 22);
            }
        }

        int level = LevelFromMask(mask);

        // Leaving key 26 drops the MAX latch.
        if (tcaSpoilerModEnabled && (mask & 16) == 0)
        {
            tcaModMaxLatched = false;
        }

        // The gesture is checked only while the mod is on and not latched. A detected gesture
        // latches, primes the knob at index 4 and, if mapping is on, targets 5 at once without
        // waiting for debounce.
        if (tcaSpoilerModEnabled && !tcaModMaxLatched && DetectModMaxGesture(buttons))
        {
            tcaModMaxLatched = true;
            tcaKnobPrimed = true;
            lastTcaKnobIndex = 4;
            if (tcaAutobrakeMapEnabled)
            {
                ReconcileAutobrakeTo(5);
            }
            return;
        }

        // level==-1: hold, reset debounce anchor.
        if (level == -1)
        {
            tcaPendingIndex = -1;
            tcaPendingSince = DateTime.Now;
            return;
        }

        // Level 0 uses its own settle time, TcaRtoSettleMs.
        int debounceMs = level == 0 ? TcaRtoSettleMs : TcaSettleMs;

        // A new level restarts debounce and returns, so any level must be seen in at least two
        // calls before it is accepted.
        if (level != tcaPendingIndex)
        {
            tcaPendingIndex = level;
            tcaPendingSince = DateTime.Now;
            return;
        }

        // A reset leaves the anchor at MinValue, so the timer starts here.
        if (tcaPendingSince == DateTime.MinValue)
        {
            tcaPendingSince = DateTime.Now;
            return;
        }

        double heldMs = (DateTime.Now - tcaPendingSince).TotalMilliseconds;
        if (heldMs < debounceMs)
        {
            return;
        }

        // The level is compared with the last level accepted after debounce.
        bool changed = level != lastTcaKnobIndex;
        if (changed)
        {
            lastTcaKnobIndex = level;
            AddLog("自动刹车: 外设旋钮 ： " + GearName(level));
        }

        // First stable reading only sets the baseline; the game is not touched.
        if (!tcaKnobPrimed)
        {
            tcaKnobPrimed = true;
            AddLog("自动刹车: 基准： " + GearName(level));
            return;
        }

        // While latched, the target is 5 even though the knob decodes to 4.
        int effective = tcaModMaxLatched ? 5 : level;

        if (!tcaAutobrakeMapEnabled)
        {
            return;
        }

        // An unknown game index (-1) never counts as moved.
        int gameIdx = GameAutobrakeIndex();
        bool gameMoved = gameIdx >= 0 && gameIdx != effective;
        // The retry window TcaReconcileRetryMs is measured from tcaLastReconcileAt.
        bool suppressed = (DateTime.Now - tcaLastReconcileAt).TotalMilliseconds < TcaReconcileRetryMs;

        // For example, if the knob is stable at 2 and the game reports 3 outside the window, the
        // game is reconciled back to 2.
        if (changed || (gameMoved && !suppressed))
        {
            ReconcileAutobrakeTo(effective);
        }
    }

    /// <summary>
    /// Key 26 released and pressed again within 40..1000 ms counts as the MAX gesture.
    /// </summary>
    private bool DetectModMaxGesture(bool[] buttons)
    {
        int idx = TcaBtnIndex(26);
        bool raw = idx >= 0 && idx < buttons.Length && buttons[idx];
        // Any raw change restarts the timer. A raw state must hold for TcaModMaxMinAwayMs before
        // it becomes stable.
        if (raw != tcaKey26Raw)
        {
            tcaKey26Raw = raw;
            tcaKey26RawSince = DateTime.Now;
            return false;
        }
        if (tcaKey26RawSince == DateTime.MinValue)
        {
            tcaKey26RawSince = DateTime.Now;
            return false;
        }
        if ((DateTime.Now - tcaKey26RawSince).TotalMilliseconds < TcaModMaxMinAwayMs)
        {
            return false;
        }
        // Only transitions of the stable state go on to the gesture check.
        if (raw == tcaKey26Stable)
        {
            return false;
        }
        tcaKey26Stable = raw;
        // A stable release from key 26 records when the knob left it.
        if (!raw)
        {
            tcaLeftKey26At = DateTime.Now;
            return false;
        }

        // A press with no recorded leave, such as the first stable press after a reset, is not a
        // gesture.
        if (tcaLeftKey26At == DateTime.MinValue) return false;

        double downMs = (DateTime.Now - tcaLeftKey26At).TotalMilliseconds;

        // The leave time is cleared so that one leave is used only once.
        tcaLeftKey26At = DateTime.MinValue;
        // The time away from key 26 must lie between TcaModMaxMinAwayMs and TcaModMaxWindowMs. A
        // longer absence is treated as an ordinary knob turn.
        if (downMs < TcaModMaxMinAwayMs) return false;
        if (downMs > TcaModMaxWindowMs)
        {
            return false;
        }
        AddLog($"自动刹车: 26  {downMs:F0}ms  MAX");
        return true;
    }

    private static string GearName(int index)
    {
        if (index < 0 || index >= IflyAutobrakeNames.Length)
        {
            return "未知";
        }
        return IflyAutobrakeNames[index];
    }

    /// <summary>Decode one stable knob mask into an autobrake level.</summary>
    private int LevelFromMask(int mask)
    {
        // With the spoiler mod on, key 26 gives level 4 and key 25's bit is dropped. Otherwise key
        // 26 gives 5 and key 25 gives 4.
        if (tcaSpoilerModEnabled)
        {
            if ((mask & (1 << 4)) != 0) return 4; // button 26
            mask &= ~(1 << 3);                    // button 25 ignored
        }
        else
        {
            if ((mask & (1 << 4)) != 0) return 5; // button 26
            if ((mask & (1 << 3)) != 0) return 4; // button 25
        }

        // The highest set key wins. For example, mask 6 (keys 23 and 24) gives level 3, and mask 0
        // gives 0.
        if ((mask & (1 << 2)) != 0) return 3;     // button 24
        if ((mask & (1 << 1)) != 0) return 2;     // button 23
        if ((mask & (1 << 0)) != 0) return 1;     // button 22
        return 0;
    }

    private async Task<int> WaitEngStartMoveAsync(bool right, int from, CancellationToken token)
    {
        Stopwatch sw = Stopwatch.StartNew();
        // Works like WaitPmdgLeverMoveAsync but reads GameEngStartIndex and stops after
        // TcaStepTimeoutMs.
        while (sw.ElapsedMilliseconds < TcaStepTimeoutMs)
        {
            int cur = GameEngStartIndex(right);
            if (cur >= 0 && cur != from) return cur;
            try { await Task.Delay(10, token); } catch (TaskCanceledException) { return from; }
        }
        return from;
    }
}
