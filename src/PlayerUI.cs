/*
 * The player's command: a chat line "/event <name>" forces that event instead of going to the
 * crew, and the reply is shown to the local player as a tip. "/event" alone lists the events.
 * Other chat lines are left to the game.
 */
using System;
using HarmonyLib;

namespace SchizoLC;

[HarmonyPatch(typeof(HUDManager), "SubmitChat_performed")]
internal static class PlayerUI
{
    private const string Command = "/event";

    private static bool Prefix(HUDManager __instance)
    {
        var text = __instance.chatTextField.text.Trim();
        var registry = EffectRuntime.Current?.Effects;
        if (registry == null || !text.StartsWith(Command, StringComparison.OrdinalIgnoreCase) ||
            text.Length > Command.Length && text[Command.Length] != ' ')
            return true;
        __instance.chatTextField.text = "";
        __instance.DisplayTip("SchizoLC", registry.ForceActivate(text.Substring(Command.Length).Trim()));
        return false;
    }
}
