// Stand-in for the game's player types (PlayerAvatar, PlayerHealth, PlayerDeathHead, PlayerTumble,
// PlayerVoiceChat, PlayerController, CameraAim, CameraShake): plain behaviour for the mod's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

public class PlayerAvatar : MonoBehaviour {
    public static PlayerAvatar instance = null!;
    public PhotonView photonView = null!;
    public PlayerHealth playerHealth = null!;
    bool isDisabled, deadSet;
    internal bool isTumbling;
    PlayerTumble tumble = null!;
    PlayerVoiceChat voiceChat = null!;
    PlayerDeathHead playerDeathHead = null!;
    Vector3 clientCameraPosition;
    Quaternion clientCameraRotation = Quaternion.identity;
    void Awake() {
        photonView = GetComponent<PhotonView>()!; playerHealth = GetComponent<PlayerHealth>()!; tumble = GetComponent<PlayerTumble>()!;
        voiceChat = GetComponentInChildren<PlayerVoiceChat>(true)!; playerDeathHead = GetComponentInChildren<PlayerDeathHead>(true)!;
        if (photonView.IsMine) instance = this;
    }
    /// <summary>The player dies: it is disabled and its death head shows where it fell.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeathDone() {
        if (isDisabled) return;
        isDisabled = true; playerDeathHead.gameObject.SetActive(true);
        EngineLoop.Print(name + " died");
    }
    public void Revive(bool revivedByTruck) => photonView.RPC(nameof(ReviveRPC), RpcTarget.All, revivedByTruck);
    public void ReviveRPC(bool revivedByTruck) {
        if (!isDisabled) return;
        isDisabled = deadSet = false; playerDeathHead.gameObject.SetActive(false); playerHealth.health = 1;
        EngineLoop.Print(name + " revived with 1 health");
    }
}

public class PlayerHealth : MonoBehaviour {
    internal int health = 100;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace) { if (damage > 0 && health > 0) Publish(Math.Max(0, health - damage)); }
    public void HealOther(int healAmount, bool effect) => Publish(Math.Min(100, health + healAmount));
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealthRPC(int value) => Set(value);
    void Set(int value) { health = value; EngineLoop.Print(name + " health " + value); }
    void Publish(int value) { Set(value); GetComponent<PhotonView>()!.RPC(nameof(UpdateHealthRPC), RpcTarget.Others, value); }
}

public class PlayerDeathHead : MonoBehaviour { }

public class PlayerController : MonoBehaviour {
    public static PlayerController instance = null!;
    float InputDisableTimer;
    void Awake() => instance = this;
}

public class CameraAim : MonoBehaviour {
    public static CameraAim Instance = null!;
    float aimX;
    void Awake() => Instance = this;
    public void AdditiveAimX(float degrees) { aimX += degrees; if (degrees != 0) EngineLoop.Print($"camera turns {degrees:0.#}° (aim {aimX:0.#}°)"); }
}

public class CameraShake : MonoBehaviour {
    public void Shake(float strength, float time, float delay) => EngineLoop.Print($"camera shakes: strength {strength}, {time} s");
}

public class PlayerTumble : MonoBehaviour {
    float ends;
    public void TumbleSet(bool isTumbling, bool playerInput, bool impulse) => GetComponent<PhotonView>()!.RPC(nameof(TumbleSetRPC), RpcTarget.All, isTumbling);
    public void TumbleSetRPC(bool isTumbling) {
        var avatar = GetComponent<PlayerAvatar>()!; avatar.isTumbling = isTumbling; ends = Time.time + 2;
        if (isTumbling) EngineLoop.Print(avatar.name + " tumbles");
    }
    /// <summary>A tumble lasts two seconds.</summary>
    void Update() { var avatar = GetComponent<PlayerAvatar>()!; if (avatar.isTumbling && Time.time >= ends) avatar.isTumbling = false; }
}

/// <summary>
/// The microphone here is silent, so the native talking state is false with no loudness. The voice
/// takes an overridden pitch or mute until the override lapses.
/// </summary>
public class PlayerVoiceChat : MonoBehaviour {
    bool isTalking;
    float clipLoudness, isTalkingStartTime, voiceGain = 0.5f;
    PlayerAvatar playerAvatar = null!;
    public AudioMixerGroup mixerMicrophoneSound = null!;
    float overridePitch = 1, pitchUntil, muteUntil;
    bool shownTalking, shownMute;
    void Awake() { playerAvatar = GetComponentInParent<PlayerAvatar>()!; mixerMicrophoneSound = new AudioMixerGroup { name = "Microphone" }; }
    public void OverridePitch(float pitch, float timeIn, float timeOut, float overrideTime, float startDelay, float endDelay) { overridePitch = pitch; pitchUntil = Time.time + overrideTime; }
    public void OverrideVolumeMute(float time) => muteUntil = Time.time + time;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IsTalkingRPC(bool talking) { isTalking = talking; if (talking) isTalkingStartTime = Time.time; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() {
        var source = GetComponent<AudioSource>()!;
        var pitch = Time.time < pitchUntil ? overridePitch : 1;
        if (pitch != source.pitch) { source.pitch = pitch; EngineLoop.Print(playerAvatar.name + " voice pitch " + pitch); }
        if (Time.time < muteUntil != shownMute) { shownMute = !shownMute; EngineLoop.Print(playerAvatar.name + (shownMute ? " microphone muted" : " microphone heard")); }
        isTalking = false; clipLoudness = 0;
    }
    void LateUpdate() { if (isTalking != shownTalking) { shownTalking = isTalking; EngineLoop.Print(playerAvatar.name + (isTalking ? $" talking, loudness {clipLoudness:0.###}" : " silent")); } }
}
