/*
 * Tests the argument checks in EffectRegistry.Register and the facts that EffectContext works out
 * from the player: where the player is, and whether a teammate who can be heard is in range.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace SchizoLC.Tests;

public class RegistryTests
{
    sealed class Probe : IEffect<EffectContext>
    {
        public void Activate(EffectContext context) { }
        public void Deactivate() { }
    }

    sealed class IntProbe : IEffect<int>
    {
        public void Activate(int context) { }
        public void Deactivate() { }
    }

    /// <summary>
    /// Sets prepared to 0 and compares it with 0, so this always returns true.
    /// </summary>
    static bool Ready(EffectContext context, out int prepared) => (prepared = 0) == 0;

    [Fact]
    public void RegisterRefusesBadRegistrations()
    {
        // Each run writes its config in a fresh temporary folder, which finally deletes.
        var folder = Directory.CreateTempSubdirectory("schizo").FullName;
        try
        {
            var registry = new EffectRegistry(new ConfigFile(Path.Combine(folder, "x.cfg"), false));
            var trigger = new EffectTrigger();
            var probe = new Probe();
            void Add(string id, float chance = 1) => registry.Register(id, trigger, EffectRegistry.EffectImpact.Low, chance, probe);

            // The chance bounds 0 and 100 are both accepted.
            Add("Zero", 0);
            Add("Full", 100);
            Assert.Equal("trigger", Assert.Throws<ArgumentNullException>(() => registry.Register("A", null, EffectRegistry.EffectImpact.Low, 1, probe)).ParamName);
            Assert.Throws<ArgumentException>(() => Add(""));
            Assert.Throws<ArgumentException>(() => Add(" A"));
            // "zero" differs from the registered "Zero" only by case, so ids clash regardless of
            // case.
            Assert.Throws<ArgumentException>(() => Add("zero"));
            Assert.Throws<ArgumentOutOfRangeException>(() => Add("A", -0.1f));
            Assert.Throws<ArgumentOutOfRangeException>(() => Add("A", 100.1f));
            Assert.Throws<ArgumentOutOfRangeException>(() => Add("A", float.NaN));
            Assert.Throws<ArgumentNullException>(() => registry.Register("A", trigger, EffectRegistry.EffectImpact.Low, 1, (IEffect<EffectContext>) null));
            Assert.Throws<ArgumentNullException>(() => registry.Register<int>("A", trigger, EffectRegistry.EffectImpact.Low, 1, null, new IntProbe()));
            Assert.Throws<ArgumentNullException>(() => registry.Register<int>("A", trigger, EffectRegistry.EffectImpact.Low, 1, Ready, null));
            // "A" still registers after all the refused calls, so none of them claimed the id.
            Add("A");
            registry.Dispose();
            // After Dispose, Register throws ObjectDisposedException instead of registering.
            Assert.Throws<ObjectDisposedException>(() => Add("B"));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Theory]
    [InlineData(true, true, true, EffectLocation.Ship)]
    [InlineData(true, false, true, EffectLocation.Facility)]
    [InlineData(true, false, false, EffectLocation.Outdoors)]
    [InlineData(false, false, false, EffectLocation.Unknown)]
    public void LocationComesFromTheShipThenTheFactoryFlag(bool player, bool inShip, bool inFactory, EffectLocation expected)
    {
        using var world = new World();
        world.Player.isInHangarShipRoom = inShip;
        world.Player.isInsideFactory = inFactory;
        // The ship flag wins over the factory flag. A null player gives Unknown whatever the flags
        // say.
        Assert.Equal(expected, new EffectContext(player ? world.Player : null).Location);
    }

    [Theory]
    [InlineData("inside", false)]
    [InlineData("edge", true)]
    [InlineData("muted", true)]
    [InlineData("disconnected", true)]
    [InlineData("dead", true)]
    [InlineData("silent", true)]
    public void OnlyAnAudibleTeammateInRangeBreaksBeingAlone(string change, bool alone)
    {
        using var world = new World();
        var blake = world.Round.allPlayerScripts[1];
        // Only the local player and Blake are left, so Blake is the only possible teammate.
        world.Round.allPlayerScripts = new[] { world.Player, blake };
        blake.transform.position = world.Player.gameplayCamera.transform.position + new Vector3(0, 0, 2);
        // Blake stands 2 units from the camera. A max distance of exactly 2 counts as out of
        // range, and 2.01 counts as in range.
        blake.currentVoiceChatAudioSource.maxDistance = change == "edge" ? 2 : 2.01f;
        var voice = blake.voicePlayerState;
        voice.IsLocallyMuted = change == "muted";
        voice.IsConnected = change != "disconnected";
        blake.isPlayerDead = change == "dead";
        // Every case except "inside" breaks one condition: muted, disconnected, dead, or volume 0.
        // Each of them leaves the player alone.
        voice.Volume = change == "silent" ? 0 : 1;

        var context = new EffectContext(world.Player);
        Assert.Equal(alone, context.IsAlone);
        if (!alone)
            Assert.Same(blake, Assert.Single(context.NearbyPlayers));
    }
}
