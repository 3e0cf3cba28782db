/*
 * Checks each effect end to end: every test builds a World, starts one effect either through the
 * chat command or through config that makes it start by itself, then advances simulated time with
 * Run. The checks read the output log of sounds, dialogue and HUD text, the state of scene
 * objects, and camera values captured while frames render, which can differ from what the camera
 * holds between frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace SchizoLC.Tests;

public class EffectTests
{
    /// <summary>
    /// Inside point that the local player stands at in these tests; a camera height of -198.4 is
    /// this y plus the 1.6 eye height that the Height test sees at ground level.
    /// </summary>
    static readonly Vector3 Facility = new(0, -200, 0);

    /// <summary>
    /// Asserts the exact reply, so an effect that refuses to start fails the test right at
    /// activation.
    /// </summary>
    static void Activated(World world, string id) => Assert.Equal($"Activated {id}.", world.Chat("/event " + id));

    /// <summary>
    /// Config lines under which the named effect starts by itself rather than through the command:
    /// its Chance is 100 and StartingCancellationPercent is 0.
    /// </summary>
    static string[] Natural(string id) => ["[NaturalEvents]", "StartingCancellationPercent = 0", $"[Effects.{id}]", "Chance = 100"];

    // Values read while the frame renders, after the mod's own render hooks.
    static List<T> WhileRendering<T>(Func<T> read)
    {
        var seen = new List<T>();
        // Adds one entry for each rendered frame, so [^1] is the last frame and Min spans every
        // frame since the call.
        RenderPipelineManager.beginContextRendering += (_, _) => seen.Add(read());
        return seen;
    }

    /// <summary>
    /// Vectors count as equal when they are less than .01 apart.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < .01f, $"{actual} is not {expected}");

    static void Walk(PlayerControllerB player, Vector3 at, float yaw)
    {
        player.transform.SetPositionAndRotation(at, Quaternion.Euler(0, yaw, 0));
        // Holds forward input; yaw 0 walks toward +z and yaw 180 toward -z.
        player.moveAction.value = new Vector2(0, 1);
    }

    [Fact]
    public void AlmostHere_TurnsViewToExitThenTeleportsThrough()
    {
        using var world = new World();
        var camera = world.Player.gameplayCamera;
        Activated(world, "AlmostHere");
        var view = WhileRendering(() => (camera.transform.forward, camera.fieldOfView));
        Assert.Contains("[sound] SchizoLC Almost Here Sound: LowAction", world.Output);
        world.Run(1.8f);
        // The rendered view faces -z with a field of view above 80, while the camera reads 66
        // between frames, so the turn shows only while frames render.
        Assert.True(view[^1].forward.z < -.5f, $"view {view[^1].forward}");
        Assert.True(view[^1].fieldOfView > 80);
        Assert.Equal(66, camera.fieldOfView);
        // Until the teleport the player is still inside; .4 s later they stand outside at z 29.5,
        // facing +z.
        Assert.True(world.Player.isInsideFactory);
        world.Run(.4f);
        Assert.False(world.Player.isInsideFactory);
        Near(new Vector3(0, 0, 29.5f), world.Player.transform.position);
        Near(Vector3.forward, camera.transform.forward);
    }

    [Fact]
    public void AlmostHere_FiresWhenWalkingAtTheExit()
    {
        using var world = new World(config: Natural("AlmostHere"));
        // Starts 13 behind Facility and walks toward -z, with nothing but the config to start the
        // effect.
        Walk(world.Player, Facility + new Vector3(0, 0, -13), 180);
        // Starting at 0 is harmless, because every z inside the building on this walk is below 0.
        var nearest = 0f;
        for (var t = 0f; t < 4; t += World.Frame)
        {
            world.Run(World.Frame);
            if (world.Player.isInsideFactory)
                nearest = Mathf.Min(nearest, world.Player.transform.position.z);
        }
        Assert.Contains("[sound] SchizoLC Almost Here Sound: LowAction", world.Output);
        // The player must pass -15 but stop at least grabDistance short of -19.4, so the effect
        // fires while that point is still within reach.
        Assert.InRange(nearest, -19.4f + world.Player.grabDistance, -15);
        Assert.False(world.Player.isInsideFactory);
        // After the teleport the player is back at ground height 0.
        Assert.Equal(0, world.Player.transform.position.y, 3);
    }

    [Fact]
    public void Blood_LeavesDecalsUnderFootstepsUntilTheShipLeaves()
    {
        using var world = new World();
        Activated(world, "Blood");
        var blood = world.Round.bloodObjectsContainer;
        world.Player.PlayFootstepSound();
        world.Round.allPlayerScripts[1].PlayFootstepSound();
        // Each player's footstep leaves one decal, one from the local player and one from the
        // teammate.
        Assert.Equal(2, blood.childCount);
        var decal = blood.GetChild(0).position;
        Assert.Equal(Facility.x, decal.x, 3);
        // The local player's decal sits under their feet, within one unit above the -200 floor.
        Assert.InRange(decal.y, -200f, -199f);
        world.Round.StartLeaving();
        world.Run(.1f);
        // Once the ship starts leaving, all decals are gone within .1 s.
        Assert.Equal(0, blood.childCount);
    }

    [Fact]
    public void BulletHell_HidesTurretsAndPlaysDetection()
    {
        using var world = new World();
        var turret = Object.FindObjectOfType<Turret>();
        Activated(world, "BulletHell");
        var sound = world.Watch();
        // Every renderer on the turret is forced off, including those on inactive objects, and no
        // Light is found among its active children.
        Assert.All(turret.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.forceRenderingOff));
        Assert.Null(turret.GetComponentInChildren<Light>());
        Assert.False(turret.transform.parent.GetComponentInChildren<ScanNodeProperties>().GetComponent<Collider>().enabled);
        world.Run(14.9f);
        // No detection sound in the first 14.9 s, but one arrives by 25.1 s.
        Assert.DoesNotContain("TurretSeePlayer", sound());
        world.Run(10.2f);
        Assert.Contains("[sound] SchizoLC Turret Aim: TurretSeePlayer", sound());
    }

    [Fact]
    public void BulletHell_HidesTurretsSpawnedLater()
    {
        using var world = new World();
        Activated(world, "BulletHell");
        var prefab = world.Round.currentLevel.spawnableMapObjects.First(m => m.prefabToSpawn.name == "TurretContainer").prefabToSpawn;
        // Spawned after activation, so this checks that the effect also reaches turrets that did
        // not exist when it started.
        var late = Object.Instantiate(prefab, Facility + new Vector3(-10, 0, -10), Quaternion.identity);
        world.Run(.1f);
        Assert.All(late.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.forceRenderingOff));
    }

    [Fact]
    public void Derealization_MeshesDriftAndTheAlertRises()
    {
        using var world = new World();
        var floor = GameObject.Find("Facility/Floor").GetComponent<MeshFilter>();
        var original = floor.sharedMesh;
        Activated(world, "Derealization");
        Assert.Contains("[sound] SchizoLC Derealization: SystemAlert", world.Output);
        var alert = GameObject.Find("SchizoLC Derealization").GetComponent<AudioSource>();
        world.Run(1);
        // After 1 s the floor draws a different mesh, and its vertices move again during the next
        // second.
        Assert.NotSame(original, floor.sharedMesh);
        var before = new List<Vector3>();
        floor.sharedMesh.GetVertices(before);
        var quiet = alert.volume;
        world.Run(1);
        var after = new List<Vector3>();
        floor.sharedMesh.GetVertices(after);
        Assert.NotEqual(before, after);
        // The alert grows by at least .1 in volume over that second, starting from at least .1.
        Assert.InRange(quiet, .1f, alert.volume - .1f);
        world.Run(2.2f);
        // At 4.2 s the original mesh is back and the alert object has been destroyed.
        Assert.Same(original, floor.sharedMesh);
        Assert.Null(GameObject.Find("SchizoLC Derealization"));
    }

    [Fact]
    public void Derealization_SlowsWalkingAndLooking()
    {
        using var world = new World();
        var body = world.Player.thisPlayerBody;
        world.Player.moveAction.value = new Vector2(0, 1);
        world.Player.lookAction.value = new Vector2(1, 0);
        (float Walked, float Turned) Second()
        {
            // Measures one second of held forward and turn input: distance walked and yaw turned.
            var (start, yaw) = (body.position, body.eulerAngles.y);
            world.Run(1);
            return ((body.position - start).magnitude, Mathf.DeltaAngle(yaw, body.eulerAngles.y));
        }
        var free = Second();
        Activated(world, "Derealization");
        // Waits half a second so the slowdown is already in force when the measurement starts.
        world.Run(.5f);
        var slowed = Second();
        // Both must drop below 90% of the free values while staying above .1.
        Assert.InRange(slowed.Walked, .1f, free.Walked * .9f);
        Assert.InRange(slowed.Turned, .1f, free.Turned * .9f);
    }

    [Fact]
    public void Drowning_PlaysTheSinkAndDipsTheRenderedCamera()
    {
        using var world = new World();
        var camera = world.Player.gameplayCamera.transform;
        Activated(world, "Drowning");
        var heights = WhileRendering(() => camera.position.y);
        Assert.Contains("[sound] SchizoLC Drowning Sound: QuicksandSinking", world.Output);
        world.Run(3.1f);
        // The lowest rendered height must lie between -198.4 - 1.68 = -200.08 and -198.4 - 1.5 =
        // -199.9.
        Assert.InRange(heights.Min(), -198.4f - 2.8f * .6f, -198.4f - 1.5f);
        Assert.Equal(-198.4f, heights[^1], 3);
        // After 3.1 s both the last rendered frame and the camera are back at eye height.
        Assert.Equal(-198.4f, camera.position.y, 3);
    }

    [Fact]
    public void Drowning_BlocksTheOtherViewEffects()
    {
        using var world = new World();
        Activated(world, "Drowning");
        foreach (var id in new[] { "Derealization", "Height", "AlmostHere" })
            Assert.StartsWith("Could not activate " + id, world.Chat("/event " + id));
    }

    [Fact]
    public void EmptyHands_HidesTheHeldItemThenGivesItBack()
    {
        using var world = new World();
        var shovel = world.Player.currentlyHeldObjectServer;
        var mesh = shovel.GetComponentInChildren<Renderer>();
        var icon = HUDManager.Instance.itemSlotIcons[0];
        Activated(world, "EmptyHands");
        // The item stays visible at first and only vanishes around the 2.1 s mark, together with
        // the drop sound.
        Assert.False(mesh.forceRenderingOff);
        world.Run(2.1f);
        Assert.Contains("[sound] ItemAudio: ShovelDrop", world.Output);
        Assert.True(mesh.forceRenderingOff);
        Assert.Equal(0, icon.color.a);
        Assert.True(world.Player.playerBodyAnimator.GetBool("cancelHolding"));
        world.Player.Discard_performed(default);
        // Trying to discard while the item is hidden does not take it from the player.
        Assert.Same(shovel, world.Player.currentlyHeldObjectServer);
        world.Run(3.1f);
        Assert.False(mesh.forceRenderingOff);
        // By 5.2 s the mesh, the slot icon and the holding pose are all back.
        Assert.Equal(1, icon.color.a);
        Assert.False(world.Player.playerBodyAnimator.GetBool("cancelHolding"));
        Assert.Same(shovel, world.Player.currentlyHeldObjectServer);
    }

    [Fact]
    public void Height_ReplaysAFallOffTheLedgeThenBlinks()
    {
        using var world = new World();
        var player = world.Player;
        var pit = GameObject.CreatePrimitive(PrimitiveType.Cube);
        pit.layer = 8;
        // A 40 by 40 cube centred at z 120 covers z 100 to 140, and its top face lies at y -60.5 +
        // .5 = -60.
        pit.transform.position = new Vector3(0, -60.5f, 120);
        pit.transform.localScale = new Vector3(40, 1, 40);
        player.isInsideFactory = false;
        // The player stands outside at z 97.5, walking toward +z, toward the edge of the pit.
        Walk(player, new Vector3(0, 0, 97.5f), 0);
        world.Run(.3f);
        Activated(world, "Height");
        var camera = player.gameplayCamera.transform;
        var heights = WhileRendering(() => camera.position.y);
        GameObject blackout = null;
        // Waits for the blackout for up to 300 frames, so a missing blackout ends the loop instead
        // of hanging.
        for (var i = 0; i < 300 && blackout == null; i++)
        {
            world.Run(World.Frame);
            blackout = GameObject.Find("SchizoLC Blackout");
        }
        Assert.True(heights.Min() < -50, $"lowest view {heights.Min()}");
        Assert.Contains("[sound] UIAudio: FallDeath", world.Output);
        // The fall is only shown: the real player stays at ground height, between z 98 and 100.
        Assert.InRange(player.transform.position.z, 98f, 100f);
        Assert.Equal(0, player.transform.position.y, 3);
        Assert.True(blackout.GetComponent<Image>().enabled);
        Assert.True(HUDManager.Instance.gameOverAnimator.GetBool("revive"));
        world.Run(.2f);
        Assert.False(blackout.GetComponent<Image>().enabled);
        // .2 s later the blackout is off and the camera is back at the ground plus the 1.6 eye
        // height.
        Assert.Equal(1.6f, camera.position.y, 3);
    }

    [Fact]
    public void HitWho_SwingsAtTheTeammateInReach()
    {
        using var world = new World();
        var blake = world.Round.allPlayerScripts[1];
        Activated(world, "HitWho");
        world.Run(1);
        // One second after activation the teammate has lost exactly one health point.
        Assert.Equal(99, blake.health);
    }

    [Fact]
    public void HitWho_RefusesWithNoTeammateInReach()
    {
        using var world = new World();
        var blake = world.Round.allPlayerScripts[1];
        // Four units ahead of the player counts as out of reach, so the command is refused and the
        // teammate is not hit.
        blake.transform.position = Facility + new Vector3(0, 0, 4);
        Assert.StartsWith("Could not activate HitWho", world.Chat("/event HitWho"));
        world.Run(1);
        Assert.Equal(100, blake.health);
    }

    [Fact]
    public void IsItLoot_MinesScanAsScrap()
    {
        using var world = new World();
        var mines = Object.FindObjectsOfType<Landmine>();
        Activated(world, "IsItLoot");
        var nodes = mines.Select(m => m.transform.parent.GetComponentInChildren<ScanNodeProperties>()).ToArray();
        Assert.Equal(2, nodes.Length);
        foreach (var (mine, node) in mines.Zip(nodes))
        {
            // Each mine's scan node now reads as scrap with one of two names, node type 2, a value
            // from 12 to 35, and a matching value line.
            Assert.Contains(node.headerText, new[] { "Gold bar", "Toy robot" });
            Assert.Equal(2, node.nodeType);
            Assert.InRange(node.scrapValue, 12, 35);
            Assert.Equal($"Value: ${node.scrapValue}", node.subText);
            Assert.False(mine.transform.Find("BrightLight").gameObject.activeSelf);
            // Mines are also silenced and their light turned off, so only scanning tells them
            // apart.
            Assert.All(mine.GetComponentsInChildren<AudioSource>(true), s => Assert.True(s.mute));
        }
        HUDManager.Instance.PingScan_performed(default);
        // A scan adds the fake values to the scrap total like real scrap.
        Assert.Equal(nodes.Sum(n => n.scrapValue), HUDManager.Instance.totalScrapScanned);

        // Past its range, a mine in plain view is left off the scan.
        var hud = HUDManager.Instance;
        hud.scanNodes.Clear();
        // Clears the earlier scan so that the totals below count only the second scan.
        hud.totalScrapScanned = 0;
        var eye = world.Player.gameplayCamera.transform;
        // Puts the first mine 60 units straight ahead of the camera.
        mines[0].transform.parent.position = eye.position + eye.forward * 60;
        hud.PingScan_performed(default);
        Assert.DoesNotContain(nodes[0], hud.scanNodes.Values);
        Assert.Equal(nodes[1].scrapValue, hud.totalScrapScanned);
    }

    [Fact]
    public void IsItMe_ADoubleAppearsThenGoesOnceSeen()
    {
        using var world = new World();
        Activated(world, "IsItMe");
        var copy = GameObject.Find("SchizoLC Is It Me");
        Assert.Contains("[sound] SchizoLC Is It Me: BrackenAnger", world.Output);
        // The double appears 3 units ahead of the player, facing back toward them.
        Near(Facility + new Vector3(0, 0, 3), copy.transform.position);
        Near(-Vector3.forward, copy.transform.forward);
        var mesh = copy.GetComponentInChildren<SkinnedMeshRenderer>();
        Assert.Same(world.Player.thisPlayerModel.sharedMesh, mesh.sharedMesh);
        // It reuses the player's mesh but moves bones of its own, so the player's skeleton is left
        // untouched.
        Assert.All(mesh.bones, b => Assert.True(b.IsChildOf(copy.transform)));
        world.Run(1.5f);
        Assert.NotNull(GameObject.Find("SchizoLC Is It Me"));
        world.Run(1);
        // It is still present at 1.5 s and gone by 2.5 s.
        Assert.Null(GameObject.Find("SchizoLC Is It Me"));
        // After the double is removed, every player bone still exists under the player.
        Assert.All(world.Player.thisPlayerModel.bones, b => Assert.True(b != null && b.IsChildOf(world.Player.transform)));
    }

    [Fact]
    public void IsItMe_AppearsInTheDoorwayWalkedThrough()
    {
        using var world = new World(config: Natural("IsItMe"));
        var player = world.Player;
        player.transform.position = Facility + new Vector3(4, 0, 7);
        // Opens the door with the player standing in front of it, then walks them through toward
        // +z.
        Object.FindObjectOfType<DoorLock>().doorTrigger.Interact(player.transform);
        Walk(player, player.transform.position, 0);
        world.Run(2);
        var copy = GameObject.Find("SchizoLC Is It Me");
        Assert.NotNull(copy);
        // The double shows up at z 10 from Facility, 3 units past where the walk began.
        Near(Facility + new Vector3(4, 0, 10), copy.transform.position);
    }

    [Fact]
    public void Late_ReadsTheLeavingDialogueAndShowsTheEveningClock()
    {
        using var world = new World();
        Activated(world, "Late");
        Assert.Contains("[dialogue] PILOT COMPUTER: Warning: the autopilot leaves at midnight.", world.Output);
        Assert.Contains("[hud] clock 11:00 PM", world.Output);
        var sun = TimeOfDay.Instance.sunAnimator;
        // The sun is set to 17/18 of its timeOfDay range and moves less than .1/18 in one second.
        Assert.Equal(17 / 18f, sun.GetFloat("timeOfDay"), 3);
        world.Run(1);
        Assert.InRange(sun.GetFloat("timeOfDay"), 17 / 18f, 17.1f / 18);
        Assert.Equal("11:00 PM", HUDManager.Instance.clockNumber.text);
    }

    [Fact]
    public void Late_ClockRunsOnToMidnightThenTheRealTimeReturns()
    {
        using var world = new World();
        Activated(world, "Late");
        world.Run(30);
        // 30 s later the clock reads 11:30, so each real second advances it by one minute.
        Assert.Equal("11:30 PM", HUDManager.Instance.clockNumber.text);
        world.Run(31);
        // By 61 s the fake midnight has passed and the clock shows the real time of day again.
        Assert.Equal("11:30 AM", HUDManager.Instance.clockNumber.text);
    }

    [Fact]
    public void Leaving_AnnouncesAnEarlyDeparture()
    {
        using var world = new World();
        Activated(world, "Leaving");
        // The announcement names a departure time and a cast vote.
        Assert.Contains("[dialogue] : Ship autopilot will leave at 12:18 PM. A vote has been cast.", world.Output);
    }

    [Fact]
    public void LightsOff_KeepsLightsOffThenRestoresThem()
    {
        using var world = new World();
        var lights = RoundManager.Instance.allPoweredLightsAnimators;
        Activated(world, "LightsOff");
        world.Run(.1f);
        Assert.All(lights, l => Assert.False(l.GetBool("on")));
        world.Round.StartLeaving();
        world.Round.FinishLeaving();
        world.Run(.1f);
        // After the ship leaves, the lights come back on.
        Assert.All(lights, l => Assert.True(l.GetBool("on")));
    }

    [Fact]
    public void LightsOff_OverridesTheGameThenKeepsItsLastPowerRequest()
    {
        using var world = new World();
        var lights = RoundManager.Instance.allPoweredLightsAnimators;
        Activated(world, "LightsOff");
        // The game's own call to turn the lights on is held off while the effect runs.
        RoundManager.Instance.TurnOnAllLights(true);
        world.Run(.1f);
        Assert.All(lights, l => Assert.False(l.GetBool("on")));
        RoundManager.Instance.TurnOnAllLights(false);
        world.Round.StartLeaving();
        world.Round.FinishLeaving();
        world.Run(.1f);
        // The game's last request was "off", so the lights stay off after the effect ends instead
        // of going back on.
        Assert.All(lights, l => Assert.False(l.GetBool("on")));
    }

    [Fact]
    public void Mainless_BoardsUpTheMainEntranceAndRefusesIt()
    {
        using var world = new World();
        var entrances = Object.FindObjectsOfType<EntranceTeleport>();
        // Main entrances have entranceId 0: one on the outside and one inside the building.
        var main = entrances.Where(e => e.entranceId == 0).ToArray();
        Activated(world, "Mainless");
        Assert.All(main, e => Assert.False(e.GetComponent<InteractTrigger>().interactable));
        Assert.All(main, e => Assert.True(e.thisEntranceAnimator.GetComponent<Renderer>().forceRenderingOff));
        Assert.All(main, e => Assert.False(e.GetComponentInChildren<ScanNodeProperties>().GetComponent<Collider>().enabled));
        // One barricade is placed for each of the two main entrance objects.
        Assert.Equal(2, Object.FindObjectsOfType<Transform>().Count(t => t.name == "SchizoLC Mainless Barricade"));
        var inside = main.Single(e => !e.isEntranceToBuilding);
        inside.TeleportPlayer();
        Assert.True(world.Player.isInsideFactory);
        // Using the boarded inner door leaves the player inside at Facility.
        Near(Facility, world.Player.transform.position);
        entrances.Single(e => e.entranceId == 1 && !e.isEntranceToBuilding).TeleportPlayer();
        // The other entrance still works and takes the player outside.
        Near(new Vector3(30, 0, 29.5f), world.Player.transform.position);
    }
}
