/*
 * Scares a living local player by calling JumpToFearLevel with level 1 at once. Nothing is held,
 * so Deactivate has nothing to undo.
 */
using GameNetcodeStuff;

namespace SchizoLC;

internal sealed class ScaredEffect : EffectModule, IEffect<PlayerControllerB>
{
    public override void Register(EffectRegistry registry)
    {
        registry.Register<PlayerControllerB>(
            "Scared",
            EffectTrigger.FacilityHalfMinuteElapsed,
            EffectRegistry.EffectImpact.Low,
            defaultChancePercent: 0.5f,
            TryPrepare,
            this);
    }

    private static bool TryPrepare(EffectContext context, out PlayerControllerB? player)
    {
        player = context.Player;
        // Dead players are skipped, so the effect is declined for them.
        return !player.isPlayerDead;
    }

    public void Activate(PlayerControllerB player)
    {
        player.JumpToFearLevel(1f, true);
    }

    public void Deactivate()
    {
    }
}
