/*
 * Decodes four embedded mono WAV recordings into Unity audio clips and keeps the decoded samples,
 * so a talking level can be worked out from the clip instead of a microphone. Load must run before
 * Get or Level. If any clip fails, Load destroys the clips it already made and leaves Ready false,
 * and callers check Ready first.
 */
using System.Reflection;
using Defibrillator.Core;
using UnityEngine;

namespace Defibrillator.Mod;

internal static class AnimalClips
{
    internal static bool Ready { get; private set; }
    internal static readonly string[] Names = { "sheep", "cat", "dog", "horse" };
    private static readonly AudioClip?[] clips = new AudioClip[Names.Length];
    private static readonly PcmWave[] data = new PcmWave[Names.Length];

    internal static void Load()
    {
        try
        {
            for (var index = 0; index < Names.Length; index++)
            {
                // The resource name is built from the entry in Names. A missing resource throws,
                // and the catch below handles it.
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Defibrillator.Animals." + Names[index] + ".wav")
                    ?? throw new System.IO.InvalidDataException("Missing embedded animal clip: " + Names[index]);
                data[index] = PcmWave.Read(stream);
                // The clip is one channel and not streamed, with a length equal to the decoded
                // sample count.
                clips[index] = AudioClip.Create("Defibrillator " + Names[index], data[index].Samples.Length, 1, data[index].SampleRate, false);
                if (!clips[index]!.SetData(data[index].Samples, 0))
                    throw new System.IO.InvalidDataException("Could not load animal PCM data.");
            }
            Ready = true;
            Plugin.LogInfo("Loaded four embedded animal recordings, each at most three seconds.");
        }
        catch (System.Exception error)
        {
            Ready = false;
            // Only the clips are destroyed; the array slots remain, but Ready stays false.
            foreach (var clip in clips) if (clip) Object.Destroy(clip);
            Plugin.Error("Animal audio disabled; normal voice is preserved. " + error);
        }
    }

    /// <summary>
    /// The index is not range-checked here, so callers must keep it within the four names.
    /// </summary>
    internal static AudioClip? Get(int index) => clips[index];

    // Published visible level: deterministic sample envelope, independent of the
    // microphone.
    internal static float Level(int index, int sample)
    {
        var samples = data[index].Samples;
        double energy = 0;
        // The window starts at the clamped sample position and covers up to 512 samples. For
        // example, with 1000 samples and position 900, it starts at 900 and counts 100.
        var start = System.Math.Max(0, System.Math.Min(sample, samples.Length - 1));
        var count = System.Math.Min(512, samples.Length - start);
        for (var i = start; i < start + count; i++) energy += samples[i] * samples[i];
        // The RMS is doubled and capped at 0.25. An RMS of 0.2 gives 0.4, which becomes 0.25.
        return Mathf.Clamp((float)System.Math.Sqrt(energy / count) * 2f, 0f, 0.25f);
    }
}
