/*
 * Drives a held defibrillator item on each client. Start caches components, adds a sound source
 * and waits one frame before marking the device Ready. Each frame, Update colours the indicator
 * cells from the battery level. While the local player holds Interact and aims at a dead player,
 * Update sends revival requests through the plugin's network at most every 0.15 s, and sends a
 * cancel when the hold ends. Feedback takes in the results and OnGUI shows them, while
 * SyncHostBattery keeps the revival service's registered charge equal to the item battery.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Defibrillator.Core;
using UnityEngine;

namespace Defibrillator.Mod;

public sealed class Device : MonoBehaviour
{
    internal static readonly HashSet<Device> Active = new();
    internal ItemAttributes? Attributes;
    internal ItemBattery? Battery;
    internal Photon.Pun.PhotonView? View;
    private PhysGrabObject? physical;
    private RevivalService? registeredWith;
    private string registeredId = "";
    private bool started;
    private float nextInput;
    private bool holding;
    private int lastOperator;
    private string message = "Aim at a dead player's head and hold Interact";
    private float progress;
    private float lastFeedback;
    private AudioSource? audioSource;
    private Renderer[] indicators = System.Array.Empty<Renderer>();
    private readonly MaterialPropertyBlock indicatorColor = new();

    /// <summary>
    /// In multiplayer the Photon view id is used, so every client refers to the same device; solo
    /// play uses the Unity instance id.
    /// </summary>
    internal string Id => SemiFunc.IsMultiplayer() ? "net:" + View!.ViewID : "local:" + GetInstanceID();
    /// <summary>
    /// A view id of 0 means the network id is not assigned yet, so the device is not ready.
    /// </summary>
    internal bool Ready => started && (!SemiFunc.IsMultiplayer() || View!.ViewID > 0);
    internal int NetworkId => View!.ViewID;

    private void OnEnable() => Active.Add(this);
    private IEnumerator Start()
    {
        Attributes = GetComponent<ItemAttributes>(); Battery = GetComponent<ItemBattery>(); physical = GetComponent<PhysGrabObject>(); View = GetComponent<Photon.Pun.PhotonView>();
        audioSource = gameObject.AddComponent<AudioSource>();
        audioSource.spatialBlend = 1; audioSource.rolloffMode = AudioRolloffMode.Linear; audioSource.minDistance = 1; audioSource.maxDistance = 12; audioSource.volume = 0.45f; audioSource.playOnAwake = false;
        indicators = GetComponentsInChildren<Renderer>(true).Where(renderer => renderer.name.StartsWith("Cell ")).ToArray();
        // After one frame, the inertia tensor is reset and only then is the device marked started.
        yield return null; GetComponent<Rigidbody>().ResetInertiaTensor(); started = true;
    }
    internal bool IsHeldBy(PlayerAvatar player) => physical && physical.playerGrabbing.Any(grabber => grabber && grabber.playerAvatar == player);
    internal void SyncHostBattery()
    {
        var service = Plugin.Service; if (!Ready || service is null) return;
        // The battery is clamped to 0 to 100 and floored, so 73.9 registers as 73.
        var charge = Mathf.FloorToInt(Mathf.Clamp(Battery!.batteryLife, 0, 100));
        // If the service or Id has changed, the old registration is removed before the new one is
        // added. Otherwise only a charge that differs is pushed.
        if (registeredWith != service || registeredId != Id)
        { registeredWith?.RemoveItem(registeredId); service.RegisterItem(Id, charge); registeredWith = service; registeredId = Id; }
        else if (service.GetCharge(Id) != charge) service.UpdateChargeFromCharger(Id, charge);
    }
    private void Update()
    {
        if (!Plugin.Instance || !Plugin.Instance.Operational || !Ready || !PlayerAvatar.instance || !RunManager.instance) return;
        // Cell i lights when the battery is at least (i+1)×25, so 60% lights cells 0 and 1. Both
        // _Color and _BaseColor are set, covering shaders that read either one.
        for (var index = 0; index < indicators.Length; index++) { var color = Battery!.batteryLife >= (index + 1) * 25 ? new Color(.15f,.95f,.3f) : new Color(.04f,.06f,.04f); indicatorColor.SetColor("_Color", color); indicatorColor.SetColor("_BaseColor", color); indicators[index].SetPropertyBlock(indicatorColor); }
        var player = PlayerAvatar.instance;
        // When any hold condition fails, one cancel is sent only if a request was active, and
        // progress resets.
        if (!(IsHeldBy(player) && GameAccess.IsLocal(player)) || !SemiFunc.RunIsLevel() || !GameAccess.InputAllowed() || !GameAccess.IsAlive(player) || !SemiFunc.InputHold(InputKey.Interact))
        { if (holding) Plugin.Instance.Network!.Send(this, lastOperator, 0, true); holding = false; progress = 0; return; }
        var operatorId = GameAccess.PlayerId(player);
        var targetId = FindAimedTarget(player);
        // Losing the aimed target also cancels an active request.
        if (targetId == 0) { if (holding) Plugin.Instance.Network!.Send(this, operatorId, 0, true); holding = false; progress = 0; message = "Aim at a dead player's head within range"; return; }
        // Requests repeat every 0.15 s while the hold continues.
        if (Time.unscaledTime < nextInput) return;
        nextInput = Time.unscaledTime + 0.15f; holding = true; lastOperator = operatorId;
        Plugin.Instance.Network!.Send(this, operatorId, targetId, false);
    }
    private int FindAimedTarget(PlayerAvatar player)
    {
        if (!GameDirector.instance) return 0;
        // The nearest candidate that is dead and in line of sight wins. The result is 0 when none
        // qualifies, which Update treats as having no target.
        var best = 0; var bestDistance = double.PositiveInfinity;
        foreach (var candidate in GameDirector.instance.PlayerList)
        {
            if (!candidate || candidate == player) continue;
            var facts = Plugin.World.Observe(GameAccess.PlayerId(player), Id, GameAccess.PlayerId(candidate));
            if (facts.TargetDead && facts.HasLineOfSight && facts.DistanceMeters < bestDistance) { bestDistance = facts.DistanceMeters; best = GameAccess.PlayerId(candidate); }
        }
        return best;
    }
    internal void Feedback(int operatorId, Outcome outcome, float value, int charge)
    {
        // The shock sound plays on every client that receives feedback. The text and progress
        // update only for the operator.
        if (outcome == Outcome.Revived)
            audioSource!.PlayOneShot(OriginalAssets.Shock);
        if (!PlayerAvatar.instance || GameAccess.PlayerId(PlayerAvatar.instance) != operatorId) return;
        progress = Mathf.Clamp01(value); lastFeedback = Time.unscaledTime;
        message = outcome switch
        { Outcome.Charging => "Charging — keep holding Interact",
          Outcome.Revived => "Revived • battery " + charge + "%",
          Outcome.EmptyBattery => "Recharge the defibrillator",
          Outcome.Busy => "Another revival is in progress",
          Outcome.Interrupted => "Revival interrupted",
          Outcome.InvalidTarget => "Target unavailable or out of range",
          Outcome.RevivalFailed => "Revival failed — no battery consumed", _ => "Aim at a dead player's head and hold Interact" };
        // The start-charge sound plays when charging is reported at zero progress.
        if (outcome == Outcome.Charging && value == 0) audioSource!.PlayOneShot(OriginalAssets.StartCharge);
    }
    private void OnGUI()
    {
        if (!Ready || !PlayerAvatar.instance || !IsHeldBy(PlayerAvatar.instance) || !SemiFunc.RunIsLevel()) return;
        // A hold without recent host feedback degrades to a waiting state,
        // not a frozen percentage.
        if (holding && Time.unscaledTime - lastFeedback > 1.5f) { progress = 0; message = "Waiting for host"; }
        // The 380 by 65 panel sits centred horizontally, 70 px below screen centre. The bar grows
        // from 0 to 360 px with progress.
        var panel = new Rect(Screen.width / 2f - 190, Screen.height / 2f + 70, 380, 65);
        GUI.Box(panel, "DEFIBRILLATOR • " + Mathf.FloorToInt(Battery!.batteryLife) + "%\n" + message);
        GUI.Box(new Rect(panel.x + 10, panel.y + 48, 360 * progress, 8), "");
    }
    private void OnDisable()
    {
        Active.Remove(this);
        // A device disabled mid-hold sends a cancel so the request does not stay open. It is sent
        // only while the network and game manager still exist.
        if (holding && Plugin.Instance && Plugin.Instance!.Network is not null && GameManager.instance && Ready)
            Plugin.Instance.Network.Send(this, lastOperator, 0, true);
        registeredWith?.RemoveItem(registeredId); registeredWith = null; holding = false;
    }
    /// <summary>
    /// Clears the hold, progress and throttle, and puts back the default prompt.
    /// </summary>
    internal void ResetInput() { holding = false; progress = 0; nextInput = 0; message = "Aim at a dead player's head and hold Interact"; }
}
