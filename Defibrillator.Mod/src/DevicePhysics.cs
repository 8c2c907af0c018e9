using Defibrillator.Core;
using UnityEngine;

namespace Defibrillator.Mod;

/// <summary>
/// Shapes a copied donor prefab into the defibrillator before it is activated and registered; the
/// copy must still sit under the inactive storage parent.
/// </summary>
internal static class DevicePhysics
{
    internal static void ConfigurePrefab(GameObject prefab)
    {
        // Reset the root transform so collider boxes and markers below are placed in the device's
        // own unscaled space.
        prefab.transform.localScale = Vector3.one;
        prefab.transform.localPosition = Vector3.zero;
        prefab.transform.localRotation = Quaternion.identity;
        var physGrabObject = prefab.GetComponent<PhysGrabObject>();

        // Copy is inactive storage: avoid components whose Awake starts donor behavior.
        foreach (var collider in prefab.GetComponentsInChildren<PhysGrabObjectCollider>(true))
            Object.DestroyImmediate(collider);
        // Grab colliders go first, then plain colliders, so no grab wrapper is left pointing at a
        // destroyed Collider.
        foreach (var collider in prefab.GetComponentsInChildren<PhysGrabObjectBoxCollider>(true))
            Object.DestroyImmediate(collider);
        foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
            Object.DestroyImmediate(collider);

        // One grab/collision box per body air pocket, in item-local coordinates. Dense
        // padding extends beyond the drawn silhouette on every face for easier grabbing.
        physGrabObject.colliders.Clear();
        foreach (var box in DeviceGeometry.CollisionBoxes)
        {
            var child = new GameObject("Defibrillator collision - " + box.Name) { layer = prefab.layer };
            child.transform.SetParent(prefab.transform, false);
            // Geometry is authored at twice the final size; both centre and size are halved, e.g.
            // a box at X=0.2, Width=0.1 lands at 0.1 with size 0.05.
            child.transform.localPosition = new Vector3(box.X, box.Y, box.Z) * DeviceGeometry.ModelScale;
            child.AddComponent<BoxCollider>().size = new Vector3(box.Width, box.Height, box.Depth) * DeviceGeometry.ModelScale;
            child.AddComponent<PhysGrabObjectCollider>();
            child.AddComponent<PhysGrabObjectBoxCollider>().drawGizmos = false;
        }

        // Copied donors may be huge or physically inert. Normalize the new device here,
        // while it still belongs to the inactive storage parent; never touch vanilla items.
        var body = prefab.GetComponent<Rigidbody>();
        body.mass = DeviceGeometry.MassKg;
        body.useGravity = true;
        body.linearDamping = 0.35f;
        body.angularDamping = 1f;
        // Slightly low centre of mass keeps the device upright when dropped.
        body.centerOfMass = new Vector3(0f, -0.015f, 0f);
        // Kept equal to body.mass so the game's mass restore does not bring back the donor's
        // weight.
        physGrabObject.massOriginal = DeviceGeometry.MassKg;

        // Donor preset/value assets can override the values set above when the game copies
        // or initializes item state. Assign a private preset to the copy.
        var itemPhysics = prefab.GetComponent<NotValuableObject>();
        if (itemPhysics)
        {
            // Clone rather than edit the donor preset, because that asset is shared with the
            // vanilla item.
            var preset = itemPhysics.physAttributePreset
                ? Object.Instantiate(itemPhysics.physAttributePreset)
                : ScriptableObject.CreateInstance<PhysAttribute>();
            preset.name = "Industrial Defibrillator physics";
            preset.mass = DeviceGeometry.MassKg;
            itemPhysics.physAttributePreset = preset;
        }

        // RepoShop visualizes its placement volume from these exact transform references.
        var centerTarget = prefab.transform.Find("Center of Mass");
        if (centerTarget)
            centerTarget.position = prefab.transform.TransformPoint(body.centerOfMass);
        var grabTarget = prefab.transform.Find("Force Grab Point");
        if (grabTarget)
            grabTarget.position = prefab.transform.position;
        var volume = prefab.GetComponent<RoomVolumeCheck>();
        if (volume)
        {
            volume.CheckPosition = Vector3.zero;
            volume.currentSize = new Vector3(0.35f, 0.24f, 0.13f);
        }
        foreach (var itemVolume in prefab.GetComponentsInChildren<ItemVolume>(true))
            itemVolume.transform.position = prefab.transform.TransformPoint(new Vector3(0f, DeviceGeometry.FloorY, 0f));

        // SpawnShopItem repeatedly adds this vector to the yet-unsimulated item's current
        // position. It must span the inactive donor bottom to the final emitter marker.
        prefab.GetComponent<ItemAttributes>().costOffset = new Vector3(0f, 0.2f, 0f);
    }
}

/// <summary>
/// Device instances get unit scale no matter what scale the spawner sent in instantiation data.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(PhysGrabObject), "Awake")]
internal static class CompactScalePatch
{
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix(PhysGrabObject __instance)
    {
        if (!__instance.GetComponent<Device>()) return;
        var view = __instance.GetComponent<Photon.Pun.PhotonView>();
        // The first three instantiation values are treated as scale; they are replaced on a clone
        // and written back through the setter.
        if (view && view.InstantiationData is { Length: >= 3 } data)
        {
            var copy = (object[])data.Clone();
            copy[0] = copy[1] = copy[2] = 1f;
            (HarmonyLib.AccessTools.PropertySetter(typeof(Photon.Pun.PhotonView), nameof(Photon.Pun.PhotonView.InstantiationData)) ?? throw new MissingMethodException("PhotonView.InstantiationData setter")).Invoke(view, new object[] { copy });
        }
        // Runs before Awake so grab setup reads the forced unit scale.
        __instance.transform.localScale = Vector3.one;
    }
}
