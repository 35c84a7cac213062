/*
 * Runs an escalating police response each game tick from the wanted level. From 1 star it keeps
 * backstop pursuit cars. From 3 stars it adds an observer helicopter and armed helicopters. From 4
 * stars it adds a riot2 rammer and roadblock cordons, and from 5 stars roving federal cars.
 * ProcessTick drives all of it, releasing units as the level falls and otherwise running flush,
 * escort, combat, spawn, dispatch and rammer steps in a fixed order. Each spawn has two phases: a
 * model set is staged in a pending field, polled on later ticks until ready or timed out, and then
 * entities are created and recorded in a unit list. Game-time timers throttle staging and
 * re-tasking, and a helicopter registry caps aircraft per tier.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

// ACTIVE_RESPONSE_MODES — tiered law-enforcement response.
//
// Mode order (ascending):
//   1★ GUARANTEED_PURSUIT  — backstop pursuit cars in the player's lane
//   3★ LSPD_RESPONSE       — observer helicopter + armed air support
//   4★ TACTICAL_NOOSE      — riot2 rammer + 2-unit tactical cordon
//   5★ FEDERAL_CONTAINMENT — FIB / IAA roving dispatch + 4-unit federal barrier
//   6★ MILITARY_EXTREME    — multi-layer blockade + secondary interceptor

public class ViceWantedSixStar
{

    /// <summary>
    /// Ceiling on cordons tracked at once for 4, 5 and 6 stars; ProcessRoadblockSpawning stops
    /// staging once _activeCordons reaches it.
    /// </summary>
    const int MAX_CORDONS_TIER4 = 2;
    const int MAX_CORDONS_TIER5 = 4;
    const int MAX_CORDONS_TIER6 = 6;
    /// <summary>
    /// Metres ahead of the player between which a cordon road node is sought; MAX_DIST_AHEAD also
    /// sets the observer spawn distance and the radius of the normal helicopter sweep.
    /// </summary>
    const float MIN_DIST_AHEAD = 240f;
    const float MAX_DIST_AHEAD = 400f;
    /// <summary>
    /// A cordon's officers are staged once its first barrier vehicle is within this many metres of
    /// the player.
    /// </summary>
    const float ACTIVATION_DIST = 140f;

    /// <summary>
    /// Tactical tier from the previous tick, 3 to 6, or 0 when none is active; a change logs the
    /// agencies, and a return to 0 triggers ResetAll.
    /// </summary>
    int  _lastTier             = 0;
    /// <summary>
    /// Game time when the tier last rose from 0; no cordon is staged in the first 6000 ms after it.
    /// </summary>
    int  _tierEnteredTime      = 0;
    /// <summary>
    /// Source of cordon UnitId values, taken when a cordon is staged, so an id is used up even if
    /// its build spawns nothing.
    /// </summary>
    int  _nextUnitId           = 1;
    /// <summary>
    /// Earliest time for the next cordon staging: 4000 ms after each try, 22000 ms after a cordon
    /// with at least one vehicle is recorded.
    /// </summary>
    int  _nextSpawnAttemptTime = 0;

    /// <summary>
    /// The single rammer and its driver; null until a spawn succeeds and set back to null by
    /// ResetAll.
    /// </summary>
    GTA.Vehicle _activeRammerVeh    = null;
    GTA.Ped     _activeRammerDriver = null;
    /// <summary>
    /// Serves two purposes: while no rammer is alive it spaces spawn stagings, and once one is
    /// alive it spaces ram and retreat orders.
    /// </summary>
    int         _nextRamAttemptTime = 0;

    /// <summary>
    /// Set on every tick at 3 stars or more and cleared when the helicopters are released below 3.
    /// </summary>
    bool       _airSupportActive    = false;
    /// <summary>
    /// The one observer helicopter and its pilot; both references are nulled when air support
    /// stands down.
    /// </summary>
    GTA.Vehicle _managedHelicopter  = null;
    GTA.Ped     _managedPilot       = null;
    /// <summary>
    /// Earliest time to stage observer models. It moves 22000 ms ahead on each staging, and while
    /// grounded it is held until 22000 ms past the grounding end.
    /// </summary>
    int        _nextHeliAttemptTime = 0;

    // Autonomous armed support helicopters (Support role; never the Observer /polmav/)
    readonly List<ArmedHeliUnit> _armedAirUnits = new List<ArmedHeliUnit>();
    /// <summary>
    /// Earliest time to stage another armed helicopter. It moves 25000 ms ahead on each staging,
    /// and while grounded it is held until 25000 ms past the grounding end.
    /// </summary>
    int _nextArmedHeliAttemptTime = 0;

    /// <summary>
    /// One armed helicopter: its pilot, up to two rear gunners in Crew, and when its chase was last
    /// re-asserted.
    /// </summary>
    class ArmedHeliUnit
    {
        public GTA.Vehicle      Heli;
        public GTA.Ped          Pilot;
        public List<GTA.Ped>    Crew = new List<GTA.Ped>();
        public int              LastTaskTime;
    }

    /// <summary>
    /// Pending model loads, one per spawn path; null means nothing is loading, and each set is
    /// released once consumed, on timeout, or on reset.
    /// </summary>
    AsyncModelSet _pendingRammerModels = null;
    AsyncModelSet _pendingHeliModels = null;
    AsyncModelSet _pendingArmedHeliModels = null;

    /// <summary>
    /// A staged officer load for one cordon; when ready, SpawnCordonOfficers receives Models[0] and
    /// Weapon.
    /// </summary>
    class PendingOfficerSpawn
    {
        public AsyncModelSet            Models;
        public RoadblockCordon          Cordon;
        public string                   PedModel;
        public GTA.WeaponHash           Weapon;
    }
    /// <summary>
    /// Only one officer load exists at a time, so cordons reached together are manned on successive
    /// stagings.
    /// </summary>
    PendingOfficerSpawn _pendingOfficers = null;

    /// <summary>
    /// A staged cordon build. The cordon record, tier, road node and heading are fixed at staging
    /// and passed to the tier's builder once the models are ready.
    /// </summary>
    class PendingCordonBuild
    {
        public AsyncModelSet   Models;
        public RoadblockCordon Cordon;
        public int             Tier;
        public GTA.Math.Vector3 Pos;
        public float           Heading;
    }
    PendingCordonBuild _pendingCordon = null;

    // ── Guaranteed Pursuit Lane (in-city backstop) ────────────────────────────
    // The instant the 1★ "Wanted" banner raises, a pursuit vehicle is spawned in
    // the player's travel lane and tasked to chase. The minimum number of cars
    // grows with wanted tier; the units stand down when the wanted level drops.
    static readonly List<GuaranteedPursuitUnit> _guaranteedPursuers = new List<GuaranteedPursuitUnit>();
    const int   MIN_PURSUIT_VEHICLES       = 2;
    const float PURSUIT_SPAWN_MIN_DIST     = 90f;  // close enough to actually be "on player's lane"
    const float PURSUIT_SPAWN_MAX_DIST     = 160f;
    const float PURSUIT_DESPAWN_DIST       = 280f; // far enough that a spawn is never visible pop-in
    /// <summary>
    /// Earliest time to stage the next backstop car; each staging pushes it 12000 ms out.
    /// </summary>
    int _nextPursuitSpawnAttemptTime       = 0;
    /// <summary>
    /// One backstop car load: index 0 is the vehicle model, index 1 the driver.
    /// </summary>
    AsyncModelSet _pendingPursuitModels    = null;

    // ── Federal Roving Dispatch (no anchored cordon required) ────────────────
    readonly List<FederalPatrolUnit> _activeFederalUnits = new List<FederalPatrolUnit>();
    /// <summary>
    /// Gate for the whole federal step. It runs at most every 4000 ms, and 20000 ms after a unit is
    /// deployed.
    /// </summary>
    int _nextFederalDispatchTime = 0;
    AsyncModelSet _pendingFederalModels = null;
    /// <summary>
    /// Agency, vehicle model and weapon chosen when the federal load was staged; they are read back
    /// on completion so the unit matches the models loaded.
    /// </summary>
    ResponseAgency _pendingFederalAgency;
    string _pendingFederalVehModel;
    GTA.WeaponHash _pendingFederalWeapon;

    /// <summary>
    /// A backstop car and its driver; LastTaskTime 0 makes the first reinforcement pass task the
    /// chase at once.
    /// </summary>
    class GuaranteedPursuitUnit
    {
        public GTA.Vehicle Veh;
        public GTA.Ped Driver;
        public int LastTaskTime;
    }

    /// <summary>
    /// A roving federal car; Agency picks its re-task style, an anticipating drive for
    /// IAAUndercover and a direct chase otherwise.
    /// </summary>
    class FederalPatrolUnit
    {
        public GTA.Vehicle Veh;
        public GTA.Ped Driver;
        public ResponseAgency Agency;
        public int LastTaskTime;
    }

    // Armed-support cap per wanted tier (tactical interceptors only)
    const int MAX_ARMED_HELIS_TIER5 = 1;
    const int MAX_ARMED_HELIS_TIER6 = 2;

    // Global hard aircraft ceiling (scales with wanted tier).
    // TIER 3 : OBSERVER x1        -> cap 2
    // TIER 4 : OBSERVER + ARMED   -> cap 3
    // TIER 5 : +TIER-5 TACTICAL   -> cap 4
    // TIER 6 : +TIER-6 ESCORT x2  -> cap 5
    static int HardHelicopterCap(int tier)
    {
        // Example: at 5 stars the cap is 4, so the observer plus three support helicopters fill
        // it; below 3 stars the cap is 0 and no slot is granted.
        if (tier >= 6) return 5;
        if (tier == 5) return 4;
        if (tier == 4) return 3;
        if (tier == 3) return 2;
        return 0;
    }

    /// <summary>
    /// Observer is the single polmav chaser from ManageAirSupport; Support is each armed helicopter
    /// from ManageArmedAirSupport.
    /// </summary>
    enum HeliRole { Observer, Support }

    /// <summary>
    /// Registry record keyed by vehicle handle, counted against HardHelicopterCap.
    /// </summary>
    class HeliRegistryEntry
    {
        public int VehHandle;
        public HeliRole Role;
    }
    /// <summary>
    /// Helicopters this class spawned, with their roles; ActiveHelicopterCount counts units
    /// directly and does not read this list.
    /// </summary>
    readonly List<HeliRegistryEntry> _heliRegistry = new List<HeliRegistryEntry>();

    void RegisterHelicopter(int vehHandle, HeliRole role, int tier)
    {
        // Removing entries with the same handle first keeps one entry per helicopter even if it is
        // registered twice.
        _heliRegistry.RemoveAll(e => e.VehHandle == vehHandle);
        _heliRegistry.Add(new HeliRegistryEntry { VehHandle = vehHandle, Role = role });
        ViceWantedDiagnostics.Log(
            $"[HELI REGISTRY] Helicopter ID={vehHandle} | Role={role} | Tier={tier}");
    }

    void UnregisterHelicopter(int vehHandle)
    {
        _heliRegistry.RemoveAll(e => e.VehHandle == vehHandle);
    }

    void PruneHeliRegistry()
    {
        // Walks backwards so RemoveAt doesn't shift unvisited entries. An entry goes when its
        // handle no longer yields a vehicle, the vehicle is gone, or it can't be driven.
        for (int i = _heliRegistry.Count - 1; i >= 0; i--)
        {
            GTA.Vehicle v = GTA.Entity.FromHandle(_heliRegistry[i].VehHandle) as GTA.Vehicle;
            if (v == null || !v.Exists() || !v.IsDriveable) _heliRegistry.RemoveAt(i);
        }
    }

    bool HasRegisteredObserver()
    {
        for (int i = 0; i < _heliRegistry.Count; i++)
            if (_heliRegistry[i].Role == HeliRole.Observer) return true;
        return false;
    }

    bool CanAllocateHelicopterSlot(HeliRole role, int tier)
    {
        // Pruning first lets wrecked helicopters free their slots before the count is compared
        // with the cap.
        PruneHeliRegistry();
        // A second Observer is refused at any tier. Example: at 4 stars with only the observer
        // registered, the count of 1 is under the cap of 3, so a Support slot is granted.
        if (role == HeliRole.Observer && HasRegisteredObserver()) return false;
        if (_heliRegistry.Count >= HardHelicopterCap(tier)) return false;
        return true;
    }

    // Tier-specific barrier vehicle model pools
    static string[] ModelsForTier4()
    {
        // The three names match, in order, the vehicles BuildTier4Checkpoint spawns, so the staged
        // load covers every barrier model.
        return new[] { "riot", "police3", "police4" };
    }

    static string[] ModelsForTier5(bool iaaUndercover)
    {
        // Five names, fbi twice, matching the lead, two flanks, side vehicle and interceptor that
        // BuildTier5FederalBarrier spawns.
        return new[] { "riot", "fbi", "fbi2", "police4", "fbi" };
    }

    static string[] ModelsForTier6(string leadModel, string flankModel)
    {
        // Seven names matching BuildTier6MultiLayerBlockade: the lead, the lane model for both
        // lanes, riot and fbi flankers, police4 backup, and the lane model again for the
        // interceptor.
        return new[]
        {
            leadModel, flankModel, flankModel,
            "riot", "fbi", "police4", flankModel
        };
    }

    /// <summary>
    /// Static switch read at the top of ProcessTick; while false, the tactical units are reset and
    /// the backstop cars stand down.
    /// </summary>
    public static bool NewSixStarEnabled = true;

    // ── Active roadblock cordon tracking ─────────────────────────────────────
    // Supports up to 6 simultaneous cordons at 6★ — each entry holds ALL
    // vehicles and officers belonging to one cordon so per-cordon trigger
    // logic never mingles units between cordons.
    static readonly List<RoadblockCordon> _activeCordons = new List<RoadblockCordon>();

    /// <summary>
    /// HoldingBarrier means the officer is out of combat at or near its post; EngagingFromCover
    /// means it has been tasked to fight the player.
    /// </summary>
    public enum RoadblockOfficerState { HoldingBarrier, EngagingFromCover }

    /// <summary>
    /// One officer posted beside a barrier vehicle; IsAnchor marks the officer at list index 0, and
    /// LastTaskUpdateTime spaces combat re-tasks.
    /// </summary>
    class RoadblockOfficer
    {
        public GTA.Ped             OfficerPed;
        public GTA.Vehicle         AssociatedVehicle;
        public GTA.Math.Vector3    PostPosition;
        public ResponseAgency      Agency;
        public bool                IsAnchor;
        public RoadblockOfficerState State;
        public int                 LastTaskUpdateTime;
    }

    /// <summary>
    /// One roadblock. All its vehicles, the interceptor included, sit in BarrierVehicles, while the
    /// interceptor's driver is held apart from Officers. Position is the road node where the cordon
    /// was placed, and it is used for spacing, breach and launch distances.
    /// </summary>
    class RoadblockCordon
    {
        public int                   UnitId;
        public int                   Tier;
        public ResponseAgency        Agency;
        public List<GTA.Vehicle>     BarrierVehicles = new List<GTA.Vehicle>();
        public List<RoadblockOfficer> Officers       = new List<RoadblockOfficer>();
        public GTA.Vehicle           SecondaryInterceptor = null;
        public GTA.Ped               InterceptorDriver    = null;
        public bool                  InterceptorLaunched  = false;
        public GTA.Math.Vector3      Position;
        public bool                  EscortActivated = false;
        public bool                  Breached        = false;
    }

    /// <summary>
    /// Shared random source for model, agency and distance rolls; static so the static
    /// FindRoadPositionAhead can use it.
    /// </summary>
    static readonly Random _rand = new Random();

    // ── Public helpers ────────────────────────────────────────────────────────

    /// <summary>How many managed helicopters (observer + armed support) are alive right now?</summary>
    public int ActiveHelicopterCount
    {
        get
        {
            // Counts the observer and each armed unit whose helicopter exists and is alive with a
            // living pilot.
            int n = 0;
            if (_managedHelicopter != null && _managedHelicopter.Exists() && _managedHelicopter.IsAlive &&
                _managedPilot != null && SafeNative.IsPedAlive(_managedPilot)) n++;
            for (int i = 0; i < _armedAirUnits.Count; i++)
            {
                ArmedHeliUnit au = _armedAirUnits[i];
                if (au.Heli != null && au.Heli.Exists() && au.Heli.IsAlive &&
                    au.Pilot != null && SafeNative.IsPedAlive(au.Pilot)) n++;
            }
            return n;
        }
    }

    public static bool IsRoadblockOfficerPed(int handle)
    {
        // Static over the static cordon list: true for any cordon officer or interceptor driver
        // with this handle, across all cordons.
        for (int i = 0; i < _activeCordons.Count; i++)
        {
            List<RoadblockOfficer> officers = _activeCordons[i].Officers;
            for (int j = 0; j < officers.Count; j++)
            {
                if (officers[j].OfficerPed != null && officers[j].OfficerPed.Handle == handle)
                    return true;
            }
            if (_activeCordons[i].InterceptorDriver != null && _activeCordons[i].InterceptorDriver.Handle == handle)
                return true;
        }
        return false;
    }

    /// <summary>True if this handle is one of the guaranteed-pursuit backstop drivers.</summary>
    public static bool IsGuaranteedPursuitDriver(int handle)
    {
        // Static over the static backstop list, so callers need no instance.
        for (int i = 0; i < _guaranteedPursuers.Count; i++)
        {
            if (_guaranteedPursuers[i].Driver != null && _guaranteedPursuers[i].Driver.Handle == handle)
                return true;
        }
        return false;
    }

    // ── Main tick ─────────────────────────────────────────────────────────────

    public void ProcessTick(int functionalWantedLevel, bool isDisplayedSixStar, GTA.Ped player)
    {
        // With the module off or no player, tactical units are reset only if a tier was active;
        // the backstop release is called anyway and returns at once when it holds nothing.
        if (!NewSixStarEnabled || player == null || !player.Exists())
        {
            if (_lastTier != 0) ResetAll("Module disabled or player invalid");
            ReleaseGuaranteedPursuitUnits("Module disabled or player invalid");
            return;
        }

        // Guaranteed Pursuit Lane operates from 1★ onward. It must run BEFORE
        // the "below 3 stars" early-out below or the 1-2★ backstop never spawns.
        if (functionalWantedLevel >= 1)
            ProcessGuaranteedPursuitVehicles(player, functionalWantedLevel);
        else
            ReleaseGuaranteedPursuitUnits("Wanted level dropped below 1 star");

        // Unified 3★ aerial adoption: ONE autonomous /polmav/ observer from the
        // FIRST tick of 3★ onward.
        if (functionalWantedLevel >= 3)
        {
            // Both helicopter managers run from 3 stars, independent of the tactical tier computed
            // below.
            _airSupportActive = true;
            ManageAirSupport(player, functionalWantedLevel);
            ManageArmedAirSupport(player, functionalWantedLevel);
        }
        else if (_airSupportActive || _managedHelicopter != null || _armedAirUnits.Count > 0)
        {
            // The release leaves the flag false, the observer null and the armed list empty, so
            // below 3 stars it runs only once.
            _airSupportActive = false;
            ReleaseAllHelicopters("Wanted level dropped below 3 stars");
        }

        // A displayed six-star overrides the numeric level. Example: functional level 4 with the
        // six-star display gives 6; level 5 without it gives 5; levels 1 and 2 give 0.
        int activeTier = isDisplayedSixStar              ? 6 :
                         functionalWantedLevel >= 5      ? 5 :
                         functionalWantedLevel >= 4      ? 4 :
                         functionalWantedLevel >= 3      ? 3 : 0;

        if (activeTier == 0)
        {
            // Only the drop from an active tier resets; later ticks at 0 find _lastTier already 0
            // and just return.
            if (_lastTier != 0) ResetAll("Wanted level dropped below 3 stars");
            return;
        }

        if (activeTier != _lastTier)
        {
            // Only the rise from 0 stamps the entry time, so moving from 4 to 5 stars does not
            // restart the 6000 ms cordon delay.
            if (_lastTier == 0) _tierEnteredTime = GTA.Game.GameTime;
            string resp = activeTier == 3 ? "LSPD" :
                          activeTier == 4 ? "LSPD/NOOSE" :
                          activeTier == 5 ? "LSPD/NOOSE/FIB" :
                          "LSPD/NOOSE/FIB/IAA/MILITARY";
            ViceWantedDiagnostics.Log($"[TIER RESPONSE] {activeTier}★ -> {resp}");
            _lastTier = activeTier;
        }

        // The flushes run first so the escort, combat, spawn and dispatch steps, and their cap
        // checks, see only surviving cordons and federal cars.
        FlushDestroyedCordons();
        FlushFederalPatrolUnits();
        ActivateEscortsForNearbyCordons(player);
        UpdateRoadblockCombatAndInterception(player);
        ProcessRoadblockSpawning(player, activeTier);
        ProcessFederalRovingDispatch(player, activeTier);
        ProcessTacticalRammer(player, activeTier);
    }

    // ── Guaranteed Pursuit Lane ──────────────────────────────────────────────

    void ProcessGuaranteedPursuitVehicles(GTA.Ped player, int wantedLevel)
    {
        // Disguise gate: while the active case holds fewer than 2 matching pieces
        // of evidence and no plate scan is running, no backstop car is kept or spawned.
        if (ViceWanted2.Instance != null && ViceWanted2.Instance.GetActiveCase() != null &&
            ViceWanted2.Instance.GetActiveCase().GetMatchingEvidenceCount() < 2 &&
            !ViceWanted2.Instance.GetActiveCase().PlateScanInProgress)
        {
            ReleaseGuaranteedPursuitUnits("Player disguise defeated identification");
            return;
        }

        // Flushing before counting lets a lost or distant car free its place in the minimum below.
        FlushGuaranteedPursuers(player);

        // Minimum simultaneous backstop pursuit cars.
        int min = 0;
        // Minimum backstop cars are 1 at 1 or 2 stars, 2 at 3, 3 at 4 and 4 at 5 or more. Example:
        // at 3 stars with one live car, one more is staged once the timer allows.
        if (wantedLevel <= 2)       min = 1;
        else if (wantedLevel == 3)  min = 2;
        else if (wantedLevel == 4)  min = 3;
        else if (wantedLevel >= 5)  min = 4;

        // Reinforce existing pursuers
        for (int i = 0; i < _guaranteedPursuers.Count; i++)
        {
            GuaranteedPursuitUnit g = _guaranteedPursuers[i];
            // Same conditions as the flush; a unit failing them is left for the flush rather than
            // re-tasked.
            if (g.Veh == null || !g.Veh.Exists() || !g.Veh.IsDriveable ||
                g.Driver == null || !SafeNative.IsPedAlive(g.Driver) || g.Driver != g.Veh.Driver)
                continue;

            // Each car is re-tasked at most every 3000 ms. From 4 stars the driver gets
            // aggressiveness 1.0 and a 6 m ideal chase distance; below that, 0.75 and 12 m.
            if (Game.GameTime - g.LastTaskTime > 3000)
            {
                g.LastTaskTime = Game.GameTime;
                // Blockadeless sustained pursuit: keep re-tasking aggressively.
                Function.Call(Hash.SET_VEHICLE_SIREN, g.Veh.Handle, true);
                Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, g.Driver.Handle, wantedLevel >= 4 ? 1.0f : 0.75f);
                Function.Call(Hash.TASK_VEHICLE_CHASE, g.Driver.Handle, player.Handle);
                Function.Call(Hash.SET_TASK_VEHICLE_CHASE_IDEAL_PURSUIT_DISTANCE, g.Driver.Handle,
                    wantedLevel >= 4 ? 6.0f : 12.0f);
            }
        }

        // Resolve pending async asset load
        if (_pendingPursuitModels != null)
        {
            // A timed-out load is dropped and the tick ends; the next staging still waits for the
            // 12000 ms timer set when this one was staged.
            if (_pendingPursuitModels.HasTimedOut())
            {
                _pendingPursuitModels.Release();
                _pendingPursuitModels = null;
                return;
            }
            // While the load is pending the method returns here, so no second car is staged until
            // it resolves.
            if (!_pendingPursuitModels.IsReady()) return;

            // The field is cleared before spawning so an exception leaves no stale load; finally
            // releases the set on every path.
            AsyncModelSet ps = _pendingPursuitModels;
            _pendingPursuitModels = null;
            try
            {
                // It spawns 90–160 m ahead; a road node beyond the 280 m despawn distance is not
                // used, as the flush would drop the car on the next tick.
                GTA.Math.Vector3 spawnPos = FindRoadPositionAhead(player,
                    PURSUIT_SPAWN_MIN_DIST, PURSUIT_SPAWN_MAX_DIST, out float heading);
                // The zero vector means no road node was found; the load is then spent and the
                // next car waits for the timer.
                if (spawnPos != GTA.Math.Vector3.Zero && spawnPos.DistanceTo(player.Position) <= PURSUIT_DESPAWN_DIST)
                {
                    // Clears other vehicles within 8 m of the node before creating the car there.
                    Function.Call(Hash.CLEAR_AREA_OF_VEHICLES, spawnPos.X, spawnPos.Y, spawnPos.Z, 8.0f, false, false, false, false, false);
                    GTA.Vehicle v = World.CreateVehicle(ps[0], spawnPos, heading);
                    if (v != null && v.Exists())
                    {
                        GTA.Ped d = World.CreatePed(ps[1], spawnPos);
                        if (d != null && d.Exists())
                        {
                            d.SetIntoVehicle(v, VehicleSeat.Driver);
                            // The driver joins the COP group with the siren on; combat ability is
                            // 2 from 4 stars and 1 below.
                            Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, d.Handle, GTA.Game.GenerateHash("COP"));
                            Function.Call(Hash.SET_VEHICLE_SIREN, v.Handle, true);
                            Function.Call(Hash.SET_PED_COMBAT_ABILITY, d.Handle, wantedLevel >= 4 ? 2 : 1);
                            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, d.Handle, 0, true);
                            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, d.Handle, true);

                            // No chase order is given here; LastTaskTime 0 makes the next
                            // reinforcement pass issue it.
                            _guaranteedPursuers.Add(new GuaranteedPursuitUnit {
                                Veh = v, Driver = d, LastTaskTime = 0
                            });
                            ViceWantedDiagnostics.Log(
                                $"[GUARANTEED PURSUIT] Backstop car spawned #{v.Handle} (Active={_guaranteedPursuers.Count}/{min})");
                        }
                        else v.MarkAsNoLongerNeeded();
                    }
                }
            }
            catch { }
            finally { ps.Release(); }
            // Returning after a resolved load means at most one car spawns per tick, and the next
            // staging happens on a later tick.
            return;
        }

        // Stage the next spawn
        if (_guaranteedPursuers.Count >= min) return;

        // The timer is set on staging, so failed or timed-out loads also wait 12000 ms before a
        // retry.
        if (Game.GameTime < _nextPursuitSpawnAttemptTime) return;
        _nextPursuitSpawnAttemptTime = Game.GameTime + 12000;

        // Pick model by star level
        string veh = "police";
        string ped = "s_m_y_cop_01";
        if (wantedLevel >= 3)
        {
            // One roll picks the pair. Example: at 4 stars r=40 gives police4 and r=60 falls
            // through to police3; at 5 stars r=60 gives fbi; at 3 stars every roll gives police3;
            // at 1 or 2 stars the police default stays.
            int r = _rand.Next(100);
            if (wantedLevel >= 4 && r < 30) { veh = "riot"; ped = "s_m_y_swat_01"; }
            else if (wantedLevel >= 4 && r < 55) { veh = "police4"; ped = "s_m_y_cop_01"; }
            else if (wantedLevel >= 5 && r < 75) { veh = "fbi"; ped = "s_m_m_fiboffice_01"; }
            else { veh = "police3"; ped = "s_m_y_cop_01"; }
        }
        // Index 0 is the vehicle and index 1 the driver, read as ps[0] and ps[1] when the load
        // completes.
        _pendingPursuitModels = new AsyncModelSet(new string[] { veh, ped });
    }

    void FlushGuaranteedPursuers(GTA.Ped player)
    {
        // Despawn whenever the backstop car is lost, its driver is gone, or it is
        // more than PURSUIT_DESPAWN_DIST (280 m) from the player; a fresh forward
        // spawn then replaces it on a later tick.
        for (int i = _guaranteedPursuers.Count - 1; i >= 0; i--)
        {
            GuaranteedPursuitUnit g = _guaranteedPursuers[i];
            if (g.Veh == null || !g.Veh.Exists() || !g.Veh.IsDriveable ||
                g.Driver == null || !SafeNative.IsPedAlive(g.Driver) || g.Driver != g.Veh.Driver ||
                g.Veh.Position.DistanceTo(player.Position) > PURSUIT_DESPAWN_DIST)
            {
                // Driver and car are marked no longer needed, not deleted, and the entry is
                // removed.
                if (g.Driver != null && g.Driver.Exists()) g.Driver.MarkAsNoLongerNeeded();
                if (g.Veh != null && g.Veh.Exists()) g.Veh.MarkAsNoLongerNeeded();
                _guaranteedPursuers.RemoveAt(i);
            }
        }
    }

    public void ReleaseGuaranteedPursuitUnits(string reason)
    {
        // Returns quietly when nothing is held, so the every-tick call below 1 star does not log.
        if (_guaranteedPursuers.Count == 0 && _pendingPursuitModels == null) return;
        for (int i = 0; i < _guaranteedPursuers.Count; i++)
        {
            GuaranteedPursuitUnit g = _guaranteedPursuers[i];
            if (g.Driver != null && g.Driver.Exists()) g.Driver.MarkAsNoLongerNeeded();
            if (g.Veh != null && g.Veh.Exists()) g.Veh.MarkAsNoLongerNeeded();
        }
        _guaranteedPursuers.Clear();
        // The pending load is released too, so no car appears after stand-down.
        _pendingPursuitModels?.Release();
        _pendingPursuitModels = null;
        ViceWantedDiagnostics.Log($"[GUARANTEED PURSUIT] Backstop pursuers stood down ({reason}).");
    }

    // ── Federal AI Dispatch & Evasion ────────────────────────────────────────

    void ProcessFederalRovingDispatch(GTA.Ped player, int tier)
    {
        // Runs from 5 stars; the 4000 ms gate covers both re-tasking and staging.
        if (tier < 5) return;
        if (Game.GameTime < _nextFederalDispatchTime) return;
        _nextFederalDispatchTime = Game.GameTime + 4000;

        // Up to 3 roving units at 6 stars and 2 at 5.
        int maxUnits = tier == 6 ? 3 : 2;
        if (_activeFederalUnits.Count > 0)
        {
            // Update existing roving federal units to keep them hunting dynamically
            for (int i = 0; i < _activeFederalUnits.Count; i++)
            {
                FederalPatrolUnit fu = _activeFederalUnits[i];
                if (fu.Veh == null || !fu.Veh.Exists() || fu.Driver == null || !SafeNative.IsPedAlive(fu.Driver)) continue;
                // The gate is 4000 ms, over the 3500 ms threshold, so each gated run re-tasks
                // every live unit.
                if (Game.GameTime - fu.LastTaskTime > 3500)
                {
                    fu.LastTaskTime = Game.GameTime;
                    Function.Call(Hash.SET_VEHICLE_SIREN, fu.Veh.Handle, true);
                    Function.Call(Hash.SET_DRIVER_ABILITY, fu.Driver.Handle, 1.0f);
                    Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, fu.Driver.Handle, 1.0f);

                    if (fu.Agency == ResponseAgency.IAAUndercover)
                    {
                        // IAAUndercover drives toward where the player will be in 2 s. At 20 m/s
                        // that point is 40 m ahead, refreshed on each pass.
                        GTA.Math.Vector3 playerVel = player.IsInVehicle() ? player.CurrentVehicle.Velocity : player.Velocity;
                        GTA.Math.Vector3 anticipation = player.Position + playerVel * 2.0f;
                        Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD,
                            fu.Driver.Handle, fu.Veh.Handle, anticipation.X, anticipation.Y, anticipation.Z,
                            56.0f, 1.0f, fu.Veh.Model.Hash, 786603, 3.0f, true);
                    }
                    else
                    {
                        // Other agencies chase directly with a 4 m ideal pursuit distance.
                        Function.Call(Hash.TASK_VEHICLE_CHASE, fu.Driver.Handle, player.Handle);
                        Function.Call(Hash.SET_TASK_VEHICLE_CHASE_IDEAL_PURSUIT_DISTANCE, fu.Driver.Handle, 4.0f);
                    }
                }
            }
            // Below the cap, a further unit is staged after the re-tasking.
            if (_activeFederalUnits.Count >= maxUnits) return;
        }

        // At 6 stars, 40% of rolls give IAAUndercover with police4, the ciasec model and
        // CombatPDW; otherwise FederalFIB with fbi or fbi2 at even odds, the fiboffice model and
        // SpecialCarbine. At 5 stars it is always FederalFIB.
        ResponseAgency agency = (tier == 6 && _rand.Next(0, 100) < 40) ? ResponseAgency.IAAUndercover : ResponseAgency.FederalFIB;
        string vehModel = agency == ResponseAgency.IAAUndercover ? "police4" : (_rand.Next(0, 100) < 50 ? "fbi" : "fbi2");
        string pedModel = agency == ResponseAgency.IAAUndercover ? "s_m_m_ciasec_01" : "s_m_m_fiboffice_01";
        GTA.WeaponHash weapon = agency == ResponseAgency.IAAUndercover ? GTA.WeaponHash.CombatPDW : GTA.WeaponHash.SpecialCarbine;

        // The rolls are stored only when no load is pending; later runs discard their fresh rolls
        // and use the stored ones.
        if (_pendingFederalModels == null)
        {
            _pendingFederalModels = new AsyncModelSet(new string[] { vehModel, pedModel });
            _pendingFederalAgency = agency;
            _pendingFederalVehModel = vehModel;
            _pendingFederalWeapon = weapon;
        }

        // A timed-out load is dropped and restaged on a later gated run.
        if (_pendingFederalModels.HasTimedOut())
        {
            _pendingFederalModels.Release();
            _pendingFederalModels = null;
            return;
        }

        if (!_pendingFederalModels.IsReady()) return;

        // The stored choices are copied and the load cleared before spawning; finally releases the
        // set whichever path returns.
        AsyncModelSet fs = _pendingFederalModels;
        ResponseAgency resolvedAgency = _pendingFederalAgency;
        string resolvedVehModel = _pendingFederalVehModel;
        GTA.WeaponHash resolvedWeapon = _pendingFederalWeapon;
        _pendingFederalModels = null;

        try
        {
            // Spawn node 250 to 350 m ahead; with none found the load is spent and the next try
            // follows the 4000 ms gate.
            GTA.Math.Vector3 dispatchPos = FindRoadPositionAhead(player, 250f, 350f, out float dispHeading);
            if (dispatchPos == GTA.Math.Vector3.Zero) return;

            Function.Call(Hash.CLEAR_AREA_OF_VEHICLES, dispatchPos.X, dispatchPos.Y, dispatchPos.Z, 8.0f, false, false, false, false, false);
            GTA.Vehicle veh = World.CreateVehicle(fs[0], dispatchPos, dispHeading);
            if (veh == null || !veh.Exists()) return;

            GTA.Ped driver = World.CreatePed(fs[1], dispatchPos);
            if (driver != null && driver.Exists())
            {
                driver.SetIntoVehicle(veh, VehicleSeat.Driver);
                // The driver gets the agency weapon with 9999 rounds, made current, plus COP
                // group, combat settings and accuracy 80; the car is set on its wheels with siren
                // on before the chase.
                driver.Weapons.Give(resolvedWeapon, 9999, true, true);
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, driver.Handle, (int)resolvedWeapon, true);
                Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, driver.Handle, GTA.Game.GenerateHash("COP"));
                Function.Call(Hash.SET_PED_COMBAT_ABILITY, driver.Handle, 2);
                Function.Call(Hash.SET_PED_COMBAT_RANGE, driver.Handle, 2);
                Function.Call(Hash.SET_PED_ACCURACY, driver.Handle, 80);
                Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, veh.Handle);
                Function.Call(Hash.SET_VEHICLE_SIREN, veh.Handle, true);
                Function.Call(Hash.TASK_VEHICLE_CHASE, driver.Handle, player.Handle);

                _activeFederalUnits.Add(new FederalPatrolUnit
                {
                    Veh = veh, Driver = driver, Agency = resolvedAgency, LastTaskTime = Game.GameTime
                });

                // A successful deployment holds the next dispatch run, including re-tasking, for
                // 20000 ms.
                _nextFederalDispatchTime = Game.GameTime + 20000;
                ViceWantedDiagnostics.Log($"[FEDERAL DISPATCH] {resolvedAgency} active unit deployed ({resolvedVehModel}) #{veh.Handle}");
            }
        }
        catch { }
        finally { fs.Release(); }
    }

    void FlushFederalPatrolUnits()
    {
        // Removes units whose car is gone or wrecked or whose driver is missing or dead; live
        // units are never removed by distance.
        for (int i = _activeFederalUnits.Count - 1; i >= 0; i--)
        {
            FederalPatrolUnit fu = _activeFederalUnits[i];
            if (fu.Veh == null || !fu.Veh.Exists() || !fu.Veh.IsDriveable || fu.Driver == null || !fu.Driver.Exists() || fu.Driver.IsDead)
            {
                if (fu.Driver != null && fu.Driver.Exists()) fu.Driver.MarkAsNoLongerNeeded();
                if (fu.Veh != null && fu.Veh.Exists()) fu.Veh.MarkAsNoLongerNeeded();
                _activeFederalUnits.RemoveAt(i);
            }
        }
    }

    // ── Roadblock Spawning ────────────────────────────────────────────────────

    void ProcessRoadblockSpawning(GTA.Ped player, int tier)
    {
        // A pending build takes the whole tick: it is dropped on timeout, waits while loading, and
        // runs the tier's builder when ready.
        if (_pendingCordon != null)
        {
            if (_pendingCordon.Models.HasTimedOut()) { _pendingCordon.Models.Release(); _pendingCordon = null; return; }
            if (!_pendingCordon.Models.IsReady()) return;
            var p = _pendingCordon; _pendingCordon = null;
            // Any tier other than 4 or 5 takes the multi-layer blockade branch.
            if (p.Tier == 4) BuildTier4Checkpoint(p.Cordon, p.Pos, p.Heading);
            else if (p.Tier == 5) BuildTier5FederalBarrier(p.Cordon, p.Pos, p.Heading);
            else BuildTier6MultiLayerBlockade(p.Cordon, p.Pos, p.Heading);
            p.Models.Release();
            // If the lead vehicle failed, the cordon has no vehicles and is discarded. The timer
            // then keeps the 4000 ms set at staging.
            if (p.Cordon.BarrierVehicles.Count > 0)
            {
                _activeCordons.Add(p.Cordon);
                _nextSpawnAttemptTime = GTA.Game.GameTime + 22000;
            }
            return;
        }

        // Example: at 5 stars with 4 cordons tracked nothing is staged; at 3 stars the cap is 0.
        int maxCordons = tier == 6 ? MAX_CORDONS_TIER6 :
                         tier == 5 ? MAX_CORDONS_TIER5 :
                         tier == 4 ? MAX_CORDONS_TIER4 : 0;
        if (maxCordons == 0) return;
        if (_activeCordons.Count >= maxCordons) return;
        // Waits 6000 ms after the tier first rose from 0, then at least 4000 ms between attempts.
        if (GTA.Game.GameTime - _tierEnteredTime < 6000) return;
        if (GTA.Game.GameTime < _nextSpawnAttemptTime) return;

        _nextSpawnAttemptTime = GTA.Game.GameTime + 4000;

        // Road node 240 to 400 m ahead; FindRoadPositionAhead rejects nodes nearer than 156 m.
        GTA.Math.Vector3 targetPos = FindRoadPositionAhead(player,
            MIN_DIST_AHEAD, MAX_DIST_AHEAD, out float heading);
        if (targetPos == GTA.Math.Vector3.Zero) return;

        // A node within 150 m of an existing cordon is skipped until the next attempt.
        for (int i = 0; i < _activeCordons.Count; i++)
            if (targetPos.DistanceTo(_activeCordons[i].Position) < 150f) return;

        // UnitId is taken here, before the vehicles exist.
        RoadblockCordon cordon = new RoadblockCordon
        {
            UnitId   = _nextUnitId++,
            Tier     = tier,
            Position = targetPos,
            EscortActivated = false,
            Breached        = false
        };

        string[] mset;
        if (tier == 4)
        {
            // At 4 stars the cordon is TacticalNOOSE with the tier-4 model set.
            cordon.Agency = ResponseAgency.TacticalNOOSE;
            mset = ModelsForTier4();
        }
        else if (tier == 5)
        {
            // At 5 stars FederalFIB is chosen on 65% of rolls and IAAUndercover otherwise.
            cordon.Agency = _rand.Next(0, 100) < 65 ? ResponseAgency.FederalFIB : ResponseAgency.IAAUndercover;
            mset = ModelsForTier5(cordon.Agency == ResponseAgency.IAAUndercover);
        }
        else
        {
            // At 6 stars half the rolls give MilitaryExtreme with a barracks lead and crusader
            // lanes, the rest FederalFIB with riot2 and fbi2; the tier-6 builder reads the agency
            // to pick the same pair.
            bool militaryLayer = _rand.Next(0, 100) < 50;
            cordon.Agency = militaryLayer ? ResponseAgency.MilitaryExtreme : ResponseAgency.FederalFIB;
            string lead = militaryLayer ? "barracks" : "riot2";
            string flank = militaryLayer ? "crusader" : "fbi2";
            mset = ModelsForTier6(lead, flank);
        }

        // The cordon record waits here until its models load; it joins _activeCordons only after
        // the build.
        _pendingCordon = new PendingCordonBuild
        {
            Models = new AsyncModelSet(mset),
            Cordon = cordon, Tier = tier, Pos = targetPos, Heading = heading
        };
    }

    // ── Layout builders ───────────────────────────────────────────────────────

    // Tier 4 — riot lead + 2 police flank vehicles covering approach lane
    void BuildTier4Checkpoint(RoadblockCordon cordon, GTA.Math.Vector3 pos, float heading)
    {
        // The lead stands on the node turned 65 degrees from the road heading; if it fails the
        // builder returns and the cordon stays empty.
        GTA.Vehicle lead = SpawnBarrierVehicle("riot", pos, heading + 65f);
        if (lead == null) return;
        cordon.BarrierVehicles.Add(lead);

        // Offsets are in the lead's local frame after its heading is set: flankA sits 4.5 m to one
        // side and 2 m forward, flankB 4.5 m to the other side, each at its own angle.
        GTA.Vehicle flankA = SpawnBarrierVehicle("police3",
            lead.GetOffsetPosition(new GTA.Math.Vector3( 4.5f, 2.0f, 0f)), heading - 65f);
        if (flankA != null) cordon.BarrierVehicles.Add(flankA);

        GTA.Vehicle flankB = SpawnBarrierVehicle("police4",
            lead.GetOffsetPosition(new GTA.Math.Vector3(-4.5f, 2.0f, 0f)), heading + 75f);
        if (flankB != null) cordon.BarrierVehicles.Add(flankB);
        ViceWantedDiagnostics.Log($"[ROADBLOCK] Tier=4 Layout=TACTICAL PoliceVehicles={cordon.BarrierVehicles.Count}");
    }

    // Tier 5 — Federal cordon: lead riot + FBI flanks + detached Interceptor
    void BuildTier5FederalBarrier(RoadblockCordon cordon, GTA.Math.Vector3 pos, float heading)
    {
        // Same pattern as tier 4 with 4.8 m flanks, a police4 9.2 m out to one side, and the
        // interceptor 14 m behind the lead facing along the road.
        GTA.Vehicle lead = SpawnBarrierVehicle("riot", pos, heading + 70f);
        if (lead == null) return;
        cordon.BarrierVehicles.Add(lead);

        GTA.Vehicle leftFlank = SpawnBarrierVehicle("fbi",
            lead.GetOffsetPosition(new GTA.Math.Vector3( 4.8f, 1.5f, 0f)), heading - 60f);
        if (leftFlank != null) cordon.BarrierVehicles.Add(leftFlank);

        GTA.Vehicle rightFlank = SpawnBarrierVehicle("fbi2",
            lead.GetOffsetPosition(new GTA.Math.Vector3(-4.8f, 1.5f, 0f)), heading + 80f);
        if (rightFlank != null) cordon.BarrierVehicles.Add(rightFlank);

        GTA.Vehicle sideI = SpawnBarrierVehicle("police4",
            lead.GetOffsetPosition(new GTA.Math.Vector3(9.2f, 3.0f, 0f)), heading - 70f);
        if (sideI != null) cordon.BarrierVehicles.Add(sideI);

        // The interceptor is both SecondaryInterceptor and a barrier vehicle, so it counts toward
        // the cordon's vehicles and is flushed and released with them.
        GTA.Vehicle interceptor = SpawnBarrierVehicle("fbi",
            lead.GetOffsetPosition(new GTA.Math.Vector3(0f, -14f, 0f)), heading);
        if (interceptor != null)
        {
            cordon.SecondaryInterceptor = interceptor;
            cordon.BarrierVehicles.Add(interceptor);
        }
        ViceWantedDiagnostics.Log($"[ROADBLOCK] Tier=5 Layout=FEDERAL Vehicles={cordon.BarrierVehicles.Count} SecondaryInterceptor=TRUE");
    }

    // Tier 6 — Multi-layer blockade: lead Barracks/Riot2 + Crusader/FBI2 lanes + flankers + backup + interceptor
    void BuildTier6MultiLayerBlockade(RoadblockCordon cordon, GTA.Math.Vector3 pos, float heading)
    {
        // The agency decides the lead and lane models, matching what ProcessRoadblockSpawning
        // staged for this cordon.
        bool military = cordon.Agency == ResponseAgency.MilitaryExtreme;
        string lead = military ? "barracks" : "riot2";
        string lane = military ? "crusader" : "fbi2";

        // In the lead's frame, the lanes sit 5.5 m to each side and 2 m forward, the flankers 3 m
        // to each side and 12 m back, and the backup 8.5 m out and 14 m back. The interceptor is
        // 28 m back along the road heading.
        GTA.Vehicle leadVeh = SpawnBarrierVehicle(lead, pos, heading + 85f);
        if (leadVeh == null) return;
        cordon.BarrierVehicles.Add(leadVeh);

        GTA.Vehicle laneA = SpawnBarrierVehicle(lane,
            leadVeh.GetOffsetPosition(new GTA.Math.Vector3( 5.5f, 2.0f, 0f)), heading - 75f);
        if (laneA != null) cordon.BarrierVehicles.Add(laneA);

        GTA.Vehicle laneB = SpawnBarrierVehicle(lane,
            leadVeh.GetOffsetPosition(new GTA.Math.Vector3(-5.5f, 2.0f, 0f)), heading + 75f);
        if (laneB != null) cordon.BarrierVehicles.Add(laneB);

        GTA.Vehicle flankerL = SpawnBarrierVehicle("riot",
            leadVeh.GetOffsetPosition(new GTA.Math.Vector3( 3f, -12f, 0f)), heading - 80f);
        if (flankerL != null) cordon.BarrierVehicles.Add(flankerL);

        GTA.Vehicle flankerR = SpawnBarrierVehicle("fbi",
            leadVeh.GetOffsetPosition(new GTA.Math.Vector3(-3f, -12f, 0f)), heading + 80f);
        if (flankerR != null) cordon.BarrierVehicles.Add(flankerR);

        GTA.Vehicle backup = SpawnBarrierVehicle("police4",
            leadVeh.GetOffsetPosition(new GTA.Math.Vector3(8.5f, -14f, 0f)), heading - 65f);
        if (backup != null) cordon.BarrierVehicles.Add(backup);

        GTA.Vehicle interceptor = SpawnBarrierVehicle(lane,
            leadVeh.GetOffsetPosition(new GTA.Math.Vector3(0f, -28f, 0f)), heading);
        if (interceptor != null)
        {
            cordon.SecondaryInterceptor = interceptor;
            cordon.BarrierVehicles.Add(interceptor);
        }
        ViceWantedDiagnostics.Log($"[ROADBLOCK] Tier=6 Layout=MULTI_LAYER Vehicles={cordon.BarrierVehicles.Count} SecondaryBarrier=TRUE");
    }

    GTA.Vehicle SpawnBarrierVehicle(string modelName, GTA.Math.Vector3 spawnCoord, float heading)
    {
        // Returns null for a name that is invalid or not in the game files, or if the model is not
        // loaded right after the request; the builders run only after the staged set reports
        // ready.
        GTA.Model m = new GTA.Model(modelName);
        if (!m.IsValid || !m.IsInCdImage) return null;
        // finally marks the model no longer needed on every path; the created vehicle is returned
        // and kept by the caller.
        try
        {
            m.Request();
            if (!m.IsLoaded) return null;
            // Created at the coordinate, set on its wheels with the siren on, then turned to the
            // heading.
            GTA.Vehicle v = World.CreateVehicle(m, spawnCoord);
            if (v != null && v.Exists())
            {
                Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, v.Handle);
                Function.Call(Hash.SET_VEHICLE_SIREN, v.Handle, true);
                v.Heading = heading;
                return v;
            }
        }
        catch { }
        finally { m.MarkAsNoLongerNeeded(); }
        return null;
    }

    // ── Escort Mobilization ───────────────────────────────────────────────────

    void ActivateEscortsForNearbyCordons(GTA.Ped player)
    {
        // While an officer load exists, this tick ends here: a timeout drops it, readiness spawns
        // the officers, and otherwise it keeps waiting.
        if (_pendingOfficers != null)
        {
            if (_pendingOfficers.Models.HasTimedOut()) { _pendingOfficers.Models.Release(); _pendingOfficers = null; return; }
            if (_pendingOfficers.Models.IsReady())
            {
                var p = _pendingOfficers; _pendingOfficers = null;
                SpawnCordonOfficers(p.Cordon, p.Models[0], p.Weapon);
                p.Models.Release();
            }
            return;
        }

        for (int c = 0; c < _activeCordons.Count; c++)
        {
            RoadblockCordon cordon = _activeCordons[c];
            // Skips cordons already manned or empty; distance is taken from the first barrier
            // vehicle, the lead unless it has been flushed.
            if (cordon.EscortActivated || cordon.BarrierVehicles.Count == 0) continue;
            if (cordon.BarrierVehicles[0] == null || !cordon.BarrierVehicles[0].Exists()) continue;

            if (cordon.BarrierVehicles[0].Position.DistanceTo(player.Position) <= ACTIVATION_DIST)
            {
                // The flag is set when the load is staged, so this cordon is not picked again.
                cordon.EscortActivated = true;

                string pedModel;
                GTA.WeaponHash weapon;
                // MilitaryExtreme gets marines with CombatMG, and FederalFIB gets fiboffice or
                // fibsec at even odds with SpecialCarbine. IAAUndercover gets ciasec with
                // CombatPDW, and any other agency, TacticalNOOSE here, gets swat with
                // CarbineRifle.
                if (cordon.Agency == ResponseAgency.MilitaryExtreme)
                {
                    pedModel = "s_m_m_marine_01";
                    weapon   = GTA.WeaponHash.CombatMG;
                }
                else if (cordon.Agency == ResponseAgency.FederalFIB)
                {
                    pedModel = _rand.Next(0, 100) < 50 ? "s_m_m_fiboffice_01" : "s_m_m_fibsec_01";
                    weapon   = GTA.WeaponHash.SpecialCarbine;
                }
                else if (cordon.Agency == ResponseAgency.IAAUndercover)
                {
                    pedModel = "s_m_m_ciasec_01";
                    weapon   = GTA.WeaponHash.CombatPDW;
                }
                else
                {
                    pedModel = "s_m_y_swat_01";
                    weapon   = GTA.WeaponHash.CarbineRifle;
                }

                _pendingOfficers = new PendingOfficerSpawn
                {
                    Models   = new AsyncModelSet(new[] { pedModel }),
                    Cordon   = cordon,
                    PedModel = pedModel,
                    Weapon   = weapon
                };
                // Only the first cordon in range is staged per pass.
                break;
            }
        }
    }

    void SpawnCordonOfficers(RoadblockCordon cordon, GTA.Model m, GTA.WeaponHash wep)
    {
        // An exception stops the remaining spawns; officers already added stay in the cordon.
        try
        {
            // Every grounded barrier vehicle (Lead + Flankers + Backup) gets a holding officer.
            for (int j = 0; j < cordon.BarrierVehicles.Count; j++)
            {
                GTA.Vehicle barrierVeh = cordon.BarrierVehicles[j];
                if (barrierVeh == null || !barrierVeh.Exists()) continue;
                // The interceptor gets a driver below instead of a standing guard.
                if (barrierVeh == cordon.SecondaryInterceptor) continue;

                // Posts alternate by list index: even indices stand 1.8 m to the vehicle's right,
                // odd ones 1.8 m to its left, both 1.2 m behind it.
                GTA.Math.Vector3 postPos = barrierVeh.GetOffsetPosition(
                    new GTA.Math.Vector3(j % 2 == 0 ? 1.8f : -1.8f, -1.2f, 0f));

                GTA.Ped guard = World.CreatePed(m, postPos);
                if (guard != null && guard.Exists())
                {
                    // Each guard gets the weapon with 9999 rounds made current, COP group, combat
                    // settings and accuracy 80, and ignores non-temporary events until the combat
                    // step re-enables them.
                    guard.Weapons.Give(wep, 9999, true, true);
                    Function.Call(Hash.SET_CURRENT_PED_WEAPON, guard.Handle, (int)wep, true);
                    Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, guard.Handle, GTA.Game.GenerateHash("COP"));
                    Function.Call(Hash.SET_PED_COMBAT_ABILITY, guard.Handle, 2);
                    Function.Call(Hash.SET_PED_COMBAT_RANGE, guard.Handle, 2);
                    Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, guard.Handle, 1);
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, guard.Handle, 0, true);
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, guard.Handle, 1, false);
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, guard.Handle, 2, true);
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, guard.Handle, 3, true);
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, guard.Handle, 5, true);
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, guard.Handle, 46, true);
                    Function.Call(Hash.SET_PED_ACCURACY, guard.Handle, 80);
                    Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, guard.Handle, true);

                    // IsAnchor is true only at index 0, which is the lead when the lead was built.
                    cordon.Officers.Add(new RoadblockOfficer
                    {
                        OfficerPed = guard,
                        AssociatedVehicle = barrierVeh,
                        PostPosition = postPos,
                        Agency = cordon.Agency,
                        IsAnchor = (j == 0),
                        State = RoadblockOfficerState.HoldingBarrier,
                        LastTaskUpdateTime = Game.GameTime
                    });

                    ViceWantedDiagnostics.Log($"[FEDERAL AI] {cordon.Agency} unit spawned #{guard.Handle}");
                    ViceWantedDiagnostics.Log($"[FEDERAL AI] Weapon assigned ({wep})");
                }
            }

            // Secondary Interceptor (driver holds until breach/player proximity)
            if (cordon.SecondaryInterceptor != null && cordon.SecondaryInterceptor.Exists())
            {
                // The interceptor driver gets the same weapon and full driving ability and
                // aggressiveness but no task; UpdateRoadblockCombatAndInterception launches it.
                GTA.Ped driver = World.CreatePed(m, cordon.SecondaryInterceptor.Position);
                if (driver != null && driver.Exists())
                {
                    driver.SetIntoVehicle(cordon.SecondaryInterceptor, VehicleSeat.Driver);
                    driver.Weapons.Give(wep, 9999, true, true);
                    Function.Call(Hash.SET_CURRENT_PED_WEAPON, driver.Handle, (int)wep, true);
                    Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, driver.Handle, GTA.Game.GenerateHash("COP"));
                    Function.Call(Hash.SET_DRIVER_ABILITY, driver.Handle, 1.0f);
                    Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, driver.Handle, 1.0f);
                    cordon.InterceptorDriver = driver;
                }
            }
        }
        catch { }
    }

    // ── Combat logic + secondary interceptor ─────────────────────────────────

    void UpdateRoadblockCombatAndInterception(GTA.Ped player)
    {
        for (int c = 0; c < _activeCordons.Count; c++)
        {
            RoadblockCordon cordon = _activeCordons[c];
            // Only manned cordons are updated; distances are taken from the cordon's road node.
            if (!cordon.EscortActivated) continue;

            float distToCordon = cordon.Position.DistanceTo(player.Position);

            // Breach detection: player crossed the barrier line moving forward
            if (!cordon.Breached && cordon.BarrierVehicles.Count > 0 && cordon.BarrierVehicles[0] != null)
            {
                // The offset from the cordon to the player is projected onto the player's facing.
                // Example: cordon at the origin, player 10 m along +Y and facing +Y gives 10, past
                // the line; the same player at -10 m gives -10, still approaching.
                float forward = GTA.Math.Vector3.Dot(
                    player.Position - cordon.Position,
                    player.ForwardVector);
                // A breach needs a positive projection and the player within 30 m; once set it is
                // never cleared.
                if (distToCordon < 30f && forward > 0f)
                {
                    cordon.Breached = true;
                    ViceWantedDiagnostics.Log($"[ROADBLOCK BREACHED] Player pushed past cordon #{cordon.UnitId}");
                }
            }

            // Secondary interceptor launch on breach OR player close
            if (!cordon.InterceptorLaunched && cordon.SecondaryInterceptor != null &&
                cordon.SecondaryInterceptor.Exists() && cordon.InterceptorDriver != null &&
                SafeNative.IsPedAlive(cordon.InterceptorDriver))
            {
                // Launches once, on breach or when the player comes within 55 m; the driver gets a
                // siren and a chase and is not re-tasked after that.
                if (cordon.Breached || distToCordon <= 55f)
                {
                    cordon.InterceptorLaunched = true;
                    Function.Call(Hash.SET_VEHICLE_SIREN, cordon.SecondaryInterceptor.Handle, true);
                    Function.Call(Hash.TASK_VEHICLE_CHASE, cordon.InterceptorDriver.Handle, player.Handle);
                    ViceWantedDiagnostics.Log($"[FEDERAL AI] Secondary interceptor #{cordon.SecondaryInterceptor.Handle} launched from barrier");
                }
            }

            for (int i = 0; i < cordon.Officers.Count; i++)
            {
                RoadblockOfficer officer = cordon.Officers[i];
                GTA.Ped ped = officer.OfficerPed;
                // Dead or missing officers are skipped here; FlushDestroyedCordons removes them
                // once off screen.
                if (!SafeNative.IsPedAlive(ped)) continue;

                float distToPlayer = ped.Position.DistanceTo(player.Position);
                float distFromPost = ped.Position.DistanceTo(officer.PostPosition);

                // Within 80 m an officer engages, with orders re-issued every 3500 ms; the log
                // lines appear only on the switch into combat.
                if (distToPlayer <= 80f)
                {
                    if (officer.State != RoadblockOfficerState.EngagingFromCover ||
                        Game.GameTime - officer.LastTaskUpdateTime > 3500)
                    {
                        if (officer.State != RoadblockOfficerState.EngagingFromCover)
                        {
                            ViceWantedDiagnostics.Log($"[FEDERAL AI] Roadblock hold task suspended for combat");
                            ViceWantedDiagnostics.Log($"[FEDERAL AI] Combat target acquired (#{player.Handle})");
                            ViceWantedDiagnostics.Log($"[FEDERAL AI] Engagement task assigned");
                        }
                        officer.State = RoadblockOfficerState.EngagingFromCover;
                        officer.LastTaskUpdateTime = Game.GameTime;

                        // Temporary events are re-enabled for combat. Every branch issues the same
                        // combat task; only the movement setting differs, 2 for non-anchor
                        // TacticalNOOSE officers and 1 for the rest.
                        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);
                        if (officer.IsAnchor)
                        {
                            Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, ped.Handle, 1);
                            Function.Call(Hash.TASK_COMBAT_PED, ped.Handle, player.Handle, 0, 16);
                        }
                        else if (officer.Agency == ResponseAgency.TacticalNOOSE)
                        {
                            Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, ped.Handle, 2);
                            Function.Call(Hash.TASK_COMBAT_PED, ped.Handle, player.Handle, 0, 16);
                        }
                        else
                        {
                            Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, ped.Handle, 1);
                            Function.Call(Hash.TASK_COMBAT_PED, ped.Handle, player.Handle, 0, 16);
                        }
                    }
                }
                else if (officer.State != RoadblockOfficerState.HoldingBarrier)
                {
                    // Beyond 80 m an engaged officer is returned once. Over 8 m from its post it
                    // goes back; otherwise it seeks cover from the player's position. No further
                    // orders are issued while it holds.
                    officer.State = RoadblockOfficerState.HoldingBarrier;
                    officer.LastTaskUpdateTime = Game.GameTime;
                    Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, true);
                    if (distFromPost > 8.0f)
                    {
                        Function.Call(Hash.TASK_GO_TO_COORD_ANY_MEANS,
                            ped.Handle, officer.PostPosition.X, officer.PostPosition.Y, officer.PostPosition.Z,
                            2.0f, 0, 0, 786603, 0.5f);
                    }
                    else
                    {
                        Function.Call(Hash.TASK_SEEK_COVER_FROM_POS,
                            ped.Handle, player.Position.X, player.Position.Y, player.Position.Z, 4000, false);
                    }
                    ViceWantedDiagnostics.Log($"[FEDERAL AI] Returned to roadblock");
                }
            }
        }
    }

    // ── Tactical Rammer ───────────────────────────────────────────────────────

    void ProcessTacticalRammer(GTA.Ped player, int tier)
    {
        // Works only from 4 stars while the player is in a vehicle, which keeps
        // player.CurrentVehicle usable below.
        if (tier < 4 || !player.IsInVehicle()) return;

        // Alive means the vehicle exists and can be driven and the driver lives; otherwise a
        // replacement is loaded or staged.
        bool active = (_activeRammerVeh != null && _activeRammerVeh.Exists() && _activeRammerVeh.IsDriveable &&
                       _activeRammerDriver != null && SafeNative.IsPedAlive(_activeRammerDriver));

        if (!active)
        {
            if (_pendingRammerModels != null)
            {
                // A timed-out load is dropped and the next staging waits for the timer.
                if (_pendingRammerModels.HasTimedOut()) { _pendingRammerModels.Release(); _pendingRammerModels = null; return; }
                if (_pendingRammerModels.IsReady())
                {
                    AsyncModelSet rs = _pendingRammerModels; _pendingRammerModels = null;
                    try
                    {
                        // Target is 280 m ahead and 16 m to the player's right, snapped to the
                        // nearest road node and its heading; with no node, the raw point and
                        // heading 0 are used.
                        GTA.Math.Vector3 spawnPos = player.Position + player.ForwardVector * 280f + player.RightVector * 16f;
                        GTA.Native.OutputArgument posArg = new GTA.Native.OutputArgument();
                        GTA.Native.OutputArgument headArg = new GTA.Native.OutputArgument();
                        bool foundRoad = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                            spawnPos.X, spawnPos.Y, spawnPos.Z, posArg, headArg, 1, 3.0f, 0.0f);
                        if (foundRoad) spawnPos = posArg.GetResult<GTA.Math.Vector3>();

                        // Clears other vehicles within 8 m before creating the rammer.
                        Function.Call(Hash.CLEAR_AREA_OF_VEHICLES, spawnPos.X, spawnPos.Y, spawnPos.Z, 8.0f, false, false, false, false, false);
                        GTA.Vehicle v = World.CreateVehicle(rs[0], spawnPos, foundRoad ? headArg.GetResult<float>() : 0f);
                        if (v != null && v.Exists())
                        {
                            GTA.Ped d = World.CreatePed(rs[1], spawnPos);
                            if (d != null && d.Exists())
                            {
                                d.SetIntoVehicle(v, VehicleSeat.Driver);
                                Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, d.Handle, GTA.Game.GenerateHash("COP"));
                                Function.Call(Hash.SET_VEHICLE_SIREN, v.Handle, true);
                                Function.Call(Hash.SET_DRIVER_ABILITY, d.Handle, 1.0f);
                                Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, d.Handle, 1.0f);
                                // The spawn order is a plain chase; ram orders replace it once the
                                // rammer is within range.
                                Function.Call(Hash.TASK_VEHICLE_CHASE, d.Handle, player.Handle);
                                _activeRammerVeh    = v;
                                _activeRammerDriver = d;
                                ViceWantedDiagnostics.Log($"[RAMMER] riot2 assigned to player vehicle");
                            }
                        }
                    }
                    catch { }
                    finally { rs.Release(); }
                }
                // Returns while loading and after a spawn, so ram orders begin on a later tick.
                return;
            }

            if (Game.GameTime < _nextRamAttemptTime) return;
            // Staging pushes the timer 20000 ms at 5 stars and above, 30000 ms at 4.
            _nextRamAttemptTime = Game.GameTime + (tier >= 5 ? 20000 : 30000);
            _pendingRammerModels = new AsyncModelSet(new[] { "riot2", "s_m_y_swat_01" });
            return;
        }

        float dist = _activeRammerVeh.Position.DistanceTo(player.Position);
        // Rams are tried only between 10 and 65 m; beyond 65 m the rammer keeps its last task,
        // the chase it was given at spawn or its last ram.
        if (dist > 10f && dist < 65f)
        {
            if (Game.GameTime >= _nextRamAttemptTime)
            {
                // The ram aims past the player by predicting 1.6 s ahead and then going 30 m
                // further along the line from the rammer. Example: at 25 m/s the predicted point
                // is 40 m ahead, and the target lies 30 m beyond it.
                GTA.Math.Vector3 pVel  = player.CurrentVehicle.Velocity;
                GTA.Math.Vector3 pred  = player.Position + pVel * 1.6f;
                GTA.Math.Vector3 aim   = pred + (pred - _activeRammerVeh.Position).Normalized * 30f;
                // Ram speed is 58 at 5 stars and above and 48 at 4; the next ram waits 3500 or
                // 5500 ms.
                float            ramSpeed = tier >= 5 ? 58.0f : 48.0f;
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD,
                    _activeRammerDriver.Handle, _activeRammerVeh.Handle,
                    aim.X, aim.Y, aim.Z, ramSpeed, 1.0f,
                    _activeRammerVeh.Model.Hash, 786603, 1.0f, true);
                _nextRamAttemptTime = Game.GameTime + (tier >= 5 ? 3500 : 5500);
                ViceWantedDiagnostics.Log($"[RAMMER] riot2 interception attempt");
            }
        }
        else if (dist <= 10f)
        {
            // Within 10 m the rammer is sent 65 m ahead of the player, re-issued every tick it
            // stays that close, and the next ram waits 4000 ms.
            GTA.Math.Vector3 retreat = player.Position + player.ForwardVector * 65f;
            Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD,
                _activeRammerDriver.Handle, _activeRammerVeh.Handle,
                retreat.X, retreat.Y, retreat.Z, 42.0f, 1.0f,
                _activeRammerVeh.Model.Hash, 786603, 5.0f, true);
            _nextRamAttemptTime = Game.GameTime + 4000;
            ViceWantedDiagnostics.Log($"[RAMMER] riot2 repositioning after failed ram");
        }
    }

    // ── Air Support ───────────────────────────────────────────────────────────
    void ManageAirSupport(GTA.Ped player, int tier)
    {
        // Below 3 stars nothing is managed here.
        if (tier < 3) return;

        // Grounded by AIR SUPPORT GROUNDING TACTIC: no new units, and suppress stragglers
        if (ViceTactics.IsAirSupportGrounded)
        {
            // While grounded, observer staging is held until 22000 ms past the grounding end and
            // the wide sweep runs instead; an existing observer is not re-tasked.
            int until = ViceTactics.GroundAirSupportUntilTime + 22000;
            if (_nextHeliAttemptTime < until) _nextHeliAttemptTime = until;
            SweepGroundedAirspace(player);
            return;
        }

        // Stand down while the player is in a vehicle so air units never
        // follow a car into/above the road.
        if (Function.Call<int>((Hash)0x2107BA504071A6BB, player.Handle) != 0) return;

        // Anti-civilian-CCTV: sweep stragglers before tasking our own observer.
        SuppressUnmanagedHelicopters(player);

        // Alive means the helicopter exists and can fly with a living pilot; if not, a replacement
        // is loaded or staged, and if so, it is re-tasked every tick.
        bool active = (_managedHelicopter != null && _managedHelicopter.Exists() &&
                       _managedHelicopter.IsDriveable && _managedPilot != null &&
                       SafeNative.IsPedAlive(_managedPilot));

        if (!active)
        {
            if (_pendingHeliModels != null)
            {
                if (_pendingHeliModels.HasTimedOut()) { _pendingHeliModels.Release(); _pendingHeliModels = null; return; }
                if (!_pendingHeliModels.IsReady()) return;

                AsyncModelSet hs = _pendingHeliModels; _pendingHeliModels = null;
                try
                {
                    // Spawned 400 m along the player's facing and 200 m up at heading 0, with
                    // engine on and blades at full speed before the chase.
                    GTA.Math.Vector3 spawnPos = player.Position + player.ForwardVector * MAX_DIST_AHEAD + new GTA.Math.Vector3(0f, 0f, 200f);
                    GTA.Vehicle hVeh = World.CreateVehicle(hs[0], spawnPos, 0f);
                    if (hVeh != null && hVeh.Exists())
                    {
                        GTA.Ped hPilot = World.CreatePed(hs[1], spawnPos);
                        if (hPilot != null && hPilot.Exists())
                        {
                            hPilot.SetIntoVehicle(hVeh, VehicleSeat.Driver);
                            Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, hPilot.Handle, GTA.Game.GenerateHash("COP"));
                            Function.Call(Hash.SET_VEHICLE_ENGINE_ON, hVeh.Handle, true, true, false);
                            Function.Call(Hash.SET_HELI_BLADES_FULL_SPEED, hVeh.Handle);
                            Function.Call(Hash.TASK_HELI_CHASE, hPilot.Handle, player.Handle, 0f, 0f, 52.0f);
                            _managedHelicopter = hVeh;
                            _managedPilot      = hPilot;
                            // Registered as Observer so CanAllocateHelicopterSlot refuses a second
                            // one.
                            RegisterHelicopter(hVeh.Handle, HeliRole.Observer, tier);
                            ViceWantedDiagnostics.Log($"[AIR SUPPORT] Helicopter registered successfully #{hVeh.Handle}");
                            ViceWantedDiagnostics.Log("[AIR SUPPORT] ActiveHelicopters=1");
                        }
                    }
                }
                catch { }
                finally { hs.Release(); }
                return;
            }

            // The timer moves before the slot check, so a refused slot also waits 22000 ms.
            if (Game.GameTime < _nextHeliAttemptTime) return;
            // Lower spam cap; faster retry after destruction / grounding
            _nextHeliAttemptTime = Game.GameTime + 22000;

            // Observer exclusivity: only ONE /polmav/ Observer / Pilot across all stars and tiers.
            if (!CanAllocateHelicopterSlot(HeliRole.Observer, tier)) return;

            // Sole observer aircraft for the entire 3★ air-support program.
            _pendingHeliModels = new AsyncModelSet(new[] { "polmav", "s_m_y_swat_01" });
        }
        else
        {
            // Keep observer chasing the player.
            Function.Call(Hash.TASK_HELI_CHASE, _managedPilot.Handle, player.Handle, 0f, 0f, 50.0f);
        }
    }

    void SweepGroundedAirspace(GTA.Ped player)
    {
        // Uses the same throttle field as SuppressUnmanagedHelicopters, so the two sweeps together
        // run at most every 2000 ms.
        if (Game.GameTime < _nextHeliSuppressScanTime) return;
        _nextHeliSuppressScanTime = Game.GameTime + 2000;

        // Covers 1200 m and skips this class's helicopters and any whose driver is not living law
        // enforcement.
        GTA.Vehicle[] vehs = World.GetNearbyVehicles(player.Position, 1200f);
        for (int i = 0; i < vehs.Length; i++)
        {
            GTA.Vehicle v = vehs[i];
            if (v == null || !v.Exists() || !v.Model.IsHelicopter || IsManagedHelicopter(v)) continue;
            GTA.Ped d = v.Driver;
            if (!SafeNative.IsPedAlive(d) || !ViceWantedCore.IsLawEnforcement(d)) continue;

            // A helicopter on screen is sent 900 m back on both ground axes and 300 m up, then
            // released. One off screen is deleted with its pilot after each is marked as a mission
            // entity.
            if (Function.Call<bool>(Hash.IS_ENTITY_ON_SCREEN, v.Handle))
            {
                Function.Call(Hash.CLEAR_PED_TASKS, d.Handle);
                Function.Call(Hash.TASK_HELI_MISSION, d.Handle, v.Handle, 0, 0,
                    v.Position.X - 900f, v.Position.Y - 900f, v.Position.Z + 300f,
                    8, 50.0f, 5.0f, -1.0f, 0, 0, 0, 0);
                d.MarkAsNoLongerNeeded();
                v.MarkAsNoLongerNeeded();
            }
            else
            {
                d.MarkAsNoLongerNeeded();
                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, d.Handle, false, true);
                d.Delete();
                v.MarkAsNoLongerNeeded();
                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, v.Handle, false, true);
                v.Delete();
            }
        }
    }

    /// <summary>
    /// Next game time at which either helicopter sweep may run.
    /// </summary>
    int _nextHeliSuppressScanTime = 0;

    void SuppressUnmanagedHelicopters(GTA.Ped player)
    {
        if (Game.GameTime < _nextHeliSuppressScanTime) return;
        _nextHeliSuppressScanTime = Game.GameTime + 2000;

        // Within 400 m, removes law-enforcement helicopters not spawned here when they are off
        // screen.
        GTA.Vehicle[] vehs = World.GetNearbyVehicles(player.Position, MAX_DIST_AHEAD);
        for (int i = 0; i < vehs.Length; i++)
        {
            GTA.Vehicle v = vehs[i];
            if (v == null || !v.Exists() || !v.Model.IsHelicopter || IsManagedHelicopter(v)) continue;
            GTA.Ped d = v.Driver;
            if (!SafeNative.IsPedAlive(d) || !ViceWantedCore.IsLawEnforcement(d)) continue;
            if (Function.Call<bool>(Hash.IS_ENTITY_ON_SCREEN, v.Handle)) continue; // never delete an aircraft in view
            d.MarkAsNoLongerNeeded();
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, d.Handle, false, true);
            d.Delete();
            v.MarkAsNoLongerNeeded();
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, v.Handle, false, true);
            v.Delete();
        }
    }

    bool IsManagedHelicopter(GTA.Vehicle v)
    {
        // Matches by handle against the observer and each armed unit.
        if (_managedHelicopter != null && v.Handle == _managedHelicopter.Handle) return true;
        for (int a = 0; a < _armedAirUnits.Count; a++)
            if (_armedAirUnits[a].Heli != null && v.Handle == _armedAirUnits[a].Heli.Handle) return true;
        return false;
    }

    // ── Armed Air Support (NPC autonomous — never player minigun) ────────────

    void ManageArmedAirSupport(GTA.Ped player, int tier)
    {
        // Below 3 stars every armed unit is force-released.
        if (tier < 3) { if (_armedAirUnits.Count > 0) FlushArmedAirUnits(true); return; }

        // Grounded by AIR SUPPORT GROUNDING TACTIC
        if (ViceTactics.IsAirSupportGrounded)
        {
            // While grounded, every armed unit is released and staging is held until 25000 ms past
            // the grounding end.
            if (_armedAirUnits.Count > 0) FlushArmedAirUnits(true);
            int until = ViceTactics.GroundAirSupportUntilTime + 25000;
            if (_nextArmedHeliAttemptTime < until) _nextArmedHeliAttemptTime = until;
            return;
        }

        // Same check as in ManageAirSupport. Here it stops re-tasking and new stagings but keeps
        // existing units.
        bool playerInVeh = Function.Call<int>((Hash)0x2107BA504071A6BB, player.Handle) != 0;

        // Releases units whose helicopter is lost or wrecked or whose pilot is missing or dead.
        FlushArmedAirUnits(false);

        // Per-tier cap on armed support helicopters
        int armedCap = tier >= 6 ? 4 : tier == 5 ? 3 : tier == 4 ? 2 : 1;
        // Re-asserts each live unit's chase every 4000 ms.
        for (int i = 0; i < _armedAirUnits.Count; i++)
        {
            ArmedHeliUnit u = _armedAirUnits[i];
            if (u.Heli == null || !u.Heli.Exists() || u.Pilot == null || !SafeNative.IsPedAlive(u.Pilot)) continue;
            if (playerInVeh) continue;
            // Re-assert the chase on the player every ~4 s.
            if (Game.GameTime - u.LastTaskTime > 4000)
            {
                u.LastTaskTime = Game.GameTime;
                Function.Call(Hash.TASK_HELI_CHASE, u.Pilot.Handle, player.Handle, 0f, 0f, 38.0f);
            }
        }

        if (_pendingArmedHeliModels != null)
        {
            if (_pendingArmedHeliModels.HasTimedOut()) { _pendingArmedHeliModels.Release(); _pendingArmedHeliModels = null; return; }
            if (!_pendingArmedHeliModels.IsReady()) return;

            AsyncModelSet hs = _pendingArmedHeliModels; _pendingArmedHeliModels = null;
            try
            {
                // Spawn from airspace ahead — far enough to prevent visible pop-in
                GTA.Math.Vector3 spawnPos = player.Position + player.ForwardVector * 450f + new GTA.Math.Vector3(0f, 0f, 220f);
                // Spawned 450 m ahead and 220 m up; if the helicopter fails, the early return
                // still releases the models through finally.
                GTA.Vehicle hVeh = World.CreateVehicle(hs[0], spawnPos, 0f);
                if (hVeh == null || !hVeh.Exists()) return;

                GTA.Ped hPilot = World.CreatePed(hs[1], spawnPos);
                List<GTA.Ped> crew = new List<GTA.Ped>();
                if (hPilot != null && hPilot.Exists())
                {
                    hPilot.SetIntoVehicle(hVeh, VehicleSeat.Driver);
                    Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, hPilot.Handle, GTA.Game.GenerateHash("COP"));
                    Function.Call(Hash.SET_VEHICLE_ENGINE_ON, hVeh.Handle, true, true, false);
                    Function.Call(Hash.SET_HELI_BLADES_FULL_SPEED, hVeh.Handle);

                    // Crew gunners (NPC-controlled only)
                    if (hVeh.PassengerCapacity >= 2)
                    {
                        // Two rear gunners are added only when the helicopter has two or more
                        // passenger seats. They use the pilot model, CarbineRifle and accuracy 60,
                        // and each is kept only if created.
                        GTA.Ped g1 = World.CreatePed(hs[1], spawnPos);
                        if (g1 != null && g1.Exists())
                        {
                            g1.SetIntoVehicle(hVeh, VehicleSeat.LeftRear);
                            Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, g1.Handle, GTA.Game.GenerateHash("COP"));
                            g1.Weapons.Give(GTA.WeaponHash.CarbineRifle, 9999, true, true);
                            Function.Call(Hash.SET_CURRENT_PED_WEAPON, g1.Handle, (int)GTA.WeaponHash.CarbineRifle, true);
                            Function.Call(Hash.SET_PED_COMBAT_ABILITY, g1.Handle, 2);
                            Function.Call(Hash.SET_PED_ACCURACY, g1.Handle, 60);
                            crew.Add(g1);
                        }
                        GTA.Ped g2 = World.CreatePed(hs[1], spawnPos);
                        if (g2 != null && g2.Exists())
                        {
                            g2.SetIntoVehicle(hVeh, VehicleSeat.RightRear);
                            Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, g2.Handle, GTA.Game.GenerateHash("COP"));
                            g2.Weapons.Give(GTA.WeaponHash.CarbineRifle, 9999, true, true);
                            Function.Call(Hash.SET_CURRENT_PED_WEAPON, g2.Handle, (int)GTA.WeaponHash.CarbineRifle, true);
                            Function.Call(Hash.SET_PED_COMBAT_ABILITY, g2.Handle, 2);
                            Function.Call(Hash.SET_PED_ACCURACY, g2.Handle, 60);
                            crew.Add(g2);
                        }
                    }

                    Function.Call(Hash.TASK_HELI_CHASE, hPilot.Handle, player.Handle, 0f, 0f, 38.0f);

                    // Recorded and registered as Support only when the pilot exists; without a
                    // pilot the helicopter is released unregistered.
                    _armedAirUnits.Add(new ArmedHeliUnit { Heli = hVeh, Pilot = hPilot, Crew = crew, LastTaskTime = Game.GameTime });
                    RegisterHelicopter(hVeh.Handle, HeliRole.Support, tier);
                    ViceWantedDiagnostics.Log($"[ARMED AIR SUPPORT] PolMav #{hVeh.Handle} deployed with {crew.Count} crew (Tier={tier}, ActiveArmedUnits={_armedAirUnits.Count})");
                }
                else
                {
                    hVeh.MarkAsNoLongerNeeded();
                }
            }
            catch { }
            finally { hs.Release(); }
            return;
        }

        // ── Gate ─────────────────────────────────────────────────────────
        if (_armedAirUnits.Count >= armedCap) return;
        // Both caps must pass. Example: at 6 stars armedCap is 4 and the hard cap is 5, so with
        // the observer registered they meet at four support helicopters; at 3 stars, 1 and 2 allow
        // one.
        if (!CanAllocateHelicopterSlot(HeliRole.Support, tier)) return;
        // Never spawn support aircraft while the player is in a vehicle (road-locked car spam)
        if (playerInVeh) return;
        // The caps and the vehicle check come before the timer, so a refused stage leaves the
        // 25000 ms timer untouched.
        if (Game.GameTime < _nextArmedHeliAttemptTime) return;
        _nextArmedHeliAttemptTime = Game.GameTime + 25000;

        _pendingArmedHeliModels = new AsyncModelSet(new[] { "polmav", "s_m_y_swat_01" });
    }

    void FlushArmedAirUnits(bool force)
    {
        for (int i = _armedAirUnits.Count - 1; i >= 0; i--)
        {
            ArmedHeliUnit u = _armedAirUnits[i];
            // force releases every unit; otherwise only lost, wrecked or pilotless ones go.
            bool shouldRelease = force || u.Heli == null || !u.Heli.Exists() || !u.Heli.IsDriveable || u.Pilot == null || !u.Pilot.Exists() || u.Pilot.IsDead;
            if (shouldRelease)
            {
                if (u.Crew != null)
                    for (int j = 0; j < u.Crew.Count; j++)
                        if (u.Crew[j] != null && u.Crew[j].Exists())
                            u.Crew[j].MarkAsNoLongerNeeded();
                if (u.Pilot != null && u.Pilot.Exists())
                    u.Pilot.MarkAsNoLongerNeeded();
                if (u.Heli != null && u.Heli.Exists())
                {
                    // Unregistered only while the helicopter exists; an entry for one already gone
                    // is pruned on the next slot check.
                    UnregisterHelicopter(u.Heli.Handle);
                    u.Heli.MarkAsNoLongerNeeded();
                }
                _armedAirUnits.RemoveAt(i);
            }
        }
    }

    public void ReleaseAllHelicopters(string reason)
    {
        ViceWantedDiagnostics.Log($"[AIR SUPPORT] Grounding all helicopters: {reason}");

        // Release armed support units first
        try { FlushArmedAirUnits(true); } catch { }

        // The observer pilot is cleared and sent 900 m back on both ground axes and 300 m up
        // before release.
        if (_managedPilot != null && _managedPilot.Exists())
        {
            Function.Call(Hash.CLEAR_PED_TASKS, _managedPilot.Handle);
            if (_managedHelicopter != null && _managedHelicopter.Exists())
                Function.Call(Hash.TASK_HELI_MISSION, _managedPilot.Handle, _managedHelicopter.Handle, 0, 0,
                    _managedHelicopter.Position.X - 900f,
                    _managedHelicopter.Position.Y - 900f,
                    _managedHelicopter.Position.Z + 300f, 8, 50.0f, 5.0f, -1.0f, 0, 0, 0, 0);
            _managedPilot.MarkAsNoLongerNeeded();
            _managedPilot = null;
        }
        if (_managedHelicopter != null && _managedHelicopter.Exists())
        {
            UnregisterHelicopter(_managedHelicopter.Handle);
            _managedHelicopter.MarkAsNoLongerNeeded();
        }
        // Cleared even when the game already removed it, or every tick below 3 stars would
        // release again.
        _managedHelicopter = null;

        // Every helicopter within 800 m of the player is then marked no longer needed, and those
        // with an existing law-enforcement driver first get the same fly-away order.
        GTA.Vehicle[] vehs = World.GetNearbyVehicles(GTA.Game.Player.Character.Position, 800f);
        for (int i = 0; i < vehs.Length; i++)
        {
            GTA.Vehicle v = vehs[i];
            if (v != null && v.Exists() && v.Model.IsHelicopter)
            {
                GTA.Ped d = v.Driver;
                if (d != null && d.Exists() && ViceWantedCore.IsLawEnforcement(d))
                {
                    Function.Call(Hash.CLEAR_PED_TASKS, d.Handle);
                    Function.Call(Hash.TASK_HELI_MISSION, d.Handle, v.Handle, 0, 0,
                        v.Position.X - 900f, v.Position.Y - 900f, v.Position.Z + 300f, 8, 50.0f, 5.0f, -1.0f, 0, 0, 0, 0);
                    d.MarkAsNoLongerNeeded();
                }
                v.MarkAsNoLongerNeeded();
            }
        }
    }

    // ── Utilities ─────────────────────────────────────────────────────────────

    // Dominant travel direction for response spawns: real-time vehicle velocity
    // when the player drives faster than 2 m/s (works in ANY world lane / direction,
    // even diagonal), otherwise the player's forward vector.
    static GTA.Math.Vector3 FindRoadPositionAhead(GTA.Ped player, float minDist, float maxDist, out float heading)
    {
        // heading stays 0 whenever the zero vector is returned.
        heading = 0f;
        GTA.Math.Vector3 forwardDir = (player.IsInVehicle() && player.CurrentVehicle.Velocity.Length() > 2.0f) 
            ? player.CurrentVehicle.Velocity.Normalized 
            : player.ForwardVector.Normalized;

        // Example: minDist 240 and maxDist 400 with a roll of 0.5 give a point 320 m along the
        // travel direction.
        float distance = minDist + (float)(_rand.NextDouble() * (maxDist - minDist));
        GTA.Math.Vector3 candidate = player.Position + forwardDir * distance;

        GTA.Native.OutputArgument pos  = new GTA.Native.OutputArgument();
        GTA.Native.OutputArgument head = new GTA.Native.OutputArgument();
        // Snaps the point to the nearest road node and its heading; failure returns the zero
        // vector, which every caller treats as no position.
        bool found = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
            candidate.X, candidate.Y, candidate.Z,
            pos, head, 1, 3.0f, 0.0f);
        if (!found) return GTA.Math.Vector3.Zero;

        GTA.Math.Vector3 result = pos.GetResult<GTA.Math.Vector3>();
        heading         = head.GetResult<float>();

        // A node snapped back closer than 65% of minDist is rejected: 156 m for cordons, 58.5 m
        // for backstop cars, 162.5 m for federal units.
        float minSpawnDist = minDist * 0.65f;
        if (result.DistanceTo(player.Position) < minSpawnDist) return GTA.Math.Vector3.Zero;
        return result;
    }

    void FlushDestroyedCordons()
    {
        // Backward loops so removals don't skip entries.
        for (int c = _activeCordons.Count - 1; c >= 0; c--)
        {
            RoadblockCordon cordon = _activeCordons[c];

            for (int i = cordon.Officers.Count - 1; i >= 0; i--)
            {
                GTA.Ped g = cordon.Officers[i].OfficerPed;
                // Vanished officers are removed at once; dead ones only when off screen.
                if (g == null || !g.Exists()) { cordon.Officers.RemoveAt(i); continue; }
                if (g.IsDead && !Function.Call<bool>(Hash.IS_ENTITY_ON_SCREEN, g.Handle))
                {
                    g.MarkAsNoLongerNeeded();
                    cordon.Officers.RemoveAt(i);
                }
            }

            for (int i = cordon.BarrierVehicles.Count - 1; i >= 0; i--)
            {
                GTA.Vehicle v = cordon.BarrierVehicles[i];
                if (v == null || !v.Exists()) { cordon.BarrierVehicles.RemoveAt(i); continue; }
                // Vanished vehicles are removed at once; undriveable ones only when off screen.
                if (!v.IsDriveable && !Function.Call<bool>(Hash.IS_ENTITY_ON_SCREEN, v.Handle))
                {
                    v.MarkAsNoLongerNeeded();
                    cordon.BarrierVehicles.RemoveAt(i);
                }
            }

            // A cordon is dropped when both lists are empty; its interceptor driver is not
            // counted.
            if (cordon.BarrierVehicles.Count == 0 && cordon.Officers.Count == 0)
                _activeCordons.RemoveAt(c);
        }
    }

    void ResetAll(string reason)
    {
        // With _lastTier at 0, the next tick at 3 stars or more logs the tier and stamps a new
        // entry time.
        _lastTier = 0;

        // Every cordon vehicle, the interceptor included, every officer and every interceptor
        // driver is marked no longer needed.
        for (int c = 0; c < _activeCordons.Count; c++)
        {
            RoadblockCordon cordon = _activeCordons[c];
            for (int i = 0; i < cordon.BarrierVehicles.Count; i++)
            {
                if (cordon.BarrierVehicles[i] != null && cordon.BarrierVehicles[i].Exists())
                    cordon.BarrierVehicles[i].MarkAsNoLongerNeeded();
            }
            for (int i = 0; i < cordon.Officers.Count; i++)
            {
                if (cordon.Officers[i].OfficerPed != null && cordon.Officers[i].OfficerPed.Exists())
                    cordon.Officers[i].OfficerPed.MarkAsNoLongerNeeded();
            }
            if (cordon.InterceptorDriver != null && cordon.InterceptorDriver.Exists())
                cordon.InterceptorDriver.MarkAsNoLongerNeeded();
        }
        _activeCordons.Clear();

        for (int i = 0; i < _activeFederalUnits.Count; i++)
        {
            FederalPatrolUnit fu = _activeFederalUnits[i];
            if (fu.Driver != null && fu.Driver.Exists()) fu.Driver.MarkAsNoLongerNeeded();
            if (fu.Veh != null && fu.Veh.Exists()) fu.Veh.MarkAsNoLongerNeeded();
        }
        _activeFederalUnits.Clear();

        if (_activeRammerVeh != null && _activeRammerVeh.Exists())       _activeRammerVeh.MarkAsNoLongerNeeded();
        if (_activeRammerDriver != null && _activeRammerDriver.Exists()) _activeRammerDriver.MarkAsNoLongerNeeded();
        _activeRammerVeh    = null;
        _activeRammerDriver = null;

        // Helicopters are released next; backstop cars are not touched by ResetAll.
        ReleaseAllHelicopters(reason);

        // Each pending load is released so nothing spawns after the reset.
        _pendingRammerModels?.Release();
        _pendingRammerModels = null;
        _pendingOfficers?.Models?.Release();
        _pendingOfficers = null;
        _pendingCordon?.Models?.Release();
        _pendingCordon = null;
        _pendingFederalModels?.Release();
        _pendingFederalModels = null;
        _pendingHeliModels?.Release();
        _pendingHeliModels = null;
        _pendingArmedHeliModels?.Release();
        _pendingArmedHeliModels = null;

        ViceWantedDiagnostics.Log($"[TACTICAL RESET] Tactical response assets stood down ({reason}).");
    }

    public void OnScriptAborted()
    {
        // ResetAll leaves the backstop cars alone, so both releases run on unload.
        ResetAll("Script unloaded");
        ReleaseGuaranteedPursuitUnits("Script unloaded");
    }
}
