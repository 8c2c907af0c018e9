/*
 * Checks the revival core from the outside. RevivalService is driven through Hold, Release and
 * Tick against a fake world whose observation fields and revive result each test sets, and against
 * a clock read from a field that the test moves by hand. The rule tests call pure helpers
 * directly: settings ranges, PCM wave reading, voice effect timers, aftershock math, setting
 * migrations and donor part checks.
 */
using System.Text;
using Defibrillator.Core;
using Xunit;

public class RevivalServiceTests {
    /// <summary>
    /// Observe reports its first three flags as true and takes the rest from the public fields.
    /// TryRevive runs DuringRevive before it counts a revival, so a callback that throws leaves
    /// Revived at 0.
    /// </summary>
    sealed class World : IRevivalWorld {
        public bool Dead = true, Sight = true; public double Distance = 1; public long Damage; public string Life = "a";
        public bool Revives = true; public Action? DuringRevive; public int Revived;
        public Observation Observe(int actorId, string itemId, int targetActorId) => new(true, true, true, Dead, Sight, Distance, Damage, Life);
        public bool TryRevive(int actorId, int targetActorId, string targetLifeId, int health) { DuringRevive?.Invoke(); if (Revives) Revived++; return Revives; }
    }
    double now; readonly World world = new(); readonly RevivalService service;
    /// <summary>
    /// Hold time is 1 s and all other settings keep their defaults. The clock is the now field, and
    /// only item "d" is registered.
    /// </summary>
    public RevivalServiceTests() { service = new RevivalService(new Settings(holdSeconds: 1), world, () => now); service.RegisterItem("d"); }
    /// <summary>
    /// Calls Hold, then steps the clock by .25 while it stays within end, and returns the last
    /// result. With end 1, holds run at 0, .25, .5, .75 and 1, and now is left at 1.25.
    /// </summary>
    Result HoldUntil(double end) { Result result; do { result = service.Hold(1, "d", 2); now += .25; } while (now <= end + 1e-9); return result; }

    /// <summary>
    /// Progress is elapsed time over hold time, so it is .5 at 0.5 s. At 1 s the revival succeeds
    /// and the charge drops from 100 to 50.
    /// </summary>
    [Fact] public void AHoldChargesThenRevivesAndTakesTheCost() {
        Assert.Equal(Outcome.Charging, service.Hold(1, "d", 2).Outcome);
        now = .5; Assert.Equal(.5, service.Hold(1, "d", 2).Progress);
        now = 1; var result = service.Hold(1, "d", 2);
        Assert.Equal((Outcome.Revived, 50), (result.Outcome, result.Charge)); Assert.Equal(50, service.GetCharge("d"));
    }
    /// <summary>
    /// After the revival at 1 s the clock reads 2.25, and life "a" is refused. Switching to life
    /// "b" makes the same target valid again.
    /// </summary>
    [Fact] public void ALifeIsRevivedOnlyOnce() {
        HoldUntil(1); now += 1; Assert.Equal(Outcome.InvalidTarget, service.Hold(1, "d", 2).Outcome);
        world.Life = "b"; Assert.Equal(Outcome.Charging, service.Hold(1, "d", 2).Outcome);
    }
    /// <summary>
    /// While actor 1 holds "d" on target 2, each of these is refused: the same item by another
    /// actor, the same target with another item, and the same actor on another item and target.
    /// </summary>
    [Fact] public void BusyItemTargetAndActor() {
        service.RegisterItem("e"); service.Hold(1, "d", 2);
        Assert.Equal(Outcome.Busy, service.Hold(3, "d", 2).Outcome);
        Assert.Equal(Outcome.Busy, service.Hold(3, "e", 2).Outcome);
        Assert.Equal(Outcome.Busy, service.Hold(1, "e", 4).Outcome);
    }
    /// <summary>
    /// A charge of 49 is below the 50 that a revival costs, so the hold is refused before charging
    /// starts.
    /// </summary>
    [Fact] public void AnEmptyBatteryRefuses() { service.UpdateChargeFromCharger("d", 49); Assert.Equal(Outcome.EmptyBattery, service.Hold(1, "d", 2).Outcome); }
    /// <summary>
    /// A damage value or life id that differs from the one seen when the hold started ends the hold
    /// at the next Hold call.
    /// </summary>
    [Fact] public void NewDamageOrANewLifeInterrupts() {
        service.Hold(1, "d", 2); world.Damage = 1; now = .25; Assert.Equal(Outcome.Interrupted, service.Hold(1, "d", 2).Outcome);
        service.Hold(1, "d", 2); world.Life = "b"; now = .5; Assert.Equal(Outcome.Interrupted, service.Hold(1, "d", 2).Outcome);
    }
    /// <summary>
    /// A .8 s gap between holds counts as lapsed under the default settings, so the hold restarts
    /// at progress 0. A .5 s gap keeps the hold, as the first test shows.
    /// </summary>
    [Fact] public void ALapsedHeartbeatExpiresTheHold() {
        service.Hold(1, "d", 2); now = .8;
        var result = service.Hold(1, "d", 2); Assert.Equal((Outcome.Charging, 0d), (result.Outcome, result.Progress));
    }
    /// <summary>
    /// The .5 s gap alone would keep the hold, so the progress of 0 shows that Tick dropped the
    /// hold while the target was out of sight.
    /// </summary>
    [Fact] public void ATickDropsAHoldThatLostItsTarget() { service.Hold(1, "d", 2); world.Sight = false; service.Tick(); world.Sight = true; now = .5; Assert.Equal(0, service.Hold(1, "d", 2).Progress); }
    /// <summary>
    /// The owner's release cancels the hold, so the next Hold at .5 starts over at 0 instead of
    /// reaching .5.
    /// </summary>
    [Fact] public void OnlyTheOwnerReleases() {
        service.Hold(1, "d", 2);
        Assert.Equal(Outcome.Busy, service.Release(3, "d").Outcome);
        Assert.Equal(Outcome.Cancelled, service.Release(1, "d").Outcome);
        now = .5; Assert.Equal(0, service.Hold(1, "d", 2).Progress);
    }
    /// <summary>
    /// The revival fails at the 1 s hold, and the battery keeps its full 100.
    /// </summary>
    [Fact] public void AFailedRevivalCostsNothing() { world.Revives = false; Assert.Equal(Outcome.RevivalFailed, HoldUntil(1).Outcome); Assert.Equal(100, service.GetCharge("d")); }
    /// <summary>
    /// The nested Hold throws inside TryRevive, and the exception comes out of the outer Hold
    /// before any revival is counted.
    /// </summary>
    [Fact] public void ReenteringFromTryReviveThrows() {
        world.DuringRevive = () => service.Hold(1, "d", 2);
        Assert.Throws<InvalidOperationException>(() => HoldUntil(1)); Assert.Equal(0, world.Revived);
    }
    /// <summary>
    /// A clock reading earlier than the one seen at the previous call throws rather than giving a
    /// result.
    /// </summary>
    [Fact] public void AClockGoingBackwardsThrows() { now = 1; service.Hold(1, "d", 2); now = .5; Assert.Throws<InvalidOperationException>(() => service.Hold(1, "d", 2)); }
    /// <summary>
    /// These cases are refused: a target equal to the actor, an item that was never registered, and
    /// a distance of 2.5, which is beyond the default range, while 1 is within it.
    /// </summary>
    [Fact] public void OutOfRangeAndSelfRequestsAreRefused() {
        Assert.Equal(Outcome.InvalidRequest, service.Hold(1, "d", 1).Outcome);
        Assert.Equal(Outcome.ItemUnavailable, service.Hold(1, "x", 2).Outcome);
        world.Distance = 2.5; Assert.Equal(Outcome.InvalidTarget, service.Hold(1, "d", 2).Outcome);
    }
}

