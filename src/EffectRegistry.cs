/*
 * Collects effects from every concrete EffectModule subclass in the assembly, binds a config
 * section for each, and rolls them whenever one of their triggers fires. Update is polled every
 * frame: it follows the current StartOfRound, opens and closes moon visits, deactivates effects on
 * leaving or death, and fires the timed triggers for being alone, time spent in a place, time on
 * the moon and time spent walking. Dispatch applies the early-visit cancellation chance, the
 * per-impact limits and the repeat rules, then TryActivate runs the prepared action and records it
 * in the visit sets that all of these paths share. ForceActivate takes the same path with a forced
 * context that skips the limits. LoadEffects must run before InstallPatches, because the patches
 * loop over the loaded modules.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SchizoLC;

public sealed class EffectRegistry : IDisposable
{
   /// <summary>
   /// Each impact has its own per-visit limit, bound in the constructor with defaults of 5 for Low,
   /// 3 for Medium and 1 for High.
   /// </summary>
   public enum EffectImpact
   {
      Low,
      Medium,
      High
   }

   /// <summary>
   /// Seconds of real time since startup; the alone state is sampled four times a second, and ten
   /// unbroken alone seconds count as having become alone.
   /// </summary>
   private const double AloneCheckInterval = 0.25;
   private const double AloneDuration = 10;
   private const double FacilityAloneRollInterval = 30;
   private const double FacilityHalfMinuteRollInterval = 30;
   private const double MoonHalfMinuteRollInterval = 30;
   /// <summary>
   /// Unlike the other intervals, this one is counted by adding up unscaled frame time only while
   /// the player is moving, not by comparing against the clock.
   /// </summary>
   private const double WalkingRollInterval = 30;
   private const double LocationRollInterval = 60;
   private readonly System.Random _random = new();
   private readonly ConfigFile _config;
   private readonly ConfigEntry<float> _startingCancellationPercent;
   private readonly ConfigEntry<float> _cancellationDecreasePerMoon;
   private readonly Dictionary<EffectImpact, ConfigEntry<int>> _eventLimits;
   private readonly Dictionary<string, RegisteredEffect> _effectsById = new(StringComparer.OrdinalIgnoreCase);
   private readonly Dictionary<EffectTrigger, List<RegisteredEffect>> _effectsByTrigger = new();
   /// <summary>
   /// Effects activated during the current visit, forced ones included; when the visit ends it
   /// replaces the last-visit set.
   /// </summary>
   private readonly HashSet<RegisteredEffect> _activatedThisVisit = new();
   /// <summary>
   /// Dispatch skips every effect in this set, so a naturally rolled effect can't run on two visits
   /// in a row.
   /// </summary>
   private readonly HashSet<RegisteredEffect> _activatedLastVisit = new();
   /// <summary>
   /// Only natural activations are counted here; the counts are cleared each time a new visit
   /// starts.
   /// </summary>
   private readonly Dictionary<EffectImpact, int> _eventCountsThisVisit = new();
   /// <summary>
   /// Effects that were activated and not yet deactivated, each listed once; they are deactivated
   /// on leaving, on death or on dispose.
   /// </summary>
   private readonly List<RegisteredEffect> _activeEffects = new();
   private readonly List<EffectModule> _modules = new();
   /// <summary>
   /// The round whose landing, jump and death events are subscribed; at most one at a time.
   /// </summary>
   private StartOfRound _observedRound;
   /// <summary>
   /// Non-null only from landing (or the start of landing) until the ship phase begins or the round
   /// instance changes.
   /// </summary>
   private StartOfRound _moonVisit;
   /// <summary>
   /// Drives the cancellation decrease in Dispatch; ResetShipPatch sets it back to 0.
   /// </summary>
   private int _moonVisitsStarted;
   private PlayerControllerB _trackedPlayer;
   private double _nextAloneCheck;
   private double? _aloneSince;
   private double? _nextFacilityAloneRoll;
   private bool _firedWhileAlone;
   private PlayerControllerB _timedPlayer;
   private EffectTrigger _timedTrigger;
   private double _nextLocationRoll;
   private double? _nextMoonHalfMinuteRoll;
   private double _nextFacilityHalfMinuteRoll;
   private PlayerControllerB _outdoorsWalkingPlayer;
   private double _outdoorsWalkingTime;
   private PlayerControllerB _facilityWalkingPlayer;
   private double _facilityWalkingTime;
   /// <summary>
   /// Remembers the last polled death state so that the change from alive to dead deactivates
   /// effects only once.
   /// </summary>
   private bool _playerWasDead;
   private bool _disposed;

   /// <summary>
   /// The limits must be bound here, because Register rejects any impact that has no entry in
   /// _eventLimits.
   /// </summary>
   public EffectRegistry(ConfigFile config)
   {
      _config = config ?? throw new ArgumentNullException(nameof(config));
      _startingCancellationPercent = _config.Bind(
         "NaturalEvents",
         "StartingCancellationPercent",
         100f,
         new ConfigDescription("Percentage chance to cancel a natural event on the first moon visit of a lobby or after the Company fires the crew. Set to 0 to disable cancellation.", new AcceptableValueRange<float>(0, 100)));
      _cancellationDecreasePerMoon = _config.Bind(
         "NaturalEvents",
         "CancellationDecreasePerMoon",
         20f,
         new ConfigDescription("Percentage points subtracted from the natural event cancellation chance each subsequent moon visit, down to 0.", new AcceptableValueRange<float>(0, 100)));
      _eventLimits = new Dictionary<EffectImpact, ConfigEntry<int>>
      {
         [EffectImpact.Low] = BindEventLimit(EffectImpact.Low, 5),
         [EffectImpact.Medium] = BindEventLimit(EffectImpact.Medium, 3),
         [EffectImpact.High] = BindEventLimit(EffectImpact.High, 1)
      };
   }

   /// <summary>
   /// For Medium this binds the key MaxMediumImpactEventsPerMoon, and its description says
   /// medium-impact.
   /// </summary>
   private ConfigEntry<int> BindEventLimit(EffectImpact impact, int defaultLimit) =>
      _config.Bind("NaturalEvents", $"Max{impact}ImpactEventsPerMoon", defaultLimit,
         new ConfigDescription($"Maximum number of automatic {impact.ToString().ToLowerInvariant()}-impact events per moon visit. Set to 0 to disable automatic events of this impact.", new AcceptableValueRange<int>(0, int.MaxValue)));

   /// <summary>
   /// Sorting by full name makes the registration order stable, and that order is also the order in
   /// which Dispatch rolls the effects and uses up the impact limits. Passing true to
   /// CreateInstance allows non-public constructors.
   /// </summary>
   internal void LoadEffects(ManualLogSource logger)
   {
      var baseType = typeof(EffectModule);
      var types = baseType.Assembly.GetTypes();
      Array.Sort(types, (left, right) => string.CompareOrdinal(left.FullName, right.FullName));
      foreach (var type in types)
      {
         if (type.IsAbstract || type.ContainsGenericParameters || !baseType.IsAssignableFrom(type))
            continue;
         var module = (EffectModule) Activator.CreateInstance(type, true);
         module.Register(this);
         _modules.Add(module);
      }
      foreach (var id in _effectsById.Keys)
         logger.LogInfo($"[SchizoLC] Loaded '{id}'");
   }

   /// <summary>
   /// Loops over _modules, so it finds nothing to patch if LoadEffects has not run yet.
   /// </summary>
   internal void InstallPatches(Harmony harmony)
   {
      EffectTrigger.InstallPatches(harmony);
      harmony.CreateClassProcessor(typeof(Input)).Patch();
      harmony.CreateClassProcessor(typeof(PlayerUI)).Patch();
      harmony.CreateClassProcessor(typeof(ResetShipPatch)).Patch();
      foreach (var module in _modules)
         module.InstallPatches(harmony);
   }

   internal void LateUpdateEffects()
   {
      if (!IsInGame)
         return;
      foreach (var module in _modules)
         module.LateUpdate();
   }

   /// <summary>
   /// Wraps tryPrepare so that a failed preparation returns null, which TryActivate treats as a
   /// failure without counting it; the prepared context is captured in the returned action.
   /// </summary>
   public void Register<TContext>(
      string id,
      EffectTrigger trigger,
      EffectImpact impact,
      float defaultChancePercent,
      TryPrepareEffect<TContext> tryPrepare,
      IEffect<TContext> effect,
      Predicate<EffectContext> canRun = null,
      bool repeatDuringVisit = false,
      bool persistAfterDeath = false)
   {
      if (tryPrepare is null)
         throw new ArgumentNullException(nameof(tryPrepare));
      if (effect is null)
         throw new ArgumentNullException(nameof(effect));
      Register(
         id,
         trigger,
         impact,
         defaultChancePercent,
         triggerContext =>
         {
            if (!tryPrepare(triggerContext, out var context))
               return null;
            return () => effect.Activate(context);
         },
         effect.Deactivate,
         canRun,
         repeatDuringVisit,
         persistAfterDeath);
   }

   public void Register(string id, EffectTrigger trigger, EffectImpact impact, float defaultChancePercent, IEffect<EffectContext> effect, Predicate<EffectContext> canRun = null) =>
      Register(id, trigger, impact, defaultChancePercent, effect, canRun, null);

   /// <summary>
   /// If canPrepare returns false, preparation yields null and the activation is refused; a null
   /// canPrepare always prepares.
   /// </summary>
   internal void Register(string id, EffectTrigger trigger, EffectImpact impact, float defaultChancePercent, IEffect<EffectContext> effect, Predicate<EffectContext> canRun, Predicate<EffectContext> canPrepare)
   {
      if (effect is null)
         throw new ArgumentNullException(nameof(effect));
      Register(
         id,
         trigger,
         impact,
         defaultChancePercent,
         context => canPrepare?.Invoke(context) == false ? null : () => effect.Activate(context),
         effect.Deactivate,
         canRun);
   }

   /// <summary>
   /// IDs are looked up case-insensitively, so "Foo" and "foo" conflict. The first effect
   /// registered for a trigger subscribes Dispatch to it, so each firing dispatches once no matter
   /// how many effects share the trigger.
   /// </summary>
   private void Register(
      string id,
      EffectTrigger trigger,
      EffectImpact impact,
      float defaultChancePercent,
      Func<EffectContext, Action> prepareActivation,
      Action deactivate,
      Predicate<EffectContext> canRun,
      bool repeatDuringVisit = false,
      bool persistAfterDeath = false)
   {
      if (_disposed)
         throw new ObjectDisposedException(nameof(EffectRegistry));
      if (trigger is null)
         throw new ArgumentNullException(nameof(trigger));
      if (string.IsNullOrWhiteSpace(id) || id != id.Trim())
         throw new ArgumentException("An effect ID must be nonempty and have no surrounding whitespace.", nameof(id));
      if (_effectsById.ContainsKey(id))
         throw new ArgumentException($"An effect with ID '{id}' is already registered.", nameof(id));
      // NaN fails both comparisons, so it is rejected along with values outside 0 to 100.
      if (defaultChancePercent is not (>= 0 and <= 100))
         throw new ArgumentOutOfRangeException(nameof(defaultChancePercent), "Chance must be between 0 and 100.");
      if (!_eventLimits.ContainsKey(impact))
         throw new ArgumentOutOfRangeException(nameof(impact));

      var section = $"Effects.{id}";
      var enabled = _config.Bind(section, "Enabled", true, "Allow this effect to activate.");
      var chance = _config.Bind(section, "Chance", defaultChancePercent,
         new ConfigDescription("Percentage chance per eligible trigger occurrence. Set to 0 to disable.", new AcceptableValueRange<float>(0, 100)));
      if (!_effectsByTrigger.TryGetValue(trigger, out var triggerEffects))
      {
         triggerEffects = new List<RegisteredEffect>();
         _effectsByTrigger.Add(trigger, triggerEffects);
         trigger.Fired += Dispatch;
      }
      var effect = new RegisteredEffect(enabled, chance, impact, prepareActivation, deactivate, canRun, repeatDuringVisit, persistAfterDeath);
      triggerEffects.Add(effect);
      _effectsById.Add(id, effect);
   }

   internal int RegisteredEventCount => _effectsById.Count;
   internal bool IsInGame => !_disposed && StartOfRound.Instance != null && GetSessionPlayer() != null;
   internal string AvailableEvents => $"Available events: {string.Join(", ", _effectsById.Keys)}";

   /// <summary>
   /// If the exact ID isn't found, the lookup is tried again with spaces removed, so "Some Event"
   /// can match SomeEvent. Round, visit and death state are refreshed first, because this can be
   /// called between two Update calls.
   /// </summary>
   internal string ForceActivate(string id)
   {
      if (!_effectsById.TryGetValue(id, out var effect) &&
          !_effectsById.TryGetValue(id.Replace(" ", ""), out effect))
         return $"Unknown event. {AvailableEvents}";

      var player = GetSessionPlayer();
      var round = StartOfRound.Instance;
      if (round == null || !round.shipHasLanded)
         return "The ship must be landed on a moon to trigger an event.";
      if (_disposed || player == null)
         return "The local game session is unavailable.";
      ObserveRound(round);
      UpdateMoonVisit(round);
      ObservePlayerDeath(player);

      // A forced context skips the impact limits, the repeat rule and the dead-player check, but
      // it still needs an open visit and a successful preparation.
      var context = new EffectContext(player, true);
      if (!TryActivate(effect, context))
      {
         return $"Could not activate {id}. The effect is unavailable in this session.";
      }
      return $"Activated {id}.";
   }

   /// <summary>
   /// The order matters: the round subscription and the visit are brought up to date before death
   /// is checked. The player is then set to null when they can't be timed, which resets every timer
   /// in the Check methods below.
   /// </summary>
   internal void Update()
   {
      if (_disposed)
         return;
      var player = GetSessionPlayer();
      var round = StartOfRound.Instance;
      // Passing null when there is no session player unsubscribes from the round's events.
      ObserveRound(player == null ? null : round);
      UpdateMoonVisit(round);
      ObservePlayerDeath(player);
      if (player == null || !player.isPlayerControlled || player.isPlayerDead || round == null || !round.shipHasLanded)
         player = null;
      CheckAloneTime(player);
      CheckLocationTime(player);
      // Time on the moon and time spent walking also stop during the ship phase and while the ship
      // is leaving.
      var moonTimedPlayer = round != null && !round.inShipPhase && !round.shipIsLeaving ? player : null;
      CheckMoonTime(moonTimedPlayer);
      CheckWalkingTime(moonTimedPlayer, EffectLocation.Outdoors, EffectTrigger.OutdoorsWalkingHalfMinuteElapsed,
         ref _outdoorsWalkingPlayer, ref _outdoorsWalkingTime);
      CheckWalkingTime(moonTimedPlayer, EffectLocation.Facility, EffectTrigger.FacilityWalkingHalfMinuteElapsed,
         ref _facilityWalkingPlayer, ref _facilityWalkingTime);
   }

   private static PlayerControllerB GetSessionPlayer()
   {
      var manager = GameNetworkManager.Instance;
      // Returns null while disconnecting, so the rest of the registry treats that state as having
      // no session.
      return manager != null && !manager.isDisconnecting ? manager.localPlayerController : null;
   }

   /// <summary>
   /// Compares by reference and moves all three subscriptions together, so events are never heard
   /// from two rounds.
   /// </summary>
   private void ObserveRound(StartOfRound round)
   {
      if (ReferenceEquals(round, _observedRound))
         return;
      if (_observedRound != null)
      {
         _observedRound.LocalPlayerDieEvent.RemoveListener(OnLocalPlayerDied);
         _observedRound.StartedLandingShip -= OnStartedLanding;
         _observedRound.PlayerJumpEvent.RemoveListener(OnPlayerJumped);
      }
      _observedRound = round;
      if (_observedRound != null)
      {
         _observedRound.LocalPlayerDieEvent.AddListener(OnLocalPlayerDied);
         _observedRound.StartedLandingShip += OnStartedLanding;
         _observedRound.PlayerJumpEvent.AddListener(OnPlayerJumped);
      }
   }

   private void OnPlayerJumped(PlayerControllerB player)
   {
      // Jumps by other players are ignored.
      if (player != null && ReferenceEquals(player, GetSessionPlayer()))
         EffectTrigger.Jumped.Fire(new EffectContext(player));
   }

   /// <summary>
   /// Opens the visit before shipHasLanded becomes true, so the StartedLanding trigger can pass
   /// CanActivate through its landing exception. If a visit is already open for this round, it
   /// returns without firing.
   /// </summary>
   private void OnStartedLanding()
   {
      var round = _observedRound;
      var player = GetSessionPlayer();
      if (round == null || round.inShipPhase || player == null || ReferenceEquals(_moonVisit, round))
         return;
      UpdateMoonVisit(round, true);
      EffectTrigger.StartedLanding.Fire(new EffectContext(player));
   }

   /// <summary>
   /// Clears the location and walking timers and deactivates everything except effects marked
   /// PersistAfterDeath.
   /// </summary>
   private void OnLocalPlayerDied(PlayerControllerB player, int deathAnimation)
   {
      var manager = GameNetworkManager.Instance;
      if (manager != null && player == manager.localPlayerController)
      {
         _playerWasDead = true;
         _timedPlayer = null;
         _outdoorsWalkingPlayer = null;
         _facilityWalkingPlayer = null;
         DeactivateEffects(true);
      }
   }

   /// <summary>
   /// With no player, every effect is deactivated, persistent ones included; a change from alive to
   /// dead keeps the persistent ones.
   /// </summary>
   private void ObservePlayerDeath(PlayerControllerB player)
   {
      var isDead = player != null && player.isPlayerDead;
      if (player == null)
         DeactivateEffects();
      else if (isDead && !_playerWasDead)
         DeactivateEffects(true);
      _playerWasDead = isDead;
   }

   /// <summary>
   /// The first eligible call schedules the roll 30 seconds ahead, and a null player clears the
   /// schedule, so each visit waits the full interval again.
   /// </summary>
   private void CheckMoonTime(PlayerControllerB player)
   {
      if (player == null)
      {
         _nextMoonHalfMinuteRoll = null;
         return;
      }
      var now = Time.realtimeSinceStartupAsDouble;
      _nextMoonHalfMinuteRoll ??= now + MoonHalfMinuteRollInterval;
      if (now < _nextMoonHalfMinuteRoll.Value)
         return;
      _nextMoonHalfMinuteRoll = now + MoonHalfMinuteRollInterval;
      EffectTrigger.MoonHalfMinuteElapsed.Fire(new EffectContext(player));
   }

   /// <summary>
   /// A change of player, of location or entering the elevator resets the accumulated time;
   /// standing still only pauses it.
   /// </summary>
   private static void CheckWalkingTime(PlayerControllerB player, EffectLocation location, EffectTrigger trigger,
      ref PlayerControllerB walkingPlayer, ref double walkingTime)
   {
      if (player == null || player.isInElevator || EffectContext.GetLocation(player) != location)
         player = null;
      if (walkingPlayer != player)
      {
         walkingPlayer = player;
         walkingTime = 0;
      }
      if (player == null || player.thisController == null || !player.thisController.isGrounded ||
          player.isFreeCamera || player.jetpackControls || player.inSpecialInteractAnimation ||
          player.moveInputVector.sqrMagnitude < 0.19f)
         return;
      walkingTime += Time.unscaledDeltaTime;
      if (walkingTime < WalkingRollInterval)
         return;
      // The remainder is kept: at 30.02 seconds the trigger fires and 0.02 seconds carries into
      // the next period.
      walkingTime -= WalkingRollInterval;
      trigger.Fire(new EffectContext(player));
   }

   /// <summary>
   /// The ship counts as outdoors. Any change of player or trigger reschedules both timers and
   /// returns without firing, so a new place needs its full interval. In the facility, both timers
   /// are set on entry: at 30 seconds the half-minute trigger fires; at 60 seconds it fires again,
   /// is moved to 90, and then the minute trigger fires too.
   /// </summary>
   private void CheckLocationTime(PlayerControllerB player)
   {
      var location = EffectContext.GetLocation(player);
      var trigger = location switch
      {
         EffectLocation.Facility => EffectTrigger.FacilityMinuteElapsed,
         EffectLocation.Outdoors or EffectLocation.Ship => EffectTrigger.OutdoorsMinuteElapsed,
         _ => null
      };
      if (player == null || trigger is null)
      {
         _timedPlayer = null;
         _timedTrigger = null;
         return;
      }
      var now = Time.realtimeSinceStartupAsDouble;
      if (_timedPlayer != player || !ReferenceEquals(_timedTrigger, trigger))
      {
         _timedPlayer = player;
         _timedTrigger = trigger;
         _nextLocationRoll = now + LocationRollInterval;
         _nextFacilityHalfMinuteRoll = now + FacilityHalfMinuteRollInterval;
         return;
      }
      if (ReferenceEquals(trigger, EffectTrigger.FacilityMinuteElapsed) && now >= _nextFacilityHalfMinuteRoll)
      {
         _nextFacilityHalfMinuteRoll = now + FacilityHalfMinuteRollInterval;
         EffectTrigger.FacilityHalfMinuteElapsed.Fire(new EffectContext(player));
      }
      if (now < _nextLocationRoll)
         return;
      _nextLocationRoll = now + LocationRollInterval;
      trigger.Fire(new EffectContext(player));
   }

   /// <summary>
   /// BecameAlone fires once for each unbroken alone stretch of at least 10 seconds, and it can
   /// fire again only after an alone check finds the player not alone. In the facility,
   /// FacilityAloneIntervalElapsed fires every 30 seconds, counted from the first alone check
   /// inside the facility, not from when being alone began.
   /// </summary>
   private void CheckAloneTime(PlayerControllerB player)
   {
      if (player != _trackedPlayer || player == null)
      {
         _trackedPlayer = player;
         _aloneSince = null;
         _nextFacilityAloneRoll = null;
         _firedWhileAlone = false;
         // Check the first resolved player immediately when the object identity changes.
         _nextAloneCheck = 0;
      }

      var now = Time.realtimeSinceStartupAsDouble;
      if (player == null || now < _nextAloneCheck)
         return;
      _nextAloneCheck = now + AloneCheckInterval;
      var context = new EffectContext(player);
      if (!context.IsAlone)
      {
         _aloneSince = null;
         _nextFacilityAloneRoll = null;
         _firedWhileAlone = false;
         return;
      }

      // Only the first alone check sets this, so the 10 seconds are measured from it.
      _aloneSince ??= context.OccurredAt;
      if (!_firedWhileAlone && context.OccurredAt - _aloneSince.Value >= AloneDuration)
      {
         _firedWhileAlone = true;
         EffectTrigger.BecameAlone.Fire(context);
      }
      // Leaving the facility while still alone restarts the facility interval on return.
      if (context.Location != EffectLocation.Facility)
      {
         _nextFacilityAloneRoll = null;
         return;
      }
      _nextFacilityAloneRoll ??= context.OccurredAt + FacilityAloneRollInterval;
      if (context.OccurredAt >= _nextFacilityAloneRoll.Value)
      {
         _nextFacilityAloneRoll = context.OccurredAt + FacilityAloneRollInterval;
         EffectTrigger.FacilityAloneIntervalElapsed.Fire(context);
      }
   }

   /// <summary>
   /// The first block also runs on every call while no visit is open; it resets the timers and
   /// deactivates effects, but it moves the visit sets only when a visit was open. For example,
   /// effect A fires on visit 1 and is moved to the last-visit set when the visit ends; visit 2
   /// skips it; at the end of visit 2 that set is replaced, so A can roll again on visit 3.
   /// </summary>
   private void UpdateMoonVisit(StartOfRound round, bool startedLanding = false)
   {
      if (round == null || round.inShipPhase || !ReferenceEquals(_moonVisit, round))
      {
         if (_moonVisit is not null)
         {
            _activatedLastVisit.Clear();
            _activatedLastVisit.UnionWith(_activatedThisVisit);
            _activatedThisVisit.Clear();
         }
         _moonVisit = null;
         _timedPlayer = null;
         _nextMoonHalfMinuteRoll = null;
         _outdoorsWalkingPlayer = null;
         _facilityWalkingPlayer = null;
         DeactivateEffects();
      }
      // A visit starts only once per round instance, and either landing or the start of landing
      // can open it.
      if (_moonVisit == null && round != null && !round.inShipPhase && (round.shipHasLanded || startedLanding))
      {
         _moonVisit = round;
         _moonVisitsStarted++;
         _eventCountsThisVisit.Clear();
      }
   }

   /// <summary>
   /// Iterates backwards so that RemoveAt doesn't skip the element after each removal.
   /// </summary>
   private void DeactivateEffects(bool playerDied = false)
   {
      for (var i = _activeEffects.Count - 1; i >= 0; i--)
      {
         var effect = _activeEffects[i];
         if (playerDied && effect.PersistAfterDeath)
            continue;
         _activeEffects.RemoveAt(i);
         effect.Deactivate();
      }
   }

   /// <summary>
   /// Can be called more than once; afterwards Register throws, and IsInGame and CanActivate stay
   /// false.
   /// </summary>
   public void Dispose()
   {
      if (_disposed)
         return;
      _disposed = true;
      ObserveRound(null);
      foreach (var trigger in _effectsByTrigger.Keys)
         trigger.Fired -= Dispatch;
      DeactivateEffects();
      _activatedThisVisit.Clear();
      _activatedLastVisit.Clear();
      _moonVisit = null;
      _effectsByTrigger.Clear();
      _effectsById.Clear();
      foreach (var module in _modules)
         module.Dispose();
      _modules.Clear();
   }

   /// <summary>
   /// After ResetShip the visit counter returns to 0, so the next visit uses the full starting
   /// cancellation chance again.
   /// </summary>
   [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ResetShip))]
   private static class ResetShipPatch
   {
      private static void Postfix(StartOfRound __instance)
      {
         var runtime = __instance.GetComponent<EffectRuntime>();
         if (runtime?.Effects is { } registry)
            registry._moonVisitsStarted = 0;
      }
   }

   /// <summary>
   /// With the defaults of 100 and 20, the chance is 100 on visit 1, so nothing rolls; then 80 on
   /// visit 2, 60 on visit 3, and 0 from visit 6 on. Negative values act as no cancellation. The
   /// count is captured, so effects registered during a dispatch aren't rolled in it.
   /// </summary>
   private void Dispatch(EffectTrigger trigger, EffectContext context)
   {
      if (!_effectsByTrigger.TryGetValue(trigger, out var effects))
         return;
      var cancellationChance = _startingCancellationPercent.Value -
         Math.Max(0, _moonVisitsStarted - 1) * _cancellationDecreasePerMoon.Value;
      if (cancellationChance >= 100)
         return;
      var duringLanding = ReferenceEquals(trigger, EffectTrigger.StartedLanding);
      var count = effects.Count;
      // CanActivate is checked again for each effect, because an earlier activation may have
      // changed the session.
      for (var i = 0; i < count && CanActivate(context, duringLanding); i++)
      {
         var effect = effects[i];
         var chance = effect.Chance.Value;
         if (!effect.Enabled.Value
            || _activatedLastVisit.Contains(effect)
            || !effect.RepeatDuringVisit && _activatedThisVisit.Contains(effect)
            || !(chance > 0)
            || _eventCountsThisVisit.GetValueOrDefault(effect.Impact) >= _eventLimits[effect.Impact].Value
            || effect.CanRun?.Invoke(context) == false
            || !CanActivate(context, duringLanding))
            continue;
         // The chance roll and the cancellation roll are separate. With a chance of 25 and a
         // cancellation of 40, an effect passes with probability 0.25 × 0.6 = 0.15. A chance of
         // 100 skips its roll.
         if (chance < 100 && _random.NextDouble() * 100 >= chance
            || cancellationChance > 0 && _random.NextDouble() * 100 < cancellationChance)
            continue;
         TryActivate(effect, context, duringLanding);
      }
   }

   /// <summary>
   /// Preparation runs before the limit checks, so it can run for an activation that is then
   /// refused.
   /// </summary>
   private bool TryActivate(RegisteredEffect effect, EffectContext context, bool duringLanding = false)
   {
      if (effect.PrepareActivation(context) is not { } activate || !CanActivate(context, duringLanding))
         return false;

      var impactCount = _eventCountsThisVisit.GetValueOrDefault(effect.Impact);
      if (!context.IsForced && impactCount >= _eventLimits[effect.Impact].Value)
         return false;
      if (!context.IsForced && !effect.RepeatDuringVisit && _activatedThisVisit.Contains(effect))
         return false;
      // Forced activations are still recorded here, so they block natural repeats for the rest of
      // this visit and all of the next one, even though they are never counted toward the limits.
      _activatedThisVisit.Add(effect);
      if (!_activeEffects.Contains(effect))
         _activeEffects.Add(effect);
      if (!context.IsForced)
         _eventCountsThisVisit[effect.Impact] = impactCount + 1;
      activate();
      return true;
   }

   /// <summary>
   /// Requires the open visit to still be the current round, the ship to have landed unless this is
   /// the landing trigger, the player to be the session player, and that player to be alive unless
   /// the context is forced.
   /// </summary>
   private bool CanActivate(EffectContext context, bool duringLanding) => !_disposed
      && _moonVisit != null
      && (_moonVisit.shipHasLanded || duringLanding)
      && _moonVisit == StartOfRound.Instance
      && context.Player != null
      && context.Player == GetSessionPlayer()
      && (context.IsForced || !context.Player.isPlayerDead);

   /// <summary>
   /// Holds the config entries themselves, so a changed Enabled or Chance applies from the next
   /// dispatch; each instance is the key in the visit sets.
   /// </summary>
   private sealed class RegisteredEffect
   {
      public RegisteredEffect(ConfigEntry<bool> enabled, ConfigEntry<float> chance, EffectImpact impact, Func<EffectContext, Action> prepareActivation, Action deactivate, Predicate<EffectContext> canRun, bool repeatDuringVisit, bool persistAfterDeath)
      {
         Enabled = enabled;
         Chance = chance;
         Impact = impact;
         PrepareActivation = prepareActivation;
         Deactivate = deactivate;
         CanRun = canRun;
         RepeatDuringVisit = repeatDuringVisit;
         PersistAfterDeath = persistAfterDeath;
      }

      public ConfigEntry<bool> Enabled { get; }
      public ConfigEntry<float> Chance { get; }
      public EffectImpact Impact { get; }
      public Func<EffectContext, Action> PrepareActivation { get; }
      public Action Deactivate { get; }
      public Predicate<EffectContext> CanRun { get; }
      public bool RepeatDuringVisit { get; }
      public bool PersistAfterDeath { get; }
   }
}
