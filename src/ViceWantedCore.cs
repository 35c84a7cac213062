/*
 * Holds the player's wanted state and mirrors it onto the game through SyncNativeEngine. That
 * state is one active crime case, a 0–5 star level with an optional sixth display star, an
 * internal pursuit state and a HUD state; the mirrored parts are the native wanted level and
 * police-ignore flag. Static helpers classify crimes, rank their severity and baseline stars, test
 * positions against fixed camera zones and keep CCTV warrants in an INI file. A case starts with
 * CreateNewCase or CreateNewCaseSilent, escalates through UpgradeCrimeType and
 * SetAuthoritativeWantedLevel, and ends through the guarded TryClearCase or the unconditional
 * ForceClear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

public class ViceWantedCore
{
    /// <summary>
    /// Authoritative star level; SetAuthoritativeWantedLevel keeps it within 0–5, and both clear
    /// paths write 0 directly.
    /// </summary>
    private int _wantedLevel = 0;
    private ViceWanted2.WantedState _hudState = ViceWanted2.WantedState.None;
    private InternalState _internalState = InternalState.Clear;
    
    /// <summary>
    /// Relative path shared by the save, lookup and delete helpers, so all three act on the same
    /// file.
    /// </summary>
    private const string CCTV_FILE = "scripts\\ViceCCTVWarrants.ini";
    private bool _policeThreatened = false;

    /// <summary>
    /// Ped type codes accepted by IsLawEnforcement before it falls back to relationship-group
    /// hashes.
    /// </summary>
    private const int PedTypeCop = 6;
    private const int PedTypeSwat = 27;
    private const int PedTypeArmy = 29;

    /// <summary>
    /// Idempotency cache: captures the last applied CanIgnore state to avoid
    /// redundant native writes per tick, mitigating CPU flooding.
    /// </summary>
    private bool? _lastAppliedPoliceIgnoreState = null;

    /// <summary>
    /// CheckCCTVProximity scans these zones in array order, so where zones overlap, the earlier
    /// entry's name is reported.
    /// </summary>
    public static readonly CCTVZone[] SurveillanceNetwork = new CCTVZone[]
    {
        new CCTVZone("24/7 Downtown Vinewood", new Vector3(373.875f, 325.846f, 103.566f), 22.0f),
        new CCTVZone("24/7 Strawberry", new Vector3(25.7f, -1347.3f, 29.5f), 22.0f),
        new CCTVZone("24/7 Little Seoul", new Vector3(-707.6f, -914.2f, 19.2f), 22.0f),
        new CCTVZone("LTD Gas Station Davis", new Vector3(-48.5f, -1757.5f, 29.4f), 25.0f),
        new CCTVZone("Fleeca Bank Hawick", new Vector3(314.1f, -278.8f, 54.1f), 26.0f)
    };

    /// <summary>
    /// Scanned in order by CheckTrafficCameraProximity with the same first-match rule as the CCTV
    /// zones.
    /// </summary>
    public static readonly TrafficCameraZone[] TrafficCameraNetwork = new TrafficCameraZone[]
    {
        new TrafficCameraZone("Olympic Fwy Eastbound", new Vector3(722.5f, -1004.2f, 24.1f), 30.0f),
        new TrafficCameraZone("Del Perro Fwy Downtown", new Vector3(-356.1f, -234.4f, 36.5f), 32.0f),
        new TrafficCameraZone("La Puerta Fwy LSIA", new Vector3(-998.4f, -2034.7f, 13.2f), 30.0f),
        new TrafficCameraZone("Palomino Fwy Interchange", new Vector3(1264.8f, -1532.6f, 53.4f), 32.0f),
        new TrafficCameraZone("Great Ocean Hwy Chumash", new Vector3(-2450.6f, 2520.1f, 17.5f), 35.0f),
        new TrafficCameraZone("Senora Fwy Grand Senora", new Vector3(1750.3f, 3324.8f, 41.2f), 35.0f)
    };

    /// <summary>
    /// Weapons that turn an unarmed or melee kill into Stabbing instead of Assault in
    /// ClassifyHomicideCauseOfDeath.
    /// </summary>
    public static readonly HashSet<WeaponHash> BladedMeleeWeapons = new HashSet<WeaponHash>
    {
        WeaponHash.Knife, WeaponHash.Dagger, WeaponHash.Bottle,
        WeaponHash.Machete, WeaponHash.SwitchBlade, WeaponHash.Hatchet
    };

    /// <summary>
    /// Static counter shared by every instance. Each case creation takes the current value and then
    /// advances it, so IDs run 300, 301, 302 and so on.
    /// </summary>
    private static int _nextCaseId = 300;
    public CrimeCase ActiveCase { get; private set; }

    // 6-Star Visual & Functional Visual Integrity Layer
    public bool SixStarVisualOnly { get; set; } = false;
    public int WantedLevel => _wantedLevel;
    /// <summary>
    /// Level used for game logic, never above 5.
    /// </summary>
    public int FunctionalWantedLevel => Math.Min(5, _wantedLevel);
    /// <summary>
    /// Shows 6 only when the level is 5 and SixStarVisualOnly is set; level 4 with the flag set
    /// still shows 4.
    /// </summary>
    public int DisplayedWantedLevel => (_wantedLevel == 5 && SixStarVisualOnly) ? 6 : _wantedLevel;
    public ViceWanted2.WantedState HudState => _hudState;
    public InternalState InternalState => _internalState;
    public bool PoliceThreatened => _policeThreatened;
    public Vector3 LastKnownPosition { get; set; } = Vector3.Zero;
    public Vector3 LastKnownDirection { get; set; } = Vector3.Zero;
    public Vector3 LastKnownVelocity { get; set; } = Vector3.Zero;
    /// <summary>
    /// Starting value before any case exists; both case creators reset it to
    /// WantedThresholds.SearchTimerBase.
    /// </summary>
    public float SearchTimer { get; set; } = 40.0f;
    public float WardrobeImmunityTimer { get; set; } = 0.0f;

    /// <summary>
    /// Returns the first zone whose radius contains pos, inclusive at the edge: a point exactly
    /// 22.0 units from a 22.0 zone counts. On no match the name is an empty string and the result
    /// is false.
    /// </summary>
    public static bool CheckCCTVProximity(Vector3 pos, out string cctvName)
    {
        for (int i = 0; i < SurveillanceNetwork.Length; i++)
        {
            if (pos.DistanceTo(SurveillanceNetwork[i].Position) <= SurveillanceNetwork[i].Radius)
            {
                cctvName = SurveillanceNetwork[i].Name;
                return true;
            }
        }
        cctvName = string.Empty;
        return false;
    }

    /// <summary>
    /// Same first-match, inclusive-radius scan as CheckCCTVProximity, over the traffic camera
    /// zones.
    /// </summary>
    public static bool CheckTrafficCameraProximity(Vector3 pos, out string camName)
    {
        for (int i = 0; i < TrafficCameraNetwork.Length; i++)
        {
            if (pos.DistanceTo(TrafficCameraNetwork[i].Position) <= TrafficCameraNetwork[i].Radius)
            {
                camName = TrafficCameraNetwork[i].Name;
                return true;
            }
        }
        camName = string.Empty;
        return false;
    }

    /// <summary>
    /// Writes three entries keyed by camera name under the Warrants, Coords and Cases sections, so
    /// a later warrant from the same camera overwrites the earlier one. Coordinates are stored with
    /// two decimals, e.g. "25.70,-1347.30,29.50". Failures are logged and swallowed, not thrown to
    /// the caller.
    /// </summary>
    public static void SaveCCTVWarrantToFile(string cameraName, Vector3 pos, int caseId)
    {
        try
        {
            var ini = ScriptSettings.Load(CCTV_FILE);
            ini.SetValue("Warrants", cameraName, true);
            ini.SetValue("Coords", cameraName, string.Format("{0:F2},{1:F2},{2:F2}", pos.X, pos.Y, pos.Z));
            ini.SetValue("Cases", cameraName, caseId);
            ini.Save();
            ViceWantedDiagnostics.Log("[CCTV FILE] Saved warrant for '" + cameraName + "' in " + CCTV_FILE, "INFO");
        }
        catch (Exception ex)
        {
            ViceWantedDiagnostics.Log("[CCTV FILE ERROR] Failed to save warrant: " + ex.Message, "INFO");
        }
    }

    /// <summary>
    /// A missing file, a missing key or any exception all yield false.
    /// </summary>
    public static bool HasActiveCCTVWarrant(string cameraName)
    {
        try
        {
            if (File.Exists(CCTV_FILE))
            {
                var ini = ScriptSettings.Load(CCTV_FILE);
                return ini.GetValue("Warrants", cameraName, false);
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Deletes the whole file rather than single keys, so every camera's warrant, coordinates and
    /// case ID go at once; a missing file does nothing.
    /// </summary>
    public static void ClearAllCCTVWarrants()
    {
        try
        {
            if (File.Exists(CCTV_FILE))
            {
                File.Delete(CCTV_FILE);
                ViceWantedDiagnostics.Log("[CCTV FILE] All CCTV warrants expunged upon bust.", "INFO");
            }
        }
        catch (Exception ex)
        {
            ViceWantedDiagnostics.Log("[CCTV FILE ERROR] Failed to clear warrants: " + ex.Message, "INFO");
        }
    }

    // --- Static Polisia Classification ---
    public static bool IsLawEnforcement(Ped ped)
    {
        // A null or no-longer-existing ped is never classed as law enforcement.
        if (ped == null || !ped.Exists()) return false;

        // Classification takes two passes, native ped type first and then relationship group. A
        // ped with another type still counts if its group matches.
        int pType = Function.Call<int>(Hash.GET_PED_TYPE, ped.Handle);
        if (pType == PedTypeCop || pType == PedTypeSwat || pType == PedTypeArmy)
        {
            return true;
        }

        // Compares the group hash with the hashes of the named groups, so security guards are
        // treated as law enforcement too.
        int relGroup = Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle);
        return relGroup == Game.GenerateHash("COP") ||
               relGroup == Game.GenerateHash("ARMY") ||
               relGroup == Game.GenerateHash("SECURITY_GUARD");
    }

    public static bool IsValidHumanPed(Ped ped)
    {
        if (ped == null || !ped.Exists()) return false;
        // Once the ped is known to exist, the human test is left to the IS_PED_HUMAN native.
        return Function.Call<bool>(Hash.IS_PED_HUMAN, ped.Handle);
    }

    // --- Explicit CoD Mapping ---
    public static CrimeType ClassifyHomicideCauseOfDeath(
        int victimHandle,
        int playerVehicleHandle,
        WeaponHash weaponHash,
        WeaponGroup weaponGroup,
        bool victimIsPolice)
    {
        // Checks run in a fixed order and the first hit wins: vehicle involvement, police victim,
        // unarmed or melee weapon, player in a vehicle without firing, then plain Homicide. An
        // officer run down by the player is therefore VehicularAssault, not PoliceMurder.
        int deathCause = Function.Call<int>(Hash.GET_PED_CAUSE_OF_DEATH, victimHandle);
        int damagingEntity = Function.Call<int>(Hash.GET_PED_SOURCE_OF_DEATH, victimHandle);
        
        // Either of two native cause-of-death hash values marks the death as vehicle-caused,
        // whoever was driving.
        bool causeIsVehicle = (deathCause == unchecked((int)0x07FC7D7A)) || 
                              (deathCause == unchecked((int)0xA3D1E0C4));
        
        // A handle of 0 means the player has no vehicle, which disables both this match and the
        // damage check below.
        bool damageIsPlayerVehicle = (playerVehicleHandle != 0 && damagingEntity == playerVehicleHandle);
        
        bool proximityDeath = false;
        if (playerVehicleHandle != 0)
        {
            // Catches kills where the player's vehicle damaged the victim even when another entity
            // is recorded as the source of death.
            proximityDeath = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, victimHandle, playerVehicleHandle, true);
        }

        if (causeIsVehicle || damageIsPlayerVehicle || proximityDeath)
        {
            return CrimeType.VehicularAssault;
        }

        if (victimIsPolice) return CrimeType.PoliceMurder;

        if (weaponGroup == WeaponGroup.Unarmed || weaponGroup == WeaponGroup.Melee)
        {
            // Unarmed kills never match the bladed set, so they always become Assault.
            return BladedMeleeWeapons.Contains(weaponHash) ? CrimeType.Stabbing : CrimeType.Assault;
        }

        Ped player = Game.Player.Character;
        // Final vehicle fallback: a kill with any other weapon group while the player sits in a
        // vehicle and is not shooting counts as vehicular.
        if (player != null && player.IsInVehicle() && !player.IsShooting) return CrimeType.VehicularAssault; 
        
        return CrimeType.Homicide;
    }

    /// <summary>
    /// Homicide is labelled "Shooting", and None or any unlisted type gets the default label.
    /// </summary>
    public static string DescribeCrimeType(CrimeType type)
    {
        switch (type)
        {
            case CrimeType.Trespassing: return "Trespassing";
            case CrimeType.Intimidation: return "Brandishing a weapon";
            case CrimeType.Assault: return "Assault";
            case CrimeType.Stabbing: return "Stabbing";
            case CrimeType.Homicide: return "Shooting";
            case CrimeType.VehicularAssault: return "Vehicular homicide";
            case CrimeType.Carjacking: return "Carjacking";
            case CrimeType.Robbery: return "Robbery";
            case CrimeType.PoliceAssault: return "Assault on an officer";
            case CrimeType.PoliceMurder: return "Officer down";
            case CrimeType.VehicleTheft: return "Vehicle theft";
            case CrimeType.Explosion: return "Explosion";
            case CrimeType.DischargeFirearm: return "Shots fired";
            case CrimeType.MeleeContact: return "Assault with a melee weapon";
            case CrimeType.StabbingContact: return "Assault with a bladed weapon";
            case CrimeType.VehicularContact: return "Assault with a vehicle";
            default: return "Suspicious activity";
        }
    }

    public static int GetBaselineWantedStars(CrimeType type)
    {
        // These five types start at two stars; every other type, None included, starts at one.
        if (type == CrimeType.VehicularAssault || type == CrimeType.PoliceAssault || type == CrimeType.Stabbing || type == CrimeType.Carjacking || type == CrimeType.Robbery)
        {
            return 2;
        }
        return 1;
    }

    /// <summary>
    /// Ranking used by UpgradeCrimeType; equal scores never replace each other, and None or
    /// unlisted types rank 0.
    /// </summary>
    private static int GetCrimeSeverity(CrimeType type)
    {
        switch (type)
        {
            case CrimeType.None: return 0;
            case CrimeType.Trespassing: return 1;
            case CrimeType.Intimidation: return 2;
            case CrimeType.DischargeFirearm: return 3;
            case CrimeType.MeleeContact: return 3;
            case CrimeType.StabbingContact: return 4;
            case CrimeType.VehicularContact: return 4;
            case CrimeType.Assault: return 5;
            case CrimeType.VehicleTheft: return 5;
            case CrimeType.Explosion: return 6;
            case CrimeType.Carjacking: return 6;
            case CrimeType.Stabbing: return 7;
            case CrimeType.PoliceAssault: return 7;
            case CrimeType.Robbery: return 7;
            case CrimeType.Homicide: return 8;
            case CrimeType.VehicularAssault: return 9;
            case CrimeType.PoliceMurder: return 10;
            default: return 0;
        }
    }

    /// <summary>
    /// Replaces the primary type only when the new one is strictly more severe. An Assault case (5)
    /// stays Assault on VehicleTheft (5) but becomes Stabbing (7). With no case nothing happens,
    /// and the wanted level is never changed here.
    /// </summary>
    public void UpgradeCrimeType(CrimeType newType)
    {
        if (ActiveCase == null) return;
        int existingSev = GetCrimeSeverity(ActiveCase.PrimaryType);
        int newSev = GetCrimeSeverity(newType);
        if (newSev <= existingSev) return;

        CrimeType old = ActiveCase.PrimaryType;
        ActiveCase.PrimaryType = newType;
        ViceWantedDiagnostics.Log(string.Format(
            "[CRIME UPGRADE] Case=#{0} {1} -> {2}", ActiveCase.ID, old, newType), "INFO");
    }

    public void SetAuthoritativeWantedLevel(int newLevel, string reason)
    {
        // Clamps into 0–5, so 7 becomes 5 and -1 becomes 0. An unchanged level returns early, so
        // no gates are released and no native sync runs.
        int clampedLevel = Math.Max(0, Math.Min(5, newLevel));
        if (_wantedLevel == clampedLevel) return;

        int oldLevel = _wantedLevel;
        _wantedLevel = clampedLevel;

        // Leaving level 5 drops the six-star display and re-opens the TierSixSeverity gate, so the
        // sixth star can be earned again.
        if (_wantedLevel < 5)
        {
            if (SixStarVisualOnly && ActiveCase != null)
            {
                ActiveCase.ConsumedGates.Remove(EscalationGate.TierSixSeverity);
            }
            SixStarVisualOnly = false;
        }

        // On a drop, every gate tied to a level above the new one is released. Going from 4 to 1
        // frees IdentifiedOrHostile, CoordinatedTactics, TacticalContainment and CitywideEmergency
        // but keeps ReportFiled.
        if (clampedLevel < oldLevel && ActiveCase != null)
        {
            if (clampedLevel < 1) ActiveCase.ConsumedGates.Remove(EscalationGate.ReportFiled);
            if (clampedLevel < 2) ActiveCase.ConsumedGates.Remove(EscalationGate.IdentifiedOrHostile);
            if (clampedLevel < 3) ActiveCase.ConsumedGates.Remove(EscalationGate.CoordinatedTactics);
            if (clampedLevel < 4) ActiveCase.ConsumedGates.Remove(EscalationGate.TacticalContainment);
            if (clampedLevel < 5) ActiveCase.ConsumedGates.Remove(EscalationGate.CitywideEmergency);
            
            ViceWantedDiagnostics.Log(string.Format(
                "[DECAY GATE RELEASE] {0} -> {1}. Escalation gates reset for re-acquisition.", oldLevel, clampedLevel), "INFO");
        }

        ViceWantedDiagnostics.Log(string.Format(
            "[WANTED] Authority level changed: {0} -> {1} (Reason: {2})", oldLevel, _wantedLevel, reason), "INFO");

        // Runs after all bookkeeping so the native wanted level matches the new _wantedLevel.
        SyncNativeEngine();
    }

    public void SyncNativeEngine()
    {
        // While the player is not playing, nothing is written and the ignore cache is left
        // untouched, so a later call applies the pending state.
        if (!Function.Call<bool>(Hash.IS_PLAYER_PLAYING, Game.Player.Handle)) return;

        int functionalLevel = Math.Min(5, _wantedLevel);
        if (Game.Player.WantedLevel != functionalLevel)
        {
            Game.Player.WantedLevel = functionalLevel;
        }

        Ped playerPed = Game.Player.Character;
        // "Hot" means the player is shooting now or the case's last shot was under 4500 ms ago.
        // Case creation stamps LastShotGameTime, so each new case starts hot for that window.
        bool isHotState = playerPed != null && playerPed.Exists() && 
                          (playerPed.IsShooting || 
                           (ActiveCase != null && (Game.GameTime - ActiveCase.LastShotGameTime < 4500)));

        bool desiredPoliceIgnoreState = false;
        if (ActiveCase != null)
        {
            bool hasCorroboratedEvidence = ActiveCase.GetMatchingEvidenceCount() >= 2 || ActiveCase.PlateScanInProgress;
            // Police ignore the player only with a case open, no active pursuit, fewer than two
            // matching evidence items, no plate scan and no recent shot. Example: a Reported case
            // with one evidence item and a last shot 6000 ms ago gives true, and a second evidence
            // item turns it false. Without a case the result is always false.
            desiredPoliceIgnoreState = (_internalState != InternalState.ActivePursuit) && (!hasCorroboratedEvidence) && (!isHotState);
        }

        // The native flag is written only when the decision changes or has never been applied.
        if (!_lastAppliedPoliceIgnoreState.HasValue || _lastAppliedPoliceIgnoreState.Value != desiredPoliceIgnoreState)
        {
            Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player.Handle, desiredPoliceIgnoreState);
            _lastAppliedPoliceIgnoreState = desiredPoliceIgnoreState;
        }
    }

    /// <summary>
    /// Replaces any existing case without clearing it and leaves the wanted level alone. The case
    /// is assigned before the state change so that SyncNativeEngine sees it.
    /// </summary>
    public void CreateNewCase(CrimeType type, Vector3 pos, Vector3 fwd)
    {
        ActiveCase = new CrimeCase
        {
            ID = _nextCaseId++,
            PrimaryType = type,
            CrimeLocation = pos,
            LastKnownDirection = fwd,
            CreatedGameTime = Game.GameTime,
            LastCrimeGameTime = Game.GameTime,
            LastShotGameTime = Game.GameTime,
            LastEscalationTime = Game.GameTime,
            ShotsInCurrentBurst = 1,
            ShotBurstCount = 0,
            ExplosionCount = (type == CrimeType.Explosion ? 1 : 0)
        };

        LastKnownPosition = pos;
        LastKnownDirection = fwd;
        LastKnownVelocity = Vector3.Zero;
        SearchTimer = WantedThresholds.SearchTimerBase;
        SixStarVisualOnly = false; 

        // If the state is already Reported, SetInternalState returns early, so no transition is
        // recorded and no native sync runs.
        SetInternalState(InternalState.Reported, "Case initialized");
        ViceWantedDiagnostics.Log(string.Format(
            "[CASE #{0}] Created: {1} at {2}", ActiveCase.ID, type, pos), "INFO");
    }

    /// <summary>
    /// Sets up the case the same way as CreateNewCase but with no state change, log entry or native
    /// sync; the internal state stays as it was.
    /// </summary>
    public void CreateNewCaseSilent(CrimeType type, Vector3 pos, Vector3 fwd)
    {
        ActiveCase = new CrimeCase
        {
            ID = _nextCaseId++,
            PrimaryType = type,
            CrimeLocation = pos,
            LastKnownDirection = fwd,
            CreatedGameTime = Game.GameTime,
            LastCrimeGameTime = Game.GameTime,
            LastShotGameTime = Game.GameTime,
            LastEscalationTime = Game.GameTime,
            ShotsInCurrentBurst = 1,
            ShotBurstCount = 0,
            ExplosionCount = (type == CrimeType.Explosion ? 1 : 0)
        };

        LastKnownPosition = pos;
        LastKnownDirection = fwd;
        LastKnownVelocity = Vector3.Zero;
        SearchTimer = WantedThresholds.SearchTimerBase;
        SixStarVisualOnly = false; 
    }

    /// <summary>
    /// Calls with the current state are ignored. Otherwise the transition text is stored in
    /// ViceWantedDiagnostics.LastCaseTransition and logged, then the new state takes effect and is
    /// synced.
    /// </summary>
    public void SetInternalState(InternalState newState, string reason)
    {
        if (_internalState == newState) return;
        string transitionMsg = string.Format("{0} -> {1} ({2})", _internalState, newState, reason);
        ViceWantedDiagnostics.LastCaseTransition = transitionMsg;
        ViceWantedDiagnostics.Log("[STATE] " + transitionMsg, "INFO");
        _internalState = newState;
        SyncNativeEngine();
    }

    public void SetHudState(ViceWanted2.WantedState state) { _hudState = state; }
    public void SetPoliceThreatened(bool threatened) { _policeThreatened = threatened; }

    /// <summary>
    /// Unconditional reset that sets fields directly rather than through SetInternalState, so
    /// LastCaseTransition is not updated. It writes the ignore flag, radar blips and native wanted
    /// level itself, and caches false to match the explicit native write.
    /// </summary>
    public void ForceClear(string reason)
    {
        int caseId = (ActiveCase != null) ? ActiveCase.ID : 0;
        ActiveCase = null;
        _wantedLevel = 0;
        SixStarVisualOnly = false;
        
        _policeThreatened = false;
        _internalState = InternalState.Clear;
        _hudState = ViceWanted2.WantedState.None;
        _lastAppliedPoliceIgnoreState = false;

        Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player.Handle, false);
        Function.Call(Hash.SET_POLICE_RADAR_BLIPS, true);
        // The native wanted level is written only while the player is playing.
        if (Function.Call<bool>(Hash.IS_PLAYER_PLAYING, Game.Player.Handle))
        {
            Game.Player.WantedLevel = 0;
        }

        // Reason must not be null. Only reasons containing busted, arrest, wasted, killed or dead,
        // matched in any letter case, also wipe the persistent suspect: "Player Wasted" wipes it,
        // "Timeout" keeps it.
        string reasonLower = reason.ToLower();
        bool wipeMemory = reasonLower.Contains("busted") || reasonLower.Contains("arrest") || 
                          reasonLower.Contains("wasted") || reasonLower.Contains("killed") || reasonLower.Contains("dead");
        if (wipeMemory)
        {
            CCTVDataManager.ClearPersistentSuspect();
        }

        ViceWantedDiagnostics.Log(string.Format(
            "[FORCE CLEARED] Case=#{0} Reason='{1}' Record cleared.", caseId, reason), "INFO");
    }

    /// <summary>
    /// Guards are checked in order and the first failure supplies failureReason: no case, visual
    /// contact, active pursuit, then a level above 1. Level 2 out of sight and not in pursuit fails
    /// with the level message.
    /// </summary>
    public bool TryClearCase(string reason, bool hasVisualContact, out string failureReason)
    {
        if (ActiveCase == null)
        {
            failureReason = "No active case";
            return false;
        }

        if (hasVisualContact)
        {
            failureReason = "Active visual contact maintained";
            return false;
        }

        if (_internalState == InternalState.ActivePursuit)
        {
            failureReason = "Pursuit is active";
            return false;
        }

        if (_wantedLevel > 1)
        {
            failureReason = string.Format("Wanted level is {0} (must decay to 1 before clearing)", _wantedLevel);
            return false;
        }

        int clearedCaseId = ActiveCase.ID;
        int clearedLevel = _wantedLevel;

        // Only a CCTV-captured case with a face or vehicle identification is saved as a persistent
        // suspect before the case is discarded.
        if (ActiveCase.CCTVCaptured)
        {
            if (ActiveCase.FaceIdentified || ActiveCase.VehicleIdentified)
            {
                CCTVDataManager.SavePersistentSuspect(ActiveCase);
            }
        }

        ActiveCase = null;
        _wantedLevel = 0;
        SixStarVisualOnly = false;
        _policeThreatened = false;
        // With ActiveCase already null, the sync inside SetInternalState computes false, finds it
        // cached and skips the write; the explicit native calls below set the flag. If the state
        // was already Clear, SetInternalState does nothing, including its native wanted-level
        // sync.
        _lastAppliedPoliceIgnoreState = false;
        SetInternalState(InternalState.Clear, reason);
        _hudState = ViceWanted2.WantedState.None;

        Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player.Handle, false);
        Function.Call(Hash.SET_POLICE_RADAR_BLIPS, true);

        failureReason = string.Empty;
        ViceWantedDiagnostics.Log(string.Format(
            "[CASE CLEARED] Case=#{0} ClearedFromLevel={1} Reason='{2}'", clearedCaseId, clearedLevel, reason), "INFO");

        return true;
    }
}
