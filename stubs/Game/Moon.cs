// Stands in for the game's moon scenes: Load builds a moon (the round, its players and HUD, the
// ship, the outdoors and the facility) or, asked for "CompanyBuilding", the Company building, as
// plain data on stand-in objects; the host then lands it (StartLanding, FinishLanding). Layout:
// players at the facility's origin facing +z (outdoors at the Company), teammate Blake 1.2 ahead,
// Casey at (-3, 0, 4); the facility lies 200 below.
using System;
using System.Linq;
using Dissonance;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Moon
    {
        const int PlayerLayer = 3, Room = 8, Interactable = 9, Foliage = 10, Colliders = 11, EnemyLayer = 19, ScanLayer = 22;
        const int Walkable = 1 << 0 | 1 << Room | 1 << Colliders;
        static Mesh _cube;

        public static StartOfRound Load(string name)
        {
            bool company = name == "CompanyBuilding";
            _cube = new Mesh { name = "Cube" };
            _cube.SetVertices(Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) - .5f, (i >> 1 & 1) - .5f, (i >> 2 & 1) - .5f)).ToList());
            _cube.subMeshCount = 1;
            _cube.SetIndices(Enumerable.Range(0, 6).SelectMany(f =>
            {
                var q = Enumerable.Range(0, 8).Where(i => (i >> f / 2 & 1) == f % 2).ToArray();
                return new[] { q[0], q[1], q[3], q[0], q[3], q[2] };
            }).ToArray(), MeshTopology.Triangles, 0);

            // Prefabs: map objects, enemies, scrap, the round's own.
            var turret = Prefab("TurretContainer", typeof(NetworkObject));
            var gun = Add<Turret>("Turret", turret.transform);
            gun.detectPlayerSFX = Clip("TurretSeePlayer");
            gun.mainAudio = Source("TurretAudio", gun.transform);
            Box("TurretBody", gun.transform, new(0, .75f, 0), new(.6f, 1.5f, .6f));
            Add<Light>("TurretLight", gun.transform, new(0, 1.4f, .3f));
            ScanNode(turret.transform, "Turret", 1, 20);

            var mine = Prefab("Landmine", typeof(NetworkObject));
            var landmine = Go("Landmine", mine.transform, default, typeof(Landmine), typeof(Animator), typeof(PlayAudioAnimationEvent)).GetComponent<Landmine>();
            landmine.mineAnimator = landmine.GetComponent<Animator>();
            landmine.mineAnimator.runtimeAnimatorController = new RuntimeAnimatorController
            {
                name = "Landmine",
                animationClips = new[] { new AnimationClip { name = "LandmineIdle", length = 1.5f }, new AnimationClip { name = "MineTrigger", length = .5f } },
            };
            landmine.mineDetonate = Clip("MineDetonate", 2);
            var beep = landmine.GetComponent<PlayAudioAnimationEvent>();
            beep.audioToPlay = Source("MineAudio", landmine.transform);
            beep.audioToPlay.maxDistance = 15;
            beep.audioToPlay.gameObject.AddComponent<OccludeAudio>().useReverb = true;
            beep.audioClip = Clip("MineBeep", .2f);
            foreach (var light in new[] { "BrightLight", "IndirectLight" })
                Add<Light>(light, landmine.transform, new(0, .1f, 0));
            Go("MineMesh", landmine.transform, default, typeof(MeshFilter), typeof(MeshRenderer)).GetComponent<MeshFilter>().sharedMesh = _cube;
            ScanNode(mine.transform, "Landmine", 1, 10);

            var bracken = Prefab("Flowerman", typeof(FlowermanAI));
            var flowerman = bracken.GetComponent<FlowermanAI>();
            flowerman.creatureVoice = Source("CreatureVoice", bracken.transform);
            flowerman.creatureAngerVoice = Source("AngerVoice", bracken.transform, Clip("BrackenAnger", 2));
            var dog = Prefab("MouthDog", typeof(MouthDogAI)).GetComponent<MouthDogAI>();
            dog.breathingSFX = Clip("DogBreathing", 2);
            dog.creatureVoice = Source("CreatureVoice", dog.transform);
            var giant = Prefab("ForestGiant", typeof(ForestGiantAI));
            var stomp = Add<PlayAudioAnimationEvent>("AnimationContainer", giant.transform);
            stomp.audioToPlay = Source("FootstepAudio", stomp.transform);
            stomp.randomClips = new[] { Clip("GiantStomp1"), Clip("GiantStomp2") };

            var shovelItem = new Item { itemName = "Shovel", dropSFX = Clip("ShovelDrop", .5f), toolTips = new[] { "Swing : [LMB]" } };
            var scrap = new[] { Scrap("Gold bar", 40, 90), Scrap("Toy robot", 30, 70) };
            var spawnables = new[] { turret, mine }.Select(p => new SpawnableMapObject { prefabToSpawn = p }).ToArray();
            SpawnableEnemyWithRarity Enemy(Component ai) => new() { enemyType = new EnemyType { enemyPrefab = ai.gameObject } };
            var levels = new[]
            {
                new SelectableLevel { PlanetName = "1 Testmoon", sceneName = "Testmoon", spawnableMapObjects = spawnables, Enemies = { Enemy(flowerman) },
                    OutsideEnemies = { Enemy(dog), Enemy(giant.transform) }, spawnableScrap = scrap.Select(i => new SpawnableItemWithRarity { spawnableItem = i }).ToList() },
                new SelectableLevel { PlanetName = "The Company", sceneName = "CompanyBuilding", spawnableMapObjects = new SpawnableMapObject[0] },
            };
            var level = levels[company ? 1 : 0];
            var blood = Prefab("PlayerBlood", typeof(MeshRenderer));
            var explosion = Prefab("Explosion", typeof(ParticleSystem));
            Source("ExplosionAudio", explosion.transform, Clip("Blast", 2)).playOnAwake = true;
            var quicksand = Prefab("Quicksand", typeof(QuicksandTrigger));
            var ragdoll = Prefab("PlayerRagdoll", typeof(DeadBodyInfo)).GetComponent<DeadBodyInfo>();
            ragdoll.radarDot = Go("MapDot", ragdoll.transform, new(0, 1, 0), typeof(MeshRenderer)).transform;

            // The session: round, clock, managers, HUD.
            var round = Add<StartOfRound>("StartOfRound", null);
            var time = Add<TimeOfDay>("TimeOfDay", null);
            var manager = Add<RoundManager>("RoundManager", null);
            var network = Add<GameNetworkManager>("GameNetworkManager", null);
            Add<SoundManager>("SoundManager", null).lowAction = Source("LowAction", SoundManager.Instance.transform, Clip("LowAction", 4));
            Add<ShipBuildModeManager>("ShipBuildModeManager", null);
            var menu = Add<QuickMenuManager>("QuickMenu", null);
            var comms = Add<DissonanceComms>("DissonanceSetup", null);

            var hud = Add<HUDManager>("HUD", null);
            var canvas = Go("Canvas", hud.transform, default, typeof(RectTransform), typeof(Canvas)).transform;
            hud.gameOverAnimator = UI<Animator>("GameOverScreen", canvas);
            hud.itemSlotIcons = Enumerable.Range(0, 4).Select(i => UI<Image>("Slot" + i, canvas)).ToArray();
            hud.itemOnlySlotIcon = UI<Image>("UtilitySlot", canvas);
            hud.holdingTwoHandedItem = UI<Image>("HoldingTwoHanded", canvas);
            hud.scanElements = Enumerable.Range(0, 6).Select(i => (RectTransform)UI<Animator>("ScanMarker" + i, canvas).transform).ToArray();
            foreach (var marker in hud.scanElements) marker.gameObject.SetActive(false);
            hud.clockNumber = UI<TextMeshProUGUI>("Clock", canvas);
            hud.chatTextField = UI<TMP_InputField>("ChatInput", canvas);
            hud.UIAudio = Source("UIAudio", hud.transform);
            hud.breathingUnderwaterAudio = Source("UnderwaterBreathing", hud.transform, Clip("UnderwaterBreathing", 3));

            time.currentLevel = level;
            time.currentDayTimeStarted = true;
            time.currentDayTime = 270;
            time.normalizedTimeOfDay = .25f;
            time.sunAnimator = Add<Animator>("SunAnimContainer", time.transform);
            time.shipLeavingSoonDialogue = new[] { new DialogueSegment { speakerText = "PILOT COMPUTER", bodyText = "Warning: the autopilot leaves at midnight. Return to the ship." } };
            manager.quicksandPrefab = quicksand;
            manager.scrapValueMultiplier = .4f;

            // The ship and the outdoors.
            var scene = SceneManager.CreateScene(level.sceneName);
            var outside = Go("Environment", null, default).transform;
            SceneManager.MoveGameObjectToScene(outside.gameObject, scene);
            Box("Ground", outside, new(0, -.5f, 0), new(200, 1, 200), "Grass");
            var ship = Add<Animator>("HangarShip", null, new(0, 0, -20));
            var map = Add<ManualCameraRenderer>("MapScreen", ship.transform, new(-3, 1.5f, 4));
            Add<Terminal>("Terminal", ship.transform, new(3, 0, 4));
            var teleporter = Add<ShipTeleporter>("Teleporter", ship.transform, new(-3, 0, -4));
            teleporter.IsSpawned = true;
            teleporter.beamUpPlayerBodySFX = Clip("BeamUpPlayerBody", 3);
            teleporter.teleporterBeamUpSFX = Clip("TeleporterBeamUp", 2);
            var dropship = Go("ItemShip", null, new(20, 0, -20), typeof(NetworkObject), typeof(Animator), typeof(ItemDropship), typeof(PlayAudioAnimationEvent), typeof(NavMeshObstacle)).GetComponent<ItemDropship>();
            dropship.shipAnimator = dropship.GetComponent<Animator>();
            dropship.shipAnimator.Play("ItemShipIdleGone");
            var landing = dropship.GetComponent<PlayAudioAnimationEvent>();
            landing.audioToPlay = Source("ItemShipAudio", dropship.transform, Clip("ItemShipFlying", 6));
            landing.audioClip = Clip("ItemShipTouchdown", 1);
            dropship.triggerScript = Trigger("ItemShipTrigger", dropship.transform, new(0, 1, 0), new(3, 2, 3));
            Box("ItemShipBody", dropship.transform, new(0, 2, 0), new(4, 2, 6));

            var origin = new Vector3(0, company ? 0 : -200, 0);
            // The three players start inside the facility, or outdoors at the Company, not in the
            // ship where a real round lands them.
            var players = new[] { Player("Alex", origin, 0, true), Player("Blake", origin + new Vector3(0, 0, 1.2f), 180, false), Player("Casey", origin + new Vector3(-3, 0, 4), 150, false) };
            var shovel = Go("Shovel", null, players[0].transform.TransformPoint(new(.3f, 1, .3f)), typeof(NetworkObject), typeof(Shovel)).GetComponent<Shovel>();
            Go("ShovelMesh", shovel.transform, default, typeof(MeshFilter), typeof(MeshRenderer)).GetComponent<MeshFilter>().sharedMesh = _cube;
            shovel.IsSpawned = shovel.IsOwner = shovel.isHeld = true;
            shovel.itemProperties = shovelItem;
            shovel.shovelMask = 1 << PlayerLayer | 1 << EnemyLayer;
            shovel.playerHeldBy = players[0];
            players[0].ItemSlots[0] = players[0].currentlyHeldObjectServer = shovel;
            foreach (var p in players) p.quickMenuManager = menu;
            network.localPlayerController = players[0];
            comms.Players = players.Select(p => p.voicePlayerState).ToList();

            round.levels = levels;
            round.currentLevel = level;
            round.allItemsList = new AllItemsList { itemsList = { shovelItem, scrap[0], scrap[1] } };
            round.allPlayerScripts = players;
            round.activeCamera = players[0].gameplayCamera;
            round.spectateCamera = Add<Camera>("SpectateCamera", round.transform);
            round.spectateCamera.enabled = false;
            round.spectateCamera.fieldOfView = 90;
            round.walkableSurfacesMask = Walkable;
            round.collidersAndRoomMaskAndDefault = Walkable;
            round.collidersRoomDefaultAndFoliage = Walkable | 1 << Foliage;
            round.elevatorTransform = ship.transform;
            round.bloodObjectsContainer = Go("BloodObjects", round.transform, default).transform;
            round.gameOverCameraHandle = Go("GameOverCameraHandle", ship.transform, new(0, 12, -25)).transform;
            round.gameOverCameraHandle.LookAt(ship.transform.position);
            round.playerBloodPrefab = blood;
            round.explosionPrefab = explosion;
            round.playerRagdolls.Add(ragdoll.gameObject);
            round.HUDSystemAlertSFX = Clip("SystemAlert", 2);
            round.playerFallDeath = Clip("FallDeath", 2);
            round.statusEffectClips = new[] { Clip("QuicksandSinking", 4) };
            round.playerSinkingCurve = AnimationCurve.Linear(0, 0, 1, 1);
            round.footstepSurfaces = new[] { "Concrete", "Grass", "Metal" }.Select(s => new FootstepSurface { surfaceTag = s, clips = new[] { Clip(s + "Step1", .4f), Clip(s + "Step2", .4f) } }).ToArray();
            round.shipAnimator = ship;
            round.otherClientsAnimatorController = new RuntimeAnimatorController { name = "metarigOtherPlayers" };
            round.voiceChatModule = comms;
            round.mapScreen = map;
            map.radarTargets = players.Select(p => new TransformAndName { transform = p.transform, name = p.playerUsername }).ToList();
            map.targetTransformIndex = 1;
            map.targetedPlayer = players[1];
            round.mapScreenPlayerName = UI<TextMeshProUGUI>("PlayerName", map.transform);
            round.mapScreenPlayerName.text = "Blake";

            if (company)
            {
                // The Company building: the sale bell at /BellDinger/Trigger.
                var bell = Add<Animator>("BellDinger", null, new(0, 0, 6));
                SceneManager.MoveGameObjectToScene(bell.gameObject, scene);
                Box("Counter", bell.transform, new(0, .5f, 0), new(4, 1, 1));
                var trigger = Trigger("Trigger", bell.transform, new(0, 1.1f, 0), new(.4f, .4f, .4f));
                var dinger = trigger.gameObject.AddComponent<AnimatedObjectTrigger>();
                dinger.triggerAnimator = bell;
                dinger.animationString = "ring";
                dinger.boolTrueAudios = dinger.boolFalseAudios = new[] { Clip("BellDing", .6f) };
                dinger.thisAudioSource = trigger.gameObject.AddComponent<AudioSource>();
                dinger.thisAudioSource.playOnAwake = false;
                dinger.thisAudioSource.spatialBlend = 1;
                dinger.thisAudioSource.maxDistance = 40;
                trigger.onInteract.AddListener(dinger.TriggerAnimation);
                return round;
            }

            // The facility, 200 below the outdoors, with its main entrance (id 0) and fire exit (id 1).
            Box("FacilityExterior", outside, new(15, 5, 42), new(50, 10, 20));
            var facility = Go("Facility", null, origin).transform;
            SceneManager.MoveGameObjectToScene(facility.gameObject, scene);
            Box("Floor", facility, new(0, -.5f, 0), new(40, 1, 40), "Concrete");
            Box("WallNorth", facility, new(0, 2.5f, 20), new(40, 5, 1));
            Box("WallSouth", facility, new(0, 2.5f, -20), new(40, 5, 1));
            Box("WallEast", facility, new(20, 2.5f, 0), new(1, 5, 40));
            Box("WallWest", facility, new(-20, 2.5f, 0), new(1, 5, 40));
            Box("PartitionWest", facility, new(-8.5f, 2.5f, 10), new(23, 5, .5f));
            Box("PartitionEast", facility, new(12.5f, 2.5f, 10), new(15, 5, .5f));
            Entrance(0, "Main entrance", outside, new(0, 0, 31), 180, facility, new(0, 0, -19.4f), 0);
            Entrance(1, "Fire exit", outside, new(30, 0, 31), 180, facility, new(19.4f, 0, -5), 270);

            var frame = Go("SteelDoor", facility, new(4, 0, 10)).transform;
            var door = Go("Door", frame, default, typeof(Animator), typeof(AnimatedObjectTrigger), typeof(DoorLock), typeof(NavMeshObstacle), typeof(BoxCollider), typeof(AudioSource));
            door.layer = Colliders;
            door.GetComponent<BoxCollider>().center = door.GetComponent<NavMeshObstacle>().center = new(0, 1.25f, 0);
            door.GetComponent<BoxCollider>().size = new(2, 2.5f, .2f);
            door.GetComponent<NavMeshObstacle>().size = new(2, 2.5f, .4f);
            var hinge = door.GetComponent<AnimatedObjectTrigger>();
            hinge.triggerAnimator = door.GetComponent<Animator>();
            hinge.isBool = true;
            hinge.animationString = "open";
            hinge.boolTrueAudios = new[] { Clip("DoorOpen", .8f) };
            hinge.boolFalseAudios = new[] { Clip("DoorClose", .8f) };
            hinge.thisAudioSource = door.GetComponent<AudioSource>();
            hinge.thisAudioSource.playOnAwake = false;
            var doorLock = door.GetComponent<DoorLock>();
            doorLock.doorTrigger = Trigger("DoorTrigger", frame, new(0, 1.25f, 0), new(2, 2.5f, 1));
            doorLock.doorTrigger.onInteract.AddListener(doorLock.OpenOrCloseDoor);

            foreach (var at in new Vector3[] { new(0, 4.5f, 0), new(0, 4.5f, 15), new(10, 4.5f, -10) })
            {
                var light = Go("PoweredLight", facility, at, typeof(Animator), typeof(Light)).GetComponent<Animator>();
                light.SetBool("on", true);
                manager.allPoweredLightsAnimators.Add(light);
            }
            foreach (var at in new Vector3[] { new(-7, 0, 5), new(9, 0, -6) })
                Object.Instantiate(mine, facility.TransformPoint(at), Quaternion.identity, facility);
            Object.Instantiate(turret, facility.TransformPoint(new(12, 0, 15)), Quaternion.Euler(0, 180, 0), facility);
            manager.SpawnedEnemies.Add(Object.Instantiate(flowerman, facility.TransformPoint(new(-15, 0, 15)), Quaternion.identity, facility));
            foreach (var p in players) p.isInsideFactory = true;
            return round;
        }

        static PlayerControllerB Player(string name, Vector3 at, float yaw, bool local)
        {
            var body = Go(name, null, default, typeof(CharacterController), typeof(PlayerControllerB)).transform;
            body.gameObject.layer = PlayerLayer;
            body.gameObject.tag = "Player";
            var p = body.GetComponent<PlayerControllerB>();
            body.SetPositionAndRotation(at, Quaternion.Euler(0, yaw, 0));
            p.playerUsername = name;
            p.thisPlayerBody = body;
            p.thisController = body.GetComponent<CharacterController>();
            p.thisController.center = new(0, 1, 0);
            p.thisController.radius = .4f;
            p.IsSpawned = p.isPlayerControlled = true;
            p.IsOwner = local;
            p.walkableSurfacesNoPlayersMask = Walkable;
            p.meshContainer = Go("ScavengerModel", body, default).transform;
            p.playerBodyAnimator = Add<Animator>("metarig", p.meshContainer);
            var spine = Go("spine", p.playerBodyAnimator.transform, new(0, 1, 0)).transform;
            var head = Go("head", spine, new(0, .6f, 0)).transform;
            p.thisPlayerModel = Add<SkinnedMeshRenderer>("LOD1", p.meshContainer, new(0, .9f, 0));
            p.thisPlayerModel.transform.localScale = new(.8f, 1.8f, .5f);
            p.thisPlayerModel.sharedMesh = _cube;
            p.thisPlayerModel.bones = new[] { p.playerBodyAnimator.transform, spine, head };
            p.thisPlayerModel.rootBone = p.playerBodyAnimator.transform;
            p.gameplayCamera = Add<Camera>("MainCamera", body, new(0, 1.6f, 0));
            p.gameplayCamera.enabled = local;
            p.gameplayCamera.fieldOfView = 66;
            p.localVisor = Go("Visor", p.gameplayCamera.transform, new(0, 0, .1f)).transform;
            p.mapRadarDotAnimator = Add<Animator>("PlayerMapDot", body);
            p.mapRadarDirectionIndicator = Add<MeshRenderer>("DirectionIndicator", p.mapRadarDotAnimator.transform);
            p.usernameAlpha = Add<CanvasGroup>("Username", body, new(0, 2.2f, 0));
            p.nightVisionRadar = Add<Light>("NightVision", body);
            p.movementAudio = Source("MovementAudio", body);
            p.itemAudio = Source("ItemAudio", body);
            p.statusEffectAudio = Source("StatusEffectAudio", body);
            p.beamUpParticle = Add<ParticleSystem>("BeamUpParticle", body);
            var voice = Go("VoiceAudio", body, new(0, 1.6f, 0), typeof(AudioSource), typeof(SamplePlaybackComponent), typeof(VoicePlayback));
            var playback = voice.GetComponent<VoicePlayback>();
            playback.PlayerName = name;
            playback.AudioSource = p.currentVoiceChatAudioSource = voice.GetComponent<AudioSource>();
            playback.AudioSource.playOnAwake = false;
            playback.AudioSource.clip = Clip(name + " voice");
            playback.AudioSource.loop = true;
            playback.AudioSource.spatialBlend = 1;
            playback.AudioSource.maxDistance = 50;
            p.voicePlayerState = new VoicePlayerState { Name = name, IsConnected = true, IsLocalPlayer = local, Playback = playback };
            return p;
        }

        static void Entrance(int id, string header, Transform outside, Vector3 outsideAt, float outsideYaw, Transform facility, Vector3 insideAt, float insideYaw)
        {
            EntranceTeleport Door(Transform parent, Vector3 at, float yaw, bool toBuilding)
            {
                var e = Go(toBuilding ? "EntranceTeleportA" : "EntranceTeleportB", parent, at, typeof(EntranceTeleport), typeof(BoxCollider), typeof(InteractTrigger)).GetComponent<EntranceTeleport>();
                e.gameObject.layer = Interactable;
                e.transform.localRotation = Quaternion.Euler(0, yaw, 0);
                e.entranceId = id;
                e.isEntranceToBuilding = toBuilding;
                e.GetComponent<BoxCollider>().center = new(0, 1.5f, 0);
                e.GetComponent<BoxCollider>().size = new(2, 3, .4f);
                e.entrancePoint = Go("EntrancePoint", e.transform, new(0, 0, 1.5f)).transform;
                e.thisEntranceAnimator = Go("EntranceDoor", e.transform, default, typeof(Animator), typeof(MeshRenderer)).GetComponent<Animator>();
                e.GetComponent<InteractTrigger>().onInteract.AddListener(_ => e.TeleportPlayer());
                ScanNode(e.transform, header, 0, 100).transform.localPosition = new(0, 1.5f, 0);
                return e;
            }
            Door(outside, outsideAt, outsideYaw, true).exitScript = Door(facility, insideAt, insideYaw, false);
        }

        static GameObject Go(string name, Transform parent, Vector3 at, params Type[] types)
        {
            var go = new GameObject(name, types);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            return go;
        }

        static T Add<T>(string name, Transform parent, Vector3 at = default) where T : Component => Go(name, parent, at, typeof(T)).GetComponent<T>();

        static T UI<T>(string name, Transform parent) where T : Component => Go(name, parent, default, typeof(RectTransform), typeof(T)).GetComponent<T>();

        static GameObject Prefab(string name, params Type[] types) => Engine.Asset(new GameObject(name, types));

        static AudioClip Clip(string name, float seconds = 1) => AudioClip.Create(name, (int)(seconds * 48000), 1, 48000, false);

        static AudioSource Source(string name, Transform parent, AudioClip clip = null)
        {
            var source = Add<AudioSource>(name, parent);
            source.playOnAwake = false;
            source.clip = clip;
            return source;
        }

        static GameObject Box(string name, Transform parent, Vector3 at, Vector3 size, string tag = "Untagged")
        {
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = name;
            box.tag = tag;
            box.layer = Room;
            box.transform.SetParent(parent, false);
            box.transform.localPosition = at;
            box.transform.localScale = size;
            box.GetComponent<MeshFilter>().sharedMesh = _cube;
            return box;
        }

        static InteractTrigger Trigger(string name, Transform parent, Vector3 at, Vector3 size)
        {
            var trigger = Go(name, parent, at, typeof(InteractTrigger), typeof(BoxCollider));
            trigger.layer = Interactable;
            trigger.GetComponent<BoxCollider>().size = size;
            trigger.GetComponent<BoxCollider>().isTrigger = true;
            return trigger.GetComponent<InteractTrigger>();
        }

        static ScanNodeProperties ScanNode(Transform parent, string header, int type, int maxRange)
        {
            var node = Go("ScanNode", parent, new(0, .5f, 0), typeof(ScanNodeProperties), typeof(BoxCollider)).GetComponent<ScanNodeProperties>();
            node.gameObject.layer = ScanLayer;
            node.headerText = header;
            node.nodeType = type;
            node.minRange = 1;
            node.maxRange = maxRange;
            return node;
        }

        static Item Scrap(string name, int min, int max)
        {
            var item = new Item { itemName = name, isScrap = true, minValue = min, maxValue = max, dropSFX = Clip(name + " drop", .5f) };
            item.spawnPrefab = Prefab(name, typeof(GrabbableObject));
            item.spawnPrefab.GetComponent<GrabbableObject>().itemProperties = item;
            ScanNode(item.spawnPrefab.transform, name, 2, 13).subText = "Value: ";
            return item;
        }
    }
}
