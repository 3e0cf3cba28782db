// Test helper: a world as the host makes it. A fresh working folder (for the config file), the
// plugin loaded as BepInEx loads it, a stand-in moon, the ship landed, frames stepped, and the
// console captured so a test reads what a player would see and hear.
using System;
using System.IO;
using BepInEx;
using SchizoLC;
using StandIn;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SchizoLC.Tests;

public sealed class World : IDisposable
{
    public const float Frame = 1f / 30;
    private readonly StringWriter _output = new();
    private readonly TextWriter _console = Console.Out;
    private readonly string _folder = Directory.CreateTempSubdirectory("schizo").FullName;
    private readonly string _cwd = Directory.GetCurrentDirectory();

    /// <summary>
    /// config: lines for BepInEx/config/SchizoLC.cfg written before the plugin loads, e.g.
    /// "[NaturalEvents]", "StartingCancellationPercent = 0".
    /// </summary>
    public World(string moon = null, bool land = true, params string[] config)
    {
        Engine.Reset();
        Directory.SetCurrentDirectory(_folder);
        if (config.Length > 0)
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllLines("BepInEx/config/SchizoLC.cfg", config);
        }
        Console.SetOut(_output);
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Round = Moon.Load(moon);
        Engine.Step(Frame);
        if (land)
            Land();
    }

    public Plugin Plugin { get; }
    public StartOfRound Round { get; private set; }
    public string Output => _output.ToString();
    public string ConfigText => File.ReadAllText(Path.Combine(_folder, "BepInEx/config/SchizoLC.cfg"));
    public GameNetcodeStuff.PlayerControllerB Player => GameNetworkManager.Instance.localPlayerController;
    internal EffectRegistry Registry => EffectRuntime.Current.Effects;

    public void Land()
    {
        Engine.Step(Frame);
        Round.StartLanding();
        Engine.Step(Frame);
        Round.FinishLanding();
        Engine.Step(Frame);
    }

    /// <summary>Types a chat line as the local player and returns the HUD's reply tip, if any.</summary>
    public string Chat(string line)
    {
        var before = Output.Length;
        HUDManager.Instance.chatTextField.text = line;
        HUDManager.Instance.SubmitChat_performed(default);
        var said = Output.Substring(before);
        const string Tip = "[tip] SchizoLC: ";
        var at = said.IndexOf(Tip, StringComparison.Ordinal);
        return at < 0 ? null : said.Substring(at + Tip.Length).Split('\n')[0].TrimEnd('\r');
    }

    public void Run(float seconds)
    {
        for (var t = 0f; t < seconds; t += Frame)
            Engine.Step(Frame);
    }

    /// <summary>The lines printed from this point on, read later through the returned function.</summary>
    public Func<string> Watch()
    {
        var start = Output.Length;
        return () => Output.Substring(start);
    }

    public void DestroyRound()
    {
        UnityEngine.Object.Destroy(Round.gameObject);
        Engine.Step(Frame);
    }

    public void Dispose()
    {
        Engine.Reset();
        Console.SetOut(_console);
        Directory.SetCurrentDirectory(_cwd);
        Directory.Delete(_folder, true);
    }
}
