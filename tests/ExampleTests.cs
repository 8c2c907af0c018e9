/*
 * Runs scripted scenarios through a two-peer session of the defibrillator plug-in and checks the
 * console text it prints. PlayIn writes an optional config under a temporary root, feeds each
 * scenario line or Session action to a new Session, disposes it and returns all the output. The
 * packet helpers read the Session's packet list, in which each packet holds sender, receivers,
 * kind, an event code with a content array, and a trailing number. Send and Resend queue forged
 * packets so tests can check which senders, packet types and field values the peers accept or
 * ignore.
 */
using System.Text.RegularExpressions;
using Xunit;

// The example's peers share Harmony's patch state, so one session runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Plays scenarios through the example's two peers, each test with fresh peers and its own cfg.</summary>
public class ExampleTests {
    /// <summary>
    /// Revive loads the level and kills player 2, then player 1 grabs the device, aims at player 2
    /// from 1.5, holds for 4 seconds and releases. The 4-second hold outlasts the default
    /// HoldSeconds of 3, and the 1.5 distance is inside the default RangeMeters of 2.
    /// </summary>
    const string Protocol = "garbevo.defibrillator/3", Revive = "level\ndie 2\ngrab 1\naim 1 2 1.5\nhold 1 4\nrelease 1";
    /// <summary>
    /// Short cuts the effect timings, so within a revival the tests see the shock by "wait 5", the
    /// animal by "wait 7" and the voice pitch back at 1 by "wait 10".
    /// </summary>
    const string Short = "[Aftershock]\nIntervalSeconds = 5\n[AnimalVoice]\nIntervalSeconds = 7\n[VoiceDebuff]\nSeconds = 10\n";

