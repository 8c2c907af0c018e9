/*
 * Implements the revival world over the live game: it counts damage events and deaths per player
 * id, turns game state into an Observation for a revive attempt, and performs the revive on the
 * host. Damaged and Died only update counters, so they must be called from game hooks. Life joins
 * the avatar's Unity instance id with its death count, so a life id captured during one death
 * stops matching once the same player dies again. TryRevive checks death and the life id again
 * before reviving.
 */
using Defibrillator.Core;
using UnityEngine;

namespace Defibrillator.Mod;

internal sealed class GameWorld : IRevivalWorld
{
    /// <summary>
    /// Both maps are keyed by GameAccess.PlayerId. A count becomes 1 on its first event, and a
    /// missing key reads as 0.
    /// </summary>
    private readonly Dictionary<int, long> damage = [];
    private readonly Dictionary<int, long> lives = [];

    internal void Damaged(PlayerAvatar player)
    {
        var id = GameAccess.PlayerId(player);
        damage[id] = damage.TryGetValue(id, out var value) ? value + 1 : 1;
    }

    internal void Died(PlayerAvatar player)
    {
        var id = GameAccess.PlayerId(player);
        lives[id] = lives.TryGetValue(id, out var value) ? value + 1 : 1;
    }

    internal string Life(PlayerAvatar player)
    {
        var id = GameAccess.PlayerId(player);
        // Example: instance id 4242 with two recorded deaths gives "4242/2"; with no recorded
        // death it gives "4242/0".
        return player.GetInstanceID() + "/" + (lives.TryGetValue(id, out var value) ? value : 0);
    }


    public Observation Observe(int actorId, string itemId, int targetActorId)
    {
        var actor = GameAccess.FindPlayer(actorId);
        var target = GameAccess.FindPlayer(targetActorId);
        var device = Device.Active.FirstOrDefault(item => item && item.Id == itemId);
        var head = target ? GameAccess.Head(target!) : null;
        // If any participant is missing or the device is not Ready, every flag is false, the
        // distance is 999 and the life id is empty.
        if (!actor || !target || !head || !device || !device!.Ready)
            return new Observation(false, false, false, false, false, 999d, 0, "");
        var (origin, direction) = GameAccess.Aim(actor!);
        var toward = head!.transform.position - origin;
        var projection = Vector3.Dot(toward, direction);
        // The head offset is projected onto the aim direction. The head must be in front
        // (projection at least 0) and at most 0.35 units from the aim line. For a head 2 units
        // ahead, a 0.3 sideways offset passes and 0.4 fails. A clear line of sight is then also
        // required.
        var aimed = projection >= 0 && (toward - direction * projection).magnitude <= 0.35f && ClearRay(origin, head.transform.position, actor!, head, device);
        // The first value is true only inside a level in the Main game state, and only when the
        // device is not a shop item.
        return new Observation(
            RunManager.instance && SemiFunc.RunIsLevel() && GameDirector.instance &&
                GameDirector.instance.currentState == GameDirector.gameState.Main &&
                !GameAccess.IsShopItem(device.Attributes),
            GameAccess.IsAlive(actor!), device.IsHeldBy(actor!), GameAccess.IsDead(target!) && head.gameObject.activeInHierarchy, aimed,
            toward.magnitude, damage.TryGetValue(actorId, out var value) ? value : 0, Life(target!));
    }

    private static bool ClearRay(Vector3 origin, Vector3 destination, PlayerAvatar player, PlayerDeathHead head, Device device)
    {
        var delta = destination - origin;
        // Every non-trigger hit on all layers is checked. Hits on the actor, the device or the
        // head are ignored, because the ray starts at the actor's camera and ends at the head. Any
        // other hit blocks the line.
        foreach (var hit in Physics.RaycastAll(origin, delta.normalized, delta.magnitude, ~0, QueryTriggerInteraction.Ignore))
        {
            var owner = hit.collider.transform;
            if (!owner.IsChildOf(player.transform) && !owner.IsChildOf(device.transform) && !owner.IsChildOf(head.transform))
                return false;
        }
        return true;
    }

    public bool TryRevive(int actorId, int targetActorId, string targetLifeId, int health)
    {
        // Only the master client or a singleplayer game performs revives; other clients always get
        // false.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return false;
        var target = GameAccess.FindPlayer(targetActorId);
        // A different life id means the target has died again since the observation, so the
        // request is refused.
        if (!target || !GameAccess.IsDead(target!) || Life(target!) != targetLifeId) return false;
        var head = GameAccess.Head(target!);
        if (!head || !head.gameObject.activeInHierarchy) return false;
        target!.Revive(false);
        // If the target is still disabled after Revive, the attempt reports failure.
        if (GameAccess.IsDead(target)) return false;
        // The requested health is reduced by one before healing: health 50 calls HealOther with
        // 49, and 1 or less skips healing. A healing failure is only logged, and the revive still
        // returns true.
        if (health > 1)
        {
            try { target.playerHealth.HealOther(health - 1, true); }
            catch (Exception error) { Plugin.Error("Revival completed, but the additional configured healing failed. " + error); }
        }
        return true;
    }
}
