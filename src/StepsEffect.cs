/*
 * Plays three local-only scare effects that share one lifecycle: Register gives the registry a
 * trigger and a TryPrepare that checks conditions and builds a payload, Activate tears down any
 * earlier run and starts playback from that payload, LateUpdate advances it every frame, and
 * Deactivate releases what it created. The footsteps effect builds a walkable path with raycasts
 * up front, then plays one sound per step on the audio DSP clock, followed by a randomized ending.
 * The fake teleport plays beam-up particles and teleporter sounds, and a real teleport cancels it
 * both through the round's teleport event and through a Harmony prefix. The bell effect tracks the
 * local player's distance to the sale bell, fires its own trigger on approach and replays a copied
 * audio source at a fixed interval.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SchizoLC;

/// <summary>
/// Phantom footsteps effect.
/// While the local player is inside the facility, plays a short series of footstep sounds along a walkable
/// path next to the player, with at least one end of the path out of view. Once the steps are done, one of
/// several endings follows, never the same one twice in a row: a scrap drop, a bare pause, a fall-death
/// sound with a fear jump, or a landmine blast with a fear jump.
/// The path samples randomized bearings with ground raycasts and keeps the longest valid run of steps.
/// </summary>
internal sealed class StepsEffect : EffectModule, IEffect<StepsEffect.Walk>
{
	/// <summary>
	/// Payload handed from TryPrepare to Activate; Location is recorded so LateUpdate can stop the
	/// walk once the player's location changes.
	/// </summary>
	internal sealed class Walk
	{
		public Walk(PlayerControllerB player, EffectLocation location, Step[] steps)
		{
			Player = player;
			Location = location;
			Steps = steps;
		}

		public PlayerControllerB Player { get; }
		public EffectLocation Location { get; }
		public Step[] Steps { get; }
	}

	/// <summary>
	/// One audible footstep: a floor hit point and the clip chosen for that floor's surface.
	/// </summary>
	internal readonly struct Step
	{
		public Step(Vector3 position, AudioClip clip)
		{
			Position = position;
			Clip = clip;
		}

		public Vector3 Position { get; }
		public AudioClip Clip { get; }
	}

	/// <summary>
	/// Lead-in samples must be walkable but are never played, so audible steps begin up to 3 × 0.85
	/// = 2.55 units along the path from the player.
	/// </summary>
	private const int MinimumSteps = 3, MaximumSteps = 6, SilentLeadInSteps = 3;
	private const float StepLength = 0.85f;
	private const float StepInterval = 0.48f;

	/// <summary>
	/// Shared by path building, clip choice, step pitch and ending choice.
	/// </summary>
	private readonly System.Random _random = new();
	/// <summary>
	/// Root object for every audio holder and the explosion flash, so destroying it in Deactivate
	/// removes them all; TryPrepare also treats a non-null value as a walk already running.
	/// </summary>
	private GameObject _sound;
	private StartOfRound _round;
	private Walk _walk;
	/// <summary>
	/// Values below Steps.Length select the next step, Steps.Length plays the ending, and anything
	/// past that deactivates.
	/// </summary>
	private int _nextStep;
	private double _nextSoundAt;
	/// <summary>
	/// -1 means no ending has played yet, so all four endings are possible.
	/// </summary>
	private int _previousEnding = -1;

	public override void Register(EffectRegistry registry)
	{
		registry.Register<Walk>(
			"Steps", EffectTrigger.FacilityHalfMinuteElapsed, EffectRegistry.EffectImpact.Low, 2f,
			TryPrepare, this);
	}

	/// <summary>
	/// A forced context skips the busy and location checks but still fails without a round or with
	/// a dead player.
	/// </summary>
	private bool TryPrepare(EffectContext context, out Walk walk)
	{
		walk = null;

		PlayerControllerB player = context.Player;
		StartOfRound round = StartOfRound.Instance;

		if (round == null || player.isPlayerDead ||
			!context.IsForced && (_sound != null || context.Location != EffectLocation.Facility))
			return false;

		FootstepSurface[] surfaces = round.footstepSurfaces;

		if (surfaces == null || surfaces.Length == 0)
			return false;

		// Prefer the surface at the player's current position, falling back to any of them.
		int surfaceIndex = Mathf.Clamp(player.currentFootstepSurfaceIndex, 0, surfaces.Length - 1);
		// Clamp turns an out-of-range index such as -1 into a valid one, and ?. covers a null
		// surface entry.
		AudioClip fallback = PickClip(surfaces[surfaceIndex]?.clips);

		if (fallback == null)
		{
			foreach (FootstepSurface surface in surfaces)
			{
				fallback = PickClip(surface?.clips);

				if (fallback != null)
					break;
			}
		}

		// The camera provides the frustum that decides which path ends are out of view.
		Camera view = player.gameplayCamera;

		if (fallback == null || view == null || !TryBuildPath(player.transform.position, view, round, surfaces, fallback, out Step[] steps))
			return false;

		walk = new Walk(player, context.Location, steps);

		return true;
	}

	/// <summary>
	/// Makes 24 attempts, each rotating the starting bearing by a further 15°, so together they
	/// cover 360°; each attempt bends by a fixed angle per step and stops at the first bad sample.
	/// The longest run of at least MinimumSteps with an end out of view wins, and a full-length run
	/// ends the search early.
	/// </summary>
	private bool TryBuildPath(Vector3 origin, Camera camera, StartOfRound round, FootstepSurface[] surfaces, AudioClip fallback, out Step[] steps)
	{
		steps = Array.Empty<Step>();

		int floorMask = round.walkableSurfacesMask;
		int blockMask = round.collidersAndRoomMaskAndDefault;

		// The ray starts 1 unit above the feet and travels 4, so it finds floor from 1 above to 3
		// below the player.
		if (!Physics.Raycast(origin + Vector3.up, Vector3.down, out RaycastHit start, 4f, floorMask, QueryTriggerInteraction.Ignore))
			return false;

		float baseBearing = (float)_random.NextDouble() * 360f;
		// Next's upper bound is exclusive, so the turn per step is -12..12 degrees; for example,
		// 10 makes every step veer 10° further and the path arcs.
		float shift = _random.Next(-12, 13);
		Plane[] frustum = GeometryUtility.CalculateFrustumPlanes(camera);
		// Reused across attempts; only the first count entries belong to the current attempt.
		Step[] attemptSteps = new Step[MaximumSteps];

		for (int offset = 0; offset < 24; offset++)
		{
			Vector3 previous = start.point;
			int count = 0;

			for (int index = -SilentLeadInSteps; index < MaximumSteps; index++)
			{
				// Example: base 100, offset 2, shift 5 gives 115° for the first lead-in sample
				// (index -3) and 130° for the first audible step.
				float bearing = baseBearing + offset * 15f + index * shift;
				Vector3 direction = Quaternion.Euler(0f, bearing, 0f) * Vector3.forward;
				Vector3 desired = previous + direction * StepLength;

				// A sample fails without floor within 0.65 above or below the target, when the
				// slope is steeper than a normal y of 0.55 (about 57°), or when geometry blocks
				// the line from the previous point at 0.7 height.
				if (!Physics.Raycast(desired + Vector3.up * 0.65f, Vector3.down, out RaycastHit floor,
						1.3f, floorMask, QueryTriggerInteraction.Ignore) ||
					floor.normal.y < 0.55f ||
					Physics.Linecast(previous + Vector3.up * 0.7f, floor.point + Vector3.up * 0.7f, blockMask, QueryTriggerInteraction.Ignore))
				{
					break;
				}

				// Lead-in samples also advance the chain, so audible steps continue from where the
				// lead-in ended.
				previous = floor.point;

				if (index >= 0)
					attemptSteps[count++] = new Step(floor.point, PickSurfaceClip(floor.collider, surfaces) ?? fallback);
			}

			// Only a strictly longer run replaces the current best, so a tie keeps the earlier
			// attempt.
			if (count < MinimumSteps || count <= steps.Length)
				continue;

			bool hiddenEnding = IsOutsideView(attemptSteps[count - 1].Position, frustum);
			bool hiddenStart = IsOutsideView(attemptSteps[0].Position, frustum);

			if (!hiddenEnding && !hiddenStart)
				continue;

			steps = new Step[count];
			Array.Copy(attemptSteps, steps, count);

			// The ending plays at the last step, so the order is chosen to finish at a hidden end:
			// reversed when only the start is hidden, a coin flip when both are.
			if (hiddenStart && (!hiddenEnding || _random.Next(2) == 0))
				Array.Reverse(steps);

			// A run of MaximumSteps cannot be beaten.
			if (count == MaximumSteps)
				break;
		}

		// Empty when no attempt met both the length and the out-of-view rule.
		return steps.Length != 0;
	}

	private static bool IsOutsideView(Vector3 position, Plane[] viewPlanes)
	{
		// A short body volume, so the sample counts as visible once any part of it enters the view.
		Bounds volume = new(position + Vector3.up * 0.75f, new Vector3(0.6f, 1.5f, 0.6f));

		return !GeometryUtility.TestPlanesAABB(viewPlanes, volume);
	}

	/// <summary>
	/// Matches the floor collider's tag to a surface tag; null when nothing matches or that surface
	/// has no usable clip, and the caller then uses the fallback.
	/// </summary>
	private AudioClip PickSurfaceClip(Collider floor, FootstepSurface[] surfaces)
	{
		string tag = floor.tag;

		foreach (FootstepSurface surface in surfaces)
			if (surface != null && surface.surfaceTag == tag)
				return PickClip(surface.clips);

		return null;
	}

	/// <summary>
	/// Starts at a random index and wraps around, skipping null entries; with 4 clips and first =
	/// 2, it checks 2, 3, 0, 1.
	/// </summary>
	private AudioClip PickClip(AudioClip[] clips)
	{
		if (clips == null || clips.Length == 0)
			return null;

		int first = _random.Next(clips.Length);

		for (int offset = 0; offset < clips.Length; offset++)
		{
			AudioClip clip = clips[(first + offset) % clips.Length];

			if (clip != null)
				return clip;
		}

		return null;
	}

	/// <summary>
	/// Deactivate first drops the previous listener and sound root; setting _nextSoundAt to now
	/// lets the first step play on the next LateUpdate.
	/// </summary>
	public void Activate(Walk walk)
	{
		Deactivate();

		_walk = walk;
		_round = StartOfRound.Instance;
		_round.playerTeleportedEvent.AddListener(OnPlayerTeleported);
		_sound = new GameObject("SchizoLC Steps");
		_nextStep = 0;
		_nextSoundAt = AudioSettings.dspTime;
	}

	public override void LateUpdate()
	{
		Walk walk = _walk;

		if (walk == null)
			return;

		// Ends the walk when the ship is no longer landed, the player is gone or dead, or the
		// player has left the recorded location.
		if (_round == null || !_round.shipHasLanded ||
			walk.Player == null || walk.Player.isPlayerDead || EffectContext.GetLocation(walk.Player) != walk.Location)
		{
			Deactivate();
			return;
		}

		// Steps are scheduled on the DSP clock, the clock audio playback runs on.
		double now = AudioSettings.dspTime;

		if (now < _nextSoundAt)
			return;

		if (_nextStep < walk.Steps.Length)
		{
			Step step = walk.Steps[_nextStep++];
			// Pitch falls in [0.93, 1.07) so repeated clips vary slightly.
			float pitch = 0.93f + (float)_random.NextDouble() * 0.14f;
			float duration = PlaySound(
				step.Clip, step.Position + Vector3.up * 0.1f,
				volume: 0.6f, pitch, 1f, 15f);
			// The last step waits for the longer of the interval and the clip, so the ending never
			// overlaps it; a 0.6 s clip at pitch 1 waits 0.6 s instead of 0.48 s.
			float wait = _nextStep == walk.Steps.Length ? Mathf.Max(StepInterval, duration) : StepInterval;
			_nextSoundAt = now + wait;
		}
		else if (_nextStep == walk.Steps.Length)
		{
			// Moving past Steps.Length makes the next due frame deactivate, once the ending's
			// duration has passed.
			_nextStep++;
			float duration = PlayEnding(walk);
			_nextSoundAt = now + duration;
		}
		else
		{
			Deactivate();
		}
	}

	/// <summary>
	/// Draws from the three endings other than the last one: with previous 1, a draw of 0 stays 0
	/// and draws of 1 and 2 become 2 and 3, so no ending repeats and the rest are equally likely.
	/// </summary>
	private float PlayEnding(Walk walk)
	{
		Vector3 ending = walk.Steps[walk.Steps.Length - 1].Position;

		int choice = _random.Next(_previousEnding < 0 ? 4 : 3);

		if (_previousEnding >= 0 && choice >= _previousEnding)
			choice++;

		_previousEnding = choice;

		switch (choice)
		{
			case 0:
				return PlaySound(PickLootDrop(), ending + Vector3.up * 0.1f, volume: 1f, pitch: 1f, minDistance: 4f, maxDistance: 15f);

			case 1:
				// The silent ending returns no duration, so the walk deactivates on the next
				// frame.
				return 0f;

			case 2:
				walk.Player.JumpToFearLevel(1f, true);

				return PlaySound(
					_round.playerFallDeath, ending + Vector3.up * 0.5f,
					volume: 1f, pitch: 1f, minDistance: 1f, maxDistance: 15f);

			default:
				walk.Player.JumpToFearLevel(1f, true);

				return PlayExplosion(ending + Vector3.up);
		}
	}

	/// <summary>
	/// Collects drop sounds from the current level's scrap and picks one at random; null when none
	/// exist, and PlaySound then returns 0.
	/// </summary>
	private AudioClip PickLootDrop()
	{
		StartOfRound round = _round;
		var drops = new System.Collections.Generic.List<AudioClip>();

		if (round.currentLevel != null && round.currentLevel.spawnableScrap != null)
			foreach (SpawnableItemWithRarity entry in round.currentLevel.spawnableScrap)
			{
				Item item = entry?.spawnableItem;

				if (item != null && item.dropSFX != null)
					drops.Add(item.dropSFX);
			}

		// Fall back to the drop sound of any scrap item when the current level offers none.
		if (drops.Count == 0 && round.allItemsList != null && round.allItemsList.itemsList != null)
			foreach (Item item in round.allItemsList.itemsList)
				if (item != null && item.isScrap && item.dropSFX != null)
					drops.Add(item.dropSFX);

		return drops.Count == 0 ? null : drops[_random.Next(drops.Count)];
	}

	/// <summary>
	/// Takes the detonation clip from the first Landmine found in any level's map-object prefabs.
	/// When a flash spawns, returns at least 4 s so the sound root, which owns the flash, outlives
	/// the visual.
	/// </summary>
	private float PlayExplosion(Vector3 position)
	{
		StartOfRound round = _round;
		AudioClip detonation = null;

		if (round.levels != null)
			foreach (SelectableLevel level in round.levels)
			{
				if (level == null || level.spawnableMapObjects == null)
					continue;

				foreach (SpawnableMapObject entry in level.spawnableMapObjects)
				{
					GameObject prefab = entry?.prefabToSpawn;
					Landmine mine = prefab != null ? prefab.GetComponentInChildren<Landmine>(true) : null;

					if (mine == null || mine.mineDetonate == null)
						continue;

					detonation = mine.mineDetonate;

					break;
				}

				if (detonation != null)
					break;
			}

		float duration = PlaySound(detonation, position, volume: 1f, pitch: 1f, minDistance: 1f, maxDistance: 28f);

		if (round.explosionPrefab == null)
			return duration;

		// Instantiating under an inactive parent keeps the copy inactive while its audio is
		// disabled, and parenting under _sound lets Deactivate destroy it.
		GameObject cosmetic = new("SchizoLC Mine Flash");
		cosmetic.SetActive(false);
		cosmetic.transform.SetParent(_sound.transform);
		GameObject flash = UnityEngine.Object.Instantiate(
			round.explosionPrefab, position, Quaternion.Euler(-90f, 0f, 0f), cosmetic.transform);

		// Keep the visual blast, but silence the prefab's own audio when the landmine sound already plays.
		if (detonation != null)
			foreach (AudioSource source in flash.GetComponentsInChildren<AudioSource>(true))
				source.enabled = false;

		flash.SetActive(true);
		cosmetic.SetActive(true);

		return Mathf.Max(duration, 4f);
	}

	/// <summary>
	/// Creates a holder under _sound for each sound, fully 3D with linear rolloff and routed to the
	/// player's movement mixer group. Reads _walk.Player, so it runs only during an active walk.
	/// Returns the clip length divided by pitch, so a 0.5 s clip at pitch 1.07 gives about 0.47 s.
	/// </summary>
	private float PlaySound(
		AudioClip clip, Vector3 position, float volume = 1f, float pitch = 1f,
		float minDistance = 1f, float maxDistance = 15f)
	{
		if (clip == null)
			return 0f;

		GameObject holder = new("SchizoLC Steps Audio");
		holder.transform.SetParent(_sound.transform);
		holder.transform.position = position;
		AudioSource source = holder.AddComponent<AudioSource>();
		source.playOnAwake = false;
		source.spatialBlend = 1f;
		source.rolloffMode = AudioRolloffMode.Linear;
		source.minDistance = minDistance;
		source.maxDistance = maxDistance;
		source.pitch = pitch;
		AudioSource movementAudio = _walk.Player.movementAudio;

		if (movementAudio != null)
			source.outputAudioMixerGroup = movementAudio.outputAudioMixerGroup;

		source.PlayOneShot(clip, volume);
		return clip.length / pitch;
	}

	/// <summary>
	/// A teleport of the walking player ends the walk.
	/// </summary>
	private void OnPlayerTeleported(PlayerControllerB player)
	{
		if (player == _walk?.Player)
			Deactivate();
	}

	/// <summary>
	/// Can be called repeatedly or with nothing running; every step checks for null first.
	/// </summary>
	public void Deactivate()
	{
		if (_round != null)
			_round.playerTeleportedEvent.RemoveListener(OnPlayerTeleported);

		if (_sound != null)
		{
			_sound.SetActive(false);
			UnityEngine.Object.Destroy(_sound);
		}

		_round = null;
		_sound = null;
		_walk = null;
	}
}

/// <summary>
/// Fake teleport effect.
/// While the local player walks inside the facility, plays the player's beam-up particles and the real ship
/// teleporter's body and beam-up sounds, locally only and without moving the player. A real teleport
/// cancels the effect.
/// </summary>
internal sealed class TeleportingEffect : EffectModule, IEffect<TeleportingEffect.Playback>
{
	/// <summary>
	/// Captures the player, round and teleporter so LateUpdate can detect when any of them changes
	/// or disappears.
	/// </summary>
	internal readonly struct Playback
	{
		public Playback(PlayerControllerB player, StartOfRound round, ShipTeleporter teleporter)
		{
			Player = player;
			Round = round;
			Teleporter = teleporter;
		}

		public PlayerControllerB Player { get; }
		public StartOfRound Round { get; }
		public ShipTeleporter Teleporter { get; }
	}

	/// <summary>
	/// Seconds between the start of the particles and the beam-up sound.
	/// </summary>
	private const double BeamUpDelay = 3;

	/// <summary>
	/// Static, so at most one instance plays at a time and the Harmony prefix can reach it.
	/// </summary>
	private static TeleportingEffect _active;

	private Playback _playback;
	private ParticleSystem _particles;
	private AudioSource _audio;
	private double _beamUpAt;

	public override void Register(EffectRegistry registry)
	{
		registry.Register<Playback>(
			"Teleporting", EffectTrigger.FacilityWalkingHalfMinuteElapsed, EffectRegistry.EffectImpact.Low, 1f,
			TryPrepare, this);
	}

	public override void InstallPatches(Harmony harmony)
	{
		harmony.CreateClassProcessor(typeof(RealTeleporterPatch)).Patch();
	}

	private bool TryPrepare(EffectContext context, out Playback playback)
	{
		playback = default;

		PlayerControllerB player = context.Player;
		StartOfRound round = StartOfRound.Instance;

		// Forced contexts skip the busy and location checks but never CanPlay.
		if (round == null || !CanPlay(player, round) || !context.IsForced && (_active != null || context.Location != EffectLocation.Facility))
			return false;

		ParticleSystem particles = player.beamUpParticle;

		// Refuses particles that are already playing, unless this effect started them.
		if (particles == null || !particles.gameObject.activeInHierarchy || particles.isPlaying && particles != _particles)
			return false;

		// The first active, spawned, non-inverse teleporter with a body sound supplies the audio.
		foreach (ShipTeleporter teleporter in UnityEngine.Object.FindObjectsOfType<ShipTeleporter>())
		{
			if (teleporter.isActiveAndEnabled && teleporter.IsSpawned && !teleporter.isInverseTeleporter &&
				teleporter.beamUpPlayerBodySFX != null)
			{
				playback = new Playback(player, round, teleporter);

				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Refuses a player whose shipTeleporterId is positive, the same condition the prefix uses to
	/// spot a real teleport, and refuses while either named effect reports active.
	/// </summary>
	private static bool CanPlay(PlayerControllerB player, StartOfRound round) => round.shipHasLanded && !round.shipIsLeaving && !round.inShipPhase &&
		player != null && player.isPlayerControlled && !player.isPlayerDead && player.shipTeleporterId <= 0 &&
		!HeightEffect.IsActive && !AlmostHereEffect.IsActive;

	/// <summary>
	/// _active is set before the listener is added, so a teleport event or the prefix during
	/// playback finds this instance.
	/// </summary>
	public void Activate(Playback playback)
	{
		Deactivate();

		_playback = playback;
		_beamUpAt = Time.timeAsDouble + BeamUpDelay;
		_active = this;
		playback.Round.playerTeleportedEvent.AddListener(OnPlayerTeleported);

		PlayerControllerB player = playback.Player;
		_particles = player.beamUpParticle;
		_particles.Play();

		// A single unparented source that carries both one-shots; Deactivate destroys its object.
		GameObject holder = new("SchizoLC Teleporting Audio");
		_audio = holder.AddComponent<AudioSource>();
		_audio.playOnAwake = false;
		AudioSource movementAudio = player.movementAudio;

		if (movementAudio != null)
		{
			_audio.outputAudioMixerGroup = movementAudio.outputAudioMixerGroup;
			_audio.volume = movementAudio.volume;
		}

		_audio.PlayOneShot(playback.Teleporter.beamUpPlayerBodySFX);
	}

	public override void LateUpdate()
	{
		if (_active != this)
			return;

		PlayerControllerB player = _playback.Player;
		StartOfRound round = _playback.Round;
		ShipTeleporter teleporter = _playback.Teleporter;

		// Checked every frame: a replaced round, a change of local player, a failed CanPlay or a
		// missing teleporter ends the effect.
		if (round == null || round != StartOfRound.Instance || player != GameNetworkManager.Instance?.localPlayerController ||
			!CanPlay(player, round) || teleporter == null || !teleporter.isActiveAndEnabled || !teleporter.IsSpawned || _audio == null)
		{
			Deactivate();
			return;
		}

		if (Time.timeAsDouble < _beamUpAt)
			return;

		// _particles is non-null only on the first pass after the delay, so the beam-up sound
		// plays exactly once.
		if (_particles != null)
		{
			StopParticles();
			AudioClip beamUp = teleporter.teleporterBeamUpSFX;

			if (beamUp != null)
				_audio.PlayOneShot(beamUp);
		}

		// After the beam-up, the effect ends once the source reports that nothing is playing.
		if (!_audio.isPlaying)
			Deactivate();
	}

	private void OnPlayerTeleported(PlayerControllerB player)
	{
		if (player == _playback.Player)
			Deactivate();
	}

	private void StopParticles()
	{
		if (_particles != null)
			_particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

		_particles = null;
	}

	/// <summary>
	/// Only the owning instance tears down; a stale call on another instance does nothing.
	/// </summary>
	public void Deactivate()
	{
		if (_active != this)
			return;

		_active = null;

		if (_playback.Round != null)
			_playback.Round.playerTeleportedEvent.RemoveListener(OnPlayerTeleported);

		StopParticles();

		if (_audio != null)
		{
			_audio.Stop();
			UnityEngine.Object.Destroy(_audio.gameObject);
		}

		_audio = null;
		_playback = default;
	}

	[HarmonyPatch(typeof(ShipTeleporter), "SetPlayerTeleporterId")]
	private static class RealTeleporterPatch
	{
		/// <summary>
		/// Runs before SetPlayerTeleporterId; a positive id for the player in the effect cancels
		/// the fake teleport.
		/// </summary>
		private static void Prefix(PlayerControllerB playerScript, int teleporterId)
		{
			TeleportingEffect active = _active;

			if (active != null && playerScript == active._playback.Player && teleporterId > 0)
				active.Deactivate();
		}
	}
}

/// <summary>
/// Time-to-sell effect.
/// When the ship has landed at the company building and the local player walks up to the sale bell, has the
/// bell ring by itself, repeatedly for a few seconds, heard only by the local player.
/// The bell is found through its trigger object in the company building scene, and the ringing copies the
/// settings of the bell's own audio source.
/// </summary>
internal sealed class TimeToSellEffect : EffectModule, IEffect<AnimatedObjectTrigger>
{
	private const string CompanyScene = "CompanyBuilding";
	/// <summary>
	/// Hysteresis: the player arms within 4 units and must move beyond 5 to re-arm, so standing at
	/// 4.5 triggers no second ring.
	/// </summary>
	private const float ApproachDistance = 4f, ResetDistance = 5f;
	/// <summary>
	/// Rings once at start and then about every 0.75 s until 4.5 s, roughly six rings; frame timing
	/// can push each one later.
	/// </summary>
	private const double RingDuration = 4.5, RingInterval = 0.75;

	/// <summary>
	/// A trigger this class fires itself from LateUpdate, rather than one of the shared timed
	/// triggers.
	/// </summary>
	private readonly EffectTrigger _approachedBell = new();
	private AnimatedObjectTrigger _bell;
	private AudioSource _ring;
	private bool _nearBell;
	private double _stopAt, _nextRingAt;

	public override void Register(EffectRegistry registry)
	{
		registry.Register(
			"TimeToSell", _approachedBell, EffectRegistry.EffectImpact.Low, 5f,
			TryPrepare, this);
	}

	private static bool IsAtCompany(StartOfRound round) => round != null &&
		round.shipHasLanded && !round.inShipPhase && !round.shipIsLeaving &&
		round.currentLevel != null && round.currentLevel.sceneName == CompanyScene;

	/// <summary>
	/// Cached once found; the leading slash anchors the search at a root object, and the scene
	/// check rejects a match from any other scene.
	/// </summary>
	private AnimatedObjectTrigger FindBell()
	{
		if (_bell != null)
			return _bell;

		GameObject bell = GameObject.Find("/BellDinger/Trigger");

		if (bell != null && bell.scene.name == CompanyScene)
			_bell = bell.GetComponent<AnimatedObjectTrigger>();

		return _bell;
	}

	private bool TryPrepare(EffectContext context, out AnimatedObjectTrigger bell)
	{
		bell = null;

		if (!IsAtCompany(StartOfRound.Instance))
			return false;

		AnimatedObjectTrigger candidate = FindBell();

		if (candidate == null || candidate.thisAudioSource == null ||
			candidate.boolFalseAudios == null || candidate.boolFalseAudios.Length == 0 ||
			candidate.boolFalseAudios[0] == null)
			return false;

		bell = candidate;

		return true;
	}

	/// <summary>
	/// The holder sits at the bell source's position (worldPositionStays false) and copies its
	/// mixer, volume, pitch and 3D settings, with Doppler turned off.
	/// </summary>
	public void Activate(AnimatedObjectTrigger bell)
	{
		Deactivate();

		AudioSource source = bell.thisAudioSource;
		GameObject holder = new("SchizoLC Sell Bell");
		holder.transform.SetParent(source.transform, false);
		_ring = holder.AddComponent<AudioSource>();
		_ring.playOnAwake = false;
		_ring.clip = bell.boolFalseAudios[0];
		_ring.outputAudioMixerGroup = source.outputAudioMixerGroup;
		_ring.volume = source.volume;
		_ring.pitch = source.pitch;
		_ring.spatialBlend = source.spatialBlend;
		_ring.spatialize = source.spatialize;
		_ring.dopplerLevel = 0f;
		_ring.minDistance = source.minDistance;
		_ring.maxDistance = source.maxDistance;
		_ring.rolloffMode = source.rolloffMode;

		// Copy the custom rolloff curve when the bell's source uses one.
		if (source.rolloffMode == AudioRolloffMode.Custom)
			_ring.SetCustomCurve(AudioSourceCurveType.CustomRolloff, source.GetCustomCurve(AudioSourceCurveType.CustomRolloff));

		// Mirror the occlusion of the bell's source.
		if (source.TryGetComponent(out OccludeAudio occludeAudio))
		{
			OccludeAudio duplicatedOcclusion = holder.AddComponent<OccludeAudio>();
			duplicatedOcclusion.useReverb = occludeAudio.useReverb;
		}

		// Uses the real-time clock, so time scale does not change the ringing schedule.
		double now = Time.realtimeSinceStartupAsDouble;
		_stopAt = now + RingDuration;
		_nextRingAt = now + RingInterval;
		_ring.PlayOneShot(_ring.clip);
	}

	public override void LateUpdate()
	{
		// Leaving the company or dying clears the cached bell and the near flag, so the next visit
		// searches again.
		PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;

		if (!IsAtCompany(StartOfRound.Instance) || player == null || player.isPlayerDead)
		{
			_bell = null;
			_nearBell = false;
			Deactivate();

			return;
		}

		// Ringing runs before the distance check, so an active ring keeps going while the player
		// walks away.
		if (_ring != null)
		{
			double now = Time.realtimeSinceStartupAsDouble;

			if (now >= _stopAt)
				Deactivate();
			else if (now >= _nextRingAt)
			{
				_ring.PlayOneShot(_ring.clip);
				_nextRingAt = now + RingInterval;
			}
		}

		AnimatedObjectTrigger bell = FindBell();

		if (bell == null || !player.isPlayerControlled)
		{
			_nearBell = false;

			return;
		}

		float distanceSquared = (player.transform.position - bell.transform.position).sqrMagnitude;

		if (_nearBell)
		{
			if (distanceSquared >= ResetDistance * ResetDistance)
				_nearBell = false;

			return;
		}

		if (distanceSquared > ApproachDistance * ApproachDistance)
			return;

		_nearBell = true;

		// Fires only when no ring is running; the registry's TryPrepare and Activate then decide
		// whether it rings.
		if (_ring == null)
			_approachedBell.Fire(new EffectContext(player));
	}

	/// <summary>
	/// Can be called with nothing ringing; only the holder created by Activate is destroyed.
	/// </summary>
	public void Deactivate()
	{
		if (_ring != null)
		{
			_ring.Stop();
			UnityEngine.Object.Destroy(_ring.gameObject);
		}

		_ring = null;
	}
}
