/*
 * Item is set only after registration succeeds; once it is non-null, EnsureRegistered returns
 * immediately.
 */
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace Defibrillator.Mod;

internal static class ItemFactory
{
    internal static Item? Item;
    /// <summary>
    /// Set by any exception during registration. It is static, so it blocks every later attempt for
    /// the rest of the process.
    /// </summary>
    private static bool failed;
    private static float nextDiscovery;
    private static string lastDiscoveryReport = "";

    internal static void EnsureRegistered()
    {
        if (Item || failed || !RunManager.instance || !StatsManager.instance) return;
        if (Time.realtimeSinceStartup < nextDiscovery) return;
        // The next attempt is scheduled before the work starts, so attempts that return early
        // while waiting for a donor are throttled as well.
        nextDiscovery = Time.realtimeSinceStartup + 2f;
        GameObject? storage = null;
        try
        {
            var donor = FindDonor();
            if (donor is not (var template, var prefab, var parts)) return;
            BatteryVisualLogic? donorDisplayTemplate = null;
            // A donor without its own battery display needs a separate display template; until one
            // exists, registration waits and retries.
            if ((parts & Core.DonorParts.BatteryDisplay) == 0)
            {
                donorDisplayTemplate = BatteryDisplayFallback.FindTemplate();
                if (!donorDisplayTemplate)
                {
                    ReportDiscovery("Compatible tracker found: " + template.name + "; waiting for a self-contained native battery-display template. Enter a lobby/level so the HUD can initialize.");
                    return;
                }
            }
            Plugin.LogInfo("Native donor selected: " + template.name + "; components=" + parts);
            storage = new GameObject("Defibrillator Prefab Storage");
            // The storage object is deactivated before the prefab is copied under it, so the
            // copy's components do not run Awake while they still carry donor behavior.
            storage.SetActive(false);
            Object.DontDestroyOnLoad(storage);
            var copy = Object.Instantiate(prefab, storage.transform);
            copy.name = "Item Industrial Defibrillator";
            var attributes = copy.GetComponent<ItemAttributes>();
            // The definition is cloned and edited, so the donor's own Item asset is not changed.
            var item = Object.Instantiate(template);
            item.name = copy.name;
            item.itemName = "Industrial Defibrillator";
            item.itemNameLocalized = null;
            item.description = "Hold Interact while aiming at a dead player's head. Recharge at a charging station.";
            item.status = Item.Status.Available;
            item.disabled = false;
            item.maxAmount = 100;
            item.maxAmountInShop = 1;
            item.maxPurchase = false;
            item.minPlayerCount = 1;
            item.spawnRotationOffset = Quaternion.identity;
            item.itemSecretShopType = default;
            item.value = ScriptableObject.CreateInstance<Value>();
            // The configured price is multiplied by 1000 and used as both minimum and maximum: a
            // Price of 5 gives a fixed 5000.
            item.value.valueMin = item.value.valueMax = Plugin.Instance.Settings.Price * 1000f;
            attributes.item = item;
            attributes.icon = null;
            // Donor gameplay becomes part of the defibrillator: remove display trackers and
            // copied light ownership/state entirely instead of deactivating shared/static objects.
            foreach (var tracker in copy.GetComponentsInChildren<ItemTracker>(true)) Object.DestroyImmediate(tracker);
            // The toggle event is replaced with an empty one, so the copy holds no listeners from
            // the donor.
            var toggle = copy.GetComponent<ItemToggle>();
            if (toggle)
            {
                toggle.enabled = false; toggle.toggleState = false; toggle.playSound = false;
                toggle.onToggle = new UnityEngine.Events.UnityEvent();
            }
            var battery = copy.GetComponent<ItemBattery>();
            battery.autoDrain = false; battery.batteryActive = false; battery.isUnchargable = false;
            if (donorDisplayTemplate)
                BatteryDisplayFallback.Attach(copy, donorDisplayTemplate);
            foreach (var light in copy.GetComponentsInChildren<Light>(true)) light.enabled = false;
            foreach (var text in copy.GetComponentsInChildren<TMPro.TMP_Text>(true)) text.enabled = false;
            // These steps run while storage is inactive. SetActive(true) only sets the copy's own
            // flag, so it stays inactive in the hierarchy until the game instantiates it.
            DevicePhysics.ConfigurePrefab(copy);
            OriginalAssets.BuildModel(copy);
            copy.AddComponent<Device>();
            copy.SetActive(true);
            // A null result from REPOLib is thrown, so it is handled by the same failure path as
            // any other error.
            if (REPOLib.Modules.Items.RegisterItem(attributes) is null)
                throw new InvalidOperationException("REPOLib rejected the item prefab.");
            Item = item;
            Plugin.LogInfo("Registered Industrial Defibrillator using native shell: " + template.name);
        }
        catch (Exception error)
        {
            // The partly built storage and copy are destroyed, and no further attempts are made.
            failed = true;
            if (storage) Object.Destroy(storage);
            Plugin.Error("Item registration failed; no replacement of vanilla items was attempted. " + error);
        }
    }

