/*
 * Works on the HUD's scan markers: each marker is a UI element with an Animator, paired with the
 * scan node it shows. Nodes can be shown on a free marker, found on screen, or taken off.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace SchizoLC;

internal static class HudScanner
{
    private const int NodeTypeScrap = 2;

    internal static IEnumerable<KeyValuePair<RectTransform, ScanNodeProperties>> GetScanMarkers(HUDManager hud) =>
        hud.scanNodes;

    internal static bool IsOnScreen(HUDManager hud, ScanNodeProperties node) =>
        hud.scanNodes.ContainsValue(node);

    /// <summary>
    /// Shows the node on the first free marker, as a scan would: only within its range of the
    /// player's camera and, where it requires line of sight, with nothing in between. Scrap adds
    /// its value to the scanned total.
    /// </summary>
    internal static void TryScanNode(HUDManager hud, ScanNodeProperties node, PlayerControllerB player)
    {
        var eye = player.gameplayCamera.transform.position;
        var distance = (node.transform.position - eye).magnitude;
        if (IsOnScreen(hud, node) || distance < node.minRange || distance > node.maxRange ||
            node.requiresLineOfSight && Physics.Linecast(eye, node.transform.position,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            return;
        foreach (var marker in hud.scanElements)
        {
            if (hud.scanNodes.ContainsKey(marker))
                continue;
            hud.scanNodes[marker] = node;
            marker.gameObject.SetActive(true);
            marker.GetComponent<Animator>().SetInteger("colorNumber", node.nodeType);
            if (node.nodeType == NodeTypeScrap)
                hud.totalScrapScanned += node.scrapValue;
            return;
        }
    }

    internal static void RemoveNode(HUDManager hud, ScanNodeProperties node)
    {
        foreach (var marker in new List<RectTransform>(hud.scanNodes.Keys))
        {
            if (hud.scanNodes[marker] != node)
                continue;
            hud.scanNodes.Remove(marker);
            marker.gameObject.SetActive(false);
        }
    }
}
