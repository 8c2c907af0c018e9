/*
 * Swaps a player's voice for an animal clip for the length of that clip. Play creates one playback
 * object per player id, copies the spatial settings of the player's own voice source, and seeks to
 * a start time shared by all clients. While the clip plays, Harmony hooks around IsTalkingRPC mute
 * the real voice and write the clip's level into the voice chat's private talking fields. The
 * saved native values are put back before the next call. The active dictionary holds at most one
 * playback per player id, and Stop, StopAll and OnDestroy keep it in step with the live objects.
 */
using System.Collections.Generic;
using System.Reflection;
using Defibrillator.Core;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Defibrillator.Mod;

public sealed class AnimalVoicePlayback : MonoBehaviour
{
    private static readonly Dictionary<int, AnimalVoicePlayback> active = new();
    /// <summary>
    /// These private PlayerVoiceChat fields are read and written by name through AccessTools
    /// reflection.
    /// </summary>
    private static readonly FieldInfo talking = AccessTools.Field(typeof(PlayerVoiceChat), "isTalking");
    private static readonly FieldInfo loudness = AccessTools.Field(typeof(PlayerVoiceChat), "clipLoudness");
    private static readonly FieldInfo talkStart = AccessTools.Field(typeof(PlayerVoiceChat), "isTalkingStartTime");
    private static readonly FieldInfo voiceGain = AccessTools.Field(typeof(PlayerVoiceChat), "voiceGain");

    private PlayerAvatar? target;
    private PlayerVoiceChat? voice;
    private AudioSource? source;
    private int id;
    private int animal;
    private double ends;
    private float started;
    private string token = "";
    private bool overridden;
    private bool nativeTalking;
    private float nativeLoudness;
    private float nativeStart;

    /// <summary>
    /// The start time is on the VoiceDebuffs.Now clock, which Play and Playing both compare
    /// against.
    /// </summary>
    internal static void Play(int targetId, string effectToken, int index, double at)
    {
        // Only indices 0 to 3 are accepted, matching the four recordings.
        if (!AnimalClips.Ready || index < 0 || index >= 4) return;
        var player = GameAccess.FindPlayer(targetId);
        var voiceChat = player ? GameAccess.Voice(player) : null;
        if (!player || !voiceChat) return;
        var clip = AnimalClips.Get(index)!;
        var late = VoiceDebuffs.Now - at;
        // A start up to 1 second ahead is accepted, and a clip already finished is skipped. For a
        // 2.5 s clip starting at 10: at now 11, late is 1, so playback seeks to 1 s; at now 9.5 it
        // plays after 0.5 s; at now 8.5 it is skipped.
        if (late < -1 || late >= clip.length) return;
        // Any earlier playback for the same player ends before this one takes its place.
        Stop(targetId);
        var root = new GameObject("Defibrillator animal voice - " + AnimalClips.Names[index]);
        var playback = root.AddComponent<AnimalVoicePlayback>();
        playback.id = targetId; playback.target = player; playback.voice = voiceChat; playback.token = effectToken;
        // The end time uses the shared clock. The start time uses Time.time, because it is written
        // into the talking-start field.
        playback.animal = index; playback.ends = at + clip.length; playback.started = Time.time;
        root.transform.position = voiceChat.transform.position;
        playback.source = root.AddComponent<AudioSource>();
        var native = voiceChat.GetComponent<AudioSource>();
        playback.source.clip = clip;
        playback.source.pitch = 1;
        playback.source.dopplerLevel = 0;
        playback.source.playOnAwake = false;
        playback.source.loop = false;
        // The local player hears the clip without 3D positioning; everyone else hears it
        // positioned like that player's normal voice.
        playback.source.spatialBlend = GameAccess.IsLocal(player) ? 0f : native.spatialBlend;
        playback.source.rolloffMode = native.rolloffMode;
        playback.source.minDistance = native.minDistance;
        playback.source.maxDistance = native.maxDistance;
        if (native.rolloffMode == AudioRolloffMode.Custom)
            playback.source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, native.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        // Routing through the voice's microphone mixer group makes the clip follow the same mixer
        // settings as real speech.
        playback.source.outputAudioMixerGroup = voiceChat.mixerMicrophoneSound;
        // For remote players the voice gain is doubled and clamped to 1. A gain of 0.3 gives a
        // factor of 0.6.
        playback.source.volume = VoiceDebuffs.AnimalVolume * (GameAccess.IsLocal(player) ? 1f : Mathf.Clamp01((float)voiceGain.GetValue(voiceChat) * 2f));
        active[targetId] = playback;
        // A start time still ahead is waited for. Otherwise the seek comes after Play so that a late
        // join starts mid-clip and every client stays in sync.
        if (late < 0) playback.source.PlayDelayed((float)-late);
        else { playback.source.Play(); playback.source.time = (float)late; }
    }

