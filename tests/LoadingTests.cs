/*
 * Tests the plugin's load cycle. The first start registers the effects and writes the default
 * config. An edited config is read at the next start. Destroying the round removes the "SchizoLC"
 * Harmony patches, and loading a moon afterwards registers the effects again in a new runtime.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using StandIn;
using Xunit;

namespace SchizoLC.Tests;

public class LoadingTests
{
    /// <summary>
    /// The pattern finds the "[section]" header, lazily skips text that holds no '[', and captures
    /// the rest of the line that starts with "key = ", dropping a trailing '\r'. When nothing
    /// matches, Groups[1].Value is an empty string.
    /// </summary>
    static string Setting(string config, string section, string key) =>
        Regex.Match(config, $@"\[{Regex.Escape(section)}\][^\[]*?^{key} = (.*?)\r?$", RegexOptions.Multiline).Groups[1].Value;

    static bool LightsOn() => RoundManager.Instance.allPoweredLightsAnimators.All(a => a.GetBool("on"));

    /// <summary>
    /// True when any patched method lists "SchizoLC" among its patch owners.
    /// </summary>
    static bool Patched() => Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains("SchizoLC"));

    [Fact]
    public void FirstStartRegistersEveryEffectAndWritesTheConfig()
    {
        using var world = new World();
        Assert.Contains("Registered 27 events", world.Output);
        var config = world.ConfigText;
        Assert.Equal("100", Setting(config, "NaturalEvents", "StartingCancellationPercent"));
        Assert.Equal("20", Setting(config, "NaturalEvents", "CancellationDecreasePerMoon"));
        Assert.Equal("5", Setting(config, "NaturalEvents", "MaxLowImpactEventsPerMoon"));
        Assert.Equal("3", Setting(config, "NaturalEvents", "MaxMediumImpactEventsPerMoon"));
        Assert.Equal("1", Setting(config, "NaturalEvents", "MaxHighImpactEventsPerMoon"));
        Assert.Equal(27, Regex.Matches(config, @"^\[Effects\.\w+\]\r?$", RegexOptions.Multiline).Count);
        Assert.Equal("true", Setting(config, "Effects.LightsOff", "Enabled"), ignoreCase: true);
        Assert.Equal("0.5", Setting(config, "Effects.LightsOff", "Chance"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void EditedConfigIsUsedAtTheNextStart(bool enabled)
    {
        using var world = new World(null, true, "[NaturalEvents]", "StartingCancellationPercent = 0",
            "[Effects.LightsOff]", $"Enabled = {enabled}", "Chance = 250");
        // The 250 chance in the edited file comes back as "100", so values over the upper bound
        // are clamped and the file is rewritten that way.
        Assert.Equal("100", Setting(world.ConfigText, "Effects.LightsOff", "Chance"));
        // The trigger is fired directly. With zero cancellation and a clamped 100 chance, the
        // lights go off only when LightsOff is enabled.
        EffectTrigger.FacilityMinuteElapsed.Fire(new EffectContext(world.Player));
        Assert.Equal(!enabled, LightsOn());
    }

    [Fact]
    public void DestroyingTheRoundRemovesItsPatchesAndTheNextRoundGetsANewRuntime()
    {
        using var world = new World();
        Assert.True(Patched());
        world.DestroyRound();
        Assert.Contains("runtime destroyed with 27 registered events", world.Output);
        Assert.False(Patched());

        // Loading a moon and stepping one frame starts a new round. The second "Registered 27
        // events" line and the working "/event" command show the new runtime.
        Moon.Load(null);
        Engine.Step(World.Frame);
        Assert.Equal(2, Regex.Matches(world.Output, "Registered 27 events").Count);
        Assert.StartsWith("Unknown event.", world.Chat("/event Nope"));
    }
}