public class RuleTests {
    /// <summary>
    /// Each row starts from the valid base 3, 2, 1, 50, 2, .75 and breaks one value. The rows in
    /// turn give hold .2, range NaN, health 0, cost 0, price -1 and heartbeat 2.5.
    /// </summary>
    [Theory]
    [InlineData(.2, 2, 1, 50, 2, .75)] [InlineData(3, double.NaN, 1, 50, 2, .75)] [InlineData(3, 2, 0, 50, 2, .75)]
    [InlineData(3, 2, 1, 0, 2, .75)] [InlineData(3, 2, 1, 50, -1, .75)] [InlineData(3, 2, 1, 50, 2, 2.5)]
    public void SettingsOutsideTheirRangesThrow(double hold, double range, int health, int cost, int price, double heartbeat)
        => Assert.Throws<ArgumentOutOfRangeException>(() => new Settings(hold, range, health, cost, price, heartbeat));

    /// <summary>
    /// Builds a 44-byte PCM header followed by silent data. The RIFF size defaults to 36 plus the
    /// data size, byte rate is rate × channels × bits / 8, and block align is channels × bits / 8.
    /// The defaults give 200 bytes, which is 100 mono 16-bit samples.
    /// </summary>
    static byte[] Wave(int channels = 1, int rate = 44100, int bits = 16, int dataBytes = 200, int? riffSize = null) {
        var data = new MemoryStream(); var w = new BinaryWriter(data);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(riffSize ?? 36 + dataBytes); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write((short)bits);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataBytes); w.Write(new byte[dataBytes]); return data.ToArray();
    }
    [Fact] public void AMonoPcm16ClipReads() { var wave = PcmWave.Read(new MemoryStream(Wave())); Assert.Equal((44100, 100), (wave.SampleRate, wave.Samples.Length)); }
    [Fact] public void MalformedOrUnsupportedWavesAreRejected() {
        // In order, the cases are: a RIFF size that disagrees with the file, stereo, 22050 Hz,
        // 8-bit, an odd data size of 3, 132301 samples (one past 3 s at 44100 Hz), an all-zero
        // buffer, and a file that lacks the RIFF tag.
        foreach (var bytes in new[] { Wave(riffSize: 10), Wave(channels: 2), Wave(rate: 22050), Wave(bits: 8), Wave(dataBytes: 3, riffSize: 39), Wave(dataBytes: 44100 * 6 + 2), new byte[500000], Encoding.ASCII.GetBytes("NOTRIFF").Concat(new byte[60]).ToArray() })
            Assert.Throws<InvalidDataException>(() => PcmWave.Read(new MemoryStream(bytes)));
        // Offset 40 holds the data chunk size. Setting it to 400 claims twice the 200 bytes that
        // follow.
        var truncated = Wave(); BitConverter.GetBytes(400).CopyTo(truncated, 40); Assert.Throws<InvalidDataException>(() => PcmWave.Read(new MemoryStream(truncated)));
    }

    [Fact] public void EffectTimersFireOnceAndEndWithTheLifeOrRound() {
        // The shock at 4 is refused and the one at 12 passes, leaving the next shock due 5 later,
        // at 17, with sequence 1. The animal sound at 7 passes, and with interval 7 one at 13 is
        // too early. The voice holds at 9 but is gone at 10. Another life id or a false flag
        // refuses a shock outright.
        var effect = new VoiceEffect(1.8f, 10, 5, 5, "r", "t", nextAnimalAt: 7, animalInterval: 7);
        Assert.False(effect.TryShock(4, "r", true));
        Assert.True(effect.TryShock(12, "r", true)); Assert.Equal((17d, 1), (effect.NextShockAt, effect.Sequence));
        Assert.True(effect.TryAnimal(7, "r", true)); Assert.False(effect.TryAnimal(13, "r", true));
        Assert.True(effect.HasVoice(9, "r", true)); Assert.False(effect.HasVoice(10, "r", true));
        Assert.False(effect.TryShock(20, "s", true)); Assert.False(effect.TryShock(20, "r", false));
        Assert.Throws<ArgumentOutOfRangeException>(() => new VoiceEffect(1.8f, 10, 5, 4, "r", "t"));
    }
    [Fact] public void ChoosePitchPicksHighOrLowWithinBounds() {
        // Choice 0 gives the high pitch 1.8 and choice 1 the low pitch .55. A choice of 2 throws,
        // and so do reversed bounds.
        Assert.Equal((1.8f, .55f), (VoiceEffect.ChoosePitch(0), VoiceEffect.ChoosePitch(1)));
        Assert.Throws<ArgumentOutOfRangeException>(() => VoiceEffect.ChoosePitch(2));
        Assert.Throws<ArgumentOutOfRangeException>(() => VoiceEffect.ChoosePitch(0, 1, .55f));
    }
    [Fact] public void AftershockRollsEasesAndUpgradesOnlyOldDefaults() {
        // A roll below the chance tumbles: .2 under .25 does, and 0 under 0 does not; a roll of 1
        // throws. YawAt clamps progress to 0..1, so 90 yields 0, 45 and 90, and an angle of 181
        // throws. UpgradeLegacy turns version 0's 3.5 into 7 and .8 into 1.2, keeps a changed 4,
        // and leaves version 1 as it is.
        Assert.False(AftershockImpact.RollTumble(0, 0)); Assert.True(AftershockImpact.RollTumble(.999, 1)); Assert.True(AftershockImpact.RollTumble(.2, .25));
        Assert.Throws<ArgumentOutOfRangeException>(() => AftershockImpact.RollTumble(1, .5));
        Assert.Equal((0f, 45f, 90f), (AftershockImpact.YawAt(90, -1), AftershockImpact.YawAt(90, .5), AftershockImpact.YawAt(90, 2)));
        Assert.Throws<ArgumentOutOfRangeException>(() => AftershockImpact.YawAt(181, 0));
        Assert.Equal((7f, 1.2f), AftershockImpact.UpgradeLegacy(0, 3.5f, .8f));
        Assert.Equal((4f, 1.2f), AftershockImpact.UpgradeLegacy(0, 4f, .8f));
        Assert.Equal((3.5f, .8f), AftershockImpact.UpgradeLegacy(1, 3.5f, .8f));
    }
    [Fact] public void BalanceMigrationReplacesOnlyOldDefaults() {
        // At version 0, the old values 0 and 25 become 2 and 50, while the changed 5 and 30 stay.
        // Version 1 is left untouched.
        Assert.Equal((2, 50), BalanceMigration.Apply(0, 0, 25));
        Assert.Equal((5, 30), BalanceMigration.Apply(0, 5, 30));
        Assert.Equal((0, 25), BalanceMigration.Apply(1, 0, 25));
    }
    [Fact] public void ADonorNeedsEveryPartAndNoReviverOfItsOwn() {
        // Missing returns exactly the parts that were removed from Required. A donor that carries
        // its own NativeReviver is incompatible even when it has every part.
        Assert.Equal(DonorParts.Battery | DonorParts.Physics, DonorRequirements.Missing(DonorRequirements.Required & ~(DonorParts.Battery | DonorParts.Physics)));
        Assert.True(DonorRequirements.IsCompatible(DonorRequirements.Required));
        Assert.False(DonorRequirements.IsCompatible(DonorRequirements.Required | DonorParts.NativeReviver));
    }
}
