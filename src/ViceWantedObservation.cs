/*
 * Decides whether police currently have the player in sight by scanning nearby police vehicles and
 * officers on foot, at most once every 350 ms of game time. Each scan counts observers with a
 * clear line of sight within a range that depends on wanted level, and names the first one found
 * as the primary observer. Raw sight is smoothed by a 4.5 second grace period before tracking
 * drops, and state changes are logged. Reset returns the tracker to its initial not-in-sight
 * state.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;
using GTA.Math;

public class ViceWantedObservation
{
    private bool _lastAggregateLOS = false;
    private bool _debouncedAggregateLOS = false;
    /// <summary>
    /// Starts above the 4.5 s grace so that, after construction or Reset, tracking is off until a
    /// real sighting.
    /// </summary>
    private float _timeSinceLastDirectSight = 10f;
    private ObserverType _lastPrimaryObserver = ObserverType.None;
    private int _lastPrimaryObserverHandle = 0;

    public readonly HashSet<int> TrackedHelicopters = new HashSet<int>();

    // Observation quality based on concealment and distance.
    public ObservationQuality EvaluateConcealmentQuality(Ped player, float distance)
    {
        bool isCrouched = Function.Call<bool>(Hash.GET_PED_STEALTH_MOVEMENT, player.Handle);
        bool isDucking = Function.Call<bool>(Hash.IS_PED_DUCKING, player.Handle);
        // Distance decides first: past 60 m sight is always POOR; between 30 and 60 m crouching or
        // ducking gives PARTIAL, for example 45 m crouched; anything else is CLEAR.
        if (distance > 60.0f) return ObservationQuality.POOR;
        if (distance > 30.0f && (isCrouched || isDucking)) return ObservationQuality.PARTIAL;
        return ObservationQuality.CLEAR;
    }
    
    private int _nextScanTime = 0;

    // Scans nearby police vehicles and officers on foot and returns true if any are currently tracking.
    public bool CheckAggregateVisualContact(Ped player, float dt, int wantedLevel, out ObserverType primaryType, out int primaryHandle, out int groundCount, out int vehCount, out int heliCount)
    {
        groundCount = 0; vehCount = 0; heliCount = 0;
        primaryType = ObserverType.None;
        primaryHandle = 0;
        
        bool currentAggregateLOS = false;
        // CPU PROTECTION: Throttle nearby observer scans by game time.
        bool shouldScan = Game.GameTime >= _nextScanTime;
        if (shouldScan)
        {
            _nextScanTime = Game.GameTime + 350; // Scan observers every 350ms
            
            // Scan nearby vehicles (1-star: 65m; otherwise: 120m)
            // Helicopters and planes are skipped.
            var nearbyVeh = World.GetNearbyVehicles(player.Position, 90f);
            foreach (var v in nearbyVeh)
            {
                // Aircraft are skipped, so only ground vehicles with a living law-enforcement
                // driver count.
                if (!SafeNative.IsVehicleDriveable(v) || v.Model.IsHelicopter || v.Model.IsPlane) continue;
                Ped driver = v.Driver;
                if (SafeNative.IsPedAlive(driver) && ViceWantedCore.IsLawEnforcement(driver))
                {
                    float vehDist = v.Position.DistanceTo(player.Position);
                    float maxVehD = wantedLevel == 1 ? 65f : 120f;
                    if (vehDist < maxVehD && Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, driver.Handle, player.Handle, 17))
                    {
                        vehCount++;
                        // Vehicles are scanned before officers on foot, so when both see the
                        // player a vehicle is always the primary observer.
                        if (primaryType == ObserverType.None) { primaryType = ObserverType.Vehicle; primaryHandle = v.Handle; }
                    }
                }
            }

            // Scan nearby law-enforcement officers on foot (1-star: 55m; otherwise: 95m)
            var nearbyPeds = World.GetNearbyPeds(player.Position, 75f);
            foreach (var p in nearbyPeds)
            {
                // Officers inside vehicles are skipped here because they are counted through their
                // vehicle above.
                if (!SafeNative.IsPedAlive(p) || p.IsInVehicle() || !ViceWantedCore.IsLawEnforcement(p)) continue;
                float pDist = p.Position.DistanceTo(player.Position);
                float maxPD = wantedLevel == 1 ? 55f : 95f;
                // Officers for whom the player's concealment is POOR are left out before the
                // line-of-sight call.
                if (pDist < maxPD && EvaluateConcealmentQuality(player, pDist) != ObservationQuality.POOR)
                {
                    if (Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, p.Handle, player.Handle, 17))
                    {
                        groundCount++;
                        if (primaryType == ObserverType.None) { primaryType = ObserverType.Ground; primaryHandle = p.Handle; }
                    }
                }
            }
        }
        
        currentAggregateLOS = (groundCount > 0 || vehCount > 0);
        
        if (currentAggregateLOS)
        {
            _timeSinceLastDirectSight = 0f;
            _debouncedAggregateLOS = true;
        }
        else
        {
            // Grace period — wait 4.5 seconds of continuous LOS loss before dropping visual tracking
            _timeSinceLastDirectSight += dt;
            // dt accumulates only over calls without sight; one sighting resets it to 0, so
            // tracking drops only after 4.5 s without any.
            if (_timeSinceLastDirectSight >= 4.5f)
            {
                _debouncedAggregateLOS = false;
            }
        }
        
        // Output state transition logs
        if (_debouncedAggregateLOS != _lastAggregateLOS || (currentAggregateLOS && primaryType != _lastPrimaryObserver))
        {
            // Logged when the smoothed state flips, or when a new primary observer type appears
            // while in sight, so steady frames write nothing.
            ViceWantedDiagnostics.Log($"[OBSERVATION] GroundObservers={groundCount} VehicleObservers={vehCount} | AggregateLOS={_debouncedAggregateLOS.ToString().ToUpper()} | Primary={primaryType} #{primaryHandle}", "INFO");
            _lastAggregateLOS = _debouncedAggregateLOS;
            _lastPrimaryObserver = primaryType;
            _lastPrimaryObserverHandle = primaryHandle;
        }
        
        // Returns the smoothed state, not this call's raw sight.
        return _debouncedAggregateLOS;
    }

    public void Reset()
    {
        _lastAggregateLOS = false;
        _debouncedAggregateLOS = false;
        _timeSinceLastDirectSight = 10f;
        _lastPrimaryObserver = ObserverType.None;
        _lastPrimaryObserverHandle = 0;
        TrackedHelicopters.Clear();
    }
}
