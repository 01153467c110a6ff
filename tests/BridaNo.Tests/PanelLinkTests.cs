/*
 * Tests MainWindow's private routing and aircraft rules through Reflect: which queued commands go
 * out as key events with a name and number and which stay raw RPN, which aircraft title picks
 * which mode, and the display name of every mode.
 */
using Xunit;

namespace BridaNo.Tests;

/// <summary>A320 402VU panel and simulator link: how a queued command reaches the simulator.</summary>
public class PanelLinkTests
{
    private static (bool IsKey, string Name, uint Data) Route(string cmd)
    {
        // The name and number come back through out parameters, read from args[1] and args[2]
        // after the call.
        var args = new object?[] { cmd, null, null };
        bool isKey = Reflect.Window<bool>("TryParseKeyCommand", args);
        return (isKey, (string)args[1]!, (uint)args[2]!);
    }

    [Fact]
    public void KeyEventGoesOutWithItsNumberAndNameWhileOtherCommandsStayRawRpn()
    {
        Assert.Equal((true, "GEAR_SET", 1u), Route("1 (>K:GEAR_SET)"));
        Assert.Equal((true, "ROTOR_BRAKE", 11907u), Route("11907 (>K:ROTOR_BRAKE)"));
        Assert.False(Route("1 (>L:S_MIP_GEAR)").IsKey);
        // Only a K: target counts; an L: variable or a longer expression is left as RPN.
        Assert.False(Route("(L:S_MIP_BRAKE_FAN) ! (>L:S_MIP_BRAKE_FAN)").IsKey);
    }

    [Theory]
    [InlineData("-1 (>K:GEAR_SET)")]
    [InlineData("1 (>K:GEAR_SET")]
    [InlineData("1 (>K:)")]
    public void MalformedKeyEventsAreNotSentAsKeyEvents(string cmd) => Assert.False(Route(cmd).IsKey);

    [Fact]
    public void AircraftTitleSelectsItsMode()
    {
        // The titles reach these checks lowercased, as the aircraft detection passes them.
        Assert.True(Reflect.Window<bool>("IsFlyByWireAircraft", "flybywire a320 neo"));
        Assert.True(Reflect.Window<bool>("IsFlyByWireAircraft", "fly by wire a32nx"));
        Assert.False(Reflect.Window<bool>("IsFlyByWireAircraft", "fenix a320"));

        Assert.True(Reflect.Window<bool>("IsIFly737Max", "ifly 737-8 max"));
        // Mixed case and the B38M code also pass.
        Assert.True(Reflect.Window<bool>("IsIFly737Max", "iFly B38M"));
        Assert.False(Reflect.Window<bool>("IsIFly737Max", "pmdg 737-800"));
        Assert.False(Reflect.Window<bool>("IsIFly737Max", ""));

        Assert.True(Reflect.Window<bool>("IsC919", "comac c-919"));
        Assert.True(Reflect.Window<bool>("IsC919", "FYCYC livery"));
        Assert.False(Reflect.Window<bool>("IsC919", "a320"));

        Assert.True(Reflect.Window<bool>("IsPMDG737", "pmdg 737-800"));
        Assert.True(Reflect.Window<bool>("IsPMDG737", "PMDG B-739"));
        Assert.False(Reflect.Window<bool>("IsPMDG737", "a320neo"));
        // Any 737 title passes, so the iFly check has to come first.
        Assert.True(Reflect.Window<bool>("IsPMDG737", "ifly 737-8 max"));
    }

    [Fact]
    public void EveryModeHasItsName()
    {
        // Enum.GetValues gives the modes in order of their values, so this fixes both the count
        // and the order of AircraftMode: a new mode breaks the test until its name is added.
        var names = Enum.GetValues(Reflect.Nested("AircraftMode")).Cast<object>()
            .Select(mode => Reflect.Window<string>("GetAircraftModeName", mode)).ToArray();
        Assert.Equal(new[] { "Fenix A320", "FlyByWire A32NX", "FlyByWire A380X", "INI 通用", "iFly 737MAX", "PMDG 737", "C919" }, names);
    }
}
