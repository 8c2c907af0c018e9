/*
 * Server-side state machine that turns repeated Hold heartbeats from an authenticated actor into
 * one timed revival. Each registered item keeps a charge and at most one Session. Hold observes
 * the world through IRevivalWorld, starts a session, reports progress, and after HoldSeconds calls
 * TryRevive and deducts BatteryCost. Sessions end on Release, cancellation, a missed heartbeat, a
 * changed observation or a charger update. Public mutators reject reentry from inside TryRevive,
 * and timed calls read a clock that must not go backwards.
 */
using System;
using System.Collections.Generic;

namespace Defibrillator.Core;

/// <summary>Everything needed for authorization is supplied by the host callback.</summary>
public sealed class Observation {
    public bool RoundAllowsRevival { get; }
    public bool OperatorAlive { get; }
    public bool OperatorHoldsItem { get; }
    public bool TargetDead { get; }
    public bool HasLineOfSight { get; }
    public double DistanceMeters { get; }
    /// <summary>
    /// Compared by equality with the value captured at session start; any change interrupts the
    /// hold.
    /// </summary>
    public long DamageRevision { get; }
    /// <summary>
    /// Together with the target actor id, this forms the key that stops the same life being revived
    /// twice.
    /// </summary>
    public string TargetLifeId { get; }

    public Observation(bool roundAllowsRevival, bool operatorAlive, bool operatorHoldsItem, bool targetDead,
                       bool hasLineOfSight, double distanceMeters, long damageRevision, string targetLifeId) {
        RoundAllowsRevival = roundAllowsRevival;
        OperatorAlive = operatorAlive;
        OperatorHoldsItem = operatorHoldsItem;
        TargetDead = targetDead;
        HasLineOfSight = hasLineOfSight;
        DistanceMeters = distanceMeters;
        DamageRevision = damageRevision;
        TargetLifeId = targetLifeId;
    }
}

/// <summary>
/// Observe runs on every Hold and, during Tick, once per active session. TryRevive runs once per
/// completed hold while reentry is blocked.
/// </summary>
public interface IRevivalWorld {
    Observation Observe(int actorId, string itemId, int targetActorId);
    bool TryRevive(int actorId, int targetActorId, string targetLifeId, int health);
}
public enum Outcome { Charging, Revived, Cancelled, InvalidRequest, InvalidTarget, ItemUnavailable,
                      Busy, EmptyBattery, Interrupted, TimedOut, RevivalFailed }
/// <summary>
/// Progress is nonzero only for in-progress Charging results and is 1 for Revived; Charge is the
/// item's charge after the call.
/// </summary>
public readonly struct Result {
    public Outcome Outcome { get; } public double Progress { get; } public int Charge { get; }
    internal Result(Outcome outcome,double progress,int charge) { Outcome=outcome; Progress=progress; Charge=charge; }
}

public sealed class RevivalService {
    /// <summary>
    /// inCommit is true only while TryRevive runs, and EnsureNotCommitting checks it.
    /// </summary>
    readonly Settings settings; readonly IRevivalWorld world; readonly Func<double> clock; bool inCommit;
    readonly Dictionary<string,ItemState> items=new Dictionary<string,ItemState>();
    /// <summary>
    /// Holds "target:life" keys; entries are only added, so a life revived once is rejected as
    /// InvalidTarget afterwards.
    /// </summary>
    readonly HashSet<string> completedLives=new HashSet<string>();
    /// <summary>
    /// Starting at negative infinity lets the first finite clock reading pass the monotonic check.
    /// </summary>
    double lastTime=double.NegativeInfinity;
    public RevivalService(Settings settings,IRevivalWorld world,Func<double> monotonicClock) {
        this.settings=settings??throw new ArgumentNullException(nameof(settings)); this.world=world??throw new ArgumentNullException(nameof(world)); clock=monotonicClock??throw new ArgumentNullException(nameof(monotonicClock));
    }

