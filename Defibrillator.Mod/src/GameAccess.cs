/*
 * Builds the defibrillator shop item at runtime by copying an existing tracker item. A donor
 * definition whose prefab has the required components is chosen, and its prefab is cloned into
 * inactive storage that survives scene loads; its definition is cloned too. The clone is stripped
 * of donor behavior, given the device's physics, model and Device component, and registered
 * through REPOLib. EnsureRegistered can be called repeatedly: discovery runs at most once every
 * two seconds of real time until registration succeeds, and any exception stops all further
 * attempts. Discovery reports are logged only when their text changes.
 */
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Defibrillator.Mod;

internal static class GameAccess
{
    /// <summary>
    /// All handles are static readonly, so a missing field throws inside the type initializer, and
    /// every later use of any GameAccess member then fails with TypeInitializationException, not
    /// just the failing handle.
    /// </summary>
    private static readonly FieldInfo Disabled = Require(typeof(PlayerAvatar), "isDisabled");
    private static readonly FieldInfo DeadSet = Require(typeof(PlayerAvatar), "deadSet");
    private static readonly FieldInfo TumbleField = Require(typeof(PlayerAvatar), "tumble");
    private static readonly FieldInfo Tumbling = Require(typeof(PlayerAvatar), "isTumbling");
    private static readonly FieldInfo VoiceField = Require(typeof(PlayerAvatar), "voiceChat");
    private static readonly FieldInfo DeathHead = Require(typeof(PlayerAvatar), "playerDeathHead");
    private static readonly FieldInfo Health = Require(typeof(PlayerHealth), "health");
    private static readonly FieldInfo ShopItem = Require(typeof(ItemAttributes), "shopItem");
    private static readonly FieldInfo ItemValue = Require(typeof(ItemAttributes), "value");
    private static readonly FieldInfo CameraPosition = Require(typeof(PlayerAvatar), "clientCameraPosition");
    private static readonly FieldInfo CameraRotation = Require(typeof(PlayerAvatar), "clientCameraRotation");
    private static readonly FieldInfo InputDisabled = Require(typeof(PlayerController), "InputDisableTimer");

    /// <summary>
    /// AccessTools.Field returns null for an unknown field; this turns that into a
    /// MissingFieldException naming the type and field.
    /// </summary>
    private static FieldInfo Require(Type type, string field)
        => AccessTools.Field(type, field) ?? throw new MissingFieldException(type.FullName, field);

    /// <summary>
    /// Calling this runs the static initializer, so every handle above is resolved here; the
    /// discards only reference some of them. Of the game's methods, only PunManager.SpawnShopItem
    /// is checked.
    /// </summary>
    internal static void Validate()
    {
        _ = Disabled; _ = DeathHead; _ = Health; _ = ShopItem; _ = ItemValue;
        if (AccessTools.Method(typeof(PunManager), "SpawnShopItem") is null)
            throw new MissingMethodException("PunManager.SpawnShopItem");
    }

    internal static bool IsDead(PlayerAvatar avatar) => (bool)Disabled.GetValue(avatar);
    internal static PlayerTumble Tumble(PlayerAvatar avatar) => (PlayerTumble)TumbleField.GetValue(avatar);
    internal static PlayerVoiceChat Voice(PlayerAvatar avatar) => (PlayerVoiceChat)VoiceField.GetValue(avatar);
    internal static bool IsTumbling(PlayerAvatar avatar) => (bool)Tumbling.GetValue(avatar);
    /// <summary>
    /// A player counts as alive only when both isDisabled and deadSet are false, so a player with
    /// deadSet true but isDisabled still false is neither IsDead nor IsAlive.
    /// </summary>
    internal static bool IsAlive(PlayerAvatar avatar) => !IsDead(avatar) && !(bool)DeadSet.GetValue(avatar);
    internal static PlayerDeathHead Head(PlayerAvatar avatar) => (PlayerDeathHead)DeathHead.GetValue(avatar);
    internal static int GetHealth(PlayerHealth health) => (int)Health.GetValue(health);
    internal static bool IsShopItem(ItemAttributes attributes) => (bool)ShopItem.GetValue(attributes);
    internal static void SetPrice(ItemAttributes attributes, int price) => ItemValue.SetValue(attributes, price);
    /// <summary>
    /// In singleplayer every player gets id 1; in multiplayer the id is the avatar's Photon view
    /// id. FindPlayer reverses this mapping under the same rule.
    /// </summary>
    internal static int PlayerId(PlayerAvatar avatar) => SemiFunc.IsMultiplayer() ? avatar.photonView.ViewID : 1;

    internal static PlayerAvatar? FindPlayer(int id)
    {
        // Singleplayer resolves only id 1, which maps to the local avatar; any other id gives
        // null.
        if (!SemiFunc.IsMultiplayer()) return id == 1 ? PlayerAvatar.instance : null;
        var view = PhotonView.Find(id);
        return view ? view.GetComponent<PlayerAvatar>() : null;
    }

    internal static bool IsLocal(PlayerAvatar avatar) => !SemiFunc.IsMultiplayer() || avatar.photonView.IsMine;

    internal static bool InputAllowed()
    {
        // Input is allowed only when a controller exists and its disable timer has reached zero or
        // below; with no controller the result is false.
        return PlayerController.instance && (float)InputDisabled.GetValue(PlayerController.instance) <= 0f;
    }

    internal static (Vector3 Origin, Vector3 Direction) Aim(PlayerAvatar avatar)
    {
        // The local player with a main camera aims with that camera. Other avatars use their
        // stored client camera position and rotation, and the rotation is applied to
        // Vector3.forward to get the direction.
        if (IsLocal(avatar) && Camera.main)
            return (Camera.main.transform.position, Camera.main.transform.forward);
        var position = (Vector3)CameraPosition.GetValue(avatar);
        var rotation = (Quaternion)CameraRotation.GetValue(avatar);
        return (position, rotation * Vector3.forward);
    }
}
