// One peer of the example, loaded into its own load context: it builds the scene the mod looks up,
// loads the plug-in as BepInEx would and plays each scenario step for its own side.
using System.Globalization;
using System.Reflection;
using BepInEx;
using Defibrillator.Mod;
using Photon.Pun;
using UnityEngine;

public sealed class Peer {
    /// <summary>
    /// Peer itself registers only the tracker, so this lookup finds an item only if something else
    /// adds one to the stats manager's dictionary under this name.
    /// </summary>
    const string Defibrillator = "Item Industrial Defibrillator";
    /// <summary>
    /// Either 1 or 2; only actor 1 stocks the shop and sets the battery charge, and as the lowest
    /// actor in the room it is also the master client.
    /// </summary>
    readonly int actor;
    /// <summary>
    /// The object the chainloader added the plug-in to; Quit destroys it.
    /// </summary>
    readonly GameObject plugins;
    readonly Level lobby, shop, level;
    /// <summary>
    /// Filled in the constructor with both actors' avatars on every peer, keyed by actor number.
    /// </summary>
    readonly Dictionary<int, PlayerAvatar> players = new();
    /// <summary>
    /// Null until a level step spawns the defibrillator; grab and charge do nothing while it is
    /// null.
    /// </summary>
    GameObject? device;

    public Peer(int actor, List<object[]> packets, TextWriter output, string root, bool donor) {
        this.actor = actor;
        EngineLoop.Peer = "peer " + actor; EngineLoop.Output = output;
        // This must be set before the chainloader runs, because each plug-in's constructor opens
        // its config file under Paths.ConfigPath.
        Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
        // The join records how many packets the shared list already holds, so this peer never
        // receives packets sent before it joined.
        PhotonNetwork.JoinRoom(actor, new[] { 1, 2 }, packets);
        plugins = BepInEx.Bootstrap.Chainloader.Start(typeof(Plugin).Assembly);

        // Make adds every component before activating the object, so each manager's Awake stores
        // its static instance before the lines below use it.
        var game = Make("Game", null, typeof(RunManager), typeof(GameManager), typeof(GameDirector), typeof(CameraShake), typeof(StatsManager),
            typeof(ShopManager), typeof(PunManager), typeof(PlayerController), typeof(CameraAim));
        // Only the station level goes into the run's levels, so RunIsLevel is true after a level
        // step and false in the lobby and the shop.
        lobby = Named<Level>("Level - Lobby"); shop = Named<Level>("Level - Shop"); level = Named<Level>("Level - Station");
        RunManager.instance.levels.Add(level); RunManager.instance.levelCurrent = lobby;
        GameDirector.instance.currentState = GameDirector.gameState.Main; GameDirector.instance.CameraShake = game.GetComponent<CameraShake>()!;
        // The volumes sit at x 1, 2 and 3 and keep the default size, small; the tracker's size is
        // also the default, so it fits each of them.
        for (var slot = 1; slot <= 3; slot++) {
            var volume = Make("Shop slot " + slot, null, typeof(ItemVolume)); volume.transform.position = new Vector3(slot, 0, 5);
            ShopManager.instance.itemVolumes.Add(volume.GetComponent<ItemVolume>()!);
        }
        // The HUD's battery display owns every part it draws, so the mod can copy it.
        var visual = Make("Battery visual", Make("Battery UI", null, typeof(BatteryUI)).transform, typeof(BatteryVisualLogic)).GetComponent<BatteryVisualLogic>()!;
        // Every public field of type Transform or GameObject gets its own child, named after the
        // field; fields of other types keep their defaults.
        foreach (var field in typeof(BatteryVisualLogic).GetFields())
            if (field.FieldType == typeof(Transform)) field.SetValue(visual, Make(field.Name, visual.transform).transform);
            else if (field.FieldType == typeof(GameObject)) field.SetValue(visual, Make(field.Name, visual.transform));
        // BatteryUI.instance already exists here, because BatteryUI's Awake ran when the Battery
        // UI object was made active.
        BatteryUI.instance.batteryVisualLogic = visual;

        // The donor tracker is a prefab asset: it sits under an inactive root, so nothing of it runs.
        var assets = Make("Assets", null, false);
        // The prefab's PhotonView keeps view id 0, which the view registry never records, so no
        // RPC can reach the prefab itself.
        var parts = new[] { typeof(ItemTracker), typeof(ItemAttributes), typeof(ItemBattery), typeof(ItemEquippable), typeof(PhysGrabObject), typeof(Rigidbody), typeof(PhotonView) };
        var prefab = Make("Item Tracker", assets.transform, parts.Where(part => donor || part != typeof(ItemBattery)).ToArray());
        Make("Tracker mesh", prefab.transform, typeof(MeshFilter), typeof(MeshRenderer)).GetComponent<MeshFilter>()!.sharedMesh = new Mesh();
        var tracker = Named<Item>("Item Tracker");
        tracker.itemName = "Tracker"; tracker.prefab = new PrefabRef { Prefab = prefab }; tracker.colorPreset = Named<ColorPresets>("Tracker colours");
        // The shop's GetValue divides the rolled value by 1000 and rounds it, giving a price of 2
        // to 4 thousand; a roll of 2600 gives 2.6, shown as 3k.
        tracker.value = Named<Value>("Tracker value"); tracker.value.valueMin = 2000; tracker.value.valueMax = 4000;
        prefab.GetComponent<ItemAttributes>()!.item = tracker;
        // The key is the asset name "Item Tracker", not the itemName "Tracker"; the host's shop
        // pool is built from this dictionary.
        StatsManager.instance.itemDictionary[tracker.name] = tracker;

        // Both avatars are built on every peer with the same view ids, so an RPC sent for view
        // 1001 or 2001 reaches the matching avatar on the other peer.
        foreach (var id in new[] { 1, 2 }) {
            var avatar = Make("Player " + id, null, false, typeof(PhotonView), typeof(PlayerHealth), typeof(PlayerTumble), typeof(AudioSource), typeof(PlayerVoiceChat), typeof(PhysGrabber), typeof(PlayerAvatar));
            // The view id must be set before activation, because Awake sets PlayerAvatar.instance
            // only when IsMine is true, and IsMine takes the owner from the view id: 1001 / 1000
            // is actor 1, 2001 / 1000 is actor 2.
            avatar.GetComponent<PhotonView>()!.ViewID = id * 1000 + 1; avatar.GetComponent<AudioSource>()!.spatialBlend = 1;
            avatar.transform.position = new Vector3(3 * (id - 1), 0, 0);
            // The death head starts inactive, 0.3 above its avatar; dying activates it, and the
            // aim step finds it even while it is inactive.
            Make("Death head", avatar.transform, false, typeof(PlayerDeathHead)).transform.localPosition = new Vector3(0, 0.3f, 0);
            // Only the local player's avatar gets a camera.
            if (id == actor) Make("Main camera", avatar.transform, typeof(Camera));
            avatar.SetActive(true);
            players[id] = avatar.GetComponent<PlayerAvatar>()!; players[id].GetComponent<PhysGrabber>()!.playerAvatar = players[id];
            GameDirector.instance.PlayerList.Add(players[id]);
        }
    }

