/*
 * Tests MainWindow's private light-overhead rules through Reflect: a static table of switch
 * definitions looked up by name, turning the set of low pins into a level of 0, 1 or 2, a hold
 * that settles a new level only after it has lasted, and the names and C919 rules for each level.
 */
using Xunit;

namespace BridaNo.Tests;

/// <summary>B737 / C919 light overhead: reading its switches and mapping them to the aircraft.</summary>
public class LightOverheadTests
{
    private static readonly B737LightSwitchDef[] Defs = Reflect.Field<B737LightSwitchDef[]>("B737SwitchDefs");
    /// <summary>
    /// Single throws if no definition or more than one has the name, so a renamed switch fails
    /// loudly.
    /// </summary>
    private static B737LightSwitchDef Switch(string name) => Defs.Single(d => d.Name == name);

    /// <summary>
    /// Every listed pin is marked low (true); pins left out are simply absent from the dictionary.
    /// </summary>
    private static int Observed(B737LightSwitchDef def, params string[] lowPins) =>
        Reflect.Window<int>("ReadB737ObservedLevel", def, lowPins.ToDictionary(pin => pin, _ => true));

    private static (bool Settled, bool Changed) Settle(B737LightSwitchState sw, int observed)
    {
        // The fourth argument is an out value: reflection writes it back into args[3], which is
        // where the tuple reads Changed.
        var args = new object?[] { sw, observed, 120, null };
        bool settled = Reflect.Window<bool>("B737LevelSettled", args);
        return (settled, (bool)args[3]!);
    }

    [Fact]
    public void ThreeWaySwitchReadsItsTwoPins()
    {
        var landing = Switch("左着陆灯");
        Assert.Equal(2, Observed(landing, landing.PinHigh));
        Assert.Equal(0, Observed(landing, landing.PinLow));
        Assert.Equal(1, Observed(landing));
        Assert.Equal(1, Observed(landing, landing.PinLow, landing.PinHigh));
    }

    [Fact]
    public void TwoWaySwitchIsOnOrOffNeverMiddle()
    {
        var taxi = Switch("滑行灯");
        Assert.Equal(2, Observed(taxi, taxi.PinHigh));
        Assert.Equal(0, Observed(taxi));
        // The game side of a two-way switch has no middle value either.
        Assert.All(Defs.Where(d => !d.IsThreeWay), d => Assert.Equal(d.PmdgValLow, d.PmdgValMid));
    }

    [Fact]
    public void ReadingSettlesOnlyAfterHolding()
    {
        var sw = new B737LightSwitchState { Def = Switch("左着陆灯") };
        Assert.Equal((false, false), Settle(sw, 2));
        Assert.Equal((false, false), Settle(sw, 2));
        Assert.Equal(-2, sw.LastLevel);

        // Moving PendingSince 200 ms back stands in for holding the reading; the next same reading
        // then settles and reports a change, and one more settles with no change.
        sw.PendingSince = DateTime.Now.AddMilliseconds(-200);
        Assert.Equal((true, true), Settle(sw, 2));
        Assert.Equal(2, sw.LastLevel);
        Assert.Equal((true, false), Settle(sw, 2));

        // A new reading starts its own hold.
        Assert.Equal((false, false), Settle(sw, 0));
        Assert.Equal(2, sw.LastLevel);
    }

    [Fact]
    public void ReadingAfterAResetStartsItsHoldInsteadOfSettlingAtOnce()
    {
        var sw = new B737LightSwitchState { Def = Switch("左着陆灯"), PendingLevel = 2 };
        Assert.Equal((false, false), Settle(sw, 2));
        // PendingLevel already equals the reading, yet the call still has to stamp PendingSince
        // instead of leaving it unset.
        Assert.NotEqual(DateTime.MinValue, sw.PendingSince);
    }

    [Fact]
    public void LevelNamesFollowTheSwitchAndAircraft()
    {
        string Name(string sw, int level, bool c919) => Reflect.Window<string>("B737LevelName", Switch(sw), level, c919);
        Assert.Equal("ON", Name("滑行灯", 2, false));
        Assert.Equal("OFF", Name("滑行灯", 0, true));
        Assert.Equal("中间", Name("左着陆灯", 1, false));
        Assert.Equal("未知", Name("左着陆灯", -1, false));
        Assert.Equal("STEADY", Name("POSITION", 0, true));
        Assert.Equal("START", Name("APU", 2, true));
        Assert.Equal("中间(忽略)", Name("左着陆灯", 1, true));
    }

    [Fact]
    public void C919SkipsOnlyTheMiddleOfSwitchesMarkedSo()
    {
        bool Skipped(string sw, int level) => Reflect.Window<bool>("C919LevelSkipped", Switch(sw), level);
        Assert.True(Skipped("左着陆灯", 1));
        Assert.False(Skipped("左着陆灯", 2));
        Assert.False(Skipped("POSITION", 1));
    }

    [Theory]
    [InlineData(-0.1, -1.0)]
    [InlineData(0.475, 0.5)]
    [InlineData(2.0, 1.0)]
    public void C919BacklightIsAFractionOfItsMaximum(double raw, double fraction) =>
        Assert.Equal(fraction, Reflect.Window<double>("C919BacklightFraction", raw), 6);
}