    /// <summary>
    /// Every call gets its own empty temporary root with a donor present, so no config or state
    /// carries over between scenarios.
    /// </summary>
    static string Play(string cfg, params object[] steps) => PlayIn(Directory.CreateTempSubdirectory().FullName, true, cfg, steps);
    /// <summary>Steps are scenario text or actions on the session; the session quits at the end.</summary>
    static string PlayIn(string root, bool donor, string cfg, params object[] steps) {
        // An empty cfg leaves any existing file alone, which lets the load test rerun on one root
        // and see what the previous run wrote or migrated.
        if (cfg != "") { Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config")); File.WriteAllText(Config(root), cfg); }
        var output = new StringWriter();
        // Each string step is split on '\n' and run one command at a time; any other step must be
        // an Action<Session>, or the cast throws.
        using (var session = new Session(output, root, donor))
            foreach (var step in steps) if (step is string lines) foreach (var line in lines.Split('\n')) session.Run(line); else ((Action<Session>)step)(session);
        return output.ToString();
    }
    static string Config(string root) => Path.Combine(root, "BepInEx", "config", "garbevo.defibrillator.cfg");
    /// <summary>
    /// Escaping makes the text match literally, so brackets and dots in log lines are not read as
    /// regex syntax; this counts non-overlapping occurrences.
    /// </summary>
    static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;
    /// <summary>
    /// Slices from the end of the last occurrence, so assertions only see output printed after the
    /// echoed command, such as "&gt; wait 5".
    /// </summary>
    static string After(string output, string marker) => output[(output.LastIndexOf(marker, StringComparison.Ordinal) + marker.Length)..];
    /// <summary>
    /// Index 3 holds { event code, content }; the content starts with the protocol string, then the
    /// packet type, as the asserted packet logs show.
    /// </summary>
    static object[] Content(object[] packet) => (object[])((object[])packet[3])[1];
    /// <summary>
    /// Picks a packet by the type at content index 1; 3, 5 and 6 are the voice, shock and animal
    /// packets in the tests below.
    /// </summary>
    static bool IsType(object[] packet, int type) => (string)packet[2] == "event" && Content(packet)[1] is int kind && kind == type;
    /// <summary>Adds a packet on the plug-in's event (code 198) from the sender, for the receiver's next frame.</summary>
    static Action<Session> Send(int sender, int receiver, params object[] content)
        => session => session.Packets.Add(new object[] { sender, new[] { receiver }, "event", new object[] { (byte)198, content }, -1d });
    /// <summary>A packet of the type the host sent last, with some fields changed.</summary>
    static Action<Session> Resend(int sender, int type, params (int Index, object Value)[] changes) => session => {
        // Last throws if no packet of the type is queued. The shallow clone keeps the recorded
        // packet unchanged while the copy gets its fields overwritten.
        var content = (object[])Content(session.Packets.Last(packet => IsType(packet, type))).Clone();
        foreach (var (index, value) in changes) content[index] = value;
        // Always addressed to peer 2, the revived player's side in these scenarios.
        Send(sender, 2, content)(session);
    };

    /// <summary>
    /// One root is reused across four loads, so the file written or migrated by one run is the
    /// input of the next.
    /// </summary>
    [Fact] public void LoadWritesEveryDefaultMigratesLegacyValuesOnceAndRefusesInvalidOnes() {
        var root = Directory.CreateTempSubdirectory().FullName;
        Assert.Contains("Industrial Defibrillator 0.1.5 loaded", PlayIn(root, true, ""));
        var fresh = File.ReadAllText(Config(root));
        // The first load writes all 18 settings with their defaults, as the 18 "# Default value"
        // lines show.
        Assert.Equal(18, Count(fresh, "# Default value"));
        foreach (var line in new[] { "Price = 2", "CostPercent = 50", "HoldSeconds = 3", "RangeMeters = 2", "Health = 1", "TumbleChance = 0.25", "Enabled = true", "Volume = 0.7" }) Assert.Contains(line, fresh);

        // Revisions of 0 mark the old balance, so Price 0 becomes 2, CostPercent 25 becomes 50,
        // the shake values become 7 and 1.2, and the user-set YawDegrees 90 is kept.
        var legacy = "[Internal]\nBalanceRevision = 0\nAftershockRevision = 0\n[Shop]\nPrice = 0\n[Battery]\nCostPercent = 25\n[Aftershock]\nCameraShakeStrength = 3.5\nCameraShakeSeconds = 0.8\nYawDegrees = 90\n";
        Assert.Contains("Balance defaults migrated: Price=2, CostPercent=50", PlayIn(root, true, legacy));
        var migrated = File.ReadAllText(Config(root));
        foreach (var line in new[] { "Price = 2", "CostPercent = 50", "CameraShakeStrength = 7", "CameraShakeSeconds = 1.2", "BalanceRevision = 1", "AftershockRevision = 1", "YawDegrees = 90" }) Assert.Contains(line, migrated);
        // With the revisions now at 1, putting Price back to 0 must survive a reload: the
        // migration runs only once.
        File.WriteAllText(Config(root), migrated.Replace("Price = 2", "Price = 0"));
        Assert.DoesNotContain("migrated", PlayIn(root, true, ""));
        Assert.Contains("Price = 0", File.ReadAllText(Config(root)));

        // A 0.1-second hold is refused, which disables everything, so no item is registered, no
        // revival happens and no HUD is drawn.
        var invalid = Play("[Revival]\nHoldSeconds = 0.1\n", Revive);
        Assert.Contains("Defibrillator initialization failed; features disabled", invalid);
        Assert.DoesNotContain("Registered", invalid); Assert.DoesNotContain("revived", invalid); Assert.DoesNotContain("HUD", invalid);
    }

    [Fact] public void TheItemIsBuiltFromTheDonorOrWaitsForOne() {
        var output = Play("", "level");
        Assert.Contains("[peer 1] [Info   :Industrial Defibrillator] Attached a private native battery-display fallback", output);
        Assert.Contains("Registered Industrial Defibrillator using native shell: Item Tracker", output);
        Assert.Contains("Device attached; collision: Casing, Left paddle, Right paddle, Handle, Left handle mount, Right handle mount; model cells: Cell 0, Cell 1, Cell 2, Cell 3", output);

        // Without a donor, the five waited seconds still log the pending discovery only once, and
        // the level then has no item to hand out.
        var pending = PlayIn(Directory.CreateTempSubdirectory().FullName, false, "", "wait 5\nlevel");
        Assert.Equal(1, Count(pending, "[peer 1] [Info   :Industrial Defibrillator] Donor discovery pending: No compatible tracker prefab"));
        Assert.Contains("missing=Battery", pending);
        Assert.Contains("level: no defibrillator is registered", pending);
    }

    [Fact] public void TheShopSpawnsOneDefibrillatorAtThePrice() {
        // The shop lists the defibrillator once at the configured 4k next to two trackers, so the
        // new item does not replace the donor item.
        var output = Play("[Shop]\nPrice = 4\n", "shop");
        Assert.Equal(1, Count(output, "shop: Item Industrial Defibrillator for 4k"));
        Assert.Equal(2, Count(output, "shop: Item Tracker for"));
    }

    [Fact] public void TheHostsPlayerRevivesAndIsRefusedOutOfRangeAliveOrDrained() {
        // Health 25 lets the test see two steps: the revive sets health to 1, then it is raised to
        // 25 on both peers. The default 50% cost takes the battery from 100% to 50%.
        var output = Play("[Revival]\nHealth = 25\n", Revive);
        Assert.Contains("[peer 1] HUD: DEFIBRILLATOR • 100% | Charging — keep holding Interact", output);
        foreach (var peer in new[] { "[peer 1]", "[peer 2]" }) { Assert.Contains(peer + " Player 2 revived with 1 health", output); Assert.Contains(peer + " Player 2 health 25", output); }
        Assert.Contains("[peer 1] HUD: DEFIBRILLATOR • 50% | Revived • battery 50%", output);
        Assert.Contains("[peer 1] sound: Defibrillator discharge", output);

        // At a distance of 3 the target is past the default 2-meter range.
        var far = Play("", Revive.Replace("1.5", "3"));
        Assert.Contains("[peer 1] HUD: DEFIBRILLATOR • 100% | Target unavailable or out of range", far); Assert.DoesNotContain("revived", far);
        var alive = Play("", Revive.Replace("die 2\n", ""));
        Assert.Contains("HUD: DEFIBRILLATOR • 100% | Aim at a dead player's head within range", alive); Assert.DoesNotContain("revived", alive);
        // Revive[6..] drops "level\n", so the charge is set after the level loads; 40% is below
        // the 50% cost.
        var drained = Play("", "level\ncharge 40\n" + Revive[6..]);
        Assert.Contains("HUD: DEFIBRILLATOR • 40% | Recharge the defibrillator", drained); Assert.DoesNotContain("revived", drained);
    }

    [Fact] public void TheClientsPlayerRevivesThroughTheHost() {
        // The client's revive is handled by the host: peer 2 sends a type-0 packet and then a
        // type-1 packet to peer 1, and the revival shows on both peers.
        var output = Play("", "level\ndie 1\ngrab 2\naim 2 1 1.5\nhold 2 4");
        Assert.Contains($"[peer 2] packet to 1: event [198, [{Protocol}, 0, 1100, 2001, 1001]]", output);
        Assert.Contains($"[peer 2] packet to 1: event [198, [{Protocol}, 1, 1100, 2001, 0]]", output);
        Assert.Contains("[peer 1] Player 1 revived with 1 health", output); Assert.Contains("[peer 2] Player 1 revived with 1 health", output);
        Assert.Contains("[peer 2] HUD: DEFIBRILLATOR • 100% | Charging — keep holding Interact", output);
        Assert.Contains("[peer 2] HUD: DEFIBRILLATOR • 50% | Revived • battery 50%", output);
    }

    [Fact] public void HurtReleaseAndChargeShapeTheHold() {
        // Damage taken 1.1 seconds into the hold interrupts it, and the following 0.5 seconds do
        // not start it again.
        var hurt = Play("", Revive.Replace("hold 1 4", "hold 1 1.1\nhurt 1 10\nhold 1 0.5"));
        Assert.Contains("[peer 1] HUD: DEFIBRILLATOR • 100% | Revival interrupted", hurt); Assert.DoesNotContain("revived", hurt);
        // Letting go after 2 of the required 3 seconds cancels the hold; the 3 seconds of waiting
        // afterwards do not complete it.
        var released = Play("", Revive.Replace("hold 1 4", "hold 1 2\nrelease 1\nwait 3"));
        Assert.DoesNotContain("revived", released);
        // The first revival leaves 50%; setting the charge to 20% then blocks a second revival.
        var charged = Play("", Revive + "\ndie 2\ncharge 20\naim 1 2 1.5\nhold 1 1");
        Assert.Contains("HUD: DEFIBRILLATOR • 20% | Recharge the defibrillator", charged);
    }

    [Fact] public void RequestsForAnotherOwnersOperatorAndFeedbackNotFromTheMasterAreIgnored() {
        // Peer 2 asks to operate player 1's device while player 1 holds it; the host must not send
        // a type-2 reply for that request.
        var output = Play("", "level\ndie 2\ngrab 1\ngrab 2\naim 1 2 1.5\nwait 0.2", Send(2, 1, Protocol, 0, 1100, 1001, 2001), "wait 0.2");
        Assert.DoesNotContain($"{Protocol}, 2, 1100", output);
        // A request naming peer 2's own operator gets the host's type-2 answer.
        output = Play("", "level\ndie 1\ngrab 2\naim 2 1 1.5\nwait 0.2", Send(2, 1, Protocol, 0, 1100, 2001, 1001), "wait 0.2");
        Assert.Contains($"[peer 1] packet to 2: event [198, [{Protocol}, 2, 1100, 2001, 0, 0, 100]]", output);

        // Type-2 feedback sent from peer 2 itself or from sender 3 is ignored.
        output = Play("", "level\ngrab 2\nwait 0.2", Send(2, 2, Protocol, 2, 1100, 2001, 1, 1f, 50), "wait 0.2", Send(3, 2, Protocol, 2, 1100, 2001, 1, 1f, 50), "wait 0.2");
        Assert.DoesNotContain("Revived", output);
        // Only the master, peer 1, can update the client's HUD.
        output = Play("", "level\ngrab 2\nwait 0.2", Send(1, 2, Protocol, 2, 1100, 2001, 1, 1f, 50), "wait 0.2");
        Assert.Contains("[peer 2] HUD: DEFIBRILLATOR • 100% | Revived • battery 50%", output);
    }

    [Fact] public void TheRevivedVoiceChangesOnBothPeersAndAMissedStateComesBackBySnapshot() {
        // The changed pitch is read from the host's log, because it can be either 1.8 or 0.55, and
        // then checked in the packet and on peer 2.
        var output = Play(Short, Revive, "wait 10");
        var pitch = Regex.Match(output, @"\[peer 1\] Player 2 voice pitch (1\.8|0\.55)").Groups[1].Value;
        Assert.Contains($"[peer 1] packet to 2: event [198, [{Protocol}, 3, 2001, {pitch}, ", output);
        Assert.Contains("[peer 2] Player 2 voice pitch " + pitch, output);
        Assert.Contains("[peer 1] Player 2 voice pitch 1\n", output); Assert.Contains("[peer 2] Player 2 voice pitch 1\n", output);

        // Steps the hold in 0.05-second slices until the host queues the voice packet, then
        // deletes it, so peer 2 misses the state and must ask for it again.
        output = Play(Short, Revive.Replace("hold 1 4", "hold 1 3"), (Action<Session>)(session => {
            while (!session.Packets.Any(packet => IsType(packet, 3))) session.Run("hold 1 0.05");
            session.Packets.RemoveAll(packet => IsType(packet, 3));
        }), "wait 3.5");
        // After the wait, peer 2 sends a type-4 request and gets the pitch back from the host's
        // reply.
        var after = After(output, "> wait 3.5");
        Assert.Contains($"[peer 2] packet to 1: event [198, [{Protocol}, 4]]", after);
        Assert.Matches(@"\[peer 2\] Player 2 voice pitch (1\.8|0\.55)", after);
    }

    [Fact] public void ShocksShakeTurnAndTumbleTheRevivedPlayer() {
        // With TumbleChance 1, every shock makes the revived player tumble.
        var output = After(Play(Short + "[Aftershock]\nTumbleChance = 1\n", Revive, "wait 5"), "> wait 5");
        Assert.Contains($"[peer 1] packet to 2: event [198, [{Protocol}, 5, 2001, ", output);
        Assert.Contains("[peer 2] camera shakes: strength 7, 1.2 s", output); Assert.DoesNotContain("[peer 1] camera", output);
        Assert.Matches(@"\[peer 2\] camera turns .*\(aim -?180°\)", output);
        // The turn can repeat during the shake; the test allows from 1 to 13 turns.
        Assert.InRange(Count(output, "[peer 2] camera turns"), 1, 13);
        Assert.Contains("[peer 1] sound: Defibrillator discharge", output); Assert.Contains("[peer 2] sound: Defibrillator discharge", output);
        Assert.Contains("[peer 1] Player 2 tumbles", output); Assert.Contains("[peer 2] Player 2 tumbles", output);

        Assert.DoesNotContain("tumbles", Play(Short + "[Aftershock]\nTumbleChance = 0\n", Revive, "wait 5"));
        // When the host's own player is revived, the shake and turn happen on peer 1.
        var host = After(Play(Short, "level\ndie 1\ngrab 2\naim 2 1 1.5\nhold 2 4\nwait 5"), "> wait 5");
        Assert.Contains("[peer 1] camera shakes: strength 7, 1.2 s", host); Assert.Contains("[peer 1] camera turns", host);
    }

    [Fact] public void AnAnimalPlaysInPlaceOfTheRevivedVoice() {
        var output = After(Play(Short, Revive, "wait 7"), "> wait 7");
        Assert.Contains($"[peer 1] packet to 2: event [198, [{Protocol}, 6, 2001, ", output);
        // The host plays the animal in 3D at the revived player's position, while the revived
        // player's own peer hears it in 2D, both at the default volume of 0.7.
        Assert.Matches(@"\[peer 1\] sound starts: Defibrillator (sheep|cat|dog|horse) \(3D, volume 0\.7\)", output);
        Assert.Matches(@"\[peer 2\] sound starts: Defibrillator (sheep|cat|dog|horse) \(2D, volume 0\.7\)", output);
        foreach (var peer in new[] { "[peer 1]", "[peer 2]" }) { Assert.Contains(peer + " Player 2 microphone muted", output); Assert.Contains(peer + " Player 2 microphone heard", output); Assert.Contains(peer + " sound stops: Defibrillator", output); }
        Assert.DoesNotContain("sound starts", Play(Short + "[AnimalVoice]\nEnabled = false\n", Revive, "wait 7"));
    }

    /// <summary>Revives player 2, then waits until the first shock and animal have just played on both peers.</summary>
    const string UntilAnimal = Revive + "\nwait 6.3";

    [Fact] public void DeathOrTheLevelsEndStopsEveryEffectForGood() {
        foreach (var stop in new[] { "die 2", "end" }) {
            // After the stop, the test resends old voice, shock and animal packets from the master
            // with the same index-4 change the next test accepts. Twelve seconds then pass with no
            // new effect, so the stop must hold.
            var output = After(Play(Short, UntilAnimal, stop, Resend(1, 3), Resend(1, 5, (4, 9)), Resend(1, 6, (4, 9)), "wait 12"), "> " + stop);
            Assert.Contains("[peer 1] sound stops: Defibrillator", output); Assert.Contains("[peer 2] sound stops: Defibrillator", output);
            Assert.DoesNotContain("camera", output); Assert.DoesNotContain("sound starts", output); Assert.DoesNotContain("voice pitch 0", output); Assert.DoesNotContain("voice pitch 1.8", output);
        }
    }

    [Fact] public void EffectPacketsMustComeFromTheMasterBeNewAndBeInRange() {
        (int, object) fresh = (4, 9);
        // Rejected here: packets from peer 2, packets from the master with index 4 set to 1, and
        // fresh packets with out-of-range fields. Only the shake and animal from UntilAnimal are
        // counted on peer 2.
        var output = Play(Short, UntilAnimal, Resend(2, 3, (3, 2f)), Resend(2, 5, fresh), Resend(2, 6, fresh),
            Resend(1, 5, (4, 1)), Resend(1, 6, (4, 1)), Resend(1, 5, fresh, (5, 11f)), Resend(1, 5, fresh, (7, 200f)), Resend(1, 6, fresh, (5, 4)), "wait 0.2");
        Assert.DoesNotContain("voice pitch 2", output);
        Assert.Equal(1, Count(output, "[peer 2] camera shakes")); Assert.Equal(1, Count(output, "[peer 2] sound starts"));

        // The same fresh packets sent from the master are applied, giving a pitch of 2 and a
        // second shake and animal.
        output = Play(Short, UntilAnimal, Resend(1, 3, (3, 2f)), Resend(1, 5, fresh), Resend(1, 6, fresh), "wait 0.2");
        Assert.Contains("[peer 2] Player 2 voice pitch 2", output);
        Assert.Equal(2, Count(output, "[peer 2] camera shakes")); Assert.Equal(2, Count(output, "[peer 2] sound starts"));
    }

    [Fact] public void QuittingStopsTheAnimalAndRemovesThePatches() {
        // Disposing the session while the animal plays stops the sound and puts the pitch back to
        // 1, and no effect runs in the 12 seconds after.
        var after = After(Play(Short, UntilAnimal, "wait 0", (Action<Session>)(session => session.Dispose()), "wait 12"), "> wait 0");
        Assert.Contains("[peer 1] sound stops: Defibrillator", after); Assert.Contains("[peer 2] sound stops: Defibrillator", after);
        Assert.Contains("[peer 1] Player 2 voice pitch 1\n", after); Assert.DoesNotContain("camera", after); Assert.DoesNotContain("sound starts", after);
    }
}
