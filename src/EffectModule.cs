/*
 * Base for every effect: registration is required, while patching, per-frame work and teardown
 * default to doing nothing.
 */
namespace SchizoLC;

/// <summary>One self-contained effect with its own state, input and presentation patches.</summary>
internal abstract class EffectModule
{
    public abstract void Register(EffectRegistry registry);
    public virtual void InstallPatches(HarmonyLib.Harmony harmony) { }
    public virtual void LateUpdate() { }
    public virtual void Dispose() { }
}
