/*
 * Validated, immutable tuning values for one revival item; any out-of-range argument throws at
 * construction, so every instance holds usable numbers.
 */
namespace Defibrillator.Core;

/// <summary>Server-authoritative configuration for one revival item.</summary>
public sealed class Settings {
    public double HoldSeconds { get; }
    public double RangeMeters { get; }
    public int RevivalHealth { get; }
    public int BatteryCost { get; }
    public int Price { get; }
    public double HeartbeatTimeoutSeconds { get; }

    /// <summary>
    /// The defaults give a 3-second hold within 2 m that restores 1 health and costs 50 of 100
    /// charge, so a full item allows two revivals. Heartbeats must arrive at least every 0.75 s.
    /// </summary>
    public Settings(double holdSeconds = 3.0, double rangeMeters = 2.0, int revivalHealth = 1,
                    int batteryCost = 50, int price = 2, double heartbeatTimeoutSeconds = 0.75) {
        // Hold time must lie in [0.25, 30] seconds; range and heartbeat timeout exclude 0, capped
        // at 10 m and 2 s.
        if (!Finite(holdSeconds) || holdSeconds < .25 || holdSeconds > 30) throw new System.ArgumentOutOfRangeException(nameof(holdSeconds));
        if (!Finite(rangeMeters) || rangeMeters <= 0 || rangeMeters > 10) throw new System.ArgumentOutOfRangeException(nameof(rangeMeters));
        if (revivalHealth < 1 || revivalHealth > 100) throw new System.ArgumentOutOfRangeException(nameof(revivalHealth));
        if (batteryCost < 1 || batteryCost > 100) throw new System.ArgumentOutOfRangeException(nameof(batteryCost));
        if (price < 0) throw new System.ArgumentOutOfRangeException(nameof(price));
        if (!Finite(heartbeatTimeoutSeconds) || heartbeatTimeoutSeconds <= 0 || heartbeatTimeoutSeconds > 2) throw new System.ArgumentOutOfRangeException(nameof(heartbeatTimeoutSeconds));
        HoldSeconds = holdSeconds; RangeMeters = rangeMeters; RevivalHealth = revivalHealth;
        BatteryCost = batteryCost; Price = price; HeartbeatTimeoutSeconds = heartbeatTimeoutSeconds;
    }
    /// <summary>
    /// Shared finiteness test used across the library; it rejects NaN and both infinities.
    /// </summary>
    internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
