/*
 * TryPrepare checks the conditions and formats a departure time one tenth of the day after the
 * current moon time. Activate has the HUD read a single dialogue line with that time, and
 * Deactivate has nothing to undo.
 */

namespace SchizoLC;

/// <summary>
/// Shows a fake autopilot departure notice, with a departure time shortly after
/// the current one, while the player is alone in the facility after at least
/// two hours of the day have passed.
/// </summary>
internal sealed class LeavingEffect : EffectModule, IEffect<LeavingEffect.Announcement>
{
    internal readonly struct Announcement(HUDManager hud, string departureTime)
    {
        public HUDManager Hud { get; } = hud;
        public string DepartureTime { get; } = departureTime;
    }

    private const float MinimumElapsedHours = 2f;
    private const float DepartureLeadTime = 0.1f;

    public override void Register(EffectRegistry registry)
    {
        registry.Register(
            "Leaving",
            EffectTrigger.FacilityAloneIntervalElapsed,
            EffectRegistry.EffectImpact.Low,
            2f,
            TryPrepare,
            this,
            null,
            false,
            false);
    }

    /// <summary>
    /// A forced run skips every condition except the presence of the round, clock and HUD, and
    /// falls back to normalizedTimeOfDay when MoonTime is absent. Example with numberOfHours 18: a
    /// moon time of 0.2 gives 3.6 elapsed hours, which passes the two-hour minimum, and a departure
    /// at 0.3, which must still come before shipLeaveAutomaticallyTime.
    /// </summary>
    private static bool TryPrepare(EffectContext context, out Announcement announcement)
    {
        announcement = default;
        var round = StartOfRound.Instance;
        var time = TimeOfDay.Instance;
        var hud = HUDManager.Instance;
        if (round == null || time == null || hud == null)
        {
            return false;
        }

        var moonTime = context.MoonTime ?? time.normalizedTimeOfDay;
        var departureTime = moonTime + DepartureLeadTime;
        var ready = context.IsForced ||
            context.Location == EffectLocation.Facility &&
            context.MoonTime.HasValue &&
            !round.shipIsLeaving &&
            !time.shipLeavingAlertCalled &&
            moonTime * time.numberOfHours >= MinimumElapsedHours &&
            departureTime < time.shipLeaveAutomaticallyTime;
        if (!ready)
        {
            return false;
        }

        // Formatted by the HUD's clock formatter using the day's hour count.
        var departure = hud.GetClockTimeFormatted(departureTime, time.numberOfHours, false);
        announcement = new Announcement(hud, departure);
        return true;
    }

    public void Activate(Announcement announcement) =>
        announcement.Hud.ReadDialogue(new DialogueSegment[]
        {
            new()
            {
                bodyText = "Ship autopilot will leave at " + announcement.DepartureTime + ". A vote has been cast.",
            },
        });

    public void Deactivate()
    {
    }
}
