/*
 * Shows a short electrical aftershock around a player. Spawn shakes the camera for the local
 * player, then builds a root object holding seven line-renderer arcs that share one new material,
 * plus a positional shock sound. Update moves the root onto the target and redraws every arc each
 * frame until the unscaled end time. The object destroys itself early if the target is gone or
 * dead, or the run is no longer in a level, and OnDestroy releases the material that Spawn
 * created.
 */
using Defibrillator.Core;
using UnityEngine;

namespace Defibrillator.Mod;

public sealed class AftershockVisual : MonoBehaviour
{
    private readonly LineRenderer[] arcs = new LineRenderer[7];
    private PlayerAvatar? target;
    private float ends;
    private int seed;
    private Material? material;

    internal static void Spawn(PlayerAvatar player, int sequence, float strength, float seconds)
    {
        // The shake runs only on the client that owns this player; other clients see only the arcs
        // and hear the sound.
        if (GameAccess.IsLocal(player) && GameDirector.instance && GameDirector.instance.CameraShake)
            GameDirector.instance.CameraShake.Shake(strength, seconds, 0);
        var root = new GameObject("Defibrillator harmless aftershock");
        var visual = root.AddComponent<AftershockVisual>();
        visual.target = player;
        // Unscaled time keeps the effect's length the same when the time scale changes.
        visual.ends = Time.unscaledTime + seconds;
        // The sequence number becomes a fixed angle offset in Update, so different aftershocks
        // start their arcs at different angles.
        visual.seed = sequence;
        // Shader.Find only resolves shaders that some currently-loaded material
        // references, so fall back to another shader and skip the cosmetic arcs
        // when none exists. The shake above has already been applied.
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
        if (!shader)
        {
            Plugin.Error("No aftershock shader found; camera shake applied but visible arcs unavailable.");
            Destroy(root);
            return;
        }
        // This material belongs to this component alone and is destroyed in OnDestroy.
        visual.material = new Material(shader);
        visual.material.color = new Color(0.3f, 0.8f, 1f, 1f);
        for (var index = 0; index < visual.arcs.Length; index++)
        {
            var arcObject = new GameObject("Electrical arc");
            arcObject.transform.SetParent(root.transform, false);
            var line = arcObject.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.sharedMaterial = visual.material;
            // Nine points per arc, which matches the point loop from 0 to 8 in Update.
            line.positionCount = 9;
            line.startWidth = 0.035f;
            line.endWidth = 0.018f;
            visual.arcs[index] = line;
        }
        // The sound source sits on the root, so it moves with the effect and is destroyed with it.
        // Linear rolloff fades it out by 14 metres.
        var source = root.AddComponent<AudioSource>();
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1f;
        source.maxDistance = 14f;
        source.volume = 0.45f;
        source.PlayOneShot(OriginalAssets.Shock);
    }

    private void Update()
    {
        if (!target || !GameAccess.IsAlive(target) || !RunManager.instance
            || !SemiFunc.RunIsLevel() || Time.unscaledTime >= ends) { Destroy(gameObject); return; }
        // The arcs are local-space children, so moving the root carries them along, 0.3 above the
        // player's position.
        transform.position = target.transform.position + Vector3.up * 0.3f;
        for (var index = 0; index < arcs.Length; index++)
            if (arcs[index])
                for (var point = 0; point < 9; point++)
                {
                    // Point 0 gives fraction 0 and point 8 gives fraction 1, so each arc climbs
                    // from y -0.35 to y 0.65.
                    var fraction = point / 8f;
                    // The seven arcs start evenly spaced around the circle (index times 2π/7) and
                    // each twists 2 radians along its length. For example, arc 0 at point 8 with
                    // seed 0 ends at 2 radians.
                    var angle = index * Mathf.PI * 2f / arcs.Length + fraction * 2f + seed;
                    // A fast sine keeps the radius moving between 0.28 and 0.52. The phase differs
                    // per point and per arc, so the arcs flicker independently.
                    var jitter = Mathf.Sin(Time.unscaledTime * 83f + point * 5 + index * 11) * 0.12f;
                    arcs[index].SetPosition(point, new Vector3(
                        Mathf.Cos(angle) * (0.4f + jitter), Mathf.Lerp(-0.35f, 0.65f, fraction),
                        Mathf.Sin(angle) * (0.4f + jitter)));
                }
    }
    /// <summary>
    /// Frees the material created in Spawn. The line renderers only used it as a shared material.
    /// </summary>
    private void OnDestroy() { if (material) Destroy(material); }
}
