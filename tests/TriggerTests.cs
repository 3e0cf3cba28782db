/*
 * Tests when the static EffectTrigger instances fire. Counts subscribes to every one of them and
 * tallies firings while the test drives the world through landing, time passing in the facility or
 * outdoors, being alone, walking, jumping and picking up items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace SchizoLC.Tests;

public class TriggerTests
{
    // Counts each firing of the static triggers, listed in declaration order.
    private sealed class Counts : IDisposable
    {
        /// <summary>
        /// Collects every public static field of EffectTrigger by reflection, with its name, and
        /// casts each value to EffectTrigger.
        /// </summary>
        private readonly (string Name, EffectTrigger Trigger)[] _triggers = typeof(EffectTrigger)
            .GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => (f.Name, (EffectTrigger) f.GetValue(null))).ToArray();
        private readonly Dictionary<EffectTrigger, int> _counts = new();

        public Counts()
        {
            foreach (var (_, trigger) in _triggers)
                trigger.Fired += Count;
        }

        /// <summary>
        /// GetValueOrDefault yields 0 on a trigger's first firing.
        /// </summary>
        private void Count(EffectTrigger trigger, EffectContext context) => _counts[trigger] = _counts.GetValueOrDefault(trigger) + 1;

        /// <summary>
        /// Lists only triggers that fired, as "Name:count", so each expected string names exactly
        /// the firings that happened.
        /// </summary>
        public override string ToString() =>
            string.Join(" ", _triggers.Where(t => _counts.ContainsKey(t.Trigger)).Select(t => $"{t.Name}:{_counts[t.Trigger]}"));

        /// <summary>
        /// Unsubscribing matters because the triggers are static and would otherwise keep counting
        /// in later worlds.
        /// </summary>
        public void Dispose()
        {
            foreach (var (_, trigger) in _triggers)
                trigger.Fired -= Count;
        }
    }

    // Walks back and forth at 0.45 of full input, turning each second, then stands still.
    private static void Walk(World world, int seconds)
    {
        for (var s = 0; s < seconds; s++)
        {
            // The direction flips every second, so the player walks back and forth.
            world.Player.moveAction.value = new Vector2(0, s % 2 == 0 ? .45f : -.45f);
            world.Run(1);
        }
        world.Player.moveAction.value = Vector2.zero;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TimedTriggersFireByPlaceAloneAndWalking(bool facility)
    {
        using var world = new World(land: false);
        PlayerControllerB blake = world.Round.allPlayerScripts[1], casey = world.Round.allPlayerScripts[2];
        if (!facility)
            foreach (var player in world.Round.allPlayerScripts)
            {
                // Everyone is raised by the same 200 units, so the distances between players stay
                // the same outdoors.
                player.isInsideFactory = false;
                player.transform.position += Vector3.up * 200;
            }
        using var counts = new Counts();
        world.Land();
        // Twelve seconds among teammates fire only StartedLanding.
        world.Run(12);
        var amongTeammates = counts.ToString();
        // With Blake dead and Casey 60 units away, the player is alone.
        blake.isPlayerDead = true;
        casey.transform.position += Vector3.right * 60;
        Walk(world, 20);
        var walked20 = counts.ToString();
        world.Run(12);
        Walk(world, 11);
        world.Run(19);
        blake.isPlayerDead = false;
        world.Run(1);
        blake.isPlayerDead = true;
        world.Run(9);
        // At 84 s after landing, the moon has passed two half-minutes. In the facility run, 60 s
        // have also passed, and 31 s of walking give one walking half-minute.
        var alone9 = counts.ToString();
        // Blake was revived for a second and died again 11 s before the final count. The second
        // BecameAlone appears only in these last 2 s, between 9 and 11 s after he died again.
        world.Run(2);
        var place = facility
            ? "FacilityAloneIntervalElapsed:2 MoonHalfMinuteElapsed:2 FacilityHalfMinuteElapsed:2 FacilityMinuteElapsed:1 FacilityWalkingHalfMinuteElapsed:1"
            : "MoonHalfMinuteElapsed:2 OutdoorsMinuteElapsed:1 OutdoorsWalkingHalfMinuteElapsed:1";
        Assert.Equal("StartedLanding:1", amongTeammates);
        Assert.Equal($"StartedLanding:1 BecameAlone:1 MoonHalfMinuteElapsed:1{(facility ? " FacilityHalfMinuteElapsed:1" : "")}", walked20);
        Assert.Equal($"StartedLanding:1 BecameAlone:1 {place}", alone9);
        Assert.Equal($"StartedLanding:1 BecameAlone:2 {place}", counts.ToString());
    }

    [Fact]
    public void JumpAndPickUpFireForTheLocalPlayerOnly()
    {
        using var world = new World();
        using var counts = new Counts();
        var teammate = world.Round.allPlayerScripts[1];
        teammate.Jump_performed(default);
        teammate.currentlyGrabbingObject = new GameObject("Toy robot", typeof(GrabbableObject)).GetComponent<GrabbableObject>();
        teammate.BeginGrabObject();
        world.Player.ScrollMouse_performed(default);
        // A teammate's jump and pickup, and the local player's scroll, fire nothing.
        Assert.Equal("", counts.ToString());
        world.Player.Jump_performed(default);
        world.Player.currentlyGrabbingObject = new GameObject("Gold bar", typeof(GrabbableObject)).GetComponent<GrabbableObject>();
        world.Player.BeginGrabObject();
        // Only the local player's jump and pickup count, and each fires once.
        Assert.Equal("Jumped:1 PickedUpItem:1", counts.ToString());
    }
}
