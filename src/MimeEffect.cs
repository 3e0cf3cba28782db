/*
 * Mutes the local player's voice capture while the effect is active and a landed round is under
 * way. A Harmony prefix on the Update(bool, float) method of the type held in DissonanceComms'
 * private _capture field forces its muted argument to true. Activate and Deactivate only set and
 * clear the static active instance and its round.
 */
using Dissonance;
using HarmonyLib;

namespace SchizoLC;

internal sealed class MimeEffect : EffectModule, IEffect<EffectContext>
{
    private static MimeEffect? _active;
    private StartOfRound? _round;

    public override void Register(EffectRegistry registry)
        => registry.Register(
            "Mime",
            EffectTrigger.StartedLanding,
            EffectRegistry.EffectImpact.High,
            defaultChancePercent: 2f,
            this);

    public override void InstallPatches(Harmony harmony)
        => harmony.CreateClassProcessor(typeof(VoiceCapturePatch)).Patch();

    public void Activate(EffectContext context)
    {
        _round = StartOfRound.Instance;
        _active = this;
    }

    public void Deactivate()
    {
        if (_active == this)
            _active = null;
        _round = null;
    }

    [HarmonyPatch]
    private static class VoiceCapturePatch
    {
        private static readonly System.Reflection.FieldInfo Capture =
            AccessTools.Field(typeof(DissonanceComms), "_capture");

        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(Capture.FieldType, "Update", [typeof(bool), typeof(float)], null);

        private static void Prefix(object __instance, ref bool muted)
        {
            MimeEffect? effect = _active;
            StartOfRound? round = effect?._round;
            if (round == null || round != StartOfRound.Instance || round.inShipPhase)
                return;

            DissonanceComms comms = round.voiceChatModule;
            // Only the capture object of the current round's voice module is muted, and nothing
            // happens during the ship phase or after the round object changes.
            if (comms != null && Capture.GetValue(comms) == __instance)
                muted = true;
        }
    }
}
