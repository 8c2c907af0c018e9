/*
 * Decides from a bit set of parts found on a donor object whether it can be used.
 */
namespace Defibrillator.Core;
[System.Flags] public enum DonorParts {
    None=0, Tracker=1, Attributes=2, Battery=4, Equippable=8, Physics=16,
    Rigidbody=32, NetworkView=64, ColorPreset=128, BatteryDisplay=256, NativeReviver=512
}
public static class DonorRequirements {
    public const DonorParts Required = DonorParts.Tracker|DonorParts.Attributes|DonorParts.Battery|DonorParts.Equippable|
        DonorParts.Physics|DonorParts.Rigidbody|DonorParts.NetworkView|DonorParts.ColorPreset;
    public static DonorParts Missing(DonorParts available) => Required & ~available;
    /// <summary>
    /// All Required bits must be present, and the NativeReviver bit must be absent even when every
    /// required part exists.
    /// </summary>
    public static bool IsCompatible(DonorParts available) => Missing(available)==DonorParts.None && (available & DonorParts.NativeReviver)==0;
}