    public void RegisterItem(string itemId,int charge=100) { EnsureNotCommitting(); ValidateItemId(itemId); ValidateCharge(charge); if(items.ContainsKey(itemId)) throw new InvalidOperationException("Item already registered."); items.Add(itemId,new ItemState(charge)); }
    /// <summary>
    /// Removing an unknown id does nothing.
    /// </summary>
    public void RemoveItem(string itemId) { EnsureNotCommitting(); items.Remove(itemId); }
    public int GetCharge(string itemId) { if(!items.TryGetValue(itemId,out var item)) throw new ArgumentException("Unknown item.",nameof(itemId)); return item.Charge; }
    /// <summary>
    /// Setting the charge also drops any in-progress session, so the hold must start again.
    /// </summary>
    public void UpdateChargeFromCharger(string itemId,int charge) { EnsureNotCommitting(); ValidateCharge(charge); if(!items.TryGetValue(itemId,out var item)) throw new ArgumentException("Unknown item."); item.Charge=charge; item.Session=null; }

    /// <summary>Starts, maintains, then commits one charge when the authenticated held item hears a client heartbeat.</summary>
    public Result Hold(int authenticatedActor,string itemId,int targetActor) {
        // Expiry runs first, so a session whose heartbeat lapsed is gone before this call could
        // resume it.
        EnsureNotCommitting(); double now=ReadTime(); Expire(now);
        if(authenticatedActor<=0||targetActor<=0||authenticatedActor==targetActor||string.IsNullOrWhiteSpace(itemId)) return new Result(Outcome.InvalidRequest,0,0);
        if(!items.TryGetValue(itemId,out var item)) return new Result(Outcome.ItemUnavailable,0,0);
        var session=item.Session;
        // A session held by another actor makes the item Busy. The same actor switching target
        // discards the old session and starts fresh below.
        if(session!=null&&session.Actor!=authenticatedActor) return Respond(Outcome.Busy,item);
        if(session!=null&&session.Target!=targetActor) { item.Session=null; session=null; }

        var observation=world.Observe(authenticatedActor,itemId,targetActor);
        if(!Eligible(observation)||completedLives.Contains(LifeKey(targetActor,observation.TargetLifeId))) { item.Session=null; return Respond(Outcome.InvalidTarget,item); }
        if(item.Charge<settings.BatteryCost) { item.Session=null; return Respond(Outcome.EmptyBattery,item); }
        // A hit (changed damage revision) or a new life during the hold cancels it rather than
        // letting it complete.
        if(session!=null&&(session.Damage!=observation.DamageRevision||session.Life!=observation.TargetLifeId)) { item.Session=null; return Respond(Outcome.Interrupted,item); }

        if(session==null) {
            // At most one session per actor and per target across all items. Any other item
            // already charging on this target, or held by this actor, blocks a new start.
            foreach(var other in items.Values) if(other.Session!=null&&(other.Session.Target==targetActor||other.Session.Actor==authenticatedActor)) return Respond(Outcome.Busy,item);
            // The first successful Hold only starts the session and reports progress 0.
            item.Session=new Session { Actor=authenticatedActor,Target=targetActor,Life=observation.TargetLifeId,Damage=observation.DamageRevision,Started=now,LastHeartbeat=now };
            return Respond(Outcome.Charging,item);
        }

        // Example: HoldSeconds 3, started at 10, now 11.5 gives progress 0.5. Each such call also
        // refreshes the heartbeat.
        session.LastHeartbeat=now; double progress=Math.Min(1,(now-session.Started)/settings.HoldSeconds);
        if(progress<1) return new Result(Outcome.Charging,progress,item.Charge);
        // The session is cleared before TryRevive, so a failed or throwing revive leaves no
        // session and no charge deducted.
        item.Session=null;
        bool revived; inCommit=true; try { revived=world.TryRevive(authenticatedActor,targetActor,session.Life,settings.RevivalHealth); } finally { inCommit=false; }
        if(!revived) return Respond(Outcome.RevivalFailed,item);
        // With the defaults, charge 100 becomes 50, then 0, after which Hold returns EmptyBattery.
        completedLives.Add(LifeKey(targetActor,session.Life)); item.Charge-=settings.BatteryCost;
        return new Result(Outcome.Revived,1,item.Charge);
    }

