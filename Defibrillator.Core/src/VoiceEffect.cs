/*
 * Time-driven state for a voice effect bound to one round: a fixed pitch until an expiry time,
 * plus two independent cooldown timers (shock and animal) that fire at most once per interval.
 * Each timer counts its firings, and a coin picks between a high and a low pitch.
 */
using System;
namespace Defibrillator.Core;
/// <summary>Full-duration random pitch and deterministic, spam-free random shock effect.</summary>
public sealed class VoiceEffect {
    public float Pitch { get; } public double VoiceExpiresAt { get; } public double NextShockAt { get; private set; } public double ShockInterval { get; } public int Sequence { get; private set; }
        public double NextAnimalAt { get; private set; } public double AnimalInterval { get; } public int AnimalSequence { get; private set; }
    public string Round { get; } public string Token { get; }
            /// <summary>
            /// nextAnimalAt defaults to nextShockAt, so without it both timers first become due
            /// together.
            /// </summary>
            public VoiceEffect(float pitch,double voiceExpiresAt,double nextShockAt,double shockInterval,string round,string token,int sequence=0,double? nextAnimalAt=null,double animalInterval=30,int animalSequence=0) {
        if(!Settings.Finite(pitch)||pitch<.5f||pitch>2) throw new ArgumentOutOfRangeException(nameof(pitch));
        if(!Settings.Finite(voiceExpiresAt)||voiceExpiresAt<0) throw new ArgumentOutOfRangeException(nameof(voiceExpiresAt));
        if(!Settings.Finite(nextShockAt)||nextShockAt<0) throw new ArgumentOutOfRangeException(nameof(nextShockAt));
        if(!Settings.Finite(shockInterval)||shockInterval<5||shockInterval>300) throw new ArgumentOutOfRangeException(nameof(shockInterval));
if(string.IsNullOrWhiteSpace(round)) throw new ArgumentException("A round identity is required.",nameof(round)); if(string.IsNullOrWhiteSpace(token)) throw new ArgumentException("An effect identity is required.",nameof(token)); if(sequence<0) throw new ArgumentOutOfRangeException(nameof(sequence));
            // Every animal-timer check, including a bad start time or sequence, reports under the
            // animalInterval parameter name.
            if(!Settings.Finite(animalInterval)||animalInterval<5||animalInterval>300||!Settings.Finite(nextAnimalAt??nextShockAt)||(nextAnimalAt??nextShockAt)<0||animalSequence<0) throw new ArgumentOutOfRangeException(nameof(animalInterval));
Pitch=pitch; VoiceExpiresAt=voiceExpiresAt; NextShockAt=nextShockAt; ShockInterval=shockInterval; Round=round; Token=token; Sequence=sequence; NextAnimalAt=nextAnimalAt??nextShockAt;AnimalInterval=animalInterval;AnimalSequence=animalSequence; }
    /// <summary>
    /// Activity depends only on a finite time, a matching round string and a live player; time
    /// affects only voice expiry and the cooldowns.
    /// </summary>
    public bool IsActive(double now,string round,bool playerAlive)=>Settings.Finite(now)&&Round==round&&playerAlive;
    /// <summary>
    /// Expiry is exclusive: at exactly VoiceExpiresAt the voice is off.
    /// </summary>
    public bool HasVoice(double now,string round,bool playerAlive)=>IsActive(now,round,playerAlive)&&now<VoiceExpiresAt;
    /// <summary>
    /// The next shock is scheduled from the call time, not from the missed due time, so a late call
    /// fires once rather than catching up. Example: interval 30, due at 100, called at 137 gives
    /// one shock, next due 167. The sequence throws on overflow instead of wrapping.
    /// </summary>
    public bool TryShock(double now,string round,bool playerAlive) { if(!IsActive(now,round,playerAlive)||now<NextShockAt) return false; NextShockAt=now+ShockInterval; Sequence=checked(Sequence+1); return true; }
        /// <summary>
        /// Same cooldown rule as TryShock, applied to the animal timer and its own sequence.
        /// </summary>
        public bool TryAnimal(double now,string round,bool playerAlive) { if(!IsActive(now,round,playerAlive)||now<NextAnimalAt) return false;NextAnimalAt=now+AnimalInterval;AnimalSequence=checked(AnimalSequence+1);return true; }
    /// <summary>
    /// Coin 0 selects high and coin 1 selects low. Allowed values stay inside the constructor's
    /// [0.5, 2] pitch range, and the defaults give 1.8 or 0.55.
    /// </summary>
    public static float ChoosePitch(int coin,float high=1.8f,float low=.55f)
    { if(coin!=0&&coin!=1) throw new ArgumentOutOfRangeException(nameof(coin)); if(!Settings.Finite(high)||!Settings.Finite(low)||high<=1||high>2||low<.5f||low>=1) throw new ArgumentOutOfRangeException(nameof(high),"High must be in (1,2]; low must be in [0.5,1)."); return coin==0?high:low; }
}
