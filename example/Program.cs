// The host's part: starts the stand-in engine, loads the plugin as BepInEx does, loads a moon,
// lands the ship, runs frames at the game's pace and submits each line of standard input as chat
// typed by the local player. When input ends it runs on for a few seconds, then destroys the round.
//   dotnet run --project example [-- <moon>] [--seconds <n>]
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using StandIn;
using UnityEngine;

const float FrameTime = 1f / 60;
var moonName = args.FirstOrDefault(a => !a.StartsWith("--") && !float.TryParse(a, out _));
var seconds = args.SkipWhile(a => a != "--seconds").Skip(1).Select(float.Parse).FirstOrDefault(3f);

var plugins = new GameObject("BepInEx_Manager");
foreach (var type in Assembly.Load("SchizoLC").GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null))
    plugins.AddComponent(type);

var round = Moon.Load(moonName);
// The plugin puts the runtime on the round in one frame; the runtime starts watching it in the next.
Engine.Step(FrameTime);
Engine.Step(FrameTime);
round.StartLanding();
Engine.Step(FrameTime);
round.FinishLanding();

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    for (string line; (line = Console.ReadLine()) != null;)
        lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
var frames = 0;
double? endAt = null;
while (endAt == null || clock.Elapsed.TotalSeconds < endAt)
{
    while (lines.TryTake(out var line))
    {
        HUDManager.Instance.chatTextField.text = line;
        HUDManager.Instance.SubmitChat_performed(default);
    }
    if (endAt == null && lines.IsCompleted)
        endAt = clock.Elapsed.TotalSeconds + seconds;
    Engine.Step(FrameTime);
    frames++;
    var ahead = frames * FrameTime - clock.Elapsed.TotalSeconds;
    if (ahead > 0)
        Thread.Sleep(TimeSpan.FromSeconds(ahead));
}

UnityEngine.Object.Destroy(round.gameObject);
Engine.Step(FrameTime);
