/*
 * Captures the moment of a trigger: the player, real time, location, moon, time of day and the
 * teammates the player can hear.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace SchizoLC
{
    public readonly partial struct EffectContext
    {
        public EffectContext(PlayerControllerB player, bool isForced)
        {
            Player = player;
            IsForced = isForced;
            OccurredAt = Time.realtimeSinceStartupAsDouble;
            Location = GetLocation(player);
            StartOfRound round = StartOfRound.Instance;
            Moon = round != null && round.currentLevel != null ? round.currentLevel.PlanetName : null;
            TimeOfDay time = TimeOfDay.Instance;
            MoonTime = time != null && time.currentDayTimeStarted ? time.normalizedTimeOfDay : null;
            _nearbyPlayers = GetNearbyPlayers(player, round);
        }
    }
}
