// Stand-in for the game's managers and helpers (RunManager, GameManager, GameDirector, StatsManager,
// ShopManager, PunManager, SemiFunc): each sets its instance in Awake and does plainly what its
// name says for the mod's and the example's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum InputKey { Interact }
public class Level : ScriptableObject { }

public class RunManager : MonoBehaviour {
    public static RunManager instance = null!;
    public Level levelCurrent = null!;
    public int levelsCompleted;
    /// <summary>The levels a run plays in; the shop and the lobby are not among them.</summary>
    public List<Level> levels = new();
    void Awake() => instance = this;
}
public class GameManager : MonoBehaviour {
    public static GameManager instance = null!;
    void Awake() => instance = this;
}
public class GameDirector : MonoBehaviour {
    public enum gameState { Load, Main }
    public static GameDirector instance = null!;
    public gameState currentState;
    public List<PlayerAvatar> PlayerList = new();
    public CameraShake CameraShake = null!;
    public bool DisableInput;
    void Awake() => instance = this;
}
public class StatsManager : MonoBehaviour {
    public static StatsManager instance = null!;
    public string folderPath = "Items/";
    public Dictionary<string, Item> itemDictionary = new();
    void Awake() => instance = this;
    void Start() => LoadItemsFromFolder();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadItemsFromFolder() { foreach (var item in Resources.LoadAll<Item>(folderPath)) itemDictionary[item.name] = item; }
}
public class ShopManager : MonoBehaviour {
    public static ShopManager instance = null!;
    public List<Item> potentialItems = new(), potentialItemConsumables = new(), potentialItemUpgrades = new(), potentialItemHealthPacks = new();
    public List<ItemVolume> itemVolumes = new();
    void Awake() => instance = this;
    public void GetAllItemsFromStatsManager() { potentialItems.Clear(); potentialItems.AddRange(StatsManager.instance.itemDictionary.Values); }
}
public class PunManager : MonoBehaviour {
    public static PunManager instance = null!;
    void Awake() => instance = this;
    /// <summary>Fills each shop volume with a random item of its size from the shop's pool.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopPopulateItemVolumes(int level) {
        var shop = ShopManager.instance;
        foreach (var volume in shop.itemVolumes.ToArray()) {
            var fits = shop.potentialItems.Where(item => item.itemVolume == volume.itemVolume).ToList();
            if (fits.Count > 0) SpawnShopItem(volume, fits, UnityEngine.Random.Range(0, fits.Count), false, level);
        }
    }
    /// <summary>Spawns the listed item in the volume as a shop item, which then prices itself.</summary>
    bool SpawnShopItem(ItemVolume itemVolume, List<Item> itemList, int index, bool isSecret, int level) {
        var item = itemList[index];
        var spawned = Instantiate(item.prefab!.Prefab!);
        spawned.transform.position = itemVolume.transform.position;
        var attributes = spawned.GetComponent<ItemAttributes>()!;
        attributes.shopItem = true; attributes.GetValue();
        EngineLoop.Print("shop: " + item.name + " for " + attributes.value + "k");
        return true;
    }
}

public static class SemiFunc {
    /// <summary>The keys held down on this peer; the example presses and releases them.</summary>
    public static readonly HashSet<InputKey> HeldKeys = new();
    public static bool IsMultiplayer() => PhotonNetwork.CurrentRoom is not null;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.levels.Contains(RunManager.instance.levelCurrent);
    public static bool InputHold(InputKey key) => HeldKeys.Contains(key);
}
