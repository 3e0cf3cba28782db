/*
 * Disguises every landmine as a random scrap item for the landing: lights hidden, sounds muted,
 * and the scan node relabelled as scrap with a faked value. TryPrepare gathers scrap items whose
 * prefab has a scan node. Activate stores that list and disguises the existing mines, and
 * MineStartPatch disguises mines that start later while the list is set. Each Disguise records
 * exactly what it changed so Restore can undo it. LateUpdate restores disguises whose mine was
 * destroyed and hides the scan nodes of exploded ones. Deactivate restores everything, while the
 * walkie and scan patches keep disguised mines silent over walkies and pull their nodes into the
 * HUD scan.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SchizoLC;

internal sealed class IsItLootEffect : EffectModule, IEffect<List<Item>>
{
    /// <summary>
    /// Set in InstallPatches and cleared in Dispose; the static patches reach the disguises through
    /// it.
    /// </summary>
    private static IsItLootEffect? _instance;
    private readonly System.Random _random = new();
    /// <summary>
    /// One entry per disguised mine. IsDisguised searches it linearly so that no mine is disguised
    /// twice.
    /// </summary>
    private readonly List<Disguise> _disguises = [];
    /// <summary>
    /// Non-null only between Activate and Deactivate. DisguiseMine does nothing while it is null,
    /// which keeps MineStartPatch inert outside the effect.
    /// </summary>
    private List<Item>? _scrapCandidates;

    public override void Register(EffectRegistry registry)
    {
        registry.Register<List<Item>>("IsItLoot", EffectTrigger.StartedLanding,
            EffectRegistry.EffectImpact.Medium, 2f, TryPrepare, this, null, false, false);
    }

    public override void InstallPatches(Harmony harmony)
    {
        harmony.CreateClassProcessor(typeof(MineStartPatch)).Patch();
        harmony.CreateClassProcessor(typeof(WalkieAudioPatch)).Patch();
        harmony.CreateClassProcessor(typeof(ScanPatch)).Patch();
        _instance = this;
    }

    public override void LateUpdate()
    {
        // Iterates backwards so RemoveAt skips no entries. A destroyed mine compares equal to null
        // in Unity, so its disguise is restored and dropped. An exploded mine keeps its entry, but
        // its scan range is zeroed.
        for (var i = _disguises.Count - 1; i >= 0; i--)
        {
            var disguise = _disguises[i];
            if (disguise.Mine == null)
            {
                disguise.Restore();
                _disguises.RemoveAt(i);
            }
            else if (disguise.Mine.hasExploded)
            {
                disguise.HideScanNode();
            }
        }
    }

    /// <summary>
    /// Only scrap items whose prefab carries a scan node qualify, which guarantees DisguiseMine a
    /// non-null template. Fails when the item list is missing or nothing qualifies.
    /// </summary>
    private static bool TryPrepare(EffectContext context, out List<Item> candidates)
    {
        candidates = [];
        var items = StartOfRound.Instance?.allItemsList?.itemsList;
        if (items == null)
            return false;

        foreach (var item in items)
        {
            if (item != null && item.isScrap && FindScanNode(item) != null)
                candidates.Add(item);
        }
        return candidates.Count > 0;
    }

    public void Activate(List<Item> candidates)
    {
        _scrapCandidates = candidates;
        // Covers only mines present now; later ones arrive through MineStartPatch.
        foreach (var mine in UnityEngine.Object.FindObjectsByType<Landmine>(FindObjectsSortMode.None))
            DisguiseMine(mine);
    }

    private void DisguiseMine(Landmine mine)
    {
        var candidates = _scrapCandidates;
        // Exploded or already disguised mines are skipped, so repeated calls for the same mine
        // have no further effect.
        if (candidates == null || mine == null || mine.hasExploded || IsDisguised(mine))
            return;

        // Each mine draws its own item and value independently.
        var scrap = candidates[_random.Next(candidates.Count)];
        var template = FindScanNode(scrap);
        var multiplier = RoundManager.Instance != null ? RoundManager.Instance.scrapValueMultiplier : 1f;
        // Random.Next excludes its upper bound, so the roll runs from minValue to maxValue - 1, or
        // is exactly minValue when maxValue is not larger. It is then scaled by the round
        // multiplier and truncated. Example: range 30 to 60, multiplier 0.4 and a roll of 45 give
        // 18.
        var value = (int)(_random.Next(scrap.minValue, Mathf.Max(scrap.minValue, scrap.maxValue)) * multiplier);
        var disguise = new Disguise(mine, template, scrap.itemName, value);
        disguise.Apply();
        _disguises.Add(disguise);
    }

    private static ScanNodeProperties? FindScanNode(Item scrap)
    {
        // Also searches inactive children; returns null when the item has no prefab.
        return scrap.spawnPrefab == null
            ? null
            : scrap.spawnPrefab.GetComponentInChildren<ScanNodeProperties>(true);
    }

    private bool IsDisguised(Landmine mine)
    {
        foreach (var disguise in _disguises)
        {
            if (disguise.Mine == mine)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Clearing the candidates first stops MineStartPatch from disguising new mines once restoring
    /// begins.
    /// </summary>
    public void Deactivate()
    {
        _scrapCandidates = null;
        foreach (var disguise in _disguises)
            disguise.Restore();
        _disguises.Clear();
    }

    /// <summary>
    /// Clears the static reference only if it still points here, leaving a newer instance's
    /// reference intact.
    /// </summary>
    public override void Dispose()
    {
        if (ReferenceEquals(_instance, this))
            _instance = null;
    }

    /// <summary>
    /// Holds one mine's changes: lights turned off, sources muted, and either a snapshot of its
    /// original scan node or a scan object it created. Each is recorded so that Restore reverts
    /// only what Apply changed.
    /// </summary>
    private sealed class Disguise
    {
        private const int ScanNodeLayer = 22;
        private readonly ScanNodeProperties? _template;
        private readonly string _itemName;
        private readonly int _value;
        private GameObject? _scanObject;
        private ScanAppearance? _originalAppearance;
        private readonly List<AudioSource> _mutedSources = [];
        private readonly List<GameObject> _disabledLights = [];

        public Disguise(Landmine mine, ScanNodeProperties? template, string itemName, int value)
        {
            Mine = mine;
            _template = template;
            _itemName = itemName;
            _value = value;
        }

        public Landmine Mine { get; }

        public ScanNodeProperties? ScanNode { get; private set; }

        public void Apply()
        {
            // Only lights that were active are switched off and recorded; already inactive ones
            // are left alone and stay off after Restore.
            foreach (var name in new[] { "BrightLight", "BrightLight2", "IndirectLight" })
            {
                var child = Mine.transform.Find(name);
                if (child != null && child.gameObject.activeSelf)
                {
                    child.gameObject.SetActive(false);
                    _disabledLights.Add(child.gameObject);
                }
            }

            // Likewise, only sources not already muted are muted and recorded.
            foreach (var source in Mine.GetComponentsInChildren<AudioSource>(true))
            {
                if (!source.mute)
                {
                    source.mute = true;
                    _mutedSources.Add(source);
                }
            }

            // Searches the whole network object when there is one, so a scan node outside the
            // mine's own subtree is found too.
            var networkObject = Mine.GetComponentInParent<Unity.Netcode.NetworkObject>();
            var scanNode = networkObject != null
                ? networkObject.GetComponentInChildren<ScanNodeProperties>(true)
                : Mine.GetComponentInChildren<ScanNodeProperties>(true);
            if (scanNode != null)
            {
                // Snapshot taken before overwriting, for Restore.
                _originalAppearance = new ScanAppearance(scanNode);
            }
            else
            {
                // With no existing node, one is built: a child object 0.25 above the mine on
                // ScanNodeLayer, with a 0.3 box collider.
                _scanObject = new GameObject("SchizoLC Scrap Scan Node")
                {
                    layer = ScanNodeLayer
                };
                _scanObject.transform.SetParent(Mine.transform, false);
                _scanObject.transform.position = Mine.transform.position + Vector3.up * 0.25f;
                _scanObject.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
                scanNode = _scanObject.AddComponent<ScanNodeProperties>();
            }

            // Range and line-of-sight come from the real item's template. The template is non-null
            // because TryPrepare admits only items that have one.
            const int NodeTypeScrap = 2;
            var appearance = new ScanAppearance
            {
                Header = string.IsNullOrEmpty(_template!.headerText) ? _itemName : _template.headerText,
                SubText = $"Value: ${_value}",
                NodeType = NodeTypeScrap,
                MinRange = 0,
                MaxRange = _template.maxRange,
                RequiresLineOfSight = _template.requiresLineOfSight,
                ScrapValue = _value,
                CreatureScanId = -1
            };
            appearance.Apply(scanNode);
            // Stored after applying; ScanPatch and HideScanNode use it.
            ScanNode = scanNode;
        }

        public void HideScanNode()
        {
            // A zero max range stops an exploded mine's node from scanning as scrap.
            if (ScanNode != null)
                ScanNode.maxRange = 0;
        }

        public void Restore()
        {
            // A created object is deactivated before Destroy, because Destroy only takes effect at
            // the end of the frame. Otherwise the snapshot is written back.
            if (_scanObject != null)
            {
                _scanObject.SetActive(false);
                UnityEngine.Object.Destroy(_scanObject);
            }
            else if (ScanNode != null && _originalAppearance.HasValue)
            {
                _originalAppearance.Value.Apply(ScanNode);
            }

            // The null checks cover lights and sources destroyed in the meantime.
            foreach (var light in _disabledLights)
            {
                if (light != null)
                    light.SetActive(true);
            }
            foreach (var source in _mutedSources)
            {
                if (source != null)
                    source.mute = false;
            }
        }

        /// <summary>
        /// Value copy of every scan field the disguise overwrites, used both for the snapshot and
        /// for the fake appearance.
        /// </summary>
        private struct ScanAppearance
        {
            public string Header;
            public string SubText;
            public int NodeType;
            public int MinRange;
            public int MaxRange;
            public bool RequiresLineOfSight;
            public int ScrapValue;
            public int CreatureScanId;

            public ScanAppearance(ScanNodeProperties node)
            {
                Header = node.headerText;
                SubText = node.subText;
                NodeType = node.nodeType;
                MinRange = node.minRange;
                MaxRange = node.maxRange;
                RequiresLineOfSight = node.requiresLineOfSight;
                ScrapValue = node.scrapValue;
                CreatureScanId = node.creatureScanID;
            }

            public void Apply(ScanNodeProperties node)
            {
                const int NodeTypeScrap = 2;
                // Only scrap-type nodes count toward the HUD's scanned total, so the old and new
                // contributions depend on node type.
                var previousValue = node.nodeType == NodeTypeScrap ? node.scrapValue : 0;

                node.headerText = Header;
                node.subText = SubText;
                node.nodeType = NodeType;
                node.minRange = MinRange;
                node.maxRange = MaxRange;
                node.requiresLineOfSight = RequiresLineOfSight;
                node.scrapValue = ScrapValue;
                node.creatureScanID = CreatureScanId;

                var hud = HUDManager.Instance;
                if (hud == null)
                    return;

                // If the node is currently shown, the running total is corrected by the difference
                // and the marker colour is updated. Example: a non-scrap node disguised at 45 adds
                // 45, and restoring it removes 45. Max keeps the total from going below zero.
                foreach (var marker in HudScanner.GetScanMarkers(hud))
                {
                    if (marker.Value != node)
                        continue;

                    var currentValue = NodeType == NodeTypeScrap ? ScrapValue : 0;
                    hud.totalScrapScanned = Mathf.Max(0, hud.totalScrapScanned + currentValue - previousValue);
                    marker.Key.GetComponent<Animator>().SetInteger("colorNumber", NodeType);
                    break;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Landmine), "Start")]
    private static class MineStartPatch
    {
        private static void Postfix(Landmine __instance)
        {
            _instance?.DisguiseMine(__instance);
        }
    }

    [HarmonyPatch(typeof(WalkieTalkie), nameof(WalkieTalkie.TransmitOneShotAudio))]
    private static class WalkieAudioPatch
    {
        private static bool Prefix(AudioSource audioSource)
        {
            // Returning false skips the walkie transmission, which happens only for audio
            // belonging to a disguised mine.
            var mine = audioSource != null
                ? audioSource.GetComponentInParent<Landmine>()
                : null;
            return mine == null || _instance?.IsDisguised(mine) != true;
        }
    }

    [HarmonyPatch(typeof(HUDManager), "AssignNewNodes")]
    private static class ScanPatch
    {
        /// <summary>
        /// Runs after the HUD's own node assignment. Disguised nodes that are active, unexploded,
        /// not yet on screen and inside the camera view are submitted to the scan.
        /// </summary>
        private static void Postfix(HUDManager __instance, PlayerControllerB playerScript)
        {
            var effect = _instance;
            var camera = playerScript.gameplayCamera;
            if (effect == null || camera == null)
                return;

            foreach (var disguise in effect._disguises)
            {
                var scanNode = disguise.ScanNode;
                if (scanNode == null || !scanNode.isActiveAndEnabled || disguise.Mine == null ||
                    disguise.Mine.hasExploded || HudScanner.IsOnScreen(__instance, scanNode))
                    continue;

                // A viewport z at or inside the near clip plane means the node is behind or too
                // close; x or y outside 0..1 means it is off screen.
                var viewport = camera.WorldToViewportPoint(scanNode.transform.position);
                if (viewport.z <= camera.nearClipPlane
                    || viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f)
                    continue;

                HudScanner.TryScanNode(__instance, scanNode, playerScript);
            }
        }
    }
}