    /// <summary>A new object with its components, which wake together once it is made active.</summary>
    static GameObject Make(string name, Transform? parent, params Type[] components) => Make(name, parent, true, components);
    /// <summary>
    /// With active false the object stays inactive, and none of its components wakes until
    /// something activates it.
    /// </summary>
    static GameObject Make(string name, Transform? parent, bool active, params Type[] components) {
        var made = new GameObject(name); made.SetActive(false); made.transform.SetParent(parent, false);
        foreach (var component in components) made.AddComponent(component);
        made.SetActive(active); return made;
    }
    static T Named<T>(string name) where T : ScriptableObject, new() { var made = ScriptableObject.CreateInstance<T>(); made.name = name; return made; }
    /// <summary>
    /// Invariant culture makes scenario numbers parse the same under any locale.
    /// </summary>
    static int Number(string text) => int.Parse(text, CultureInfo.InvariantCulture);
    /// <summary>
    /// A missing field throws here, because GetField gives null.
    /// </summary>
    static void SetField(object target, string field, object value) => target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);

    public void Frame(float seconds) => EngineLoop.Frame(seconds);

    public void Step(string[] words) {
        // Every step but charge and wait names its player in the second word; charge's second word
        // is a battery level and wait's is a duration.
        var player = words.Length > 1 && words[0] is not ("charge" or "wait") ? players[Number(words[1])] : null;
        // This is true only on the peer whose actor number owns that player's view.
        var own = player is not null && player.photonView.IsMine;
        switch (words[0]) {
            case "shop":
                RunManager.instance.levelCurrent = shop;
                // The client's shop stays empty; the host fills each volume with the tracker and
                // prints its rolled price.
                if (actor == 1) { ShopManager.instance.GetAllItemsFromStatsManager(); PunManager.instance.ShopPopulateItemVolumes(1); }
                break;
            case "level": Spawn(); break;
            // Back in the lobby, RunIsLevel turns false.
            case "end": RunManager.instance.levelCurrent = lobby; RunManager.instance.levelsCompleted++; break;
            // Runs on both peers, so each side sees the same grabber; with no device the whole
            // call is skipped.
            case "grab": device?.GetComponent<PhysGrabObject>()!.playerGrabbing.Add(player!.GetComponent<PhysGrabber>()!); break;
            // Runs on both peers; a second death of the same player prints nothing, because
            // PlayerDeathDone returns once the player is disabled.
            case "die": player!.PlayerDeathDone(); break;
            case "aim":
                // Worked example: a head at (3, 0.3, 0) and a distance of 2 put the eye at (3,
                // 0.3, -2), looking along +z.
                var head = players[Number(words[2])].GetComponentInChildren<PlayerDeathHead>(true)!.transform.position;
                var eye = head - Vector3.forward * float.Parse(words[3], CultureInfo.InvariantCulture);
                // The owner moves its real camera; the other peer writes the avatar's private
                // client camera fields instead.
                if (own) { Camera.main!.transform.position = eye; Camera.main.transform.rotation = Quaternion.LookRotation(head - eye); }
                else { SetField(player!, "clientCameraPosition", eye); SetField(player!, "clientCameraRotation", Quaternion.LookRotation(head - eye)); }
                break;
            case "hold": if (own) SemiFunc.HeldKeys.Add(InputKey.Interact); break;
            case "release": if (own) SemiFunc.HeldKeys.Remove(InputKey.Interact); break;
            // Only the owner applies damage; Hurt sends the new health to the other peer.
            case "hurt": if (own) player!.playerHealth.Hurt(Number(words[2]), false); break;
            // SetBatteryLife applies the level at once on actor 1 and sends it to the client,
            // which applies it on its next frame.
            case "charge": if (actor == 1) device?.GetComponent<ItemBattery>()!.SetBatteryLife(Number(words[1])); break;
            case "wait": break;
            // An unknown step throws, which ends the scenario.
            default: throw new ArgumentException("Unknown step: " + string.Join(' ', words));
        }
    }

    /// <summary>Enters the level and spawns the defibrillator from the registered prefab, with a shared view id and a full battery.</summary>
    void Spawn() {
        // The level is entered even if the lookup below fails.
        RunManager.instance.levelCurrent = level;
        if (!StatsManager.instance.itemDictionary.TryGetValue(Defibrillator, out var item)) { EngineLoop.Print("level: no defibrillator is registered"); return; }
        // Each peer makes its own copy; the shared view id 1100 lets RPCs for it reach the other
        // peer's copy, and 1100 / 1000 makes actor 1 its owner.
        device = Object.Instantiate(item.prefab!.Prefab!);
        device.transform.position = new Vector3(1.5f, 0, 1);
        device.GetComponent<PhotonView>()!.ViewID = 1100;
        device.GetComponent<ItemBattery>()!.batteryLife = 100;
        // Lists the box colliders of all children, inactive ones included, with the name prefix
        // removed.
        var collision = device.GetComponentsInChildren<BoxCollider>(true).Select(box => box.name.Replace("Defibrillator collision - ", ""));
        var cells = device.GetComponentsInChildren<Renderer>(true).Where(part => part.name.StartsWith("Cell ")).Select(part => part.name);
        EngineLoop.Print("level: spawned " + item.name + " (view 1100, battery 100%, Device " + (device.GetComponent<Device>() ? "attached" : "missing")
            + "; collision: " + string.Join(", ", collision) + "; model cells: " + string.Join(", ", cells) + ")");
    }

    /// <summary>
    /// Destroying the manager object also destroys the plug-in components on it.
    /// </summary>
    public void Quit() => Object.Destroy(plugins);
}
