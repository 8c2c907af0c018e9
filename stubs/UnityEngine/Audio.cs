// Stand-in for UnityEngine's audio types: AudioClip, AudioSource and UnityEngine.Audio's
// AudioMixerGroup. Nothing is heard; a sound that starts or stops is printed.
namespace UnityEngine;

public enum AudioRolloffMode { Logarithmic, Linear, Custom }
public enum AudioSourceCurveType { CustomRolloff }
public class AnimationCurve { }
public class AudioClip : Object {
    float[] data = Array.Empty<float>();
    internal int frequency;
    public float length => data.Length / (float)frequency;
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        => new() { name = name, data = new float[lengthSamples * channels], frequency = frequency };
    public bool SetData(float[] samples, int offsetSamples) { Array.Copy(samples, 0, data, offsetSamples, Math.Min(samples.Length, data.Length - offsetSamples)); return true; }
}
public class AudioSource : Behaviour {
    AnimationCurve rolloff = new();
    public AudioClip? clip;
    public float spatialBlend, minDistance = 1, maxDistance = 500, volume = 1, pitch = 1, dopplerLevel = 1;
    public AudioRolloffMode rolloffMode;
    public bool playOnAwake = true, loop;
    public Audio.AudioMixerGroup? outputAudioMixerGroup;
    double started = double.NaN;
    /// <summary>A clip plays from the moment Play is called and follows the simulated clock until it ends.</summary>
    public bool isPlaying => clip && !double.IsNaN(started) && time < clip!.length;
    public float time { get => double.IsNaN(started) ? 0 : (float)(Time.realtimeSinceStartupAsDouble - started); set => started = Time.realtimeSinceStartupAsDouble - value; }
    public int timeSamples => (int)(time * (clip ? clip!.frequency : 0));
    public void Play() { started = Time.realtimeSinceStartupAsDouble; EngineLoop.Print($"sound starts: {clip?.name} ({(spatialBlend == 0 ? "2D" : "3D")}, volume {volume})"); }
    public void PlayDelayed(float delay) { Play(); started += delay; }
    public void Stop() { if (!double.IsNaN(started)) EngineLoop.Print("sound stops: " + clip?.name); started = double.NaN; }
    public void PlayOneShot(AudioClip clip) => EngineLoop.Print("sound: " + clip.name);
    public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => rolloff = curve;
    public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => rolloff;
}
