/*
 * Steers the ground police officers near the player and releases distant wreckage and bodies from
 * the entity pool. Every 300 ms, ProcessCombatAI gathers living law-enforcement peds within 160 m,
 * sets how the cop and player groups relate, and arms and configures each officer. It then sends
 * each one to a behavior chosen by its role; roles are handed out again every 3.5 s by distance
 * rank and a wanted-level queue. Per-officer timestamps in _lastTaskTimes hold back new native
 * tasks so that each scan does not restart them. All per-officer dictionaries are keyed by ped
 * handle and cleared together by CleanupAll. Separately, ProcessEntityPoolCleanup runs once a
 * second, tracks dead peds and wrecked vehicles within 200 m, and frees at most one of each kind
 * per pass when a cap is exceeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using LemonUI;
using LemonUI.Menus;

public class ViceWantedPoliceAI
{
    /// <summary>
    /// Tactical roles stored per officer in _officerRoles and turned into tasks by
    /// DispatchRoleBehavior. Investigator and RoadblockUnit are never placed in a role queue by
    /// AssignTacticalRoles, and SearchUnit has no branch of its own, so in a vehicle during pursuit
    /// it gets the default direct chase.
    /// </summary>
    public enum PoliceRole
    {
        Investigator,
        PrimaryPursuer,
        SecondaryPursuer,
        Flanker,
        Interceptor,
        ForwardBlocker,
        ContainmentUnit,
        TacticalAssault,
        SearchUnit,
        RoadblockUnit,
        FederalInterceptor,
        MilitaryBlocker
    }

    /// <summary>
    /// Game.GameTime of the last task issued to each officer, keyed by ped handle. Every behavior
    /// shares this one timestamp, so a role change does not reset the wait before the next task.
    /// The stale-officer pruning walks these keys, and ActiveCombatTrackerCount reports their
    /// count.
    /// </summary>
    private readonly Dictionary<int, int> _lastTaskTimes = new Dictionary<int, int>();
    private readonly Dictionary<int, int> _lastFireTimes = new Dictionary<int, int>();
    /// <summary>
    /// Written only by AssignTacticalRoles; an officer with no entry yet is treated as
    /// PrimaryPursuer by the per-officer loop.
    /// </summary>
    private readonly Dictionary<int, PoliceRole> _officerRoles = new Dictionary<int, PoliceRole>();
    /// <summary>
    /// Current patrol waypoint for each officer doing a search sweep, kept until the vehicle comes
    /// within 15 m of it.
    /// </summary>
    private readonly Dictionary<int, Vector3> _unitSearchTargets = new Dictionary<int, Vector3>();

    /// <summary>
    /// Shared generator for the random angle and radius of search waypoints.
    /// </summary>
    private static readonly Random _aiRand = new Random();
    private int _nextCombatScanTime = 0;
    private int _nextRamAttemptTime = 0;
    private int _nextRoleAssignmentTime = 0;
    /// <summary>
    /// Grows by 0.3 on each scan while the player sits in a vehicle below 0.5 m/s and resets
    /// otherwise. The "stationary" test in DispatchRoleBehavior needs more than 3 s, which takes
    /// about eleven consecutive scans.
    /// </summary>
    private float _playerStationarySeconds = 0f;
    /// <summary>
    /// Also reused as the retask interval for federal interceptors.
    /// </summary>
    private const int ROLE_INTERVAL_MS = 3500;

    /// <summary>
    /// Caps above which one tracked entity per list is released on each cleanup pass.
    /// </summary>
    private const int MAX_TRACKED_DEAD_PEDS = 20;
    private const int MAX_TRACKED_WRECKED_VEHICLES = 12;

    /// <summary>
    /// Handles are kept in the order first seen, so index 0 is the oldest tracked entity.
    /// </summary>
    private readonly List<int> _trackedDeadPedHandles = new List<int>();
    private readonly List<int> _trackedWreckedVehicleHandles = new List<int>();
    private int _nextEntityReleaseScanTime = 0;

    // Pool telemetry for diagnostics
    public int ActiveCombatTrackerCount => _lastTaskTimes.Count;

    /// <summary>
    /// Once per second, records newly seen dead peds and undriveable or destroyed vehicles within
    /// 200 m without duplicates. It then drops handles whose entities vanished and, for each list
    /// over its cap, releases one entry. For example, with 21 dead peds tracked and a cap of 20,
    /// one eligible ped is released per second until the count falls back to 20.
    /// </summary>
    public void ProcessEntityPoolCleanup(Ped player, CrimeCase activeCase)
    {
        if (Game.GameTime < _nextEntityReleaseScanTime)
        {
            return;
        }
        // The next scan is scheduled before any work, so an exception later in the pass still
        // keeps the one-second cadence.
        _nextEntityReleaseScanTime = Game.GameTime + 1000;

        var nearbyPeds = World.GetNearbyPeds(player.Position, 200f);
        foreach (var p in nearbyPeds)
        {
            if (p == null || !p.Exists())
            {
                continue;
            }

            if (p.IsDead)
            {
                if (!_trackedDeadPedHandles.Contains(p.Handle))
                {
                    _trackedDeadPedHandles.Add(p.Handle);
                }
            }
        }

        var nearbyVehicles = World.GetNearbyVehicles(player.Position, 200f);
        foreach (var v in nearbyVehicles)
        {
            if (v == null || !v.Exists())
            {
                continue;
            }

            // A vehicle counts as wreckage if it is merely undriveable, even while still alive.
            if (!v.IsDriveable || !v.IsAlive)
            {
                if (!_trackedWreckedVehicleHandles.Contains(v.Handle))
                {
                    _trackedWreckedVehicleHandles.Add(v.Handle);
                }
            }
        }

        // Pruning comes before the cap checks so that despawned entities do not count toward the
        // caps.
        PruneHandlesNoLongerExisting(_trackedDeadPedHandles);
        PruneHandlesNoLongerExisting(_trackedWreckedVehicleHandles);

        if (_trackedDeadPedHandles.Count > MAX_TRACKED_DEAD_PEDS)
        {
            TryCleanupOldestTracked(_trackedDeadPedHandles, activeCase, false);
        }

        if (_trackedWreckedVehicleHandles.Count > MAX_TRACKED_WRECKED_VEHICLES)
        {
            TryCleanupOldestTracked(_trackedWreckedVehicleHandles, activeCase, true);
        }
    }

    /// <summary>
    /// Walks from the oldest handle and removes vanished ones in place. It releases the first
    /// entity that passes IsSafeToRelease, then stops. Entities that fail the check stay where they
    /// are; if none passes, the list stays over its cap and the next pass tries again.
    /// </summary>
    private void TryCleanupOldestTracked(List<int> trackedHandles, CrimeCase activeCase, bool isVehicle)
    {
        for (int index = 0; index < trackedHandles.Count; index++)
        {
            int handle = trackedHandles[index];
            Entity entity = Entity.FromHandle(handle);
            if (entity == null || !entity.Exists())
            {
                trackedHandles.RemoveAt(index);
                // RemoveAt shifts the next handle into this index, so the index steps back to
                // check it.
                index--;
                continue;
            }

            if (IsSafeToRelease(handle, activeCase))
            {
                // Any exception from the release is swallowed, and the handle is still removed
                // below so it is not retried.
                try
                {
                    if (isVehicle)
                    {
                        Vehicle vehicle = entity as Vehicle;
                        if (vehicle != null && vehicle.Exists())
                        {
                            vehicle.MarkAsNoLongerNeeded();
                        }
                    }
                    else
                    {
                        Ped ped = entity as Ped;
                        if (ped != null && ped.Exists())
                        {
                            ped.MarkAsNoLongerNeeded();
                        }
                    }
                }
                catch
                {
                }
                trackedHandles.RemoveAt(index);
                // Only one entity is released per call, which spreads pool releases across passes.
                return;
            }
        }
    }

    /// <summary>
    /// Refuses release for anything visible on screen, for the vehicles the active crime case
    /// refers to, and for entities flagged as mission entities. Only handles that clear all three
    /// checks return true.
    /// </summary>
    private static bool IsSafeToRelease(int handle, CrimeCase activeCase)
    {
        if (Function.Call<bool>(Hash.IS_ENTITY_ON_SCREEN, handle))
        {
            return false;
        }

        if (activeCase != null)
        {
            if (activeCase.KnownVehicleHandle == handle)
            {
                return false;
            }
            if (activeCase.PlateScanVehicleHandle == handle)
            {
                return false;
            }
        }

        if (Function.Call<bool>(Hash.IS_ENTITY_A_MISSION_ENTITY, handle))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Iterates backwards so that RemoveAt never shifts an element that is still unvisited.
    /// </summary>
    private static void PruneHandlesNoLongerExisting(List<int> trackedHandles)
    {
        for (int index = trackedHandles.Count - 1; index >= 0; index--)
        {
            Entity entity = Entity.FromHandle(trackedHandles[index]);
            if (entity == null || !entity.Exists())
            {
                trackedHandles.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// The main per-scan driver. Order matters: throttle, prune stale trackers, full reset when
    /// there is no heat, update the stationary timer, gather officers, judge suspect
    /// identification, handle the calm one-star case, reassign roles on their own timer, set
    /// relationships, then arm, configure and dispatch each officer. lkp is the last known position
    /// passed in by the caller.
    /// </summary>
    public void ProcessCombatAI(Ped player, int wantedLevel, bool policeThreatened, Vector3 lkp, InternalState currentState)
    {
        if (Game.GameTime < _nextCombatScanTime)
        {
            return;
        }
        // The 0.3 s step used for the stationary timer depends on this 300 ms cadence.
        _nextCombatScanTime = Game.GameTime + 300;

        // Cleanup stale tasks out of bounds
        List<int> staleHandles = null;
        // An officer is stale when its entity is gone, dead, or farther than 160 m (the same
        // radius used to gather officers). Handles are collected first because removing from a
        // dictionary while enumerating its Keys would throw.
        foreach (int handle in _lastTaskTimes.Keys)
        {
            Entity e = Entity.FromHandle(handle);
            if (e != null && e.Exists() && !e.IsDead && e.Position.DistanceTo(player.Position) <= 160f)
                continue;
            if (staleHandles == null)
                staleHandles = new List<int>();
            staleHandles.Add(handle);
        }
        if (staleHandles != null)
        {
            for (int i = 0; i < staleHandles.Count; i++)
            {
                _lastTaskTimes.Remove(staleHandles[i]);
                _lastFireTimes.Remove(staleHandles[i]);
                _officerRoles.Remove(staleHandles[i]);
                _unitSearchTargets.Remove(staleHandles[i]);
            }
        }

        // With no wanted level and no threat to police, every per-officer record is dropped; role
        // timing and the stationary timer are left as they are.
        if (wantedLevel <= 0 && !policeThreatened)
        {
            CleanupAll();
            return;
        }

        // The scan runs once every 300 ms, so each scan adds that much stationary time.
        float dt = 0.3f;
        float playerSpeed = player.IsInVehicle() ? player.CurrentVehicle.Speed : player.Velocity.Length();
        // Only time spent in a vehicle counts; leaving the vehicle resets the timer.
        if (player.IsInVehicle() && playerSpeed < 0.5f)
            _playerStationarySeconds += dt;
        else
            _playerStationarySeconds = 0f;

        Ped[] nearbyPeds = World.GetNearbyPeds(player.Position, 160f);
        List<Ped> cops = new List<Ped>();

        for (int k = 0; k < nearbyPeds.Length; k++)
        {
            Ped p = nearbyPeds[k];
            if (p == player || p.Handle == player.Handle)
                continue;
            // Skips the player, dead peds, non-law peds, anyone in a helicopter or plane, and
            // officers that ViceWantedSixStar marks as roadblock peds, so those are left to their
            // own logic.
            if (!SafeNative.IsPedAlive(p) || !ViceWantedCore.IsLawEnforcement(p) || (p.IsInVehicle() && p.CurrentVehicle.Model.IsHelicopter || (p.IsInVehicle() && p.CurrentVehicle.Model.IsPlane)) || ViceWantedSixStar.IsRoadblockOfficerPed(p.Handle))
                continue;
            cops.Add(p);
        }

        if (cops.Count == 0)
            return;

        // The suspect counts as identified when the active case has at least two matching pieces
        // of evidence or a plate scan is running. With one match and no scan, officers stay in
        // non-combat behavior unless a pursuit is active.
        bool suspectIdentified = false;
        if (ViceWanted2.Instance != null && ViceWanted2.Instance.GetActiveCase() != null)
        {
            CrimeCase caseProfile = ViceWanted2.Instance.GetActiveCase();
            suspectIdentified = caseProfile.GetMatchingEvidenceCount() >= 2 || caseProfile.PlateScanInProgress;
        }

        // Calm one-star investigation. The first two officers in the order the game returned walk
        // or drive to lkp. Other officers in vehicles wander with sirens off, retasked at most
        // every 5 s, and other officers on foot get no task. The return skips role assignment,
        // arming and combat setup entirely.
        if (wantedLevel == 1 && !policeThreatened && currentState != InternalState.ActivePursuit)
        {
            for (int i = 0; i < cops.Count; i++)
            {
                Ped cop = cops[i];
                // Event blocking keeps officers on their scripted tasks instead of reacting to
                // nearby events.
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, cop.Handle, true);

                if (i < 2)
                {
                    ExecuteInvestigationTask(cop, lkp);
                }
                else
                {
                    if (cop.IsInVehicle())
                    {
                        int lastTime;
                        if (!_lastTaskTimes.TryGetValue(cop.Handle, out lastTime) || Game.GameTime - lastTime > 5000)
                        {
                            _lastTaskTimes[cop.Handle] = Game.GameTime;
                            Function.Call(Hash.CLEAR_PED_TASKS, cop.Handle);
                            Function.Call(Hash.SET_VEHICLE_SIREN, cop.CurrentVehicle.Handle, false);
                            Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, cop.Handle, cop.CurrentVehicle.Handle, 15.0f, 786468);
                        }
                    }
                }
            }
            return;
        }

        // Roles change at most every 3.5 s. In between, officers keep their roles, and officers
        // that arrive in between default to PrimaryPursuer until the next assignment.
        if (Game.GameTime >= _nextRoleAssignmentTime)
        {
            _nextRoleAssignmentTime = Game.GameTime + ROLE_INTERVAL_MS;
            AssignTacticalRoles(cops, player, wantedLevel, currentState);
        }

        int copGroupHash = Game.GenerateHash("COP");
        int playerGroupHash = Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, player.Handle);
        // Both directions get relationship value 5 only during an active pursuit, or when police
        // are threatened and the suspect is identified, and then also only when the wanted level
        // is at least 2 or police are threatened. Otherwise only the cop-to-player direction is
        // set, to 3, and the reverse direction keeps whatever it had.
        if ((currentState == InternalState.ActivePursuit || (policeThreatened && suspectIdentified)) && (wantedLevel >= 2 || policeThreatened))
        {
            Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 5, copGroupHash, playerGroupHash);
            Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 5, playerGroupHash, copGroupHash);
        }
        else
        {
            Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 3, copGroupHash, playerGroupHash);
        }

        // If roles were reassigned on this scan, the list was sorted in place, so officers are
        // handled nearest first.
        for (int m = 0; m < cops.Count; m++)
        {
            Ped cop = cops[m];
            float d = cop.Position.DistanceTo(player.Position);
            ArmOfficerForTier(cop, wantedLevel, d);
            // ConfigureCombatParameters turns event blocking off, so the blocking decision just
            // below must come after it or it would be overwritten.
            ConfigureCombatParameters(cop, wantedLevel);

            // Shooting by the player lifts event blocking even before a pursuit starts or the
            // suspect is identified.
            bool playerIsShooting = player.IsShooting && d < 180f;

            if (currentState != InternalState.ActivePursuit && !suspectIdentified && !playerIsShooting)
            {
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, cop.Handle, true);
            }
            else
            {
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, cop.Handle, false);
            }

            PoliceRole role;
            if (!_officerRoles.TryGetValue(cop.Handle, out role))
                role = PoliceRole.PrimaryPursuer;

            DispatchRoleBehavior(cop, role, player, d, wantedLevel, lkp, currentState, policeThreatened, suspectIdentified);
        }
    }

    /// <summary>
    /// Sorts the caller's list nearest first and hands out roles from a queue picked by search
    /// state or wanted level, cycling with modulo. For example, at wanted 3 with seven officers the
    /// roles are Primary, Secondary, Interceptor, ForwardBlocker, Flanker, Primary, Secondary.
    /// Vehicle-only roles fall back for officers without a driveable vehicle.
    /// </summary>
    private void AssignTacticalRoles(List<Ped> cops, Ped player, int wantedLevel, InternalState state)
    {
        cops.Sort((a, b) => a.Position.DistanceTo(player.Position).CompareTo(b.Position.DistanceTo(player.Position)));

        PoliceRole[] roleQueue;
        // The Searching and Reported states take precedence over the wanted level.
        if (state == InternalState.Searching || state == InternalState.Reported)
        {
            roleQueue = new PoliceRole[] {
                PoliceRole.SearchUnit,
                PoliceRole.ContainmentUnit,
                PoliceRole.SearchUnit,
                PoliceRole.ForwardBlocker
            };
        }
        else
        {
            switch (wantedLevel)
            {
                case 2:
                    roleQueue = new PoliceRole[] {
                        PoliceRole.PrimaryPursuer,
                        PoliceRole.SecondaryPursuer,
                        PoliceRole.Flanker
                    };
                    break;
                case 3:
                    roleQueue = new PoliceRole[] {
                        PoliceRole.PrimaryPursuer,
                        PoliceRole.SecondaryPursuer,
                        PoliceRole.Interceptor,
                        PoliceRole.ForwardBlocker,
                        PoliceRole.Flanker
                    };
                    break;
                case 4:
                    roleQueue = new PoliceRole[] {
                        PoliceRole.PrimaryPursuer,
                        PoliceRole.SecondaryPursuer,
                        PoliceRole.Interceptor,
                        PoliceRole.ForwardBlocker,
                        PoliceRole.ContainmentUnit,
                        PoliceRole.TacticalAssault
                    };
                    break;
                case 5:
                    roleQueue = new PoliceRole[] {
                        PoliceRole.PrimaryPursuer,
                        PoliceRole.FederalInterceptor,
                        PoliceRole.Interceptor,
                        PoliceRole.ForwardBlocker,
                        PoliceRole.Flanker,
                        PoliceRole.ContainmentUnit,
                        PoliceRole.TacticalAssault
                    };
                    break;
                // The default queue covers every level other than 2 to 5, including levels 0 and 1
                // that reach this point because police are threatened or a pursuit is active.
                default:
                    roleQueue = new PoliceRole[] {
                        PoliceRole.PrimaryPursuer,
                        PoliceRole.FederalInterceptor,
                        PoliceRole.Interceptor,
                        PoliceRole.MilitaryBlocker,
                        PoliceRole.ForwardBlocker,
                        PoliceRole.TacticalAssault,
                        PoliceRole.TacticalAssault,
                        PoliceRole.ContainmentUnit
                    };
                    break;
            }
        }

        for (int i = 0; i < cops.Count; i++)
        {
            PoliceRole assignedRole = roleQueue[i % roleQueue.Length];

            // Vehicle-dependent roles fall back when the officer has no driveable vehicle
            if (assignedRole == PoliceRole.ForwardBlocker || assignedRole == PoliceRole.Interceptor ||
                assignedRole == PoliceRole.Flanker || assignedRole == PoliceRole.FederalInterceptor ||
                assignedRole == PoliceRole.MilitaryBlocker)
            {
                if (!cops[i].IsInVehicle() || !SafeNative.IsVehicleDriveable(cops[i].CurrentVehicle))
                {
                    // The fallback is TacticalAssault at wanted 4 and above, otherwise
                    // PrimaryPursuer; the fallback is decided at assignment time and is not
                    // checked again when the officer later gets a vehicle.
                    assignedRole = wantedLevel >= 4 ? PoliceRole.TacticalAssault : PoliceRole.PrimaryPursuer;
                }
            }

            _officerRoles[cops[i].Handle] = assignedRole;
        }
    }

    /// <summary>
    /// A driver farther than 25 m from lkp is sent there at speed 18 with the siren off, at most
    /// every 5 s. Once within 25 m and below 2 m/s, the driver is told to leave the vehicle.
    /// Passengers get nothing. An officer on foot farther than 15 m runs to lkp at most every 3 s,
    /// unless the task-type check on 1 is active.
    /// </summary>
    private void ExecuteInvestigationTask(Ped cop, Vector3 lkp)
    {
        if (cop.IsInVehicle())
        {
            Vehicle v = cop.CurrentVehicle;
            if (v.Driver == cop)
            {
                float distToLkp = v.Position.DistanceTo(lkp);
                if (distToLkp > 25f)
                {
                    int lastTime;
                    if (!_lastTaskTimes.TryGetValue(cop.Handle, out lastTime) || Game.GameTime - lastTime > 5000)
                    {
                        _lastTaskTimes[cop.Handle] = Game.GameTime;
                        Function.Call(Hash.CLEAR_PED_TASKS, cop.Handle);
                        Function.Call(Hash.SET_VEHICLE_SIREN, v.Handle, false);
                        Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, cop.Handle, v.Handle, lkp.X, lkp.Y, lkp.Z, 18f, 1.0f, v.Model.Hash, 786468, 12f, true);
                    }
                }
                else
                {
                    if (v.Speed < 2.0f)
                    {
                        // This exit order is not throttled and is issued again on every scan while
                        // the car stays slow and within 25 m.
                        Function.Call(Hash.TASK_LEAVE_VEHICLE, cop.Handle, v.Handle, 256);
                    }
                }
            }
        }
        else
        {
            float dist = cop.Position.DistanceTo(lkp);
            if (dist > 15f)
            {
                bool aiming = Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, cop.Handle, 1);
                if (!aiming)
                {
                    int lastTime;
                    if (!_lastTaskTimes.TryGetValue(cop.Handle, out lastTime) || Game.GameTime - lastTime > 3000)
                    {
                        _lastTaskTimes[cop.Handle] = Game.GameTime;
                        Function.Call(Hash.CLEAR_PED_TASKS, cop.Handle);
                        cop.Task.RunTo(lkp);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Picks a weapon by wanted level and distance. Any level outside 1 to 5 uses the last pair.
    /// For example, at wanted 4 an officer 30 m away gets CarbineRifle and one 20 m away gets
    /// PumpShotgun. The weapon is given again, with 9999 rounds, only when the current one differs,
    /// so each crossing of a distance band swaps weapons.
    /// </summary>
    private void ArmOfficerForTier(Ped cop, int wantedLevel, float dist)
    {
        WeaponHash desiredWeapon;
        if (wantedLevel == 1)
            desiredWeapon = WeaponHash.StunGun;
        else if (wantedLevel == 2)
            desiredWeapon = WeaponHash.CombatPistol;
        else if (wantedLevel == 3)
            desiredWeapon = dist > 22f ? WeaponHash.PumpShotgun : WeaponHash.CombatPistol;
        else if (wantedLevel == 4)
            desiredWeapon = dist > 26f ? WeaponHash.CarbineRifle : WeaponHash.PumpShotgun;
        else if (wantedLevel == 5)
            desiredWeapon = dist > 30f ? WeaponHash.SpecialCarbine : WeaponHash.HeavyShotgun;
        else
            desiredWeapon = dist > 35f ? WeaponHash.CombatMG : WeaponHash.SpecialCarbineMk2;

        if (cop.Weapons.Current == null || cop.Weapons.Current.Hash != desiredWeapon)
        {
            cop.Weapons.Give(desiredWeapon, 9999, true, true);
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, cop.Handle, (int)desiredWeapon, true);
        }
    }

    private void ConfigureCombatParameters(Ped cop, int wantedLevel)
    {
        // Accuracy is 25 + 11 per star, capped at 90: wanted 3 gives 58, wanted 5 gives 80, and
        // wanted 6 would give 91 and is clamped to 90.
        int accuracy = Math.Min(90, 25 + (wantedLevel * 11));
        // Combat ability is 0 below two stars, 1 at two or three stars, and 2 from four stars up.
        int combatAbility = wantedLevel >= 4 ? 2 : (wantedLevel >= 2 ? 1 : 0);
        Function.Call(Hash.SET_PED_COMBAT_ABILITY, cop.Handle, combatAbility);
        Function.Call(Hash.SET_PED_COMBAT_RANGE, cop.Handle, wantedLevel >= 4 ? 2 : 1);
        Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, cop.Handle, 2);
        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, cop.Handle, 0, true);
        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, cop.Handle, 1, true);
        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, cop.Handle, 2, true);
        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, cop.Handle, 3, true);
        // Attributes 5 and 46 depend on the tier (three and four stars); the others are set on
        // every call.
        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, cop.Handle, 5, wantedLevel >= 3);
        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, cop.Handle, 46, wantedLevel >= 4);
        Function.Call(Hash.SET_PED_ACCURACY, cop.Handle, accuracy);
        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, cop.Handle, false);
    }

    /// <summary>
    /// Checks run in a fixed order. First, combat is cancelled when the suspect is unconfirmed.
    /// Officers in vehicles then either dismount, do drive-bys as passengers, sweep, or follow
    /// their pursuit role. Officers on foot try an arrest, then act on their role, then close
    /// distance by range.
    /// </summary>
    private void DispatchRoleBehavior(Ped cop, PoliceRole role, Ped player, float dist, int wantedLevel, Vector3 lkp, InternalState currentState, bool policeThreatened, bool suspectIdentified)
    {
        // "Stationary" only applies while the player is in a vehicle and the 0.3 s timer has
        // passed 3 s.
        bool playerStationary = player.IsInVehicle() && _playerStationarySeconds > 3f;
        bool playerOnFoot = !player.IsInVehicle();

        // Outside pursuit and without identification, an officer already fighting the player has
        // its tasks cleared on every scan.
        if (currentState != InternalState.ActivePursuit && !suspectIdentified && Function.Call<bool>(Hash.IS_PED_IN_COMBAT, cop.Handle, player.Handle))
        {
            Function.Call(Hash.CLEAR_PED_TASKS, cop.Handle);
        }

        if (cop.IsInVehicle())
        {
            Vehicle veh = cop.CurrentVehicle;
            bool isDriver = veh.Driver == cop;

            bool suppressionRequired = role == PoliceRole.TacticalAssault && dist < 42f;
            // && binds tighter than ||, so an undriveable vehicle forces an exit at any distance.
            // Otherwise the officer exits only within 35 m of a player who is on foot or
            // stationary, or within that range as TacticalAssault. The exit order repeats at most
            // every 2.5 s, and the return stops any other task that scan.
            if (!veh.IsDriveable || dist < 35f && (playerOnFoot || playerStationary || suppressionRequired))
            {
                int lastTime;
                if (!_lastTaskTimes.TryGetValue(cop.Handle, out lastTime) || Game.GameTime - lastTime > 2500)
                {
                    _lastTaskTimes[cop.Handle] = Game.GameTime;
                    Function.Call(Hash.TASK_LEAVE_VEHICLE, cop.Handle, veh.Handle, 256);
                }
                return;
            }

            // Passengers do drive-by fire only during a pursuit or after identification, reissued
            // at most every 2 s.
            if (!isDriver)
            {
                if (currentState != InternalState.ActivePursuit && !suspectIdentified)
                    return;

                int lastTime;
                if (!_lastTaskTimes.TryGetValue(cop.Handle, out lastTime) || Game.GameTime - lastTime > 2000)
                {
                    _lastTaskTimes[cop.Handle] = Game.GameTime;
                    Function.Call(Hash.TASK_DRIVE_BY, cop.Handle, player.Handle, 0, 0f, 0f, 0f, 75f, 75, true, Game.GenerateHash("FIRING_PATTERN_BURST_FIRE_DRIVEBY"));
                }
                return;
            }

            // Drivers outside an active pursuit sweep the area. A new sweep is issued when the
            // task-type check on 2 is active, when the officer has no timestamp, or when 6.5 s
            // have passed.
            if (currentState != InternalState.ActivePursuit)
            {
                int lastTime;
                if (Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, cop.Handle, 2) || !_lastTaskTimes.TryGetValue(cop.Handle, out lastTime) || Game.GameTime - lastTime > 6500)
                {
                    ExecuteSearchSweep(cop, veh, lkp);
                }
                return;
            }

                // Only drivers in an active pursuit reach this switch; roles without a case here
                // get the direct chase.
                switch (role)
                {
                    case PoliceRole.SecondaryPursuer:
                        ExecuteStaggeredFollow(cop, veh, player);
                        break;
                    case PoliceRole.Flanker:
                        ExecuteFlankingRoute(cop, veh, player);
                        break;
                    case PoliceRole.Interceptor:
                    case PoliceRole.FederalInterceptor:
                        ExecuteInterceptorCutoff(cop, veh, player, dist, role == PoliceRole.FederalInterceptor);
                        break;
                    case PoliceRole.ForwardBlocker:
                    case PoliceRole.MilitaryBlocker:
                        ExecuteForwardBlock(cop, veh, player, role == PoliceRole.MilitaryBlocker);
                        break;
                    case PoliceRole.ContainmentUnit:
                        ExecuteCordonHold(cop, veh, lkp);
                        break;
                    case PoliceRole.PrimaryPursuer:
                    default:
                        ExecuteDirectChase(cop, veh, player, wantedLevel);
                        break;
                }
                return;
        }

        // An officer on foot attempts an arrest within 20 m when the player has sat still in a
        // vehicle for more than 3 s, police are not threatened and the wanted level is at most 2.
        if (playerStationary && !policeThreatened && wantedLevel <= 2 && dist < 20f)
        {
            int lastTime;
            if (!_lastTaskTimes.TryGetValue(cop.Handle, out lastTime) || Game.GameTime - lastTime > 3000)
            {
                _lastTaskTimes[cop.Handle] = Game.GameTime;
                Function.Call(Hash.TASK_ARREST_PED, cop.Handle, player.Handle);
            }
            return;
        }

        // TacticalAssault on foot attacks the player only during a pursuit or after
        // identification, at most every 2.5 s; otherwise it stands idle.
        if (role == PoliceRole.TacticalAssault)
        {
            if (currentState != InternalState.ActivePursuit && !suspectIdentified)
                return;

            int lastTime;
            if (!_lastTaskTimes.TryGetValue(cop.Handle, out lastTime) || Game.GameTime - lastTime > 2500)
            {
                _lastTaskTimes[cop.Handle] = Game.GameTime;
                Function.Call(Hash.TASK_COMBAT_PED, cop.Handle, player.Handle, 0, 16);
            }
        }
        else if (role == PoliceRole.ContainmentUnit)
        {
            int lastTime;
            if (!_lastTaskTimes.TryGetValue(cop.Handle, out lastTime) || Game.GameTime - lastTime > 4000)
            {
                _lastTaskTimes[cop.Handle] = Game.GameTime;
                // The hold point lies 40 m from lkp on the line from lkp through the officer. For
                // example, an officer 10 m east of lkp runs to 40 m east of it.
                Vector3 hold = lkp + (cop.Position - lkp).Normalized * 40f;
                cop.Task.RunTo(hold);
            }
        }
        else if (dist <= 65f)
        {
            if (currentState != InternalState.ActivePursuit && !suspectIdentified)
            {
                int lastTime;
                if (!_lastTaskTimes.TryGetValue(cop.Handle, out lastTime) || Game.GameTime - lastTime > 4000)
                {
                    _lastTaskTimes[cop.Handle] = Game.GameTime;
                    Function.Call(Hash.CLEAR_PED_TASKS, cop.Handle);
                    if (cop.Position.DistanceTo(lkp) < 20f)
                    {
                        Function.Call(Hash.TASK_WANDER_STANDARD, cop.Handle, 10f, 10);
                    }
                    else
                    {
                        cop.Task.RunTo(lkp);
                    }
                }
                return;
            }

            {
                int lastTime;
                if (!_lastTaskTimes.TryGetValue(cop.Handle, out lastTime) || Game.GameTime - lastTime > 3000)
                {
                    _lastTaskTimes[cop.Handle] = Game.GameTime;
                    // With a pursuit or identification, the combat order is renewed at most every
                    // 3 s.
                    Function.Call(Hash.TASK_COMBAT_PED, cop.Handle, player.Handle, 0, 16);
                }
            }
        }
        else
        {
            int lastTime;
            if (!_lastTaskTimes.TryGetValue(cop.Handle, out lastTime) || Game.GameTime - lastTime > 2500)
            {
                _lastTaskTimes[cop.Handle] = Game.GameTime;
                // Beyond 65 m, the officer runs to the player's position at the moment of tasking,
                // renewed at most every 2.5 s.
                cop.Task.RunTo(player.Position);
            }
        }
    }

    /// <summary>
    /// Renews the chase at most every 3 s with the siren on. At three stars and up the driver is
    /// fully aggressive and aims for a 2 m pursuit distance; below three stars it uses 0.8 and 5 m.
    /// </summary>
    private void ExecuteDirectChase(Ped cop, Vehicle veh, Ped player, int wantedLevel)
    {
        int lastTime;
        if (!_lastTaskTimes.TryGetValue(cop.Handle, out lastTime) || Game.GameTime - lastTime > 3000)
        {
            _lastTaskTimes[cop.Handle] = Game.GameTime;
            Function.Call(Hash.SET_VEHICLE_SIREN, veh.Handle, true);
            float chaseRange = wantedLevel >= 3 ? 2f : 5f;
            Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, cop.Handle, wantedLevel >= 3 ? 1f : 0.8f);
            Function.Call(Hash.TASK_VEHICLE_CHASE, cop.Handle, player.Handle);
            // The ideal distance is set after the chase task, because it applies to that active
            // chase.
            Function.Call(Hash.SET_TASK_VEHICLE_CHASE_IDEAL_PURSUIT_DISTANCE, cop.Handle, chaseRange);
        }
    }

    /// <summary>
    /// Drives toward a point 26 m behind the player and 14 m to one side, at speed 38, renewed
    /// every 3.2 s. The side follows handle parity, so officers with even and odd handles trail on
    /// opposite sides.
    /// </summary>
    private void ExecuteStaggeredFollow(Ped cop, Vehicle veh, Ped player)
    {
        int lastTime;
        if (!_lastTaskTimes.TryGetValue(cop.Handle, out lastTime) || Game.GameTime - lastTime > 3200)
        {
            _lastTaskTimes[cop.Handle] = Game.GameTime;
            Function.Call(Hash.SET_VEHICLE_SIREN, veh.Handle, true);
            Vector3 followPos = player.Position - player.ForwardVector * 26.0f + player.RightVector * (cop.Handle % 2 == 0 ? 14f : -14f);
            Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, cop.Handle, veh.Handle, followPos.X, followPos.Y, followPos.Z, 38.0f, 1.0f, veh.Model.Hash, 0x40000, 8f, true);
        }
    }

    /// <summary>
    /// Aims 48 m to the player's side and 24 m ahead, with the side again set by handle parity, at
    /// speed 44, renewed every 3.8 s.
    /// </summary>
    private void ExecuteFlankingRoute(Ped cop, Vehicle veh, Ped player)
    {
        int lastTime;
        if (!_lastTaskTimes.TryGetValue(cop.Handle, out lastTime) || Game.GameTime - lastTime > 3800)
        {
            _lastTaskTimes[cop.Handle] = Game.GameTime;
            Function.Call(Hash.SET_VEHICLE_SIREN, veh.Handle, true);
            float sideDir = cop.Handle % 2 == 0 ? 1f : -1f;
            Vector3 flankTarget = player.Position + player.RightVector * sideDir * 48.0f + player.ForwardVector * 24.0f;
            Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, cop.Handle, veh.Handle, flankTarget.X, flankTarget.Y, flankTarget.Z, 44.0f, 1.0f, veh.Model.Hash, 0x40000, 6f, true);
        }
    }

    private void ExecuteInterceptorCutoff(Ped cop, Vehicle veh, Ped player, float dist, bool isFederal)
    {
        int lastTime;
        if (!_lastTaskTimes.TryGetValue(cop.Handle, out lastTime) || Game.GameTime - lastTime > (isFederal ? ROLE_INTERVAL_MS : 4500))
        {
            _lastTaskTimes[cop.Handle] = Game.GameTime;
            Function.Call(Hash.SET_VEHICLE_SIREN, veh.Handle, true);
            Vector3 pVel = player.IsInVehicle() ? player.CurrentVehicle.Velocity : player.Velocity;
            // The lead time is distance over the cop's speed, with that speed floored at 20 and
            // the result capped at 2.2 s. For example, 80 m at 25 m/s gives 3.2 s, capped to 2.2;
            // a player doing 30 m/s is then aimed 66 m ahead.
            float interceptTime = Math.Min(dist / Math.Max(veh.Speed, 20f), 2.2f);
            Vector3 targetPos = player.Position + pVel * interceptTime;
            OutputArgument outVec = new OutputArgument();
            OutputArgument outHeading = new OutputArgument();
            // The predicted point snaps to the nearest vehicle node when one is found; otherwise
            // the raw prediction is used.
            if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, targetPos.X, targetPos.Y, targetPos.Z, outVec, outHeading, 1, 3.0f, 0.0f))
            {
                targetPos = outVec.GetResult<Vector3>();
            }
            Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, cop.Handle, 1.0f);
            // Federal interceptors drive faster and are retasked every 3.5 s instead of every 4.5
            // s.
            float jamSpeed = isFederal ? 58f : 50f;
            Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, cop.Handle, veh.Handle, targetPos.X, targetPos.Y, targetPos.Z, jamSpeed, 1.0f, veh.Model.Hash, 0x40000, 2f, true);
        }
    }

    private void ExecuteForwardBlock(Ped cop, Vehicle veh, Ped player, bool isMilitary)
    {
        int lastTime;
        if (!_lastTaskTimes.TryGetValue(cop.Handle, out lastTime) || Game.GameTime - lastTime > 5000)
        {
            _lastTaskTimes[cop.Handle] = Game.GameTime;
            // Military blockers aim farther ahead. Vector3.Zero from FindAheadIntersection means
            // no road node was found, and the unit then falls back to a plain chase.
            Vector3 roadAhead = FindAheadIntersection(player, isMilitary ? 140.0f : 110.0f);
            if (roadAhead != Vector3.Zero)
            {
                Function.Call(Hash.SET_VEHICLE_SIREN, veh.Handle, true);
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, cop.Handle, veh.Handle, roadAhead.X, roadAhead.Y, roadAhead.Z, 48f, 1.0f, veh.Model.Hash, 0x40000, 5f, true);
            }
            else
            {
                Function.Call(Hash.TASK_VEHICLE_CHASE, cop.Handle, player.Handle);
            }
        }
    }

    /// <summary>
    /// A unit farther than 85 m from lkp drives there at speed 26. Closer units park at their
    /// current position and heading. Both orders renew at most every 6 s.
    /// </summary>
    private void ExecuteCordonHold(Ped cop, Vehicle veh, Vector3 lkp)
    {
        int lastTime;
        if (!_lastTaskTimes.TryGetValue(cop.Handle, out lastTime) || Game.GameTime - lastTime > 6000)
        {
            _lastTaskTimes[cop.Handle] = Game.GameTime;
            Function.Call(Hash.SET_VEHICLE_SIREN, veh.Handle, true);
            if (veh.Position.DistanceTo(lkp) > 85f)
            {
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, cop.Handle, veh.Handle, lkp.X, lkp.Y, lkp.Z, 26f, 1.0f, veh.Model.Hash, 0x40000, 15f, true);
            }
            else
            {
                Function.Call(Hash.TASK_VEHICLE_PARK, cop.Handle, veh.Handle, veh.Position.X, veh.Position.Y, veh.Position.Z, veh.Heading, 1, 20, false);
            }
        }
    }

    /// <summary>
    /// Stamps its own timestamp because the caller only checks the time. The search centre moves to
    /// the decoy beacon position when one is active, otherwise to the spoofed GPS position when
    /// that is active.
    /// </summary>
    private void ExecuteSearchSweep(Ped cop, Vehicle veh, Vector3 lkp)
    {
        _lastTaskTimes[cop.Handle] = Game.GameTime;
        Vector3 actualLead = lkp;
        if (ViceCountermeasures.IsDecoyBeaconActive)
        {
            actualLead = ViceCountermeasures.DecoyLeadPosition;
        }
        else if (ViceCountermeasures.IsGpsSpooferActive)
        {
            actualLead = ViceCountermeasures.SpoofedGpsPosition;
        }

        Vector3 target;
        // A new waypoint is drawn when there is none or the vehicle is within 15 m of it. The
        // angle is uniform and the radius runs from 35 to 110 m around the search centre. For
        // example, angle 0 and radius 50 give the centre plus (50, 0, 0), then snapped to the
        // nearest road node if one is found.
        if (!_unitSearchTargets.TryGetValue(cop.Handle, out target) || veh.Position.DistanceTo(target) < 15f)
        {
            float angle = (float)(_aiRand.NextDouble() * Math.PI * 2.0);
            float radius = 35f + (float)(_aiRand.NextDouble() * 75.0);
            Vector3 offset = new Vector3((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius, 0f);
            Vector3 candidate = actualLead + offset;
            OutputArgument roadCoord = new OutputArgument();
            OutputArgument roadHead = new OutputArgument();
            target = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, candidate.X, candidate.Y, candidate.Z, roadCoord, roadHead, 1, 3.0f, 0.0f)
                ? roadCoord.GetResult<Vector3>()
                : candidate;
            _unitSearchTargets[cop.Handle] = target;
        }

        // Tasks are cleared and the sweep reissued even when the waypoint is unchanged.
        Function.Call(Hash.CLEAR_PED_TASKS, cop.Handle);
        Function.Call(Hash.SET_VEHICLE_SIREN, veh.Handle, false);
        Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, cop.Handle, veh.Handle, target.X, target.Y, target.Z, 18f, 1.0f, veh.Model.Hash, 786468, 8f, true);
    }

    /// <summary>
    /// Uses the vehicle's direction of travel above 2 m/s, otherwise the way the player faces. It
    /// projects that distance ahead and returns the closest vehicle node to that point, not
    /// necessarily a junction. It returns Vector3.Zero when no node is found, and callers treat
    /// Zero as "none".
    /// </summary>
    private static Vector3 FindAheadIntersection(Ped player, float distanceAhead)
    {
        Vector3 heading = player.IsInVehicle() && player.CurrentVehicle.Velocity.Length() > 2.0f
            ? player.CurrentVehicle.Velocity.Normalized
            : player.ForwardVector.Normalized;

        Vector3 projected = player.Position + (heading * distanceAhead);
        OutputArgument roadCoord = new OutputArgument();
        OutputArgument roadHead = new OutputArgument();
        bool found = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, projected.X, projected.Y, projected.Z, roadCoord, roadHead, 1, 3.0f, 0.0f);
        return found ? roadCoord.GetResult<Vector3>() : Vector3.Zero;
    }

    public void ProcessPredictiveInterceptionAndRamming(Ped player)
    {
    }

    /// <summary>
    /// Clears only the per-officer dictionaries; the tracked dead and wreck lists, the stationary
    /// timer and the scan schedules stay as they are.
    /// </summary>
    public void CleanupAll()
    {
        _lastTaskTimes.Clear();
        _lastFireTimes.Clear();
        _officerRoles.Clear();
        _unitSearchTargets.Clear();
    }
}
