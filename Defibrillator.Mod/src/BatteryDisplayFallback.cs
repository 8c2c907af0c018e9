/*
 * Gives an item its own hidden copy of the game's battery display. FindTemplate picks a
 * BatteryVisualLogic whose referenced parts all sit inside its own hierarchy, trying the HUD's
 * instance before any other loaded one. Attach clones that template under a disabled canvas on the
 * item prefab, binds the clone to the prefab's ItemBattery, and turns off the item's shared-HUD
 * battery flag. A null result from FindTemplate means there is nothing to clone. Attach needs a
 * non-null template and an ItemBattery on the prefab.
 */
using UnityEngine;

namespace Defibrillator.Mod;

internal static class BatteryDisplayFallback
{
    internal static BatteryVisualLogic? FindTemplate()
    {
        // Runtime HUD is the common donor.
        if (BatteryUI.instance && SelfContained(BatteryUI.instance.batteryVisualLogic)) return BatteryUI.instance.batteryVisualLogic;
        // FindObjectsOfTypeAll also returns inactive objects and loaded assets, so a donor is
        // found even when no HUD is showing.
        foreach (var candidate in Resources.FindObjectsOfTypeAll<BatteryVisualLogic>())
            if (SelfContained(candidate)) return candidate;
        return null;
    }

    // Only a complete, self-contained component whose parts all live under its
    // own hierarchy is acceptable as our private donor.
    private static bool SelfContained(BatteryVisualLogic? visual) =>
        visual &&
        visual.batteryBarPrefab && visual.barLossEffectPrefab &&
        Owns(visual, visual.batteryBarContainerGroup) && Owns(visual, visual.batteryBarContainer) &&
        Owns(visual, visual.batteryBarCharge) && Owns(visual, visual.batteryBarDrain) &&
        Owns(visual, visual.batteryBorderShadow) && Owns(visual, visual.batteryBorderMain) &&
        Owns(visual, visual.batteryBackground) && Owns(visual, visual.batteryCharge) &&
        Owns(visual, visual.batteryDrain) && visual.batteryOutVisual && visual.batteryChargeNeededVisual &&
        visual.batteryOutVisual.transform.IsChildOf(visual.transform) &&
        visual.batteryChargeNeededVisual.transform.IsChildOf(visual.transform);

    /// <summary>
    /// A part counts as owned when it is the root itself or any descendant of the root.
    /// </summary>
    private static bool Owns(BatteryVisualLogic root, Component? component)
    { return component && (component.transform == root.transform || component.transform.IsChildOf(root.transform)); }

    internal static void Attach(GameObject prefab, BatteryVisualLogic template)
    {
        var pool = new GameObject("Defibrillator native battery bookkeeping",
            typeof(RectTransform), typeof(Canvas));
        pool.transform.SetParent(prefab.transform, false);
        // The disabled canvas stops anything under this pool from drawing.
        pool.GetComponent<Canvas>().enabled = false;

        // Cloning the whole hierarchy brings every owned part along, so the clone's references
        // point into its own copy rather than into the donor.
        var child = Object.Instantiate(template.gameObject, pool.transform);
        child.name = "Private battery display";
        var visual = child.GetComponent<BatteryVisualLogic>();
        visual.inUI = true;
        visual.cameraTurn = false;
        visual.itemBattery = prefab.GetComponent<ItemBattery>();
        // Nested canvases are disabled too, including inactive ones, because the include-inactive
        // flag is passed.
        foreach (var nested in child.GetComponentsInChildren<Canvas>(true)) nested.enabled = false;
        // The clone is made active so its component runs even though nothing is drawn.
        child.SetActive(true);

        // Leaves the item's native shared-HUD battery logic skipped.
        prefab.GetComponent<ItemBattery>().hasBatteryVisuals = false;
        Plugin.LogInfo("Attached a private native battery-display fallback; the shared HUD is unchanged.");
    }
}
