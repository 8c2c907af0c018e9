/*
 * Reads the settings from the BepInEx config once at startup, runs one-time migrations on stored
 * defaults, checks every value range and the game hooks, then applies the Harmony patches. Any
 * exception during this setup sets `failed`, removes whatever was patched and leaves the mod
 * inert. Each frame, Update registers items, advances the revival after-effects, and rebuilds the
 * static `Service` whenever this client becomes or stops being host. On the host it also syncs
 * device batteries and ticks the service. Other classes reach the shared state through `Instance`,
 * `World` and `Service`, and OnDestroy tears all of it down.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Defibrillator.Core;

namespace Defibrillator.Mod;

[BepInPlugin(Id, "Industrial Defibrillator", Version)]
[BepInDependency("REPOLib", "4.3.0")]
public sealed class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Also serves as the Harmony instance id, so UnpatchSelf removes only the patches made under
    /// this id.
    /// </summary>
    public const string Id = "garbevo.defibrillator";
    public const string Version = "0.1.5";
    /// <summary>
    /// Assigned first thing in Awake; LogInfo and Error dereference it, so they are only usable
    /// after Awake has started.
    /// </summary>
    internal static Plugin Instance = null!;
    internal static readonly GameWorld World = new();
    /// <summary>
    /// Non-null only while this client is master or singleplayer. Update replaces or clears it, and
    /// clears it after a runtime error.
    /// </summary>
    internal static RevivalService? Service;
    internal Settings Settings = null!;
    internal NetworkBridge Network = null!;
    private Harmony? harmony;
    /// <summary>
    /// Set by a setup error, a runtime error or OnDestroy. Once set, Update does nothing and
    /// Operational reports false.
    /// </summary>
    private bool failed;
    private bool wasHost;

    internal bool Operational => !failed;

    private void Awake() {
        Instance = this;
        try {
            // Price and CostPercent are bound before Settings is built because the migration below
            // may rewrite them first.
            var price = Config.Bind("Shop", "Price", 2, "Host setting: price in displayed shop currency units; 2 means 2k.");
            var costPercent = Config.Bind("Battery", "CostPercent", 50, "Host setting: percent spent per successful revival, 1–100. Default 50 gives two uses per charge.");
            var balanceRevision = Config.Bind("Internal", "BalanceRevision", 0, "One-time migration of legacy free-price / four-use test defaults. Keep this value after upgrading.");
            // Runs only while the stored revision is older than BalanceMigration.Revision. Apply
            // gets the stored revision and the current values and returns their replacements;
            // storing the new revision and saving makes later launches skip this block.
            if (balanceRevision.Value < BalanceMigration.Revision) {
                var (migratedPrice, migratedCost) = BalanceMigration.Apply(balanceRevision.Value, price.Value, costPercent.Value);
                price.Value = migratedPrice;
                costPercent.Value = migratedCost;
                balanceRevision.Value = BalanceMigration.Revision;
                Config.Save();
                Logger.LogInfo($"Balance defaults migrated: Price={price.Value}, CostPercent={costPercent.Value}. Custom values were preserved.");
            }
            // Values are copied from the config entries once, so edits made to the config while
            // running do not reach Settings. The final 0.75 is fixed and has no config entry.
            Settings = new Settings(
                Config.Bind("Revival", "HoldSeconds", 3d, "Host setting: hold duration, 0.25–30 seconds.").Value,
                Config.Bind("Revival", "RangeMeters", 2d, "Host setting: maximum eye-to-head distance, up to 10 meters.").Value,
                Config.Bind("Revival", "Health", 1, "Host setting: health after revival, 1–100.").Value,
                costPercent.Value, price.Value, 0.75);
            // Runs before any patch is applied, so a failure here reaches the catch with `harmony`
            // still null.
            GameAccess.Validate();
            VoiceDebuffs.Seconds = Config.Bind("VoiceDebuff", "Seconds", 180d, "Maximum duration, 1–3600 seconds; also ends at death or level end.").Value;
            VoiceDebuffs.HighPitch = Config.Bind("VoiceDebuff", "HighPitch", 1.8f, "Comically high voice multiplier, above 1 and up to 2.").Value;
            VoiceDebuffs.LowPitch = Config.Bind("VoiceDebuff", "LowPitch", 0.55f, "Comically low voice multiplier, at least 0.5 and below 1.").Value;
            VoiceDebuffs.ShockInterval = Config.Bind("Aftershock", "IntervalSeconds", 30d, "Harmless shock interval, 5–300 seconds; ends at death or level end.").Value;
            var shakeStrength = Config.Bind("Aftershock", "CameraShakeStrength", 7f, "Camera shake strength, 0–10; respects native camera-shake settings.");
            var shakeSeconds = Config.Bind("Aftershock", "CameraShakeSeconds", 1.2f, "Camera shake duration, 0.1–2 seconds.");
            var aftershockRevision = Config.Bind("Internal", "AftershockRevision", 0, "Once-only upgrade of old weak shake defaults.");
            // Uses the same once-only pattern as the balance migration, with the revision fixed at
            // 1.
            if (aftershockRevision.Value < 1) {
                var (upgradedStrength, upgradedSeconds) = AftershockImpact.UpgradeLegacy(aftershockRevision.Value, shakeStrength.Value, shakeSeconds.Value);
                shakeStrength.Value = upgradedStrength;
                shakeSeconds.Value = upgradedSeconds;
                aftershockRevision.Value = 1;
                Config.Save();
            }
            VoiceDebuffs.ShakeStrength = shakeStrength.Value;
            VoiceDebuffs.ShakeSeconds = shakeSeconds.Value;
            VoiceDebuffs.YawDegrees = Config.Bind("Aftershock", "YawDegrees", 180f, "Horizontal turn per shock, 0–180 degrees; random left/right. Set 0 to disable turning.").Value;
            VoiceDebuffs.TumbleChance = Config.Bind("Aftershock", "TumbleChance", 0.25, "Probability of native Q/tumble per shock, 0–1; 0 disables, 1 always triggers.").Value;
            // The return values are discarded; an exception either call raises for these settings
            // reaches the catch and disables the mod.
            AftershockImpact.YawAt(VoiceDebuffs.YawDegrees, 0d);
            AftershockImpact.RollTumble(0d, VoiceDebuffs.TumbleChance);
            VoiceDebuffs.AnimalEnabled = Config.Bind("AnimalVoice", "Enabled", true, "Host setting: emit a random animal sound automatically after revival.").Value;
            VoiceDebuffs.AnimalInterval = Config.Bind("AnimalVoice", "IntervalSeconds", 30d, "Host setting: animal interval, 5–300 seconds; independent of electrical shocks.").Value;
            VoiceDebuffs.AnimalVolume = Config.Bind("AnimalVoice", "Volume", 0.7f, "Local playback volume, 0–1. Per-player voice gain and the voice mixer also apply.").Value;
            // NaN is rejected explicitly because every comparison with NaN is false, so NaN would
            // otherwise slip past the range checks.
            if (double.IsNaN(VoiceDebuffs.AnimalInterval) || double.IsInfinity(VoiceDebuffs.AnimalInterval)
                || VoiceDebuffs.AnimalInterval < 5d || VoiceDebuffs.AnimalInterval > 300d
                || float.IsNaN(VoiceDebuffs.AnimalVolume) || VoiceDebuffs.AnimalVolume < 0f || VoiceDebuffs.AnimalVolume > 1f)
                throw new ArgumentException("Invalid animal voice settings.");
            // Result discarded, as with the aftershock calls above.
            VoiceEffect.ChoosePitch(0, VoiceDebuffs.HighPitch, VoiceDebuffs.LowPitch);
            if (double.IsNaN(VoiceDebuffs.Seconds) || double.IsInfinity(VoiceDebuffs.Seconds)
                || VoiceDebuffs.Seconds < 1d || VoiceDebuffs.Seconds > 3600d
                || double.IsNaN(VoiceDebuffs.ShockInterval) || double.IsInfinity(VoiceDebuffs.ShockInterval)
                || VoiceDebuffs.ShockInterval < 5d || VoiceDebuffs.ShockInterval > 300d
                || float.IsNaN(VoiceDebuffs.ShakeStrength) || VoiceDebuffs.ShakeStrength < 0f || VoiceDebuffs.ShakeStrength > 10f
                || float.IsNaN(VoiceDebuffs.ShakeSeconds) || VoiceDebuffs.ShakeSeconds < 0.1f || VoiceDebuffs.ShakeSeconds > 2f)
                throw new ArgumentException("Invalid voice debuff duration settings.");
            AnimalClips.Load();
            // The network bridge and Harmony are created last, so a failure in any earlier step
            // leaves nothing patched.
            Network = new NetworkBridge();
            harmony = new Harmony(Id);
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo($"Industrial Defibrillator {Version} loaded. Target: R.E.P.O. 0.5.1 / REPOLib 4.3.0. In-game validation required.");
        } catch (Exception error) {
            failed = true;
            // Undoes a partial PatchAll if patching itself threw.
            harmony?.UnpatchSelf();
            Logger.LogError("Defibrillator initialization failed; features disabled. " + error);
        }
    }

    private void Update() {
        // Waits until the game's run and game managers exist.
        if (failed || !RunManager.instance || !GameManager.instance) return;
        try {
            ItemFactory.EnsureRegistered();
            VoiceDebuffs.Tick();
            var host = SemiFunc.IsMasterClientOrSingleplayer();
            // The host flag is re-evaluated every frame. `wasHost` starts false, so the first
            // frame as host also takes this branch.
            if (host != wasHost || host && Service is null) {
                // Cancels the old service's pending work before it is replaced or dropped.
                Service?.CancelAll();
                // The service's clock is realtimeSinceStartupAsDouble, which is not affected by
                // Unity's time scale.
                Service = host ? new RevivalService(Settings, World, () => Time.realtimeSinceStartupAsDouble) : null;
                wasHost = host;
                // Clears any local input held under the previous role.
                Network.ResetLocalInput();
            }
            if (!host) return;
            // The `device &&` test is Unity's destroyed-object check. Devices that are not Ready
            // are skipped.
            foreach (var device in Device.Active)
                if (device && device.Ready) device.SyncHostBattery();
            Service?.Tick();
        } catch (Exception error) {
            // Any runtime exception stops the mod for the rest of the session, because `failed` is
            // never reset.
            failed = true;
            Service?.CancelAll();
            Service = null;
            Logger.LogError("Defibrillator stopped after an unexpected runtime error. Restart the lobby and report this log. " + error);
        }
    }

    /// <summary>
    /// Marks the plugin failed first, so any later Update call does nothing during teardown.
    /// </summary>
    private void OnDestroy() {
        failed = true;
        AnimalVoicePlayback.StopAll();
        Service?.CancelAll();
        Service = null;
        harmony?.UnpatchSelf();
    }

    internal static void LogInfo(string message) => Instance.Logger.LogInfo(message);
    internal static void Error(string message) => Instance.Logger.LogError(message);
}
