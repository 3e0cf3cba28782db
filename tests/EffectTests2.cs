/*
 * Tests single effects end to end on a World fixture. Each test starts an effect with the "/event
 * <Id>" chat command, moves simulated time forward with Run, and checks game state or the log text
 * read through the function that Watch returns. Leave ends a visit by calling StartLeaving, then
 * FinishLeaving, then running a short step. The Voices tests first record a teammate's voice with
 * Speak. They then read back one silent block through Silence to see what the effect wrote into
 * it.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Dissonance;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SchizoLC.Tests;

public class EffectTests2
{
    /// <summary>
    /// Regex.Escape makes the brackets and colons in "[sound] ..." lines match literally, so this
    /// counts non-overlapping exact occurrences of the line in the captured text.
    /// </summary>
    static int Count(string text, string line) => Regex.Matches(text, Regex.Escape(line)).Count;

    static void Leave(World world)
    {
        world.Round.StartLeaving();
        world.Round.FinishLeaving();
        // The 0.1 s step lets the state that follows the visit's end settle before the callers
        // assert on it.
        world.Run(.1f);
    }

    [Fact]
    public void MimeMutesTheMicUntilTheShipLeaves()
    {
        using var world = new World();
        // The mute flag lives on the private "_capture" field of DissonanceComms, so Harmony's
        // AccessTools reads it by reflection to check the real capture object.
        var capture = (VoiceCapture)AccessTools.Field(typeof(DissonanceComms), "_capture").GetValue(world.Round.voiceChatModule);
        world.Run(.1f);
        Assert.False(capture.IsMuted);
        Assert.Equal("Activated Mime.", world.Chat("/event Mime"));
        world.Run(.1f);
        Assert.True(capture.IsMuted);
        Leave(world);
        Assert.False(capture.IsMuted);
    }

    [Fact]
    public void MineBeepsAtTheIdleRhythmOnlyInsideTheFacility()
    {
        using var world = new World();
        var output = world.Watch();
        Assert.Equal("Activated Mine.", world.Chat("/event Mine"));
        // Exactly three beeps in 3.2 s means the third beep lands before 3.2 s and any fourth
        // lands after it.
        world.Run(3.2f);
        Assert.Equal(3, Count(output(), "[sound] SchizoLC Mine Beep: MineBeep"));
        world.Player.isInsideFactory = false;
        // A fresh Watch replaces the old reader, so the check below only sees output from after
        // the player left the facility.
        output = world.Watch();
        world.Run(3.2f);
        Assert.DoesNotContain("MineBeep", output());
    }

    [Fact]
    public void MixupSwapsTheNamesOnTheMap()
    {
        using var world = new World();
        var map = world.Round.mapScreen;
        Assert.Equal("Activated Mixup.", world.Chat("/event Mixup"));
        // The label already changes at activation, before any frame runs. Afterwards index 2 shows
        // "Blake", although Blake is index 1 in allPlayerScripts elsewhere in these tests, and
        // index 0 shows "Alex".
        Assert.Equal("Casey", world.Round.mapScreenPlayerName.text);
        map.updateMapTarget(2);
        world.Run(.1f);
        Assert.Equal("Blake", world.Round.mapScreenPlayerName.text);
        map.updateMapTarget(0);
        world.Run(.1f);
        Assert.Equal("Alex", world.Round.mapScreenPlayerName.text);
    }

    [Fact]
    public void MonstersPlayADogOrGiantSoundThenClearUp()
    {
        using var world = new World();
        var output = world.Watch();
        Assert.Equal("Activated Monsters.", world.Chat("/event Monsters"));
        Assert.Contains("[sound] SchizoLC Monster Sound: ", output());
        world.Run(5);
        var dog = Count(output(), "[sound] SchizoLC Monster Sound: DogBreathing");
        var giant = Count(output(), "[sound] SchizoLC Monster Sound: GiantStomp1");
        // Because && binds tighter than ||, this accepts exactly two outcomes: one breath and no
        // stomps, or no breath and 3 or 4 stomps. The captured output is the failure message.
        Assert.True(dog == 1 && giant == 0 || dog == 0 && giant is 3 or 4, output());
        Assert.Null(GameObject.Find("SchizoLC Monster Sound"));
    }

    /// <summary>
    /// Looks the door up by name on every call, so each World gets its own door.
    /// </summary>
    static AnimatedObjectTrigger Door() => GameObject.Find("Door").GetComponent<AnimatedObjectTrigger>();

    [Fact]
    public void PoltergeistFlipsTheDoorFourTimesThenRestoresIt()
    {
        using var world = new World();
        var output = world.Watch();
        Assert.Equal("Activated Poltergeist.", world.Chat("/event Poltergeist"));
        // Activation already sets "open" before any frame runs. Over 3 s the door then goes open,
        // close, open, close and ends closed.
        Assert.True(Door().triggerAnimator.GetBool("open"));
        world.Run(3);
        // Trim drops a trailing '\r' or spaces so the lines compare exactly with the expected
        // array.
        var sounds = output().Split('\n').Where(l => l.StartsWith("[sound] Door:")).Select(l => l.Trim()).ToArray();
        Assert.Equal(new[] { "[sound] Door: DoorOpen", "[sound] Door: DoorClose", "[sound] Door: DoorOpen", "[sound] Door: DoorClose" }, sounds);
        Assert.False(Door().triggerAnimator.GetBool("open"));
    }

    [Fact]
    public void PoltergeistStopsWhenThePlayerReachesOrTheGameDrivesTheDoor()
    {
        // Each stop condition gets a fresh World. true drives the door through its real DoorLock
        // trigger, false moves the player to a spot at the door.
        foreach (var game in new[] { false, true })
        {
            using var world = new World();
            Assert.Equal("Activated Poltergeist.", world.Chat("/event Poltergeist"));
            if (game)
                Door().GetComponent<DoorLock>().doorTrigger.Interact(world.Player.transform);
            else
                world.Player.transform.position = new Vector3(4, -200, 8.5f);
            // Watching starts after the interruption, so any later door sound would mean the
            // effect kept going.
            var output = world.Watch();
            world.Run(3);
            Assert.DoesNotContain("[sound] Door:", output());
            // After a game interaction the door stays open. When the player reaches it, the effect
            // restores the closed state.
            Assert.Equal(game, Door().triggerAnimator.GetBool("open"));
        }
    }

    [Fact]
    public void ScaredRaisesFearButNotForTheDead()
    {
        using var world = new World();
        Assert.Equal("Activated Scared.", world.Chat("/event Scared"));
        Assert.Equal(1f, world.Player.fearLevel);
        // Fear is reset before death, so the 0 read afterwards shows the refused second activation
        // did not raise it.
        world.Player.fearLevel = 0;
        world.Player.KillPlayer(Vector3.zero);
        Assert.StartsWith("Could not activate Scared.", world.Chat("/event Scared"));
        Assert.Equal(0f, world.Player.fearLevel);
    }

    /// <summary>
    /// The "landing" parameter hash is computed once and shared by both Shop tests.
    /// </summary>
    static readonly int Landing = Animator.StringToHash("landing");

    [Fact]
    public void ShopLandsAFakeDropshipThatLeavesWhenRetrieved()
    {
        using var world = new World();
        var real = GameObject.Find("ItemShip").GetComponent<ItemDropship>();
        Assert.Equal("Activated Shop.", world.Chat("/event Shop"));
        world.Run(.2f);
        var root = GameObject.Find("SchizoLC Shop Dropship");
        Assert.True(root.activeInHierarchy);
        var copy = root.transform.Find("ItemShip(Clone)");
        var animator = copy.GetComponent<Animator>();
        Assert.True(animator.GetBool(Landing));
        // The real dropship's animator stays untouched while the copy lands.
        Assert.False(real.shipAnimator.GetBool(Landing));
        // The copy carries no ItemDropship component, so the copy itself runs none of the
        // ItemDropship component's code.
        Assert.Null(copy.GetComponent<ItemDropship>());
        var trigger = copy.Find("ItemShipTrigger").GetComponent<InteractTrigger>();
        Assert.False(trigger.interactable);
        // The test raises the landed animation event by hand. The trigger becomes interactable
        // only after this event.
        copy.GetComponent<ShopAnimationEvents>().ShipLandedAnimationEvent();
        world.Run(.1f);
        Assert.True(trigger.interactable);
        trigger.Interact(world.Player.transform);
        world.Run(.1f);
        Assert.False(animator.GetBool(Landing));
        // Playing "ItemShipIdleGone" by hand stands for the leaving animation finishing. The root
        // is removed within the next 0.1 s.
        animator.Play("ItemShipIdleGone");
        world.Run(.1f);
        Assert.Null(GameObject.Find("SchizoLC Shop Dropship"));
    }

    [Fact]
    public void ShopEndsWhenARealOrderFlies()
    {
        using var world = new World();
        Assert.Equal("Activated Shop.", world.Chat("/event Shop"));
        world.Run(.2f);
        Assert.NotNull(GameObject.Find("SchizoLC Shop Dropship"));
        // Setting the real ship's landing flag is how this test stands for a real order arriving.
        GameObject.Find("ItemShip").GetComponent<Animator>().SetBool(Landing, true);
        world.Run(.1f);
        Assert.Null(GameObject.Find("SchizoLC Shop Dropship"));
    }

    [Fact]
    public void SoloHidesTheOthersUntilItEnds()
    {
        using var world = new World();
        // Skip(1) leaves out the local player at index 0.
        var others = world.Round.allPlayerScripts.Skip(1).ToArray();
        Assert.Equal("Activated Solo.", world.Chat("/event Solo"));
        world.Run(.1f);
        foreach (var p in others)
        {
            Assert.True(p.thisPlayerModel.forceRenderingOff);
            Assert.True(p.currentVoiceChatAudioSource.mute);
            Assert.Equal(0f, p.usernameAlpha.alpha);
        }
        Assert.False(world.Player.thisPlayerModel.forceRenderingOff);
        Assert.Equal("Alex", world.Round.mapScreenPlayerName.text);
        var output = world.Watch();
        world.Round.mapScreen.updateMapTarget(1, false);
        world.Round.mapScreen.updateMapTarget(0, false);
        // Of the two retargets, only the one back to index 0 reaches the network. The switch to
        // hidden teammate 1 produces no "[net]" line.
        Assert.Equal("[net] map target 0", output().Trim());
        Leave(world);
        foreach (var p in others)
        {
            Assert.False(p.thisPlayerModel.forceRenderingOff);
            Assert.False(p.currentVoiceChatAudioSource.mute);
        }
    }

    [Fact]
    public void StepsWalkThenEnd()
    {
        using var world = new World();
        var output = world.Watch();
        Assert.Equal("Activated Steps.", world.Chat("/event Steps"));
        world.Run(8);
        var sounds = output().Split('\n').Where(l => l.StartsWith("[sound] SchizoLC Steps Audio:")).ToArray();
        // Steps are the leading run of ConcreteStep lines, and the allowed range is 3 to 6.
        // Whatever follows them is the ending.
        var steps = sounds.TakeWhile(l => l.Contains(": ConcreteStep")).Count();
        Assert.InRange(steps, 3, 6);
        // Split(": ")[1] keeps the clip name after the audio source name.
        var ending = sounds.Skip(steps).Select(l => l.Split(": ")[1].Trim()).ToArray();
        Assert.True(ending.Length == 0 || ending.Length == 1 && new[] { "Gold bar drop", "Toy robot drop", "FallDeath", "MineDetonate" }.Contains(ending[0]), output());
        // Fear ends at 1 exactly when the ending was FallDeath or MineDetonate. Gold bar drop, Toy
        // robot drop and no ending leave fear below 1.
        Assert.Equal(ending is ["FallDeath"] or ["MineDetonate"], world.Player.fearLevel == 1);
        Assert.DoesNotContain("Blast", output());
        Assert.Null(GameObject.Find("SchizoLC Steps"));
    }

    [Fact]
    public void StepsStopWhenThePlayerTeleports()
    {
        using var world = new World();
        Assert.Equal("Activated Steps.", world.Chat("/event Steps"));
        world.Run(.1f);
        // Teleporting to the current position still counts as a teleport and stops the walk.
        world.Player.TeleportPlayer(world.Player.transform.position);
        var output = world.Watch();
        world.Run(5);
        Assert.DoesNotContain("[sound]", output());
        Assert.Null(GameObject.Find("SchizoLC Steps"));
    }

    [Fact]
    public void TeleportingBeamsUpWithoutMoving()
    {
        using var world = new World();
        var at = world.Player.transform.position;
        var output = world.Watch();
        Assert.Equal("Activated Teleporting.", world.Chat("/event Teleporting"));
        Assert.Contains("[sound] SchizoLC Teleporting Audio: BeamUpPlayerBody", output());
        Assert.True(world.Player.beamUpParticle.isPlaying);
        world.Run(2.9f);
        // TeleporterBeamUp is still absent at 2.9 s but present by 3.1 s, so it plays inside that
        // window. The player's position never changes.
        Assert.DoesNotContain("TeleporterBeamUp", output());
        world.Run(.2f);
        Assert.Contains("[sound] SchizoLC Teleporting Audio: TeleporterBeamUp", output());
        Assert.False(world.Player.beamUpParticle.isPlaying);
        Assert.Equal(at, world.Player.transform.position);
    }

    [Fact]
    public void TeleportingStopsOnARealTeleport()
    {
        using var world = new World();
        Assert.Equal("Activated Teleporting.", world.Chat("/event Teleporting"));
        world.Run(.5f);
        // The real teleport comes 0.5 s in, before the fake beam-up would finish.
        world.Player.TeleportPlayer(world.Player.transform.position);
        var output = world.Watch();
        world.Run(.1f);
        Assert.False(world.Player.beamUpParticle.isPlaying);
        world.Run(3);
        Assert.DoesNotContain("TeleporterBeamUp", output());
    }

    [Fact]
    public void TimeToSellRingsTheBell()
    {
        // The world is loaded with "CompanyBuilding", and each test in this pair expects six dings
        // in six seconds.
        using var world = new World("CompanyBuilding");
        var output = world.Watch();
        Assert.Equal("Activated TimeToSell.", world.Chat("/event TimeToSell"));
        world.Run(6);
        Assert.Equal(6, Count(output(), "[sound] SchizoLC Sell Bell: BellDing"));
    }

    [Fact]
    public void TimeToSellRingsWhenWalkingUpToTheBell()
    {
        // Zero cancellation and a 100 chance let the bell fire without a chat command, but only
        // after the player walks up to it.
        using var world = new World("CompanyBuilding", true, "[NaturalEvents]", "StartingCancellationPercent = 0",
            "[Effects.TimeToSell]", "Chance = 100");
        var output = world.Watch();
        world.Run(1);
        Assert.DoesNotContain("BellDing", output());
        world.Player.transform.position = new Vector3(0, 0, 4);
        world.Run(6);
        Assert.Equal(6, Count(output(), "[sound] SchizoLC Sell Bell: BellDing"));
    }

    static PlayerControllerB Blake(World world) => world.Round.allPlayerScripts[1];

    static SamplePlaybackComponent Speak(World world, Func<int, float> voice)
    {
        var mic = Blake(world).currentVoiceChatAudioSource.GetComponent<SamplePlaybackComponent>();
        // The session is marked active for 0.1 s before feeding, so the effect sees the teammate
        // speaking while the samples arrive.
        mic.HasActiveSession = true;
        world.Run(.1f);
        // Pushes 48000 frames in 100 blocks of 480. Each block holds interleaved stereo with both
        // channels set to voice(frame index). The Voices tests treat this as one second of speech.
        for (var k = 0; k < 48000; k += 480)
        {
            var data = new float[960];
            for (var i = 0; i < 480; i++) data[2 * i] = data[2 * i + 1] = voice(k + i);
            mic.OnAudioFilterRead(data, 2);
        }
        mic.HasActiveSession = false;
        return mic;
    }

    static float[] Silence(SamplePlaybackComponent mic)
    {
        // A zeroed block goes through the filter, so any non-zero value in the result was written
        // by the effect.
        var data = new float[960];
        mic.OnAudioFilterRead(data, 2);
        return data;
    }

    [Fact]
    public void VoicesReplaceTheLiveVoiceWithItReversed()
    {
        using var world = new World();
        // The voice is a ramp where frame k holds k/48000, so the reversed replay can be read back
        // as frame numbers.
        var mic = Speak(world, k => k / 48000f);
        Assert.Equal("Activated Voices.", world.Chat("/event Voices"));
        world.Run(.5f);
        Assert.True(Blake(world).currentVoiceChatAudioSource.isPlaying);
        var data = Silence(mic);
        // Reversed playback starts with the last recorded frame, 47999, on both channels, then
        // 47998. Stereo index 958 is frame 479, so it holds 47999 − 479 = 47520.
        Assert.Equal(47999 / 48000f, data[0]);
        Assert.Equal(47999 / 48000f, data[1]);
        Assert.Equal(47998 / 48000f, data[2]);
        Assert.Equal(47520 / 48000f, data[958]);
    }

    [Fact]
    public void VoicesKeepNoQuietSecondAndEndWithTheVisit()
    {
        using var world = new World();
        var mic = Speak(world, k => .001f);
        Assert.Equal("Activated Voices.", world.Chat("/event Voices"));
        // A second of .001 samples is not replayed, so the silent block stays all zeros.
        Assert.All(Silence(mic), s => Assert.Equal(0f, s));
        Speak(world, k => .5f);
        // A constant .5 voice reads the same forwards and backwards, so every sample of the replay
        // is .5.
        Assert.All(Silence(mic), s => Assert.Equal(.5f, s));
        Leave(world);
        Assert.All(Silence(mic), s => Assert.Equal(0f, s));
        Assert.False(Blake(world).currentVoiceChatAudioSource.isPlaying);
    }

    [Fact]
    public void WhereHidesTheNearestTeammateAndHisSteps()
    {
        using var world = new World();
        var blake = Blake(world);
        var casey = world.Round.allPlayerScripts[2];
        Assert.Equal("Activated Where.", world.Chat("/event Where"));
        world.Run(.1f);
        // Blake is hidden and Casey is not, so the effect picks Blake and leaves Casey alone.
        Assert.True(blake.thisPlayerModel.forceRenderingOff);
        Assert.Equal(0f, blake.usernameAlpha.alpha);
        Assert.False(casey.thisPlayerModel.forceRenderingOff);
        var output = world.Watch();
        blake.PlayFootstepSound();
        // The hidden teammate's footsteps make no sound, while Casey's footsteps still play.
        Assert.DoesNotContain("[sound]", output());
        casey.PlayFootstepSound();
        Assert.Contains("[sound] MovementAudio: ConcreteStep", output());
    }

    [Fact]
    public void WhereRefusesWhileSoloRuns()
    {
        using var world = new World();
        Assert.Equal("Activated Solo.", world.Chat("/event Solo"));
        // StartsWith is used because the refusal message continues after the first sentence.
        Assert.StartsWith("Could not activate Where.", world.Chat("/event Where"));
    }

    [Fact]
    public void WhereHidesATeammateWhoLeftSightUntilUnwatched()
    {
        // Low- and high-impact natural events are capped at zero, and Where gets a 100 chance, so
        // it can start on its own.
        using var world = new World(null, true, "[NaturalEvents]", "StartingCancellationPercent = 0",
            "MaxLowImpactEventsPerMoon = 0", "MaxHighImpactEventsPerMoon = 0", "[Effects.Where]", "Chance = 100");
        var blake = Blake(world);
        world.Run(.5f);
        // The player turns away and back, with Blake still at his start.
        world.Player.transform.rotation = Quaternion.Euler(0, 180, 0);
        world.Run(.5f);
        world.Player.transform.rotation = Quaternion.identity;
        world.Run(.5f);
        Assert.False(blake.thisPlayerModel.forceRenderingOff);
        // Moving Blake to this spot makes him leave the player's sight. He is hidden 0.5 s later
        // and visible again after 10 more seconds.
        blake.transform.position = new Vector3(0, -200, -3);
        world.Run(.5f);
        Assert.True(blake.thisPlayerModel.forceRenderingOff);
        world.Run(10);
        Assert.False(blake.thisPlayerModel.forceRenderingOff);
    }
}
