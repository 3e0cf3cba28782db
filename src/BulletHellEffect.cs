/*
 * Hides every turret and plays a turret detection sound at random intervals. Activate records the
 * player, builds a single AudioSource from the first turret prefab that has usable audio, then
 * hides all turrets already in the scene. A Harmony postfix on Turret.Start hides turrets created
 * later, reaching the effect through a static instance set in InstallPatches. Hide records exactly
 * what it changed in three lists, so Deactivate undoes only those changes. LateUpdate runs the
 * sound timer and resets it whenever the player or ship conditions fail.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SchizoLC;

internal sealed class BulletHellEffect : EffectModule, IEffect<EffectContext>
{
    private const int ScanNodeLayer = 22;
    private const float MinAimDelay = 15f;
    private const float MaxAimDelay = 25f;

    /// <summary>
    /// Read by the static patch class, which has no other way to reach the effect; Dispose clears
    /// it only while it still points here.
    /// </summary>
    private static BulletHellEffect _instance;
    private readonly List<Renderer> _hiddenRenderers = new();
    private readonly List<GameObject> _hiddenLights = new();
    private readonly List<Collider> _disabledScanColliders = new();

    private bool _active;
    private PlayerControllerB _player;
    private AudioSource _aimAudio;
    /// <summary>
    /// Time of the next sound in Time.timeAsDouble seconds; null means the next eligible frame
    /// schedules a fresh delay instead of playing at once.
    /// </summary>
    private double? _nextAimAt;

    public override void Register(EffectRegistry registry)
    {
        registry.Register(
            "BulletHell",
            EffectTrigger.StartedLanding,
            EffectRegistry.EffectImpact.High,
            2f,
            this
        );
    }

    public override void InstallPatches(Harmony harmony)
    {
        harmony.CreateClassProcessor(typeof(TurretStartPatch)).Patch();
        _instance = this;
    }

    public void Activate(EffectContext context)
    {
        _active = true;
        _player = context.Player;
        _nextAimAt = null;
        if (_aimAudio == null
            && StartOfRound.Instance is { } startOfRound
            && startOfRound.levels != null
        )
        {
            // Level prefabs are searched first so the sound can exist even when no turret is in
            // the scene; the outer break stops at the first prefab that yields audio.
            foreach (var level in startOfRound.levels)
            {
                if (level == null || level.spawnableMapObjects == null)
                {
                    continue;
                }

                foreach (var spawnable in level.spawnableMapObjects)
                {
                    var prefab = spawnable?.prefabToSpawn;
                    if (prefab != null && TryCreateAimAudio(prefab.GetComponentInChildren<Turret>(true)))
                    {
                        break;
                    }
                }

                if (_aimAudio != null)
                {
                    break;
                }
            }
        }

        // Including inactive objects also catches turrets that are disabled now but may be enabled
        // during the effect.
        foreach (var turret in Object.FindObjectsByType<Turret>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            Hide(turret);
        }
    }

    private bool TryCreateAimAudio(Turret turret)
    {
        if (turret == null || turret.detectPlayerSFX == null || turret.mainAudio == null)
        {
            return false;
        }

        var sourceObject = new GameObject("SchizoLC Turret Aim");
        _aimAudio = sourceObject.AddComponent<AudioSource>();
        _aimAudio.playOnAwake = false;
        _aimAudio.clip = turret.detectPlayerSFX;
        _aimAudio.outputAudioMixerGroup = turret.mainAudio.outputAudioMixerGroup;
        _aimAudio.volume = turret.mainAudio.volume;
        _aimAudio.pitch = turret.mainAudio.pitch;
        return true;
    }

    public override void LateUpdate()
    {
        if (_aimAudio == null)
        {
            return;
        }

        var startOfRound = StartOfRound.Instance;
        // Any failed condition stops a playing sound and drops the schedule, so the next eligible
        // frame starts a full 15 to 25 second wait.
        if (startOfRound == null
            || !startOfRound.shipHasLanded
            || startOfRound.shipIsLeaving
            || _player == null
            || _player.isPlayerDead
            || EffectContext.GetLocation(_player) != EffectLocation.Facility
        )
        {
            if (_aimAudio.isPlaying)
            {
                _aimAudio.Stop();
            }

            _nextAimAt = null;
            return;
        }

        var now = Time.timeAsDouble;
        // Example: becoming eligible at now=100 might schedule 118.4; frames before that return
        // early, then the sound plays and the next time falls between 133.4 and 143.4.
        var next = _nextAimAt ?? (now + Random.Range(MinAimDelay, MaxAimDelay));
        _nextAimAt = next;
        if (now < next)
        {
            return;
        }

        _aimAudio.Play();
        _nextAimAt = now + Random.Range(MinAimDelay, MaxAimDelay);
    }

    private void Hide(Turret turret)
    {
        if (_aimAudio == null)
        {
            // Falls back to this turret's own audio when Activate found no prefab with usable
            // clips.
            TryCreateAimAudio(turret);
        }

        // Working from the network object root covers the whole turret, including parts above the
        // Turret component's own object.
        var networkObject = turret.GetComponentInParent<Unity.Netcode.NetworkObject>(true);
        var root = networkObject != null ? networkObject.gameObject : turret.gameObject;

        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers already forced off are neither changed nor recorded, so Deactivate never
            // reveals something that other code hid.
            if (!renderer.forceRenderingOff)
            {
                renderer.forceRenderingOff = true;
                _hiddenRenderers.Add(renderer);
            }
        }

        foreach (var light in root.GetComponentsInChildren<Light>(true))
        {
            var go = light.gameObject;
            // Only leaf objects holding nothing but a Transform, a Light and HDRP light data are
            // switched off, so no other component or child goes inactive with the light. The root
            // is excluded because switching it off would disable the whole turret.
            if (go.activeSelf
                && go != root
                && light.transform.childCount == 0
                && System.Array.TrueForAll(light.GetComponents<Component>(), IsLightComponent)
            )
            {
                go.SetActive(false);
                _hiddenLights.Add(go);
            }
        }

        var hudManager = HUDManager.Instance;
        foreach (var node in root.GetComponentsInChildren<ScanNodeProperties>(true))
        {
            if (node.gameObject.layer != ScanNodeLayer)
            {
                continue;
            }

            // Disabled colliders keep the node from being scanned again, and the HUD removal
            // clears a marker that is already showing.
            foreach (var collider in node.GetComponents<Collider>())
            {
                if (collider.enabled)
                {
                    collider.enabled = false;
                    _disabledScanColliders.Add(collider);
                }
            }

            if (hudManager != null)
            {
                HudScanner.RemoveNode(hudManager, node);
            }
        }
    }

    private static bool IsLightComponent(Component component)
    {
        // The HDRP type is matched by its full name, so this check needs no compile-time reference
        // to that type.
        return component is Transform
            || component is Light
            || (component != null
                && component.GetType().FullName == "UnityEngine.Rendering.HighDefinition.HDAdditionalLightData");
    }

    public void Deactivate()
    {
        _active = false;
        if (_aimAudio != null)
        {
            _aimAudio.Stop();
            Object.Destroy(_aimAudio.gameObject);
        }

        _aimAudio = null;
        _player = null;
        _nextAimAt = null;

        // The null checks skip objects destroyed while they were hidden.
        foreach (var renderer in _hiddenRenderers)
        {
            if (renderer != null)
            {
                renderer.forceRenderingOff = false;
            }
        }

        foreach (var light in _hiddenLights)
        {
            if (light != null)
            {
                light.SetActive(true);
            }
        }

        foreach (var collider in _disabledScanColliders)
        {
            if (collider != null)
            {
                collider.enabled = true;
            }
        }

        // The lists are cleared so a later activation cannot restore stale entries.
        _hiddenRenderers.Clear();
        _hiddenLights.Clear();
        _disabledScanColliders.Clear();
    }

    public override void Dispose()
    {
        if (_instance == this)
        {
            _instance = null;
        }
    }

    [HarmonyPatch(typeof(Turret), "Start")]
    private static class TurretStartPatch
    {
        private static void Postfix(Turret __instance)
        {
            if (_instance is { _active: true } effect)
            {
                effect.Hide(__instance);
            }
        }
    }
}