    private static (Item Template, GameObject Prefab, Core.DonorParts Parts)? FindDonor()
    {
        var path = StatsManager.instance.folderPath;
        // Definitions come from the stat folder, from every loaded Item and from the stats
        // dictionary. Each must have a valid prefab reference and must not be this mod's own
        // clone. Names containing "Tracker" sort first, then ordinal by name; Distinct keeps the
        // first occurrence of each, so this order is preserved.
        var definitions = Resources.LoadAll<Item>(path).Concat(Resources.FindObjectsOfTypeAll<Item>()).Concat(StatsManager.instance.itemDictionary.Values)
            .Where(item => item && item.prefab != null && item.prefab.IsValid() && item.name != "Item Industrial Defibrillator")
            .OrderBy(item => item.name.IndexOf("Tracker", StringComparison.OrdinalIgnoreCase) < 0 ? 1 : 0)
            .ThenBy(item => item.name, StringComparer.Ordinal).Distinct();
        var candidates = new List<string>();
        (Item Template, GameObject Prefab, Core.DonorParts Parts)? fallback = null;
        var inspected = 0;
        foreach (var definition in definitions)
        {
            inspected++;
            try
            {
                var prefab = definition.prefab.Prefab;
                if (!prefab) { candidates.Add(definition.name + ": prefab unavailable"); continue; }
                var parts = Parts(definition, prefab);
                // The first compatible donor that has a battery display is used at once. Otherwise
                // the first compatible donor is kept as the fallback.
                if (Core.DonorRequirements.IsCompatible(parts))
                {
                    if ((parts & Core.DonorParts.BatteryDisplay) != 0)
                        return (definition, prefab, parts);
                    fallback ??= (definition, prefab, parts);
                }
                // Only tracker-like definitions are reported, each listing the parts it has and
                // the parts it lacks.
                if ((parts & Core.DonorParts.Tracker) != 0 || definition.name.IndexOf("Tracker", StringComparison.OrdinalIgnoreCase) >= 0)
                    candidates.Add(definition.name + ": present=" + parts + "; missing=" + Core.DonorRequirements.Missing(parts));
            }
            catch (Exception error) { candidates.Add(definition.name + ": load failed: " + error.GetBaseException().Message); }
        }
        if (fallback is not null) return fallback;
        ReportDiscovery("No compatible tracker prefab is available yet. Folder=" + path + "; definitions examined=" + inspected + ". Candidate report: " + (candidates.Count == 0 ? "no tracker components found" : string.Join(" | ", candidates)));
        return null;
    }

    private static Core.DonorParts Parts(Item definition, GameObject prefab)
    {
        // The tracker, battery display and native reviver are searched in children, including
        // inactive ones. The other parts count only when they are on the prefab root or, for the
        // color preset, on the definition.
        Core.DonorParts parts = 0;
        if (prefab.GetComponentInChildren<ItemTracker>(true)) parts |= Core.DonorParts.Tracker;
        if (prefab.GetComponent<ItemAttributes>()) parts |= Core.DonorParts.Attributes;
        if (prefab.GetComponent<ItemBattery>()) parts |= Core.DonorParts.Battery;
        if (prefab.GetComponent<ItemEquippable>()) parts |= Core.DonorParts.Equippable;
        if (prefab.GetComponent<PhysGrabObject>()) parts |= Core.DonorParts.Physics;
        if (prefab.GetComponent<Rigidbody>()) parts |= Core.DonorParts.Rigidbody;
        if (prefab.GetComponent<PhotonView>()) parts |= Core.DonorParts.NetworkView;
        if (definition.colorPreset) parts |= Core.DonorParts.ColorPreset;
        if (prefab.GetComponentInChildren<BatteryVisualLogic>(true)) parts |= Core.DonorParts.BatteryDisplay;
        if (prefab.GetComponentInChildren<ItemReviveItem>(true)) parts |= Core.DonorParts.NativeReviver;
        return parts;
    }

    private static void ReportDiscovery(string report)
    {
        // A report identical to the previous one is not logged again, which keeps the two-second
        // retries quiet.
        if (report == lastDiscoveryReport) return;
        lastDiscoveryReport = report;
        Plugin.LogInfo("Donor discovery pending: " + report);
    }

}
