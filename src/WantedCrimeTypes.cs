/// <summary>
/// Defines the plain enumerations that the wanted and crime logic passes around, covering
/// observers, responding agencies, dispatcher status, point sources, crime and evidence kinds,
/// evidence and internal states, observation quality and escalation gates. No member has an
/// explicit value, so members are numbered from 0 in declaration order, and the first member of
/// each type is its default.
/// </summary>
public enum ObserverType
{
    None,
    Ground,
    Vehicle,
    Helicopter
}

public enum ResponseAgency
{
    LocalPolice,
    TacticalNOOSE,
    FederalFIB,
    IAAUndercover,
    MilitaryExtreme
}

/// <summary>
/// Persisted as its int value, so members must keep their order.
/// </summary>
public enum DispatcherState
{
    NoCorruptDispatcher,
    ActiveCorruptDispatcher,
    DispatcherBurned
}

public enum VPSource
{
    Combat,
    Robbery,
    Laundering,
    Countermeasure,
    WantedEscape,
    Objective
}

public enum CrimeType
{
    /// <summary>
    /// An unassigned CrimeType field, or default(CrimeType), reads as None because None is 0.
    /// </summary>
    None,
    Trespassing,
    Intimidation,
    Assault,
    Stabbing,
    Homicide,
    VehicularAssault,
    Carjacking,
    Robbery,
    PoliceAssault,
    PoliceMurder,
    VehicleTheft,
    Explosion,
    DischargeFirearm,
    MeleeContact,
    StabbingContact,
    VehicularContact
}

public enum EvidenceSource
{
    None,
    Witness,
    CCTV,
    PoliceOfficer,
    SceneInvestigation
}

public enum EvidenceState
{
    INACTIVE,
    OBSERVED,
    CONFIRMED,
    HISTORICAL,
    SUPERSEDED
}

public enum EvidenceType
{
    CCTV,
    Face,
    Clothing,
    Vehicle,
    Weapon
}

public enum ObservationQuality
{
    NONE,
    POOR,
    PARTIAL,
    CLEAR
}

public enum EscalationGate
{
    ReportFiled,
    IdentifiedOrHostile,
    CoordinatedTactics,
    TacticalContainment,
    CitywideEmergency,
    TierSixSeverity
}

public enum InternalState
{
    Clear,
    Reported,
    Investigating,
    ActivePursuit,
    Searching,
    Decaying
}
