using Defibrillator.Core;
using UnityEngine;

namespace Defibrillator.Mod;

/// <summary>
/// Turns the local player's view by a set yaw over a short time, then removes itself. It exists
/// only while the run is a playing level and input is allowed.
/// </summary>
public sealed class AftershockCamera : MonoBehaviour
{
    private PlayerAvatar? target;
    private float started;
    private float duration;
    private float yaw;
    private float delivered;

    internal static void Spawn(PlayerAvatar player, float degrees, float seconds)
    {
        // A zero-degree jolt or a remote player would have nothing to do, so no object is created.
        if (!GameAccess.IsLocal(player) || degrees == 0f) return;
        var camera = new GameObject("Defibrillator camera jolt").AddComponent<AftershockCamera>();
        camera.target = player;
        camera.started = Time.unscaledTime;
        // Capped at 0.65 s, so a longer request still ends quickly. A duration of zero would make
        // the progress divide by zero.
        camera.duration = Mathf.Min(0.65f, seconds);
        camera.yaw = degrees;
    }

    private void Update()
    {
        // Only act on the local player while a level is actually playing; otherwise
        // get out of the way so pause/menu input flows again.
        if (!target || !GameAccess.IsLocal(target) || !GameAccess.IsAlive(target)
            || !RunManager.instance || !SemiFunc.RunIsLevel()
            || !CameraAim.Instance || !GameDirector.instance || GameDirector.instance.DisableInput
            || !GameAccess.InputAllowed())
        {
            Destroy(gameObject);
            return;
        }

        // Unscaled time keeps the jolt running at the same pace when the game's time scale
        // changes.
        var progress = (Time.unscaledTime - started) / duration;
        var sampled = AftershockImpact.YawAt(yaw, progress);
        // Additive correction: only the change since the last frame is applied,
        // so the jolt does not accumulate into the player's look.
        CameraAim.Instance.AdditiveAimX(sampled - delivered);
        delivered = sampled;
        // The final frame still applies the sample at progress 1 before the object is destroyed.
        if (progress >= 1f) Destroy(gameObject);
    }
}
