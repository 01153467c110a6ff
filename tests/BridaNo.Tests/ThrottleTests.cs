/*
 * Tests how throttle devices are recognised and read: TcaQEng's rules give a device kind and slot
 * from its name, vendor and product ids from its device path, and axis names, while MainWindow's
 * rules turn pressed keys into a starter knob level and iFly switch values into step indexes.
 */
using Xunit;

namespace BridaNo.Tests;

/// <summary>TCA Q-Eng and WinCtrl throttles: finding the devices and reading their knobs.</summary>
public class ThrottleTests
{
    private static FlightDeviceKind? Kind(string name) => Reflect.Call<FlightDeviceKind?>(typeof(TcaQEng), "ClassifyDevice", name);

    /// <summary>
    /// Kind(name)!.Value throws for an unknown name, so every name given to Slot must also classify
    /// as a device.
    /// </summary>
    private static string Slot(string name) => Reflect.Call<string>(typeof(TcaQEng), "ExtractSlot", name, Kind(name)!.Value);

    private static (bool Ok, ushort Vid, ushort Pid) VidPid(string id)
    {
        var args = new object?[] { id, null, null };
        bool ok = Reflect.Call<bool>(typeof(TcaQEng), "TryParseVidPid", args);
        return (ok, (ushort)args[1]!, (ushort)args[2]!);
    }

    private static int Knob(FlightDeviceKind kind, params int[] downKeys)
    {
        var buttons = new bool[26];
        foreach (int key in downKeys) buttons[key - 1] = true;
        return Reflect.Window<int>("ReadEngKnobLevel", kind, buttons);
    }

    [Fact]
    public void DeviceNameGivesKindAndSlot()
    {
        Assert.Equal(FlightDeviceKind.TcaQEng, Kind("TCA Q-Eng 1&2"));
        Assert.Equal("1&2", Slot("TCA Q-Eng 1&2"));
        Assert.Equal("3&4", Slot("tca q-eng 3&4"));
        Assert.Equal(FlightDeviceKind.WinCtrlThrottle, Kind("WINCTRL URSA MINOR 32 Throttle Metal L "));
        Assert.Equal("L", Slot("WINCTRL URSA MINOR 32 Throttle Metal L "));
        // The slot follows the kind's tag in any case, with trailing spaces dropped, and a name
        // without WINCTRL still classifies.
        Assert.Equal("R", Slot("URSA MINOR 32 Throttle Metal R"));
        Assert.Null(Kind("Xbox Controller"));
    }

    [Fact]
    public void NamesWithoutASlotTagGetTheUnknownSlot()
    {
        Assert.Equal("?", Slot("TCA Q-Eng"));
        Assert.Equal("?", Slot("URSA MINOR 32 Throttle Metal"));
        // This name still classifies as a WinCtrl throttle, since Slot needs a kind, but an L
        // joined to the word gives no slot.
        Assert.Equal("?", Slot("URSA MINOR 32 ThrottleL"));
    }

    [Fact]
    public void VendorAndProductIdsAreReadFromTheDeviceId()
    {
        Assert.Equal((true, (ushort)0x044F, (ushort)0x0405), VidPid(@"\\?\HID#VID_044F&PID_0405&MI_00#7&1a2b"));
        // The VID_ and PID_ prefixes match in either case and the four digits are hex, so 0ab1
        // gives 0x0AB1.
        Assert.Equal((true, (ushort)0x3344, (ushort)0x0AB1), VidPid(@"\\?\hid#vid_3344&pid_0ab1#8&2c"));
        Assert.False(VidPid(@"\\?\HID#PID_0405#7").Ok);
        Assert.False(VidPid("").Ok);
        // A missing VID, an empty id or a non-hex digit each fail.
        Assert.False(VidPid(@"\\?\HID#VID_04ZZ&PID_0405#7").Ok);
    }

    [Fact]
    public void AxesPastTheNamedOnesAreNumberedFromOne()
    {
        Assert.Equal("X 轴", TcaQEng.AxisName(0));
        Assert.Equal("滑块", TcaQEng.AxisName(6));
        Assert.Equal("轴 8", TcaQEng.AxisName(7));
    }

    [Fact]
    public void WinCtrlStarterKnobNeedsExactlyOneOfItsThreeKeys()
    {
        Assert.Equal(0, Knob(FlightDeviceKind.WinCtrlThrottle, 7));
        Assert.Equal(1, Knob(FlightDeviceKind.WinCtrlThrottle, 8));
        Assert.Equal(2, Knob(FlightDeviceKind.WinCtrlThrottle, 9));
        // Two keys down, or none, is read as no valid level.
        Assert.Equal(-1, Knob(FlightDeviceKind.WinCtrlThrottle, 7, 9));
        Assert.Equal(-1, Knob(FlightDeviceKind.WinCtrlThrottle));
    }

    [Fact]
    public void QEngStarterKnobReadsOffWhenNoKeyIsDown()
    {
        Assert.Equal(0, Knob(FlightDeviceKind.TcaQEng, 7));
        Assert.Equal(2, Knob(FlightDeviceKind.TcaQEng, 8));
        // Unlike the WinCtrl knob, no key down is the middle level 1, and keys 7 and 8 together
        // give -1.
        Assert.Equal(1, Knob(FlightDeviceKind.TcaQEng));
        Assert.Equal(-1, Knob(FlightDeviceKind.TcaQEng, 7, 8));
        // A device with fewer keys than the knob uses reads those keys as up.
        Assert.Equal(1, Reflect.Window<int>("ReadEngKnobLevel", FlightDeviceKind.TcaQEng, new bool[7]));
    }

    [Theory]
    [InlineData("IflyAutobrakeIndexOf", 44, 4)]
    [InlineData("IflyAutobrakeIndexOf", 56, -1)]
    [InlineData("IflyAutobrakeIndexOf", -1, -1)]
    [InlineData("IflyEngStartIndexOf", 19, 2)]
    [InlineData("IflyEngStartIndexOf", 36, -1)]
    [InlineData("IflyEngStartIndexOf", -5, -1)]
    public void AutobrakeAndStartSwitchValuesMapToTheNearestStep(string lookup, int value, int index) =>
        Assert.Equal(index, Reflect.Window<int>(lookup, value));
}
