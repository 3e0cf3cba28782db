/*
 * Gathers the player, timing, moon, location and audible teammates for an effect, and tests camera
 * visibility of a point. Nearby players are found by checking each other player's voice-chat state
 * and audio range against the affected player's camera position. Location comes only from the
 * player's ship and factory flags, with Outdoors as the fallback. CanSee combines a view-frustum
 * test with a collider linecast.
 */
using System;
using System.Collections.Generic;
using Dissonance;
using GameNetcodeStuff;
using UnityEngine;

namespace SchizoLC
{
    public readonly partial struct EffectContext
    {
        /// <summary>
        /// May be null in a default struct; NearbyPlayers substitutes an empty array so callers
        /// never see null.
        /// </summary>
        private readonly IReadOnlyList<PlayerControllerB> _nearbyPlayers;

        /// <summary>
        /// Chains to the two-argument constructor with false as the second argument.
        /// </summary>
        public EffectContext(PlayerControllerB player) : this(player, false) { }

        public PlayerControllerB Player { get; }
        internal bool IsForced { get; }
        public double OccurredAt { get; }
        public EffectLocation Location { get; }
        public string Moon { get; }
        public float? MoonTime { get; }
        public IReadOnlyList<PlayerControllerB> NearbyPlayers => _nearbyPlayers ?? Array.Empty<PlayerControllerB>();

        public bool IsAlone => NearbyPlayers.Count == 0;

        internal static bool CanSee(Camera camera, Vector3 target, StartOfRound round)
        {
            Vector3 viewportPoint = camera.WorldToViewportPoint(target);
            // Viewport x and y run 0 to 1 across the screen and z is depth, so a point at (1.2,
            // 0.5, 10) fails as off the right edge before the linecast; the linecast ignores
            // triggers and only room and foliage colliders block.
            return viewportPoint.z > camera.nearClipPlane && viewportPoint.z < camera.farClipPlane &&
                   viewportPoint.x >= 0f && viewportPoint.x <= 1f &&
                   viewportPoint.y >= 0f && viewportPoint.y <= 1f &&
                   !Physics.Linecast(camera.transform.position, target, round.collidersRoomDefaultAndFoliage, QueryTriggerInteraction.Ignore);
        }

        private static IReadOnlyList<PlayerControllerB> GetNearbyPlayers(PlayerControllerB player, StartOfRound round)
        {
            if (player == null || round == null || round.allPlayerScripts == null)
            {
                return Array.Empty<PlayerControllerB>();
            }

            // Hearing range is measured from the gameplay camera when present, otherwise the body
            // transform.
            Transform listenerTransform = player.gameplayCamera != null ? player.gameplayCamera.transform : player.transform;
            List<PlayerControllerB> nearbyPlayers = new List<PlayerControllerB>();

            foreach (PlayerControllerB otherPlayer in round.allPlayerScripts)
            {
                if (otherPlayer == null || otherPlayer == player || !otherPlayer.isPlayerControlled || otherPlayer.isPlayerDead)
                {
                    continue;
                }

                VoicePlayerState voiceState = otherPlayer.voicePlayerState;
                AudioSource audioSource = otherPlayer.currentVoiceChatAudioSource;
                // Skips anyone who cannot be heard: disconnected, locally muted, or zero volume on
                // either the voice state or the audio source.
                if (voiceState == null || !voiceState.IsConnected || voiceState.IsLocallyMuted || voiceState.Volume <= 0f ||
                    audioSource == null || !audioSource.isActiveAndEnabled || audioSource.mute || audioSource.volume <= 0f)
                {
                    continue;
                }

                IDissonancePlayer tracker = voiceState.Tracker;
                // Prefers the Dissonance tracker position, falling back to the player's transform.
                Vector3 voiceSourcePosition = tracker != null ? tracker.Position : otherPlayer.transform.position;
                float maxVoiceDistance = audioSource.maxDistance;
                // Squared distances avoid a square root; with maxDistance 50, a speaker exactly 50
                // units away gives 2500 >= 2500 and is excluded, so range is exclusive.
                if ((voiceSourcePosition - listenerTransform.position).sqrMagnitude >= maxVoiceDistance * maxVoiceDistance)
                {
                    continue;
                }

                nearbyPlayers.Add(otherPlayer);
            }

            // Returns the shared empty array rather than wrapping an empty list.
            return nearbyPlayers.Count == 0 ? Array.Empty<PlayerControllerB>() : nearbyPlayers.AsReadOnly();
        }

        internal static EffectLocation GetLocation(PlayerControllerB player)
        {
            if (player == null)
            {
                return EffectLocation.Unknown;
            }

            // Ship is tested before factory, so a player flagged as both counts as Ship.
            if (player.isInHangarShipRoom)
            {
                return EffectLocation.Ship;
            }

            if (player.isInsideFactory)
            {
                return EffectLocation.Facility;
            }

            return EffectLocation.Outdoors;
        }
    }
}
