/*
 * Finds attached TCA Q-Eng and URSA MINOR throttle units and wraps each one as a pollable device.
 * DiscoverAsync lists HID joystick-class devices and keeps those whose names carry one of the two
 * markers. It pulls the vendor and product IDs out of each device ID string and pairs each entry
 * with a not-yet-claimed RawGameController that has the same IDs. Each TcaQEngDevice owns reading
 * arrays sized from its controller, and Read refills them in place. DescribeAllAsync repeats the
 * same enumeration for diagnostic output.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Gaming.Input;

namespace BridaNo;

/// <summary>
/// TCA Q-Eng / URSA MINOR 油门设备及其当前读数
/// </summary>
public sealed class TcaQEngDevice
{
    public RawGameController Controller { get; }
    public string FullName { get; }
    public string Slot { get; }
    public FlightDeviceKind Kind { get; }
    public ushort VendorId { get; }
    public ushort ProductId { get; }

    /// <summary>
    /// Starts true before any Read, so a device counts as alive until a read actually fails.
    /// </summary>
    public bool IsAlive { get; private set; } = true;

    public bool[] Buttons { get; }
    public GameControllerSwitchPosition[] Switches { get; }
    public double[] Axes { get; }

    public int AxisCount => Axes.Length;
    public int ButtonCount => Buttons.Length;

    public TcaQEngDevice(RawGameController controller, string fullName, string slot, FlightDeviceKind kind)
    {
        Controller = controller;
        FullName = fullName;
        Slot = slot;
        Kind = kind;
        VendorId = controller.HardwareVendorId;
        ProductId = controller.HardwareProductId;
        // Negative counts are clamped to zero. The arrays are allocated once here and reused by
        // every Read.
        Buttons = new bool[Math.Max(controller.ButtonCount, 0)];
        Switches = new GameControllerSwitchPosition[Math.Max(controller.SwitchCount, 0)];
        Axes = new double[Math.Max(controller.AxisCount, 0)];
    }

    public void Read()
    {
        try
        {
            // Overwrites Buttons, Switches and Axes in place. Any exception is swallowed and only
            // flips IsAlive to false, and the next successful read sets it back to true.
            Controller.GetCurrentReading(Buttons, Switches, Axes);
            IsAlive = true;
        }
        catch
        {
            IsAlive = false;
        }
    }
}

public static class TcaQEng
{
    public const string DeviceNamePrefix = "TCA Q-Eng";
    public const string WinCtrlNameMarker = "URSA MINOR 32 Throttle";

    private const ushort UsagePageGenericDesktop = 0x01;
    private const ushort UsageIdJoystick = 0x04;

    private static readonly string[] AxisNames =
    {
        "X 轴",
        "Y 轴",
        "Z 轴",
        "X 旋转",
        "Y 旋转",
        "Z 旋转",
        "滑块"
    };

    /// <summary>
    /// Indexes 0 to 6 get fixed names, and any other index falls back to a one-based label, so
    /// index 7 gives "轴 8".
    /// </summary>
    public static string AxisName(int index) =>
        index >= 0 && index < AxisNames.Length ? AxisNames[index] : $"轴 {index + 1}";

    private static bool _eventsHooked;
    private static readonly object _hookLock = new();

    /// <summary>
    /// 订阅 RawGameController 的增删事件（仅订阅一次）
    /// </summary>
    public static void EnsureEventsHooked()
    {
        // The unlocked check is the fast path, and the recheck under the lock stops two threads
        // from both subscribing. If subscribing throws, the flag stays false and a later call
        // tries again.
        if (_eventsHooked)
            return;

        lock (_hookLock)
        {
            if (_eventsHooked)
                return;

            try
            {
                // Both handlers are empty, so subscribing is the whole effect.
                RawGameController.RawGameControllerAdded += (_, _) => { };
                RawGameController.RawGameControllerRemoved += (_, _) => { };
                _eventsHooked = true;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// 枚举全部 URSA + TCA 设备
    /// </summary>
    public static async Task<List<TcaQEngDevice>> DiscoverAsync()
    {
        EnsureEventsHooked();
        var list = new List<TcaQEngDevice>();
        var pairs = new List<(ushort Vid, ushort Pid, string FullName, FlightDeviceKind Kind)>();

        try
        {
            // The selector limits results to usage page 0x01 with usage 0x04. If enumeration
            // throws, the pairs collected so far are kept, and an empty list is returned when
            // there are none.
            var allHid = await DeviceInformation.FindAllAsync(
                HidDevice.GetDeviceSelector(UsagePageGenericDesktop, UsageIdJoystick));

            foreach (var info in allHid)
            {
                if (string.IsNullOrEmpty(info.Name))
                    continue;

                var kind = ClassifyDevice(info.Name);
                if (kind == null)
                    continue;

                // Entries whose ID has no parseable VID_ and PID_ parts are skipped.
                if (TryParseVidPid(info.Id, out var vid, out var pid))
                    pairs.Add((vid, pid, info.Name, kind.Value));
            }
        }
        catch
        {
            // ignored
        }

        if (pairs.Count == 0)
            return list;

        IReadOnlyList<RawGameController> all;
        try
        {
            all = RawGameController.RawGameControllers;
        }
        catch
        {
            return list;
        }

        // Identical units share a vendor and product ID, so each HID entry takes the first
        // controller not already claimed. The pairing follows list order only; a HID entry with no
        // free match is dropped.
        var used = new HashSet<RawGameController>();
        foreach (var (vid, pid, name, kind) in pairs)
        {
            var ctrl = all.FirstOrDefault(c =>
                !used.Contains(c) &&
                c.HardwareVendorId == vid &&
                c.HardwareProductId == pid);
            if (ctrl == null)
                continue;
            used.Add(ctrl);
            list.Add(new TcaQEngDevice(ctrl, name, ExtractSlot(name, kind), kind));
        }

        // Sorted by slot text, so "1&2" comes before "3&4" and "L" before "R".
        return list.OrderBy(d => d.Slot).ToList();
    }


    private static FlightDeviceKind? ClassifyDevice(string name)
    {
        // The TCA prefix is tested first, so a name containing both markers is classed as TcaQEng.
        if (name.IndexOf(DeviceNamePrefix, StringComparison.OrdinalIgnoreCase) >= 0)
            return FlightDeviceKind.TcaQEng;
        if (name.IndexOf(WinCtrlNameMarker, StringComparison.OrdinalIgnoreCase) >= 0)
            return FlightDeviceKind.WinCtrlThrottle;
        return null;
    }

    private static bool TryParseVidPid(string deviceId, out ushort vid, out ushort pid)
    {
        vid = 0;
        pid = 0;
        if (string.IsNullOrEmpty(deviceId))
            return false;

        var vidIdx = deviceId.IndexOf("VID_", StringComparison.OrdinalIgnoreCase);
        var pidIdx = deviceId.IndexOf("PID_", StringComparison.OrdinalIgnoreCase);
        if (vidIdx < 0 || pidIdx < 0)
            return false;

        // Reads exactly four hex characters after each marker, so "VID_1A2B" yields 0x1A2B. Both
        // parses must succeed for the method to return true.
        return ushort.TryParse(deviceId.Substring(vidIdx + 4, 4), NumberStyles.HexNumber, null, out vid) &&
               ushort.TryParse(deviceId.Substring(pidIdx + 4, 4), NumberStyles.HexNumber, null, out pid);
    }

    private static string ExtractSlot(string name, FlightDeviceKind kind)
    {
        if (kind == FlightDeviceKind.TcaQEng)
        {
            // "3&4" is tested before "1&2", so a name containing both yields "3&4". A name
            // containing neither yields "?".
            if (name.Contains("3&4"))
                return "3&4";
            if (name.Contains("1&2"))
                return "1&2";
            return "?";
        }

        // Trailing spaces are trimmed first, so "Throttle R " still yields "R", and the
        // case-insensitive match also accepts " r".
        var trimmed = name.TrimEnd();
        if (trimmed.EndsWith(" L", StringComparison.OrdinalIgnoreCase))
            return "L";
        if (trimmed.EndsWith(" R", StringComparison.OrdinalIgnoreCase))
            return "R";
        return "?";
    }

    /// <summary>
    /// 诊断用：列出全部 HID 摇杆设备及其识别结果
    /// </summary>
    public static async Task<List<string>> DescribeAllAsync()
    {
        var log = new List<string>();
        try
        {
            var allHid = await DeviceInformation.FindAllAsync(
                HidDevice.GetDeviceSelector(UsagePageGenericDesktop, UsageIdJoystick));
            // Logs every joystick-class device, including unrecognised ones, as name, kind or
            // "未识别", and ID. A failure becomes one line carrying the exception message.
            foreach (var info in allHid)
            {
                var curKind = ClassifyDevice(info.Name);
                log.Add($"\"{info.Name}\" | {curKind?.ToString() ?? "未识别"} | {info.Id}");
            }
        }
        catch (Exception ex)
        {
            log.Add("枚举失败: " + ex.Message);
        }
        return log;
    }
}