    public Result Release(int authenticatedActor,string itemId) {
        EnsureNotCommitting(); if(!items.TryGetValue(itemId,out var item)) return new Result(Outcome.ItemUnavailable,0,0);
        // Release by a non-owner returns Busy. Otherwise it returns Cancelled, even when nothing
        // was charging.
        if(item.Session!=null&&item.Session.Actor!=authenticatedActor) return Respond(Outcome.Busy,item);
        item.Session=null; return Respond(Outcome.Cancelled,item);
    }
    /// <summary>
    /// Call periodically. It expires silent sessions and drops any whose observation has become
    /// ineligible or has changed, without waiting for the next Hold.
    /// </summary>
    public void Tick() {
        EnsureNotCommitting(); Expire(ReadTime());
        foreach(var pair in items) {
            var session=pair.Value.Session; if(session==null) continue;
            var observation=world.Observe(session.Actor,pair.Key,session.Target);
            if(!Eligible(observation)||observation.DamageRevision!=session.Damage||observation.TargetLifeId!=session.Life) pair.Value.Session=null;
        }
    }
    public void CancelActor(int actorId) {
        EnsureNotCommitting(); foreach(var item in items.Values) if(item.Session!=null&&(item.Session.Actor==actorId||item.Session.Target==actorId)) item.Session=null;
    }
    public void CancelAll() { EnsureNotCommitting(); foreach(var item in items.Values) item.Session=null; }
    /// <summary>
    /// Expiry needs a gap strictly above the timeout: with 0.75 s, a heartbeat at 10 survives until
    /// 10.75 and ends after that.
    /// </summary>
    void Expire(double now) { foreach(var item in items.Values) if(item.Session!=null&&now-item.Session.LastHeartbeat>settings.HeartbeatTimeoutSeconds) item.Session=null; }
    /// <summary>
    /// Distance must be finite and within [0, RangeMeters] inclusive, and a null observation is
    /// ineligible.
    /// </summary>
    bool Eligible(Observation o) => o!=null&&o.RoundAllowsRevival&&o.OperatorAlive&&o.OperatorHoldsItem&&o.TargetDead&&o.HasLineOfSight&&Settings.Finite(o.DistanceMeters)&&o.DistanceMeters>=0&&o.DistanceMeters<=settings.RangeMeters&&!string.IsNullOrWhiteSpace(o.TargetLifeId);
    /// <summary>
    /// Equal successive readings are allowed; only a decrease or a non-finite value throws.
    /// </summary>
    double ReadTime() { double now=clock(); if(!Settings.Finite(now)||now<lastTime) throw new InvalidOperationException("Clock must be finite and monotonic."); lastTime=now; return now; }
    void EnsureNotCommitting() { if(inCommit) throw new InvalidOperationException("Revival callbacks must not reenter the service."); }
    static void ValidateCharge(int charge) { if(charge<0||charge>100) throw new ArgumentOutOfRangeException(nameof(charge)); }
    static void ValidateItemId(string itemId) { if(string.IsNullOrWhiteSpace(itemId)) throw new ArgumentException("An item ID is required.",nameof(itemId)); }
    /// <summary>
    /// For example, target 7 with life "a" gives "7:a".
    /// </summary>
    static string LifeKey(int target,string life) => target+":"+life;
    static Result Respond(Outcome outcome,ItemState item) => new Result(outcome,0,item.Charge);
    sealed class ItemState { public int Charge; public Session Session; public ItemState(int charge) { Charge=charge; } }
    sealed class Session { public int Actor; public int Target; public string Life=""; public long Damage; public double Started; public double LastHeartbeat; }
}
