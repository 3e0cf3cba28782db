/*
 * Tests how registered effects fire on their own when a trigger fires. The rules are the Enabled
 * flag, the chance, a cancellation percent that falls with each visit until ResetShip, per-impact
 * limits, and the no-repeat rule across visits. Quiet turns off every built-in effect, so only the
 * Probe effects registered by a test, or one effect turned back on, can react. Each Probe counts
 * its Activate and Deactivate calls.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static SchizoLC.EffectRegistry.EffectImpact;

namespace SchizoLC.Tests;

public class NaturalEventTests
{
    /// <summary>
    /// These names feed Quiet, so every built-in id must appear here, or that effect stays enabled
    /// and can disturb the counts.
    /// </summary>
    private const string Ids = "AlmostHere Blood BulletHell Derealization Drowning EmptyHands Height HitWho IsItLoot IsItMe Late Leaving LightsOff Mainless Mime Mine Mixup Monsters Poltergeist Scared Shop Solo Steps Teleporting TimeToSell Voices Where";

    private sealed class Probe : IEffect<EffectContext>
    {
        public int On, Off;
        public void Activate(EffectContext context) => On++;
        public void Deactivate() => Off++;
    }

    // The 27 effects disabled, then the given lines (a later line wins).
    private static World Quiet(bool land, params string[] lines) =>
        new(null, land, Ids.Split(' ').SelectMany(id => new[] { $"[Effects.{id}]", "Enabled = false" }).Concat(lines).ToArray());

    private static Probe Add(World world, string id, EffectTrigger trigger, EffectRegistry.EffectImpact impact = Low, bool repeat = false)
    {
        var probe = new Probe();
        // Registers at chance 100 with a prepare delegate that passes the context through and
        // always succeeds, so only the registry's own rules can refuse the probe.
        world.Registry.Register(id, trigger, impact, 100, (EffectContext c, out EffectContext p) => { p = c; return true; }, probe, null, repeat);
        return probe;
    }

    private static void Fire(World world, EffectTrigger trigger) => trigger.Fire(new EffectContext(world.Player));

    private static void Leave(World world)
    {
        world.Round.StartLeaving();
        world.Round.FinishLeaving();
        world.Run(World.Frame);
    }

    [Fact]
    public void LandingRollsEffectsUnderTheirChanceAndEnabled()
    {
        // Off is disabled and Zero has chance 0, while Mixup is on at 100. Landing therefore
        // changes the map label, and neither probe activates.
        using var world = Quiet(false, "[NaturalEvents]", "StartingCancellationPercent = 0", "[Effects.Mixup]", "Enabled = true",
            "Chance = 100", "[Effects.Off]", "Enabled = false", "[Effects.Zero]", "Chance = 0");
        var off = Add(world, "Off", EffectTrigger.StartedLanding);
        var zero = Add(world, "Zero", EffectTrigger.StartedLanding);
        world.Land();
        Assert.Equal("Casey", world.Round.mapScreenPlayerName.text);
        Assert.Equal((0, 0), (off.On, zero.On));
    }

    [Fact]
    public void CancellationFallsEachVisitUntilResetShip()
    {
        // Cancellation starts at the default 100 and drops 50 per visit, so the first visit
        // refuses A and the third visit lets A through. ResetShip puts the percent back at 100, so
        // B is refused.
        using var world = Quiet(true, "[NaturalEvents]", "CancellationDecreasePerMoon = 50");
        var first = new EffectTrigger();
        var later = new EffectTrigger();
        var a = Add(world, "A", first);
        var b = Add(world, "B", later);
        Fire(world, first);
        Leave(world);
        world.Land();
        Leave(world);
        world.Land();
        Fire(world, first);
        Leave(world);
        world.Round.ResetShip();
        world.Land();
        Fire(world, later);
        Assert.Equal((1, 0), (a.On, b.On));
    }

    [Fact]
    public void ImpactLimitRefusesExtraNaturalEventsUntilTheNextVisit()
    {
        using var world = Quiet(true, "[NaturalEvents]", "StartingCancellationPercent = 0", "MaxHighImpactEventsPerMoon = 1");
        var trigger = new EffectTrigger();
        // Forced has its own trigger and is only started by the chat command.
        var forced = Add(world, "Forced", new EffectTrigger(), High);
        var first = Add(world, "First", trigger, High);
        var second = Add(world, "Second", trigger, High);
        var low = Add(world, "Low", trigger);
        Assert.Equal("Activated Forced.", world.Chat("/event Forced"));
        Fire(world, trigger);
        // The forced activation does not use up the high-impact slot. First takes the slot, so
        // Second is refused, while Low is unaffected.
        Assert.Equal((1, 1, 0, 1), (forced.On, first.On, second.On, low.On));
        Leave(world);
        world.Land();
        Fire(world, trigger);
        // On the next visit the limit starts over, so Second activates. First does not repeat on
        // the visit right after it ran.
        Assert.Equal((1, 1), (first.On, second.On));
    }

    [Fact]
    public void NoRepeatThisVisitOrTheNextUnlessRepeatDuringVisit()
    {
        using var world = Quiet(true, "[NaturalEvents]", "StartingCancellationPercent = 0");
        var trigger = new EffectTrigger();
        var once = Add(world, "Once", trigger);
        var again = Add(world, "Again", trigger, repeat: true);
        var forced = Add(world, "Forced", trigger);
        world.Chat("/event Forced");
        var seen = new List<(int, int, int)>();
        for (var visit = 0; visit < 3; visit++)
        {
            Fire(world, trigger);
            Fire(world, trigger);
            seen.Add((once.On, again.On, forced.On));
            Leave(world);
            world.Land();
        }
        // Visit 1: Once runs once, Again twice (it repeats within the visit), and Forced counts
        // its chat start. On visit 2 none of them run, because each ran the visit before. Visit 3
        // adds one run each, and Again gets two.
        Assert.Equal(new[] { (1, 2, 1), (1, 2, 1), (2, 4, 2) }, seen);
    }

    [Fact]
    public void EffectsEndOnLeavingAndOnDeathButBloodOutlivesDeath()
    {
        using var world = Quiet(true, "[NaturalEvents]", "StartingCancellationPercent = 0", "[Effects.Blood]", "Enabled = true", "Chance = 100");
        var trigger = new EffectTrigger();
        var leaver = Add(world, "Leaver", trigger);
        var walking = EffectTrigger.FacilityWalkingHalfMinuteElapsed;
        // Dier fires on the walking trigger so that it is active when the player dies.
        var dier = Add(world, "Dier", walking);
        Fire(world, trigger);
        Leave(world);
        Assert.Equal((1, 1), (leaver.On, leaver.Off));
        world.Land();
        Fire(world, walking);
        world.Player.KillPlayer(Vector3.zero);
        world.Run(World.Frame);
        Assert.Equal((1, 1), (dier.On, dier.Off));
        world.Round.allPlayerScripts[1].PlayFootstepSound();
        // Blood, the one built-in effect enabled here, still acts after the death: a teammate's
        // footstep adds one blood object.
        Assert.Equal(1, world.Round.bloodObjectsContainer.childCount);
    }
}
