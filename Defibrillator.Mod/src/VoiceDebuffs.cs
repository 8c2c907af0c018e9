/*
 * Tracks per-player revival after-effects: a changed voice pitch, periodic harmless shocks and
 * automatic animal sounds, keyed by player id. The host creates a VoiceEffect in Revived and
 * broadcasts it. Tick then fires shocks and animal sounds on the host, plays them locally and
 * sends them with sequence numbers. Receivers go through Receive, Shock and Animal, which drop
 * stale or repeated events by comparing each sequence against the highest one seen for that
 * effect's token. Non-host clients poll the host for a snapshot, and all state is wiped on a room
 * change or outside a level. A Harmony patch applies the pitch around each PlayerVoiceChat.Update.
 */
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Defibrillator.Core;
using Random = UnityEngine.Random;

namespace Defibrillator.Mod;

internal static class VoiceDebuffs {
    /// <summary>
    /// Keyed by player id, as returned by GameAccess.PlayerId and used as `target` throughout.
    /// </summary>
    internal static readonly Dictionary<int, VoiceEffect> Effects = [];
    internal static bool AnimalEnabled;
    internal static double AnimalInterval;
    internal static float AnimalVolume;
    internal static double Seconds;
    internal static float HighPitch;
    internal static float LowPitch;
    internal static double ShockInterval;
    internal static float ShakeStrength;
    internal static float ShakeSeconds;
    internal static float YawDegrees;
    internal static double TumbleChance;
    /// <summary>
    /// Highest shock sequence already shown for each effect token; a pulse with sequence ≤ this
    /// value is ignored.
    /// </summary>
    private static readonly Dictionary<string, int> seenPulses = [];
    /// <summary>
    /// Tokens of effects that ended locally. Receive ignores them so a late snapshot cannot bring
    /// an ended effect back. The set is emptied only on a room change or outside a level.
    /// </summary>
    private static readonly HashSet<string> endedTokens = [];
    private static readonly Dictionary<string, int> seenAnimals = [];
    private static float nextSnapshotRequest;
    /// <summary>
    /// Resolved once when the type is initialized. Plugin.Awake first touches this class inside its
    /// try block, so a missing field disables the mod instead of crashing.
    /// </summary>
    private static readonly FieldInfo VoicePlayer = AccessTools.Field(typeof(PlayerVoiceChat), "playerAvatar")
        ?? throw new MissingFieldException("PlayerVoiceChat.playerAvatar");
    private static object? previousRoom;

    /// <summary>
    /// In multiplayer, Photon's shared network time lets host-set deadlines mean the same moment on
    /// every client.
    /// </summary>
    internal static double Now => SemiFunc.IsMultiplayer() ? PhotonNetwork.Time : Time.realtimeSinceStartupAsDouble;
    /// <summary>
    /// Level name plus completed-level count, e.g. "Arena/3". An effect from another round is
    /// rejected or inactive, so effects never carry over into the next level.
    /// </summary>
    internal static string Round => RunManager.instance.levelCurrent.name + "/" + RunManager.instance.levelsCompleted;

    internal static void Revived(int target) {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        EnsureRoom();
        // Random.Range(0, 2) yields 0 or 1 to pick the pitch. With Now=100, Seconds=180 and
        // ShockInterval=30, the voice lasts until 280 and the first shock is due at 130. Each
        // revival gets a fresh token and sequences starting at 0.
        var effect = new VoiceEffect(VoiceEffect.ChoosePitch(Random.Range(0, 2), HighPitch, LowPitch), Now + Seconds, Now + ShockInterval, ShockInterval, Round, Guid.NewGuid().ToString("N"), 0, Now + AnimalInterval, AnimalInterval, 0);
        // Seen counters start at 0, so sequence 1 is the first event accepted.
        Effects[target] = effect; seenPulses[effect.Token] = 0; seenAnimals[effect.Token] = 0;
        Plugin.Instance.Network.SendVoice(target, effect, null);
        Plugin.LogInfo($"Revival aftereffects applied: target={target}, pitch={effect.Pitch}, voiceSeconds={Seconds}");
    }

