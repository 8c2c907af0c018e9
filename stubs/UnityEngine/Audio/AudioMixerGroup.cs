// Stand-in for UnityEngine.Audio's AudioMixerGroup: a named route with no mixing.
namespace UnityEngine.Audio;
public class AudioMixerGroup : Object { }
