/*
 * The plugin that BepInEx loads. Each world's round object gets one EffectRuntime, built with a
 * new registry on this plugin's config file and a Harmony instance that the runtime removes again
 * when the round is destroyed. The plugin itself patches nothing, so it outlives every round.
 */
using BepInEx;
using HarmonyLib;

namespace SchizoLC;

[BepInPlugin(Guid, "SchizoLC", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Guid = "SchizoLC";

    private void Update()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round != null && round.GetComponent<EffectRuntime>() == null)
            round.gameObject.AddComponent<EffectRuntime>().Initialize(new EffectRegistry(Config), new Harmony(Guid), Logger);
    }
}