    /// <summary>
    /// The playback stops counting as playing once the effect for this id is removed or replaced
    /// with a different token. It also stops when the end time passes or the level state no longer
    /// holds.
    /// </summary>
    private bool Playing => target && voice && source && source.isPlaying && VoiceDebuffs.Now < ends && GameAccess.IsAlive(target) && RunManager.instance && SemiFunc.RunIsLevel() && VoiceDebuffs.Effects.TryGetValue(id, out var effect) && effect.Token == token;

    private void Update()
    {
        // A playback already replaced is destroyed only at frame end; stopping by id would end its successor.
        if (!Playing) { if (active.GetValueOrDefault(id) == this) Stop(id); return; }
        transform.position = voice!.transform.position;
        source!.outputAudioMixerGroup = voice.mixerMicrophoneSound; // Tracks mute and loudness without mutating permanent mixer state.

        // The volume is recomputed every frame, so changes to voice gain apply while the clip
        // plays.
        source.volume = VoiceDebuffs.AnimalVolume * (GameAccess.IsLocal(target) ? 1f : Mathf.Clamp01((float)voiceGain.GetValue(voice) * 2f));
    }

    /// <summary>
    /// The native values are restored first, so the original IsTalkingRPC runs on real state.
    /// OverrideVolumeMute is then called with 0.05 on each pass while the clip is still playing.
    /// </summary>
    internal static void BeforeVoice(PlayerVoiceChat instance)
    {
        foreach (var playback in active.Values)
            if (playback.voice == instance) { playback.Restore(); if (playback.Playing) instance.OverrideVolumeMute(.05f); }
    }
    /// <summary>
    /// After the original method runs, its results are saved for Restore, and then replaced with
    /// the clip's own level.
    /// </summary>
    internal static void AfterVoice(PlayerVoiceChat instance)
    {
        foreach (var playback in active.Values)
            if (playback.voice == instance && playback.Playing)
            {
                playback.nativeTalking = (bool)talking.GetValue(instance);
                playback.nativeLoudness = (float)loudness.GetValue(instance);
                playback.nativeStart = (float)talkStart.GetValue(instance);
                // timeSamples is the current playback position, so the published level follows
                // what listeners are hearing.
                var level = AnimalClips.Level(playback.animal, playback.source!.timeSamples);
                // The player counts as talking when the clip level is above 0.005.
                talking.SetValue(instance, level > .005f);
                loudness.SetValue(instance, level);
                talkStart.SetValue(instance, playback.started);
                playback.overridden = true;
            }
    }
    /// <summary>
    /// The overridden flag makes Restore do nothing when no values were saved.
    /// </summary>
    private void Restore()
    {
        if (!overridden || !voice) return;
        talking.SetValue(voice, nativeTalking); loudness.SetValue(voice, nativeLoudness); talkStart.SetValue(voice, nativeStart);
        overridden = false;
    }
    internal static void Stop(int targetId)
    {
        if (!active.TryGetValue(targetId, out var playback)) return;
        // The entry is removed before Destroy, so OnDestroy finds no mapping left to clear.
        active.Remove(targetId); playback.Restore(); if (playback.source) playback.source.Stop(); Destroy(playback.gameObject);
    }
    /// <summary>
    /// The keys are copied first, because Stop removes entries while the loop runs.
    /// </summary>
    internal static void StopAll() { foreach (var key in new List<int>(active.Keys)) Stop(key); }
    /// <summary>
    /// The entry is removed only if it still points to this object, so a successor stays
    /// registered.
    /// </summary>
    private void OnDestroy() { Restore(); if (active.TryGetValue(id, out var playback) && playback == this) active.Remove(id); }
}

// Around IsTalkingRPC the prefix restores the native talking values and mutes
// the microphone, and the postfix publishes the animal clip's level instead.
[HarmonyPatch(typeof(PlayerVoiceChat), nameof(PlayerVoiceChat.IsTalkingRPC))]
internal static class AnimalTalkingRpcPatch
{
    [HarmonyPrefix] private static void Prefix(PlayerVoiceChat __instance) => AnimalVoicePlayback.BeforeVoice(__instance);
    [HarmonyPostfix] private static void Postfix(PlayerVoiceChat __instance) => AnimalVoicePlayback.AfterVoice(__instance);
}