    internal static void Tick() {
        EnsureRoom();
        if (!SemiFunc.RunIsLevel()) { AnimalVoicePlayback.StopAll(); Effects.Clear(); seenPulses.Clear(); seenAnimals.Clear(); endedTokens.Clear(); return; }
        // Iterates over a copy because ClearPlayer and Remove change the dictionary inside the
        // loop.
        foreach (var (target, effect) in Effects.ToArray()) {
            var player = GameAccess.FindPlayer(target);
            // A missing player drops the entry without marking its token as ended.
            if (!player) { Effects.Remove(target); seenPulses.Remove(effect.Token); continue; }
            if (!effect.IsActive(Now, Round, GameAccess.IsAlive(player))) { ClearPlayer(target); continue; }
            // Only the host generates shocks. It applies each one locally and sends the same
            // sequence, so clients apply it once.
            if (SemiFunc.IsMasterClientOrSingleplayer() && effect.TryShock(Now, Round, true)) {
                var yaw = YawDegrees * (Random.Range(0, 2) == 0 ? -1 : 1);
                // The integer range is 0–999999, giving a roll in [0, 0.999999] to compare with
                // TumbleChance.
                var tumble = AftershockImpact.RollTumble(Random.Range(0, 1000000) / 1_000_000d, TumbleChance);
                Shock(target, effect.Token, effect.Sequence, ShakeStrength, ShakeSeconds, yaw, tumble);
                Plugin.Instance.Network.SendShock(target, effect.Token, effect.Sequence, ShakeStrength, ShakeSeconds, yaw, tumble);
            }
            // First animal is scheduled independently of electrical shocks, then every AnimalInterval.
            if (SemiFunc.IsMasterClientOrSingleplayer() && AnimalEnabled && AnimalClips.Ready && effect.TryAnimal(Now, Round, true)) {
                // Values 0–3, which matches the range Animal accepts.
                var animal = Random.Range(0, 4);
                // Captured once so local playback and the broadcast share the same timestamp.
                var at = Now;
                Animal(target, effect.Token, effect.AnimalSequence, animal, at);
                Plugin.Instance.Network.SendAnimal(target, effect.Token, effect.AnimalSequence, animal, at);
            }
        }
        // Non-host clients re-request a snapshot every 3 unscaled seconds. EnsureRoom resets the
        // timer to 0, so the first request after joining goes out immediately.
        if (SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient && Time.unscaledTime >= nextSnapshotRequest) {
            nextSnapshotRequest = Time.unscaledTime + 3;
            Plugin.Instance.Network.RequestVoiceSnapshot();
        }
    }
    private static void EnsureRoom() {
        var current = PhotonNetwork.CurrentRoom;
        // Reference comparison, so joining, leaving or switching rooms each wipe all per-room
        // state.
        if (current == previousRoom) return;
        AnimalVoicePlayback.StopAll(); Effects.Clear(); seenPulses.Clear(); seenAnimals.Clear(); endedTokens.Clear(); previousRoom = current; nextSnapshotRequest = 0;
    }
    internal static void ClearPlayer(int target) {
        if (!Effects.TryGetValue(target, out var effect)) return;
        Effects.Remove(target);
        AnimalVoicePlayback.Stop(target);
        seenPulses.Remove(effect.Token);
        seenAnimals.Remove(effect.Token);
        endedTokens.Add(effect.Token);
    }
    internal static void Receive(int target, VoiceEffect effect) {
        EnsureRoom();
        if (!RunManager.instance || !SemiFunc.RunIsLevel() || effect.Round != Round || endedTokens.Contains(effect.Token)) return;
        // When a new token replaces an effect, the old token's pulse counter is dropped.
        if (Effects.TryGetValue(target, out var old) && old.Token != effect.Token) seenPulses.Remove(old.Token);
        Effects[target] = effect;
        // Math.Max keeps a snapshot that carries an older sequence from rolling the counter back
        // and replaying shocks already shown.
        seenPulses[effect.Token] = Math.Max(effect.Sequence, seenPulses.TryGetValue(effect.Token, out var seen) ? seen : 0);
        seenAnimals[effect.Token] = Math.Max(effect.AnimalSequence, seenAnimals.TryGetValue(effect.Token, out var animalSeen) ? animalSeen : 0);
    }
    internal static void Animal(int target, string token, int sequence, int animal, double at) {
        // Rejects unloaded clips, an animal index outside 0–3, non-positive sequences, a token
        // mismatch and repeats.
        if (!AnimalClips.Ready || animal is < 0 or >= 4 || sequence <= 0 || !Effects.TryGetValue(target, out var effect) || effect.Token != token
            || seenAnimals.TryGetValue(token, out var seen) && sequence <= seen) return;
        var avatar = GameAccess.FindPlayer(target);
        if (!avatar || !effect.IsActive(Now, Round, GameAccess.IsAlive(avatar))) return;
        // The sequence is recorded only after the player is confirmed present and the effect
        // active.
        seenAnimals[token] = sequence;
        AnimalVoicePlayback.Play(target, token, animal, at);
    }
    internal static void Shock(int target, string token, int sequence, float strength, float seconds, float yaw, bool tumble) {
        if (!Effects.TryGetValue(target, out var effect) || effect.Token != token || seenPulses.TryGetValue(token, out var seen) && sequence <= seen) return;
        var avatar = GameAccess.FindPlayer(target);
        if (!avatar || !effect.IsActive(Now, Round, GameAccess.IsAlive(avatar))) return;
        seenPulses[token] = sequence;
        AftershockVisual.Spawn(avatar, sequence, strength, seconds);
        AftershockCamera.Spawn(avatar, yaw, seconds);
        // Only the host triggers the native tumble, and only when the player is not already
        // tumbling. Other clients show just the visual and camera effects.
        if (tumble && SemiFunc.IsMasterClientOrSingleplayer() && !GameAccess.IsTumbling(avatar)) {
            var tumbleScript = GameAccess.Tumble(avatar);
            if (tumbleScript) tumbleScript.TumbleSet(true, false, false);
        }
    }
    internal static void Apply(PlayerVoiceChat voice) {
        if (!Plugin.Instance || !Plugin.Instance.Operational || !RunManager.instance || !SemiFunc.RunIsLevel()) return;
        var avatar = (PlayerAvatar?)VoicePlayer.GetValue(voice);
        // Called every frame from the prefix, so the pitch override holds only while HasVoice
        // stays true.
        if (avatar && Effects.TryGetValue(GameAccess.PlayerId(avatar), out var effect) && effect.HasVoice(Now, Round, GameAccess.IsAlive(avatar)))
            voice.OverridePitch(effect.Pitch, 0.12f, 0.2f, 0.3f, 0, 0);
    }
}

/// <summary>
/// The prefix prepares animal playback and sets the pitch before the original Update runs; the
/// postfix lets animal playback act after it.
/// </summary>
[HarmonyPatch(typeof(PlayerVoiceChat), "Update")]
internal static class VoicePatch {
    [HarmonyPrefix] private static void Prefix(PlayerVoiceChat __instance) { AnimalVoicePlayback.BeforeVoice(__instance); VoiceDebuffs.Apply(__instance); }
    [HarmonyPostfix] private static void Postfix(PlayerVoiceChat __instance) => AnimalVoicePlayback.AfterVoice(__instance);
}
