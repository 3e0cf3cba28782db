/*
 * Makes every other crew member vanish for the local player. Their renderers, voice and other
 * audio, username, radar dot, dead body and held item are suppressed, and static body markers are
 * placed on the radar at their positions. Refresh runs on Activate and on every LateUpdate,
 * re-adding each current component to two Suppression trackers that remember original values and
 * restore anything not re-added that frame. The static _active field holds the one running
 * instance; Harmony patches read it to keep the radar monitor, the terminal's name command and
 * walkie-talkie audio off hidden players. Deactivate restores everything and clears _active.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SchizoLC;

// Hides every other crew member from the local player. Singleton, so a second activation
// must not overwrite the first one's restore handles.
internal sealed class SoloEffect : EffectModule, IEffect<EffectContext>
{
    /// <summary>
    /// The one running instance; null whenever no Solo effect is active. The patch classes read it
    /// directly.
    /// </summary>
    private static SoloEffect _active;
    internal static bool IsActive => _active != null;

    /// <summary>
    /// Suppression turns forceRenderingOff on and restores each renderer's own earlier value.
    /// </summary>
    private readonly Suppression<Renderer> _renderers = new(renderer => renderer.forceRenderingOff, (renderer, value) => renderer.forceRenderingOff = value);
    private readonly Suppression<AudioSource> _audio = new(source => source.mute, (source, value) => source.mute = value);
    /// <summary>
    /// Reused scratch lists for GetComponentsInChildren, which refills the given list on each call.
    /// </summary>
    private readonly List<Renderer> _rendererBuffer = new();
    private readonly List<AudioSource> _audioBuffer = new();
    /// <summary>
    /// Radar markers created on activation; destroyed in Deactivate.
    /// </summary>
    private readonly List<Transform> _bodyMarkers = new();
    private StartOfRound _round;
    private PlayerControllerB _player;

    public override void Register(EffectRegistry registry)
    {
        registry.Register("Solo", EffectTrigger.BecameAlone, EffectRegistry.EffectImpact.High,
            2.0f, this, CanActivate);
    }

    private bool CanActivate(EffectContext context)
    {
        StartOfRound round = StartOfRound.Instance;
        // Refuses while another instance is active or before the players' ship has landed.
        if (_active != null || round == null || !round.shipHasLanded)
        {
            return false;
        }
        // There must be at least one other living, controlled player, otherwise there is nobody to
        // hide.
        foreach (PlayerControllerB candidate in round.allPlayerScripts)
        {
            if (candidate != null && candidate != context.Player && candidate.isPlayerControlled && !candidate.isPlayerDead)
            {
                return true;
            }
        }
        return false;
    }

    public void Activate(EffectContext context)
    {
        // A second activation returns here, so the first instance keeps its restore state.
        if (_active != null) { return; }
        WhereEffect.CancelActive();
        _round = StartOfRound.Instance;
        _player = context.Player;
        // _active is set before Refresh, because Refresh does nothing unless this instance is the
        // active one.
        _active = this;
        CreateBodyMarkers();
        Refresh();
    }

    private void CreateBodyMarkers()
    {
        // The first ragdoll entry only supplies a radar dot prototype; with none available, no
        // markers are made.
        if (_round == null || _round.playerRagdolls.Count == 0) { return; }
        GameObject ragdoll = _round.playerRagdolls[0];
        Transform prototype = ragdoll != null ? ragdoll.GetComponent<DeadBodyInfo>()?.radarDot : null;
        if (prototype == null) { return; }

        foreach (PlayerControllerB player in _round.allPlayerScripts)
        {
            if (!HidesPlayer(player)) { continue; }
            Transform anchor = player.transform;
            if (player.isPlayerDead)
            {
                DeadBodyInfo body = player.deadBody;
                // Dead players are marked at their body's radar dot, and only if that dot is
                // currently shown.
                if (body == null || body.radarDot == null || !body.radarDot.gameObject.activeInHierarchy) { continue; }
                anchor = body.radarDot;
            }
            else if (!player.isPlayerControlled)
            {
                // Players that are neither dead nor controlled, such as empty slots, get no
                // marker.
                continue;
            }

            // Each marker is a static copy placed once with only the yaw of its anchor; it does
            // not follow the player afterwards.
            Transform marker = Object.Instantiate(prototype, anchor.position, Quaternion.Euler(0, anchor.eulerAngles.y, 0));
            _bodyMarkers.Add(marker);
        }
    }

    public override void LateUpdate()
    {
        Refresh();
    }

    private void Refresh()
    {
        if (!ReferenceEquals(_active, this)) { return; }

        GameNetworkManager networkManager = GameNetworkManager.Instance;
        // Ending the round, returning to the ship phase, or a change of round or local player ends
        // the effect and restores everything.
        if (_round == null || !ReferenceEquals(_round, StartOfRound.Instance) || _round.inShipPhase ||
            _player == null || networkManager == null || !ReferenceEquals(networkManager.localPlayerController, _player))
        {
            Deactivate();
            return;
        }

        // Re-adding every hidden player each frame is what keeps their components marked as seen;
        // anything no longer reached here is restored by RestoreMissing below.
        foreach (PlayerControllerB player in _round.allPlayerScripts)
        {
            if (HidesPlayer(player))
            {
                HidePlayerPresentation(player);
            }
        }
        // Runs after the players' voice sources are added, because it checks the audio tracker for
        // them.
        MuteRadioPlayback();
        _renderers.RestoreMissing();
        _audio.RestoreMissing();
    }

    private void HidePlayerPresentation(PlayerControllerB player)
    {
        HidePresentation(player);
        _audio.Add(player.currentVoiceChatAudioSource);
        if (player.usernameAlpha != null)
        {
            // Written every frame, since it is applied directly rather than through a Suppression
            // tracker.
            player.usernameAlpha.alpha = 0;
        }

        HidePresentation(player.mapRadarDotAnimator);
        _renderers.Add(player.mapRadarDirectionIndicator);
        if (player.deadBody != null)
        {
            HidePresentation(player.deadBody);
            HidePresentation(player.deadBody.radarDot);
            HidePresentation(player.deadBody.detachedHeadObject);
        }

        GrabbableObject grabbable = player.currentlyHeldObjectServer;
        // The item is only hidden while it still reports this player as its holder.
        if (grabbable != null && grabbable.playerHeldBy == player)
        {
            // The held item lives outside the player hierarchy.
            HidePresentation(grabbable);
        }
    }

    private void MuteRadioPlayback()
    {
        foreach (WalkieTalkie walkieTalkie in WalkieTalkie.allWalkieTalkies)
        {
            if (walkieTalkie == null) { continue; }
            // Mute the hidden sender's sources without muting a live sender reaching that speaker.
            foreach (KeyValuePair<AudioSource, AudioSource> playback in RadioPlayback(walkieTalkie))
            {
                // Only entries whose key is already suppressed have their value muted; other
                // entries are left as they are.
                if (_audio.Contains(playback.Key))
                {
                    _audio.Add(playback.Value);
                }
            }
        }
    }

    public void Deactivate()
    {
        if (!ReferenceEquals(_active, this)) { return; }
        // _active is cleared first so the patches stop redirecting right away.
        _active = null;
        foreach (Transform marker in _bodyMarkers)
        {
            if (marker != null) { Object.Destroy(marker.gameObject); }
        }
        _bodyMarkers.Clear();
        // RestoreAll puts every tracked renderer and audio source back to the value it had before
        // the effect touched it.
        _renderers.RestoreAll();
        _audio.RestoreAll();
        _rendererBuffer.Clear();
        _audioBuffer.Clear();
        _round = null;
        _player = null;
    }

    internal static bool HidesPlayerLocally(PlayerControllerB player) => _active?.HidesPlayer(player) == true;

    private bool HidesPlayer(PlayerControllerB player) =>
        _player != null && player != null && player != _player;

    private void HidePresentation(Component root)
    {
        if (root == null) { return; }
        // Inactive children are included, so parts that become active later are already
        // suppressed.
        root.GetComponentsInChildren(true, _rendererBuffer);
        foreach (Renderer renderer in _rendererBuffer)
        {
            _renderers.Add(renderer);
        }
        root.GetComponentsInChildren(true, _audioBuffer);
        foreach (AudioSource source in _audioBuffer)
        {
            _audio.Add(source);
        }
    }

    public override void InstallPatches(Harmony harmony)
    {
        // Each nested patch class is applied explicitly, together with the effect's other patches.
        harmony.CreateClassProcessor(typeof(RadarUpdatePatch)).Patch();
        harmony.CreateClassProcessor(typeof(RadarNextPatch)).Patch();
        harmony.CreateClassProcessor(typeof(RadarSwitchPatch)).Patch();
        harmony.CreateClassProcessor(typeof(RadarNamePatch)).Patch();
        harmony.CreateClassProcessor(typeof(RadioAudioPatch)).Patch();
        harmony.CreateClassProcessor(typeof(RadioTransmissionPatch)).Patch();
    }

    private bool HidesRadarTarget(ManualCameraRenderer radar, int index)
    {
        // Only the main map screen is redirected; an out-of-range index or any other renderer is
        // never treated as hidden.
        if (_round == null || _player == null || radar == null || radar != _round.mapScreen ||
            index < 0 || index >= radar.radarTargets.Count) { return false; }
        TransformAndName target = radar.radarTargets[index];
        // Non-player targets are never hidden, nor is the local player's own target.
        return target is { isNonPlayer: false } && target.transform != _player.transform;
    }

    /// <summary>
    /// Returns -1 when the local player is not among the radar targets; callers then leave the
    /// target alone.
    /// </summary>
    private int LocalRadarIndex(ManualCameraRenderer radar) =>
        radar.radarTargets.FindIndex(target => target != null && target.transform == _player.transform);

    // Applies and restores one local presentation property.
    private sealed class Suppression<T> where T : Component
    {
        private readonly Func<T, bool> _get;
        private readonly Action<T, bool> _set;
        /// <summary>
        /// Value each component had before its first suppression; the entry stays until that
        /// component is restored.
        /// </summary>
        private readonly Dictionary<T, bool> _original = new();
        /// <summary>
        /// Components added since the last RestoreMissing; anything tracked but absent here gets
        /// restored.
        /// </summary>
        private readonly HashSet<T> _seen = new();
        /// <summary>
        /// Scratch list, so entries are not removed from the dictionary while it is being
        /// enumerated.
        /// </summary>
        private readonly List<T> _stale = new();

        public Suppression(Func<T, bool> get, Action<T, bool> set)
        {
            _get = get;
            _set = set;
        }

        public bool Contains(T component) => component != null && _original.ContainsKey(component);

        public void Add(T component)
        {
            // A repeat Add in the same frame returns here and leaves the component untouched.
            if (component == null || !_seen.Add(component)) { return; }
            // TryAdd keeps the first recorded value. A renderer first seen with forceRenderingOff
            // false stores false; a later frame reads true but keeps false; when it is no longer
            // added, RestoreMissing sets it back to false and drops it.
            _original.TryAdd(component, _get(component));
            _set(component, true);
        }

        public void RestoreMissing()
        {
            foreach (KeyValuePair<T, bool> entry in _original)
            {
                T component = entry.Key;
                bool original = entry.Value;
                if (!_seen.Contains(component))
                {
                    _stale.Add(component);
                    // Destroyed components compare equal to null in Unity, so they are only
                    // removed from tracking, not written to.
                    if (component != null) { _set(component, original); }
                }
            }
            foreach (T component in _stale)
            {
                _original.Remove(component);
            }
            _stale.Clear();
            _seen.Clear();
        }

        public void RestoreAll()
        {
            // Clearing the seen set makes every tracked component count as missing, so all of them
            // are restored and dropped.
            _seen.Clear();
            RestoreMissing();
        }
    }

    /// <summary>
    /// Reads the walkie-talkie's private audioSourcesReceiving dictionary by name.
    /// </summary>
    private static readonly AccessTools.FieldRef<WalkieTalkie, Dictionary<AudioSource, AudioSource>> RadioPlayback =
        AccessTools.FieldRefAccess<WalkieTalkie, Dictionary<AudioSource, AudioSource>>("audioSourcesReceiving");

    // Moves the monitor off a hidden player and onto the local one.
    [HarmonyPatch(typeof(ManualCameraRenderer), "Update")]
    private static class RadarUpdatePatch
    {
        private static void Prefix(ManualCameraRenderer __instance)
        {
            SoloEffect active = _active;
            // Acts only when the monitor is currently on a hidden target and the local player can
            // be found among the radar targets.
            if (active == null || !active.HidesRadarTarget(__instance, __instance.targetTransformIndex)) { return; }
            int localIndex = active.LocalRadarIndex(__instance);
            if (localIndex < 0) { return; }
            PlayerControllerB targeted = __instance.targetedPlayer;
            if (targeted != null)
            {
                // Turns off the previous target's night-vision radar objects before the monitor
                // moves away from it.
                if (targeted.nightVisionRadar != null) { targeted.nightVisionRadar.enabled = false; }
                if (targeted.deadBody != null && targeted.deadBody.nightVisionRadar != null)
                {
                    targeted.deadBody.nightVisionRadar.enabled = false;
                }
            }
            __instance.targetTransformIndex = localIndex;
            __instance.targetedPlayer = active._player;
            __instance.UpdateRadarTargetName();
        }
    }

    [HarmonyPatch(typeof(ManualCameraRenderer), "GetRadarTargetIndexPlusOne")]
    private static class RadarNextPatch
    {
        private static void Postfix(ManualCameraRenderer __instance, ref int __result)
        {
            SoloEffect active = _active;
            if (active == null) { return; }
            int count = __instance.radarTargets.Count;
            // Steps past hidden targets, wrapping with the modulo, for at most count attempts so
            // it ends even if every target is hidden. With 4 targets, a result of 1 where 1 and 2
            // are hidden gives 2, then 3, which is returned.
            for (int attempt = 0; attempt < count && active.HidesRadarTarget(__instance, __result); attempt++)
            {
                __result = (__result + 1) % count;
            }
        }
    }

    [HarmonyPatch(typeof(ManualCameraRenderer), nameof(ManualCameraRenderer.updateMapTarget))]
    private static class RadarSwitchPatch
    {
        private static void Prefix(ManualCameraRenderer __instance, ref int setRadarTargetIndex, ref bool calledFromRPC)
        {
            SoloEffect active = _active;
            // Only calls on the main map screen are changed.
            if (active?._round == null || __instance != active._round.mapScreen) { return; }
            if (active.HidesRadarTarget(__instance, setRadarTargetIndex))
            {
                int localIndex = active.LocalRadarIndex(__instance);
                // The hidden index is swapped for the local player's index when one exists, and
                // the swap is kept local by treating it as already networked; otherwise it passes
                // through unchanged. A switch to a target that isn't hidden is sent as usual.
                if (localIndex >= 0) { setRadarTargetIndex = localIndex; calledFromRPC = true; }
            }
        }
    }

    // Stops the terminal's name command from targeting a hidden player. -1 leaves the monitor unchanged.
    [HarmonyPatch(typeof(Terminal), "CheckForPlayerNameCommand")]
    private static class RadarNamePatch
    {
        private static void Postfix(ref int __result)
        {
            SoloEffect active = _active;
            // A name that resolves to a hidden player is reported as no match.
            if (active?._round != null && active.HidesRadarTarget(active._round.mapScreen, __result)) { __result = -1; }
        }
    }

    // Keeps muted sources out of walkie-talkie one-shot transmissions.
    [HarmonyPatch(typeof(WalkieTalkie), nameof(WalkieTalkie.TransmitOneShotAudio))]
    private static class RadioAudioPatch
    {
        /// <summary>
        /// Returning false skips the original transmission for any source the audio tracker holds.
        /// </summary>
        private static bool Prefix(AudioSource audioSource) =>
            _active?._audio.Contains(audioSource) != true;
    }

    [HarmonyPatch]
    private static class RadioTransmissionPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(WalkieTalkie), nameof(WalkieTalkie.SendWalkieTalkieStartTransmissionSFX));
            yield return AccessTools.Method(typeof(WalkieTalkie), nameof(WalkieTalkie.SendWalkieTalkieEndTransmissionSFX));
            yield return AccessTools.Method(typeof(WalkieTalkie), nameof(WalkieTalkie.BroadcastSFXFromWalkieTalkie));
        }

        private static bool Prefix(object[] __args)
        {
            SoloEffect active = _active;
            if (active?._round == null) { return true; }
            // The last argument is read as an int player index into allPlayerScripts; an index
            // outside the array is let through unchanged.
            int clientId = (int)__args[__args.Length - 1];
            PlayerControllerB[] players = active._round.allPlayerScripts;
            // Returning false skips the original call when the index points at a hidden player.
            return clientId < 0 || clientId >= players.Length || !active.HidesPlayer(players[clientId]);
        }
    }
}
