/*
 * Pure helpers for an aftershock effect. A tumble roll compares a caller-supplied sample with a
 * chance, and a yaw curve eases a rotation in with smoothstep. A legacy upgrade replaces old
 * default strength and duration values.
 */
using System;
namespace Defibrillator.Core;
public static class AftershockImpact {
    public static bool RollTumble(double sample,double chance) {
        if(!Settings.Finite(sample)||sample<0||sample>=1) throw new ArgumentOutOfRangeException(nameof(sample));
        if(!Settings.Finite(chance)||chance<0||chance>1) throw new ArgumentOutOfRangeException(nameof(chance));
        return sample<chance;
    }
    public static float YawAt(float degrees,double progress) {
        if(!Settings.Finite(degrees)||Math.Abs(degrees)>180) throw new ArgumentOutOfRangeException(nameof(degrees));
        if(!Settings.Finite(progress)) throw new ArgumentOutOfRangeException(nameof(progress));
        // Progress is clamped to [0,1], then shaped as 3p²−2p³; at p=0.5 and 90 degrees this gives
        // 45.
        double p=Math.Max(0,Math.Min(1,progress)); return (float)(degrees*p*p*(3-2*p));
    }
    public static (float Strength,float DurationSeconds) UpgradeLegacy(int revision,float strength,float seconds) {
        // Below revision 1, only the exact values 3.5 and 0.8 become 7 and 1.2, and any other
        // value passes through.
        if(revision<1) return (strength==3.5f?7f:strength,seconds==.8f?1.2f:seconds);
        return (strength,seconds);
    }
}
