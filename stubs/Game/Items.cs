// Stand-in for the game's item types (Item, ItemAttributes, ItemBattery, PhysGrabObject, the battery
// display and the rest the mod touches): fields the mod reads or sets, and plain behaviour.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum itemVolume { small, medium, large }
public enum itemSecretShopType { none }
public class Value : ScriptableObject { public float valueMin, valueMax; }
public class ColorPresets : ScriptableObject { }
public class PhysAttribute : ScriptableObject { public float mass; }
/// <summary>A reference to an item's prefab object.</summary>
public class PrefabRef {
    public GameObject? Prefab;
    public bool IsValid() => Prefab;
}
public class Item : ScriptableObject {
    public enum Status { Available }
    public string itemName = "", description = "";
    public string? itemNameLocalized;
    public Status status;
    public bool disabled, maxPurchase;
    public int maxAmount, maxAmountInShop, minPlayerCount;
    public Quaternion spawnRotationOffset;
    public itemSecretShopType itemSecretShopType;
    public Value value = null!;
    public PrefabRef? prefab;
    public ColorPresets? colorPreset;
    public itemVolume itemVolume;
}

public class ItemAttributes : MonoBehaviour {
    public Item item = null!;
    public Sprite? icon;
    public Vector3 costOffset;
    internal bool shopItem;
    internal int value;
    /// <summary>Rolls the price in thousands between the item's minimum and maximum value.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetValue() => value = (int)Math.Round(UnityEngine.Random.Range(item.value.valueMin, item.value.valueMax) / 1000f);
    public void GetValueRPC(int value) => this.value = value;
}
public class ItemBattery : MonoBehaviour {
    public float batteryLife = 100;
    public bool autoDrain = true, batteryActive, isUnchargable, hasBatteryVisuals = true;
    public void SetBatteryLife(int level) => GetComponent<PhotonView>()!.RPC(nameof(SetBatteryLifeRPC), RpcTarget.All, level);
    public void SetBatteryLifeRPC(int level) => batteryLife = level;
}
public class ItemEquippable : MonoBehaviour { }
public class ItemTracker : MonoBehaviour { }
public class ItemReviveItem : MonoBehaviour { }
public class ItemToggle : MonoBehaviour { public bool toggleState, playSound; public UnityEngine.Events.UnityEvent onToggle = new(); }
public class ItemVolume : MonoBehaviour { public itemVolume itemVolume; }
public class NotValuableObject : MonoBehaviour { public PhysAttribute? physAttributePreset; }
public class RoomVolumeCheck : MonoBehaviour { public Vector3 CheckPosition, currentSize; }
public class PhysGrabber : MonoBehaviour { public PlayerAvatar playerAvatar = null!; }
public class PhysGrabObject : MonoBehaviour {
    public List<PhysGrabber> playerGrabbing = new();
    public List<Transform> colliders = new();
    public float massOriginal;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { }
}
public class PhysGrabObjectCollider : MonoBehaviour { }
public class PhysGrabObjectBoxCollider : MonoBehaviour { public bool drawGizmos = true; }

public class BatteryUI : MonoBehaviour {
    public static BatteryUI instance = null!;
    public BatteryVisualLogic batteryVisualLogic = null!;
    void Awake() => instance = this;
}
public class BatteryVisualLogic : MonoBehaviour {
    public GameObject? batteryBarPrefab, barLossEffectPrefab, batteryOutVisual, batteryChargeNeededVisual;
    public Transform? batteryBarContainerGroup, batteryBarContainer, batteryBarCharge, batteryBarDrain, batteryBorderShadow, batteryBorderMain, batteryBackground, batteryCharge, batteryDrain;
    public bool inUI, cameraTurn = true;
    public ItemBattery? itemBattery;
}
