/*
 * Becomes eligible on the facility half-minute trigger once at least twelve hours of the day have
 * passed. Activate plays the leaving-soon dialogue and sets the sun and clock to hour 17 of 18. A
 * postfix on TimeOfDay.Update then advances that shown hour at the game's pace and reapplies it
 * after every game update. This continues until 18 is reached or the round or its parts go away,
 * and then Deactivate restores the real sun and clock.
 */
using HarmonyLib;
using UnityEngine;

namespace SchizoLC;

/// <summary>
/// Once the moon has passed noon while the player is in the facility, plays the
/// game's leaving-soon dialogue and shows the clock and sun at 5 p.m. The shown
/// time then advances at the normal pace until 6 p.m., when the real time is
/// restored.
/// </summary>
internal sealed class LateEffect : EffectModule, IEffect<EffectContext>
{
    private const float EveningHours = 12f;
    private const float LateHours = 17f;
    private const float MidnightHours = 18f;
    private static readonly int SunTime = Animator.StringToHash("timeOfDay");
    /// <summary>
    /// The instance the Update postfix drives; only one presentation runs at a time.
    /// </summary>
    private static LateEffect? _active;
    private TimeOfDay? _time;
    private float _displayedHours;

    public override void Register(EffectRegistry registry)
    {
        registry.Register(
            "Late",
            EffectTrigger.FacilityHalfMinuteElapsed,
            EffectRegistry.EffectImpact.Medium,
            1f,
            this,
            CanActivate,
            CanPrepare);
    }

    public override void InstallPatches(Harmony harmony)
    {
        harmony.CreateClassProcessor(typeof(TimePresentationPatch)).Patch();
    }

    /// <summary>
    /// MoonTime is a fraction of the day. Example: with numberOfHours 18, 0.5 gives 9 hours and is
    /// too early, while 0.7 gives 12.6 and passes.
    /// </summary>
    private static bool CanActivate(EffectContext context)
    {
        var round = StartOfRound.Instance;
        var time = TimeOfDay.Instance;
        return round != null && !round.shipIsLeaving && time != null &&
            time.currentDayTimeStarted && context.Location == EffectLocation.Facility &&
            context.MoonTime.HasValue &&
            context.MoonTime.Value * time.numberOfHours >= EveningHours;
    }

    /// <summary>
    /// The postfix divides by lengthOfHours and uses the sun animator and HUD, so all of them must
    /// exist first.
    /// </summary>
    private static bool CanPrepare(EffectContext context)
    {
        var time = TimeOfDay.Instance;
        return time != null && time.lengthOfHours > 0f && time.currentLevel != null &&
            time.sunAnimator != null && time.shipLeavingSoonDialogue != null &&
            time.shipLeavingSoonDialogue.Length > 0 && HUDManager.Instance != null;
    }

    public void Activate(EffectContext context)
    {
        _time = TimeOfDay.Instance;
        _displayedHours = LateHours;
        _active = this;
        HUDManager.Instance.ReadDialogue(_time.shipLeavingSoonDialogue);
        ApplyPresentation(_time, HUDManager.Instance);
    }

    [HarmonyPatch(typeof(TimeOfDay), "Update")]
    private static class TimePresentationPatch
    {
        private static void Postfix(TimeOfDay __instance)
        {
            if (_active is not { } effect || !ReferenceEquals(effect._time, __instance))
            {
                return;
            }

            var round = StartOfRound.Instance;
            var hud = HUDManager.Instance;
            if (round == null || !round.shipHasLanded || __instance.currentLevel == null ||
                __instance.sunAnimator == null || hud == null)
            {
                effect.Deactivate();
                return;
            }

            // Example: with lengthOfHours 60 and both multipliers at 1, going from 17 to 18 takes
            // 60 seconds of scaled time.
            effect._displayedHours += Time.deltaTime * __instance.globalTimeSpeedMultiplier *
                __instance.currentLevel.DaySpeedMultiplier / __instance.lengthOfHours;
            if (effect._displayedHours >= MidnightHours)
            {
                effect.Deactivate();
                return;
            }
            effect.ApplyPresentation(__instance, hud);
        }
    }

    /// <summary>
    /// Both values are fractions of 18 hours; example: 17 / 18 ≈ 0.944.
    /// </summary>
    private void ApplyPresentation(TimeOfDay time, HUDManager hud)
    {
        // Keep the sun animation short of its end.
        time.sunAnimator.SetFloat(
            SunTime,
            Mathf.Min(_displayedHours / MidnightHours, 0.99f));
        hud.SetClock(_displayedHours / MidnightHours, MidnightHours, true);
        hud.SetClockIcon(DayMode.Midnight);
    }

    public void Deactivate()
    {
        // Only the instance that set _active restores anything, and restoration is skipped if
        // TimeOfDay was replaced after Activate.
        if (!ReferenceEquals(_active, this))
        {
            return;
        }

        _active = null;
        var time = _time;
        _time = null;
        if (time == null || !ReferenceEquals(time, TimeOfDay.Instance))
        {
            return;
        }

        if (time.sunAnimator != null)
        {
            time.sunAnimator.SetFloat(
                SunTime,
                Mathf.Clamp(time.normalizedTimeOfDay, 0f, 0.99f));
        }
        if (HUDManager.Instance != null)
        {
            time.RefreshClockUI();
        }
    }
}
