/*
 * Holds the per-case record that tracks evidence and crime counters for one suspect, plus two
 * simple camera-zone structs. CrimeCase collects counts of casualties, destroyed police vehicles,
 * explosions, reacquisitions, breaches and pursuit time, and folds them into a weighted severity
 * score. Its Current*Match flags feed two match tests. Escalation gates are one-shot.
 * TryConsumeGate marks a gate as used and snapshots the casualty total, the identification counter
 * and the severity score at that moment. The *GateHasNewEvidence methods later compare the live
 * values against those snapshots.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;

public class EvidenceRecord
{
    public EvidenceType Type;
    public EvidenceState State;
    public EvidenceSource Source;
    public int SourceEntityHandle;
    public int Timestamp;
    public float Confidence;
    public int TopDrawable;
    public int LegsDrawable;
    public int VehicleModelHash;
    public string VehicleName = string.Empty;
    /// <summary>
    /// The unchecked cast lets a negative int literal become a WeaponHash value.
    /// CrimeCase.KnownWeaponHash starts with the same value.
    /// </summary>
    public WeaponHash WeaponHash = unchecked((WeaponHash)(-1569615261));
    public string Details = string.Empty;
    public string CCTVCameraName = string.Empty;
}

public class CrimeCase
{
    public int ID = 0;
    public CrimeType PrimaryType = CrimeType.None;
    public Vector3 CrimeLocation = Vector3.Zero;
    public Vector3 LastKnownDirection = Vector3.Zero;
    public int CreatedGameTime = 0;
    public int LastCrimeGameTime = 0;
    public int ShotBurstCount = 0;
    public int ShotsInCurrentBurst = 0;
    public int LastShotGameTime = 0;
    public int CivilianCasualties = 0;
    public int PoliceCasualties = 0;
    public int OtherHumanPedDeaths = 0;
    public int ExplosionCount = 0;
    public int PoliceVehiclesDestroyed = 0;
    public int PoliceHelicoptersDestroyed = 0;
    public int NewReportedGunfireEvents = 0;
    public int PoliceAttackEvents = 0;
    public int ReacquisitionCount = 0;
    public int ContainmentBreachCount = 0;
    public int ExtremeCandidateStartTime = 0;
    public int IdentificationEventCounter = 0;
    public float SustainedPursuitSeconds = 0f;
    public int LastEscalationTime = 0;
    public GunfireIncident CurrentGunfireIncident = null;
    public bool SuspectConfirmed = false;
    public bool ReportedToDispatch = false;
    /// <summary>
    /// -1 lies outside the 0 to 4 range that GetMatchingEvidenceCount can return, so it never
    /// equals a real count.
    /// </summary>
    public int LastEvaluatedMatchCount = -1;

    public float ContinuousNoContactSeconds = 0f;
    public bool RobberyEventFiledThisCase = false;
    public bool ArmedCctvExposureFiledThisCase = false;

    public bool PlateScanInProgress = false;
    public float PlateScanTimer = 0f;
    public int PlateScanVehicleHandle = 0;
    public bool PlateConfirmedSuspectVehicle = false;
    public bool CCTVCaptured = false;
    public bool FaceIdentified = false;
    public bool CurrentFaceMatch = false;
    public bool ClothingIdentified = false;
    public bool CurrentClothingMatch = false;
    public bool ClothingRequiresFreshReportAfterDisguise = false;
    public bool VehicleIdentified = false;
    public bool CurrentVehicleMatch = false;
    public int KnownVehicleHandle = 0;
    public int KnownVehicleModelHash = 0;
    public bool WeaponIdentified = false;
    public bool CurrentWeaponMatch = false;

    public int FirearmReportedGameTime = 0;
    /// <summary>
    /// 120000 ms is 120 seconds of game time. HasActiveFirearmReport measures against this window.
    /// </summary>
    public const int FIREARM_REPORT_PERSIST_MS = 120000;

    public int PrimaryWitnessHandle = 0;
    public bool CurrentlyIdentifiedForPursuit = false;

    /// <summary>
    /// The three snapshot dictionaries below are written only by TryConsumeGate. Each gate gets at
    /// most one entry per dictionary, recorded on its first successful consume.
    /// </summary>
    public readonly HashSet<EscalationGate> ConsumedGates = new HashSet<EscalationGate>();
    public readonly Dictionary<EscalationGate, int> GateCasualtySnapshot = new Dictionary<EscalationGate, int>();
    public readonly Dictionary<EscalationGate, int> GateIdentificationSnapshot = new Dictionary<EscalationGate, int>();
    public readonly Dictionary<EscalationGate, int> GateSeveritySnapshot = new Dictionary<EscalationGate, int>();

    /// <summary>
    /// -1 is also the value LoadPersistentSuspect yields when no drawable is stored.
    /// </summary>
    public int KnownTopDrawable = -1;
    public int KnownLegsDrawable = -1;
    public string KnownVehicleName = string.Empty;
    public string KnownVehiclePlate = string.Empty;
    public WeaponHash KnownWeaponHash = unchecked((WeaponHash)(-1569615261));

    public readonly List<EvidenceRecord> EvidenceLedger = new List<EvidenceRecord>();
    public readonly HashSet<int> ProcessedVictimHandles = new HashSet<int>();
    public readonly HashSet<int> RegisteredWitnessHandles = new HashSet<int>();

    public readonly HashSet<EvidenceType> NotifiedEvidenceTypes = new HashSet<EvidenceType>();

    /// <summary>
    /// Counts four live flags, including weapon, so the result is 0 to 4.
    /// </summary>
    public int GetMatchingEvidenceCount()
    {
        int matches = 0;
        if (CurrentVehicleMatch) matches++;
        if (CurrentClothingMatch) matches++;
        if (CurrentFaceMatch) matches++;
        if (CurrentWeaponMatch) matches++;
        return matches;
    }

    /// <summary>
    /// Weapon is ignored here. At least two of face, clothing and vehicle must match. Face plus
    /// weapon counts as one and returns false, while face plus vehicle returns true.
    /// </summary>
    public bool HasMajorProfileMatch()
    {
        int matches = 0;
        if (CurrentFaceMatch) matches++;
        if (CurrentClothingMatch) matches++;
        if (CurrentVehicleMatch) matches++;
        return matches >= 2;
    }

    public int TotalHumanCasualties => CivilianCasualties + PoliceCasualties + OtherHumanPedDeaths;

    /// <summary>
    /// Zero means no report was made. A report made at game time 10000 is active at 129999 and
    /// inactive from 130000 on.
    /// </summary>
    public bool HasActiveFirearmReport(int nowGameTime)
    {
        return FirearmReportedGameTime != 0 && (nowGameTime - FirearmReportedGameTime) < FIREARM_REPORT_PERSIST_MS;
    }

    /// <summary>
    /// Only the first call for a gate returns true and records the snapshots. Later calls return
    /// false and leave those snapshots untouched, so the baseline stays at the first consume.
    /// </summary>
    public bool TryConsumeGate(EscalationGate gate)
    {
        if (ConsumedGates.Contains(gate)) return false;

        ConsumedGates.Add(gate);
        GateCasualtySnapshot[gate] = TotalHumanCasualties;
        GateIdentificationSnapshot[gate] = IdentificationEventCounter;
        GateSeveritySnapshot[gate] = ComputeSixStarSeverityScore();
        return true;
    }

    /// <summary>
    /// Police casualties are also part of TotalHumanCasualties, so each one adds 6. For example, 1
    /// civilian, 1 officer, 1 explosion and 60 s of pursuit give 4 + 4 + 6 + 2 (60/25 = 2.4,
    /// truncated) = 16.
    /// </summary>
    public int ComputeSixStarSeverityScore()
    {
        return (TotalHumanCasualties * 2)
             + (PoliceCasualties * 4)
             + (PoliceVehiclesDestroyed * 4)
             + (PoliceHelicoptersDestroyed * 10)
             + (ExplosionCount * 6)
             + (ReacquisitionCount * 3)
             + (ContainmentBreachCount * 6)
             + (int)(SustainedPursuitSeconds / 25f);
    }

    /// <summary>
    /// A gate with no snapshot, meaning it was never consumed, counts as having new evidence.
    /// Otherwise the casualty total must strictly exceed the snapshot.
    /// </summary>
    public bool CasualtyGateHasNewEvidence(EscalationGate gate)
    {
        if (!GateCasualtySnapshot.TryGetValue(gate, out int snapshot)) return true;
        return TotalHumanCasualties > snapshot;
    }

    /// <summary>
    /// The same rule as the casualty check, applied to the recomputed severity score.
    /// </summary>
    public bool SeverityGateHasNewEvidence(EscalationGate gate)
    {
        if (!GateSeveritySnapshot.TryGetValue(gate, out int snapshot)) return true;
        return ComputeSixStarSeverityScore() > snapshot;
    }

    /// <summary>
    /// Compares the identification counter against its snapshot, so only increments made after the
    /// gate was consumed count.
    /// </summary>
    public bool IdentificationGateHasNewEvidence(EscalationGate gate)
    {
        if (!GateIdentificationSnapshot.TryGetValue(gate, out int snapshot)) return true;
        return IdentificationEventCounter > snapshot;
    }

    /// <summary>
    /// The counter only ever rises. Each call can make IdentificationGateHasNewEvidence true for
    /// gates consumed earlier.
    /// </summary>
    public void RegisterFreshIdentificationEvent()
    {
        IdentificationEventCounter++;
    }
}

public struct CCTVZone
{
    public string Name;
    public Vector3 Position;
    public float Radius;

    /// <summary>
    /// The default radius is 22 units, while traffic cameras default to 26.
    /// </summary>
    public CCTVZone(string name, Vector3 pos, float radius = 22.0f)
    {
        Name = name;
        Position = pos;
        Radius = radius;
    }
}

public struct TrafficCameraZone
{
    public string Name;
    public Vector3 Position;
    public float Radius;

    public TrafficCameraZone(string name, Vector3 pos, float radius = 26.0f)
    {
        Name = name;
        Position = pos;
        Radius = radius;
    }
}
