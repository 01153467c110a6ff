using Xunit;

namespace BridaNo.Tests;

/// <summary>A320 402VU panel and simulator link: how a queued command reaches the simulator.</summary>
public class PanelLinkTests
{
    private static (bool IsKey, string Name, uint Data) Route(string cmd)
    {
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
        Assert.False(Route("(L:S_MIP_BRAKE_FAN) ! (>L:S_MIP_BRAKE_FAN)").IsKey);
    }
}
