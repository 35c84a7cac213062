/*
 * Runs a custom wanted system once per frame. Each tick reads the player's state and runs the
 * crime sensors: gunfire, melee, vehicle hits, bodies, destroyed police vehicles, witnesses and
 * cameras. The sensors open or upgrade a CrimeCase held by the shared ViceWantedCore.
 * ProcessObservationAndPursuit moves that case between Reported, Searching and ActivePursuit and
 * cools heat, while EvaluateAuthoritativeWantedLevel raises stars one gated rung per second. Most
 * scanners throttle themselves with their own next-run timestamps in game milliseconds. Static
 * members expose the running instance, the bribe hooks and the INI-backed HUD settings to the rest
 * of the program.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// ViceWanted 2.0 - Unified Main Orchestrator
/// </summary>
public class ViceWanted2 : Script
{
    /// <summary>
    /// Set in the constructor and null until then, so the static helpers below check it before
    /// reaching into the core.
    /// </summary>
    public static ViceWanted2 Instance { get; private set; }

    private const string TXD = "VicePoint";
    public const string StarTextureDict = "VicePoint";

    /// <summary>
    /// These two fields drive a short decoy display: while Game.GameTime is below BribeFakeEndTime
    /// and the real displayed level is zero, OnTick draws BribeFakeStars as hollow stars and
    /// HasWantedLevel reports true.
    /// </summary>
    public static int BribeFakeStars = 0;
    public static int BribeFakeEndTime = 0;
    
    /// <summary>
    /// True when any source of stars is showing: the core's displayed level, the native game wanted
    /// level, a menu or weapon-HUD preview, or the bribe decoy window. The checks run in that order
    /// and the first hit returns.
    /// </summary>
    public static bool HasWantedLevel 
    { 
        get 
        { 
            if (Instance != null && Instance._core.DisplayedWantedLevel > 0)
                return true;
            if (Function.Call<int>(Hash.GET_PLAYER_WANTED_LEVEL, Game.Player.Handle) > 0)
                return true;
            if (ViceMenu.ForceWantedPreview || ViceWeaponHUD.PreviewState == ViceWeaponHUD.WeaponHudPreviewState.WantedOnly || ViceWeaponHUD.PreviewState == ViceWeaponHUD.WeaponHudPreviewState.WantedEvidence)
                return true;
            return Game.GameTime < BribeFakeEndTime;
        }
    }

    /// <summary>
    /// True when the active case holds any of the five evidence flags the evidence HUD draws, or
    /// when a preview forces the evidence row on. With no instance or no case, only the previews
    /// count.
    /// </summary>
    public static bool HasActiveEvidence
    { 
        get 
        {
            if (Instance != null && Instance._core.ActiveCase != null && 
                (Instance._core.ActiveCase.CCTVCaptured || 
                 Instance._core.ActiveCase.CurrentFaceMatch || 
                 Instance._core.ActiveCase.CurrentClothingMatch || 
                 Instance._core.ActiveCase.CurrentVehicleMatch || 
                 Instance._core.ActiveCase.CurrentWeaponMatch))
                return true;
            if (ViceMenu.ForceEvidencePreview)
                return true;
            return ViceWeaponHUD.PreviewState == ViceWeaponHUD.WeaponHudPreviewState.WantedEvidence;
        }
    }

    public CrimeCase GetActiveCase()
    {
        return _core.ActiveCase;
    }

    public int GetWantedLevel()
    {
        return _core.WantedLevel;
    }

    public Vector3 GetLastKnownPosition()
    {
        return _core.LastKnownPosition;
    }

    /// <summary>
    /// Lowers the level by one star but never below one, and needs an open case. Example: at 3
    /// stars next is 2, so it is applied and true is returned. At 1 star next is Math.Max(1, 0) =
    /// 1, equal to the current level, so nothing changes and false is returned.
    /// </summary>
    public bool ApplyBribeDowngrade()
    {
        if (_core.ActiveCase == null) return false;
        int next = Math.Max(1, _core.WantedLevel - 1);
        if (next == _core.WantedLevel) return false;
        _core.SetAuthoritativeWantedLevel(next, "Bribe: dispatcher filed as lesser incident");
        return true;
    }

    /// <summary>
    /// Refills the search countdown to the level's normal length plus 30 s. Example: at 3 stars
    /// ComputeSearchTimerSeconds gives 25 + 2 × 6 = 37, so the timer becomes 67 s. The timer only
    /// matters while ProcessObservationAndPursuit counts it down.
    /// </summary>
    public bool ApplyBribeCoolSearch()
    {
        if (_core.ActiveCase == null) return false;
        _core.SearchTimer = ComputeSearchTimerSeconds(_core.WantedLevel) + 30f;
        return true;
    }

    /// <summary>
    /// Runs the same clothing invalidation as an unseen trunk outfit change, so the case's clothing
    /// evidence stops matching. Needs an open case and a live player ped.
    /// </summary>
    public bool ApplyBribeMuddyDescription()
    {
        Ped player = Game.Player.Character;
        if (_core.ActiveCase == null || player == null || !player.Exists()) return false;
        _evidence.InvalidateClothingAndDisguise(player, _core.ActiveCase);
        return true;
    }

    /// <summary>Forcibly clears every active case, evidence flag, dispatch count and pursuit unit.</summary>
    public void ForceClear(string reason)
    {
        _core.ForceClear(reason);
        // The pursuit-loss and sustained-sight timers live in this class rather than in the core,
        // so they are reset here next to the core clear. A leftover value would start the next
        // case part way toward its 6 s drop or its 1.5 s reacquire.
        _losLostTimer = 0f;
        _sustainedLosTimer = 0f;
        _observation.Reset();
        _policeAI.CleanupAll();
    }

    /// <summary>Current search timer value in seconds (counts down while a case is in the Searching state).</summary>
    public float SearchTimer
    {
        get => _core.SearchTimer;
        set => _core.SearchTimer = value;
    }

    /// <summary>
    /// Starts a 10 000 ms decoy window that shows the given star count as hollow stars, then wipes
    /// the real case and the native wanted level. The decoy fields are written first, so the HUD
    /// keeps drawing stars during the window even though the real level is now zero.
    /// </summary>
    public static void TriggerBribeSuccess(int stars)
    {
        BribeFakeStars = stars;
        BribeFakeEndTime = Game.GameTime + 10000;
        
        Instance?.ForceClear("Dispatcher accepted bribe - fake coordinates sent");
        Function.Call(Hash.CLEAR_PLAYER_WANTED_LEVEL, Game.Player.Handle);
    }

    /// <summary>
    /// Raises the real level by one and forces ActivePursuit at once, bypassing the evidence gates
    /// and dwell times used by EvaluateAuthoritativeWantedLevel. Does nothing before the script
    /// instance exists.
    /// </summary>
    public static void TriggerBribeBetrayal()
    {
        if (Instance != null && Instance._core != null)
        {
            int current = Instance._core.WantedLevel;
            Instance._core.SetAuthoritativeWantedLevel(current + 1, "Dispatcher betrayal - live location leaked");
            Instance._core.SetInternalState(InternalState.ActivePursuit, "Live location leaked");
        }
    }

    /// <summary>
    /// Relative path used by LoadConfig and SaveConfig. The property initializers below hold only
    /// until the constructor calls LoadConfig; after that, each setting is the INI value or
    /// LoadConfig's own fallback.
    /// </summary>
    private const string INI_PATH = "scripts\\ViceWanted.ini";
    public static float StarPosX { get; set; } = 0.9860001f;
    public static float StarPosY { get; set; } = 0.024f;
    public static float StarSizePx { get; set; } = 275f;
    public static float StarSpacingPx { get; set; } = 37f;
    public static float PulseSpeed { get; set; } = 2f;
    
    public static float EvidenceOffsetYPx { get; set; } = 36f;
    public static float EvidenceIconSizePx { get; set; } = 300f;
    public static float EvidenceSpacingPx { get; set; } = 40f;
    public static int EvidenceAlpha { get; set; } = 255;
    public static bool EnableTrunkWardrobe { get; set; } = true;
    public static float HeatSearchRadius { get; set; } = 350f;
    public static int KillsToSixStars { get; set; } = 8;
    public static bool EnableFileLogging { get; set; } = true;
    

    
    // Custom Ammo HUD Configuration
    public static bool EnableCustomAmmoHUD { get; set; } = true;
    public static float CustomAmmoPosX { get; set; } = 0.997f;
    public static float CustomAmmoPosY { get; set; } = 0.07700001f;
    public static float CustomAmmoTextScale { get; set; } = 0.45f;
    
    // 5-Star Signal Jammer HUD Configuration
    public static float JammerPosX { get; set; } = 0.008f;
    public static float JammerPosY { get; set; } = 0.791f;
    public static float JammerWidth { get; set; } = 0.155f;
    public static float JammerHeight { get; set; } = 0.200f;
    
    public static bool EnableGameplayNotifications { get; set; } = true;
    public static bool EnableWantedNotifications { get; set; } = true;
    public static bool EnableEvidenceNotifications { get; set; } = true;
    
    // Session-permanent processed dead ped registry to guarantee homicides register only once per corpse
    private static readonly HashSet<int> _sessionProcessedCorpseHandles = new HashSet<int>();
    /// <summary>
    /// Peds that the player's moving vehicle has damaged, each recorded once. ProcessCasualties
    /// reads this set to class a later death as VehicularAssault and removes the handle once the
    /// death is counted. The set is static, so entries outlive a single case.
    /// </summary>
    private static readonly HashSet<int> _confirmedVehicularVictims = new HashSet<int>();
    /// <summary>
    /// Peds already counted by ScanForMeleeContacts, so each victim raises at most one melee crime.
    /// Pruned of despawned handles once it passes 200 entries.
    /// </summary>
    private static readonly HashSet<int> _processedMeleeContacts = new HashSet<int>();
    /// <summary>
    /// Peds already given a flee task, so repeated crimes nearby do not re-task them on every shot.
    /// Pruned of despawned handles every 15 s.
    /// </summary>
    private static readonly HashSet<int> _fleeingWitnessPeds = new HashSet<int>();

    public static void LoadConfig()
    {
        // Each GetValue returns its third argument when the key or the file is missing, so a
        // missing INI gives these fallbacks rather than the property initializers. The
        // notification toggles are written onto ViceWantedNotifications, not onto this class's
        // properties of the same names.
        ScriptSettings settings = ScriptSettings.Load(INI_PATH);
        StarPosX = settings.GetValue<float>("Stars", "StarPosX", 0.935f);
        StarPosY = settings.GetValue<float>("Stars", "StarPosY", 0.045f);
        StarSizePx = settings.GetValue<float>("Stars", "StarSizePx", 48f);
        StarSpacingPx = settings.GetValue<float>("Stars", "StarSpacingPx", 40f);
        PulseSpeed = settings.GetValue<float>("Stars", "PulseSpeed", 4.0f);
        
        JammerPosX = settings.GetValue<float>("Jammer", "JammerPosX", 0.020f);
        JammerPosY = settings.GetValue<float>("Jammer", "JammerPosY", 0.760f);
        JammerWidth = settings.GetValue<float>("Jammer", "JammerWidth", 0.155f);
        JammerHeight = settings.GetValue<float>("Jammer", "JammerHeight", 0.200f);
        
        EvidenceOffsetYPx = settings.GetValue<float>("Evidence", "EvidenceOffsetYPx", 42f);
        EvidenceIconSizePx = settings.GetValue<float>("Evidence", "EvidenceIconSizePx", 36f);
        EvidenceSpacingPx = settings.GetValue<float>("Evidence", "EvidenceSpacingPx", 36f);
        EvidenceAlpha = settings.GetValue<int>("Evidence", "EvidenceAlpha", 220);
        EnableTrunkWardrobe = settings.GetValue<bool>("General", "EnableTrunkWardrobe", true);
        HeatSearchRadius = settings.GetValue<float>("General", "HeatSearchRadius", 380f);
        KillsToSixStars = settings.GetValue<int>("General", "KillsToSixStars", 8);
        EnableFileLogging = settings.GetValue<bool>("General", "EnableFileLogging", true);
        
        ViceWantedNotifications.EnableGameplayNotifications = settings.GetValue<bool>("Notifications", "EnableGameplayNotifications", true);
        ViceWantedNotifications.EnableWantedNotifications = settings.GetValue<bool>("Notifications", "EnableWantedNotifications", true);
        ViceWantedNotifications.EnableEvidenceNotifications = settings.GetValue<bool>("Notifications", "EnableEvidenceNotifications", true);
    }

    public static void SaveConfig()
    {
        // Loads the current file first and overwrites only the keys below before saving. It writes
        // the same sections and keys that LoadConfig reads, so a save followed by a load
        // round-trips every setting here.
        ScriptSettings settings = ScriptSettings.Load(INI_PATH);
        settings.SetValue("Stars", "StarPosX", StarPosX);
        settings.SetValue("Stars", "StarPosY", StarPosY);
        settings.SetValue("Stars", "StarSizePx", StarSizePx);
        settings.SetValue("Stars", "StarSpacingPx", StarSpacingPx);
        settings.SetValue("Stars", "PulseSpeed", PulseSpeed);
        
        settings.SetValue("Jammer", "JammerPosX", JammerPosX);
        settings.SetValue("Jammer", "JammerPosY", JammerPosY);
        settings.SetValue("Jammer", "JammerWidth", JammerWidth);
        settings.SetValue("Jammer", "JammerHeight", JammerHeight);
        
        settings.SetValue("Evidence", "EvidenceOffsetYPx", EvidenceOffsetYPx);
        settings.SetValue("Evidence", "EvidenceIconSizePx", EvidenceIconSizePx);
        settings.SetValue("Evidence", "EvidenceSpacingPx", EvidenceSpacingPx);
        settings.SetValue("Evidence", "EvidenceAlpha", EvidenceAlpha);
        settings.SetValue("General", "EnableTrunkWardrobe", EnableTrunkWardrobe);
        settings.SetValue("General", "HeatSearchRadius", HeatSearchRadius);
        settings.SetValue("General", "KillsToSixStars", KillsToSixStars);
        settings.SetValue("General", "EnableFileLogging", EnableFileLogging);
        
        settings.SetValue("Notifications", "EnableGameplayNotifications", ViceWantedNotifications.EnableGameplayNotifications);
        settings.SetValue("Notifications", "EnableWantedNotifications", ViceWantedNotifications.EnableWantedNotifications);
        settings.SetValue("Notifications", "EnableEvidenceNotifications", ViceWantedNotifications.EnableEvidenceNotifications);
        
        settings.Save();
    }

    /// <summary>
    /// Star looks used by RenderWantedHUD. Hollow pulses in alpha, while SolidWhite and SolidRed
    /// draw at full alpha. None matches no case in that switch, so only the dark background slots
    /// appear.
    /// </summary>
    public enum WantedState
    {
        None,
        Hollow,
        SolidWhite,
        SolidRed
    }

    /// <summary>
    /// The core holds the active CrimeCase, the wanted levels, the internal state and the search
    /// timer. Nearly every method here reads or writes it, and the helper objects are handed the
    /// core's case instead of keeping their own.
    /// </summary>
    private readonly ViceWantedCore _core = new ViceWantedCore();
    private readonly ViceWantedEvidence _evidence = new ViceWantedEvidence();
    private readonly ViceWantedObservation _observation = new ViceWantedObservation();
    private readonly ViceWantedPoliceAI _policeAI = new ViceWantedPoliceAI();
    private readonly ViceWantedNotifications _notifications = new ViceWantedNotifications();
    private readonly ViceWantedSixStar _sixStarResponse = new ViceWantedSixStar();
    /// <summary>
    /// Drivers who have already reacted to being aimed at; the intimidation check skips these
    /// handles from then on.
    /// </summary>
    private readonly HashSet<int> _reactedDriverHandles = new HashSet<int>();
    private readonly Random _reactionRand = new Random();
    
    /// <summary>
    /// Last evidence summary written to the log, so the summary is logged only when it changes.
    /// </summary>
    private string _lastLoggedEvidenceMask = string.Empty;
    /// <summary>
    /// Blips made at startup and deleted in OnAborted, kept so the script removes exactly the blips
    /// it created.
    /// </summary>
    private readonly List<Blip> _cctvBlips = new List<Blip>();
    private readonly List<Blip> _trafficBlips = new List<Blip>();

    /// <summary>
    /// Name of the traffic camera now reading the plate. A different name restarts the 4.5 s read;
    /// an empty name means no read is in progress.
    /// </summary>
    private string _scanningTrafficCamName = string.Empty;
    /// <summary>
    /// Police vehicles already counted as destroyed by the player, so a wreck that stays in range
    /// is counted once. Pruned every 30 s.
    /// </summary>
    private readonly HashSet<int> _processedDestroyedVehicleHandles = new HashSet<int>();

    private int _nextCorpseHandlePruneTime = 0;
    /// <summary>
    /// Vehicle the player drove most recently. It stays set for RECENT_VEHICLE_WINDOW_MS after the
    /// player leaves it, so a death caused by that vehicle just after the player jumps out can
    /// still be classed as vehicular.
    /// </summary>
    private int _recentPlayerVehicleHandle = 0;
    private int _recentPlayerVehicleValidUntil = 0;
    private const int RECENT_VEHICLE_WINDOW_MS = 6000;
    /// <summary>
    /// Minimum speed, in metres per second as GET_ENTITY_SPEED reports it, before
    /// ScanForVehicularImpacts looks for hit peds.
    /// </summary>
    private const float RAM_DETECT_MIN_SPEED = 4f;
    /// <summary>
    /// Radius used both for making witnesses flee and for the police-nearby check that starts a
    /// plate scan.
    /// </summary>
    private const float FLEE_TRIGGER_RADIUS = 20f;
    private bool _startupNotifShown = false;
    /// <summary>
    /// Set while the player is busted or dead, and shown once play resumes. OnTick returns early in
    /// those states and never reaches the notification code.
    /// </summary>
    private bool _pendingBustedNotification = false;
    private bool _pendingWastedNotification = false;
    private int _currentAimedDriverHandle = 0;
    private float _aimAtDriverTimer = 0f;
    private int _nextWatchdogTime = 0;
    private int _nextCasualtyScanTime = 0;
    /// <summary>
    /// Counts as of the last witness report. ProcessWitnesses compares the civilian casualty count
    /// with _lastReportedCasualtyCount to decide whether a follow-up report has anything new.
    /// </summary>
    private int _lastReportedShotBursts = 0;
    private int _lastReportedCasualtyCount = 0;
    /// <summary>
    /// _losLostTimer counts seconds with no observer during ActivePursuit; after 6 s the case drops
    /// to Searching. _sustainedLosTimer counts seconds of continuous qualifying sight; after 1.5 s
    /// pursuit is reacquired from Searching.
    /// </summary>
    private float _losLostTimer = 0f;
    private float _sustainedLosTimer = 0f;
    private int _nextIntimidationScanTime = 0;
    /// <summary>
    /// Driver found under the crosshair at the last 150 ms scan, reused on the frames between
    /// scans.
    /// </summary>
    private Ped _cachedAimedDriver = null;
    private int _nextDestroyedVehicleHandlePruneTime = 0;

    public ViceWanted2()
    {
        Instance = this;
        LoadConfig();
        ViceWantedDiagnostics.Log("=== ViceWanted 2.0 Loaded ===", "INFO");
        Tick += OnTick;
        Aborted += OnAborted;
        
        // Seed pre-existing corpses
        foreach (var p in World.GetAllPeds())
        {
            if (p != null && p.Exists() && p.IsDead)
            {
                // Bodies present when the script loads are marked as processed, so
                // ProcessCasualties never counts them as new homicides by the player.
                _sessionProcessedCorpseHandles.Add(p.Handle);
            }
        }
        
        CreateCctvMapBlips();
    }

    /// <summary>
    /// Makes one short-range map blip for each CCTV zone (yellow) and each traffic camera (blue),
    /// and names each one through the native text-command sequence. Any exception is swallowed, so
    /// a failure keeps the blips made so far and startup carries on.
    /// </summary>
    private void CreateCctvMapBlips()
    {
        try
        {
            // Create CCTV Blips
            for (int i = 0; i < ViceWantedCore.SurveillanceNetwork.Length; i++)
            {
                var zone = ViceWantedCore.SurveillanceNetwork[i];
                Blip b = World.CreateBlip(zone.Position);
                if (b != null && b.Exists())
                {
                    b.Sprite = BlipSprite.Standard;
                    b.Color = BlipColor.Yellow2;
                    b.Scale = 0.7f;
                    b.IsShortRange = true;
                    // The three calls stay in this order: begin the label, add the text, then end
                    // on the blip handle.
                    Function.Call(Hash.BEGIN_TEXT_COMMAND_SET_BLIP_NAME, "STRING");
                    Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, zone.Name);
                    Function.Call(Hash.END_TEXT_COMMAND_SET_BLIP_NAME, b.Handle);
                    _cctvBlips.Add(b);
                }
            }

            // Create Traffic Camera Blips
            for (int i = 0; i < ViceWantedCore.TrafficCameraNetwork.Length; i++)
            {
                var zone = ViceWantedCore.TrafficCameraNetwork[i];
                Blip b = World.CreateBlip(zone.Position);
                if (b != null && b.Exists())
                {
                    b.Sprite = BlipSprite.Standard;
                    b.Color = BlipColor.Blue;
                    b.Scale = 0.65f;
                    b.IsShortRange = true;
                    Function.Call(Hash.BEGIN_TEXT_COMMAND_SET_BLIP_NAME, "STRING");
                    Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, "Traffic Cam - " + zone.Name);
                    Function.Call(Hash.END_TEXT_COMMAND_SET_BLIP_NAME, b.Handle);
                    _trafficBlips.Add(b);
                }
            }

            ViceWantedDiagnostics.Log($"[SURVEILLANCE BLIPS] Created {_cctvBlips.Count} CCTV and {_trafficBlips.Count} Traffic Camera blips.", "INFO");
        }
        catch { }
    }

    /// <summary>
    /// Undoes the world changes the script made when it stops. It releases the texture dictionary,
    /// turns police radar blips back on in case jamming turned them off, deletes the camera blips,
    /// stands down the six-star response and flushes the log. The blip and six-star steps have
    /// their own try blocks, so a failure there does not skip the flush.
    /// </summary>
    private void OnAborted(object sender, EventArgs e)
    {
        // Release the HUD texture dictionary
        Function.Call(Hash.SET_STREAMED_TEXTURE_DICT_AS_NO_LONGER_NEEDED, TXD);
        // Police radar blips hidden by the radar interference come back.
        Function.Call(Hash.SET_POLICE_RADAR_BLIPS, true);

        // Delete all pre-existing CCTV World Blips
        try
        {
            for (int i = 0; i < _cctvBlips.Count; i++)
            {
                if (_cctvBlips[i] != null && _cctvBlips[i].Exists())
                {
                    _cctvBlips[i].Delete();
                }
            }
            _cctvBlips.Clear();

            for (int i = 0; i < _trafficBlips.Count; i++)
            {
                if (_trafficBlips[i] != null && _trafficBlips[i].Exists())
                {
                    _trafficBlips[i].Delete();
                }
            }
            _trafficBlips.Clear();
        }
        catch { }

        try { _sixStarResponse.OnScriptAborted(); } catch { }
        ViceLogger.Flush();
    }

    /// <summary>
    /// Runs once per frame, and its early returns set the order: master switch off, player dead or
    /// busted, screen fading, texture dictionary not yet loaded. Everything after the dictionary
    /// check waits until the textures are ready, including sensing, ranking and drawing. Any
    /// exception is logged and the rest of that frame is skipped.
    /// </summary>
    private void OnTick(object sender, EventArgs e)
    {
        try
        {
            Ped player = Game.Player.Character;
            // Together with the dead and arrest checks below, this decides whether the current
            // frame may touch the case at all.
            bool playerValid = Function.Call<bool>(Hash.IS_PLAYER_PLAYING, Game.Player.Handle);
            bool playerDead = player == null || !player.Exists() || player.IsDead || Function.Call<bool>(Hash.IS_PLAYER_DEAD, Game.Player.Handle);
            bool playerBusted = Function.Call<bool>(Hash.IS_PLAYER_BEING_ARRESTED, Game.Player.Handle);
            bool isLoading = Function.Call<bool>(Hash.IS_SCREEN_FADING_OUT) || Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT) || Function.Call<bool>(Hash.IS_SCREEN_FADING_IN);

            // With the master switch off, an open case is wiped once, on a frame where the player
            // is alive and playing. Nothing else runs: no sensors, no HUD and no AI.
            if (!MasterEnabled)
            {
                if (playerValid && !playerDead && !playerBusted)
                {
                    if (_core.WantedLevel > 0 || _core.InternalState != InternalState.Clear)
                    {
                        _core.ForceClear("Master wanted system disabled");
                        _losLostTimer = 0f;
                        _sustainedLosTimer = 0f;
                        _lastReportedShotBursts = 0;
                        _lastReportedCasualtyCount = 0;
                        _observation.Reset();
                        _policeAI.CleanupAll();
                        ResetAimedDriver();
                    }
                }
                return;
            }

            // Death or arrest wipes the whole case and releases the six-star helicopters and
            // guaranteed pursuit units. The notification flags wait for a normal frame before they
            // are shown.
            if (!playerValid || playerDead || playerBusted)
            {
                if (playerBusted)
                {
                    _pendingBustedNotification = true;
                }
                if (playerDead)
                {
                    _pendingWastedNotification = true;
                }
                if (playerDead || playerBusted)
                {
                    _sixStarResponse.ReleaseAllHelicopters(playerBusted ? "Player busted" : "Player wasted");
                    _sixStarResponse.ReleaseGuaranteedPursuitUnits(playerBusted ? "Player busted" : "Player wasted");
                }
                if (_core.WantedLevel > 0 || _core.InternalState != InternalState.Clear)
                {
                    // Bodies already counted stay counted, so nearby ones are not new homicides.
                    _core.ForceClear(playerBusted ? "Player busted" : "Player wasted");
                    _losLostTimer = 0f;
                    _sustainedLosTimer = 0f;
                    _lastReportedShotBursts = 0;
                    _lastReportedCasualtyCount = 0;
                    _observation.Reset();
                    _policeAI.CleanupAll();
                    ResetAimedDriver();
                }
                return;
            }

            if (isLoading)
            {
                return;
            }

            bool playerInVehicle = player.IsInVehicle();
            bool isEnteringVehicle = Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, player.Handle, 160);

            // On the frame the player gets into a vehicle, the script recalls whether they were
            // unarmed on foot. While on foot and not entering, it keeps sampling that state.
            // Sampling pauses during entry, so a weapon switch the game makes while getting in
            // does not count.
            if (playerInVehicle && !_wasInVehicleLastFrame)
            {
                _enforceUnarmedInVehicle = _wasUnarmedBeforeVehicle;
            }
            else if (!playerInVehicle && !isEnteringVehicle)
            {
                _wasUnarmedBeforeVehicle = player.Weapons.Current == null || player.Weapons.Current.Hash == WeaponHash.Unarmed;
                _enforceUnarmedInVehicle = false;
            }

            // While the rule is enforced, any aim, attack or firing input lifts it for the rest of
            // the ride. Until then, any weapon other than unarmed is switched back to unarmed
            // every frame.
            if (playerInVehicle && _enforceUnarmedInVehicle)
            {
                bool isAiming = Game.IsControlPressed(GTA.Control.Aim) ||
                                Game.IsControlPressed(GTA.Control.Attack) ||
                                Game.IsControlPressed(GTA.Control.VehicleAim) ||
                                Game.IsControlPressed(GTA.Control.VehicleAttack) ||
                                Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player.Handle) ||
                                player.IsShooting;

                if (isAiming)
                {
                    _enforceUnarmedInVehicle = false;
                }
                else if (player.Weapons.Current != null && player.Weapons.Current.Hash != WeaponHash.Unarmed)
                {
                    Function.Call(Hash.SET_CURRENT_PED_WEAPON, player.Handle, (int)WeaponHash.Unarmed, true);
                }
            }

            // Stored only after the checks above, because they compare against the previous
            // frame's value.
            _wasInVehicleLastFrame = playerInVehicle;

            _notifications.Process();

            // The startup message and the busted or wasted messages sit after the early returns,
            // so they appear on the first playable frame.
            if (!_startupNotifShown)
            {
                _startupNotifShown = true;
                _notifications.Show("WIP", "~y~VicePoint~s~ is a WIP mod. Bugs may occur, report it to author", ViceWantedNotifications.Priority.Low);
            }

            if (_pendingBustedNotification)
            {
                _pendingBustedNotification = false;
                _notifications.Show("BustedCleared", "You were arrested. Your record is now clean.", ViceWantedNotifications.Priority.Critical);
            }
            else if (_pendingWastedNotification)
            {
                _pendingWastedNotification = false;
                _notifications.Show("HospitalCleared", "You were treated and released. Your heat is cleared.", ViceWantedNotifications.Priority.Critical);
            }

            // Hide native wanted stars and weapon HUD components
            Function.Call(Hash.HIDE_HUD_COMPONENT_THIS_FRAME, 1);
            Function.Call(Hash.HIDE_HUD_COMPONENT_THIS_FRAME, 2);
            Function.Call(Hash.HIDE_HUD_COMPONENT_THIS_FRAME, 20);

            // Aspect ratio for the HUD code, which divides horizontal sizes by it so sprites keep
            // their shape on wide screens.
            float ar = Function.Call<float>(Hash.GET_ASPECT_RATIO, false);
            float dt = Game.LastFrameTime;

            // Runs before the texture check, so the jammer overlay and the radar-blip toggles work
            // even while the star textures are still loading.
            ProcessRadarInterference(ar);

            // Synchronize native script engine hooks and diagnostics
            _core.SyncNativeEngine();

            // Ensure the HUD texture dictionary is loaded
            if (!Function.Call<bool>(Hash.HAS_STREAMED_TEXTURE_DICT_LOADED, TXD))
            {
                // Returning here skips the rest of the frame, including the sensors and the
                // wanted-level logic, until the load completes.
                Function.Call(Hash.REQUEST_STREAMED_TEXTURE_DICT, TXD, true);
                return;
            }

            // Civilian Intimidation (Aiming at a driver for 2 s halts the vehicle)
            ProcessCivilianDriverIntimidation(player, dt);

            // Back-reference CCTV warrant recognition (if suspect returns to a known cyber-flagged CCTV)
            ProcessCCTVWarrantRecognition(player);

            // Fixed Traffic Camera Network (Plate-Confirmed Real-Time Scanner)
            ProcessTrafficCameraNetwork(player, dt);

            // Search Ambiance (Unit spawning and parking around crime scene)
            ProcessSearchAmbiance(player);

            // Vehicle Plate Scan (Timed verification of reported suspect vehicle)
            ProcessVehiclePlateScan(player, dt);

            // Pooled/escaped entity cleanup
            _policeAI.ProcessEntityPoolCleanup(player, _core.ActiveCase);

            // Process Six-Star Response Orchestration
            _sixStarResponse.ProcessTick(_core.FunctionalWantedLevel, _core.DisplayedWantedLevel == 6, player);

            // Increment sustained pursuit chase timer (used for 5★ -> 6★ severity scoring)
            if (_core.ActiveCase != null && _core.InternalState == InternalState.ActivePursuit)
            {
                _core.ActiveCase.SustainedPursuitSeconds += dt;
            }

            // Observation & Pursuit evaluation
            bool hasAggregateObserver = ProcessObservationAndPursuit(player, dt);

            // Authoritative escalate/dispatch evaluation (1-second tick)
            if (Game.GameTime >= _nextAuthoritativeEvalTime)
            {
                // Uses the observer flag from ProcessObservationAndPursuit, which also feeds the
                // evidence pipeline and the star look below. The next time is scheduled from now
                // rather than from the old deadline, so a long frame delays the next check instead
                // of running several in a row. At most one rung is climbed per check.
                _nextAuthoritativeEvalTime = Game.GameTime + 1000;
                EvaluateAuthoritativeWantedLevel(hasAggregateObserver);
            }

            // Heartbeat Watchdog Diagnostics (1-second interval)
            if (Game.GameTime >= _nextWatchdogTime)
            {
                _nextWatchdogTime = Game.GameTime + 1000;
                // Case age in seconds since CreatedGameTime, or 0 with no case. With the counts of
                // police cars within 95 m and police helicopters within 500 m (plus the six-star
                // response's own), these values are used only for the heartbeat log.
                float caseAge = _core.ActiveCase != null ? (Game.GameTime - _core.ActiveCase.CreatedGameTime) / 1000f : 0f;
                bool isSuspectConfirmed = _core.ActiveCase != null && _core.ActiveCase.SuspectConfirmed;
                int cruisers = CountLawEnforcementVehicles(player.Position, 95f);
                int helis = CountLawEnforcementHelicopters(player.Position, 500f) + _sixStarResponse.ActiveHelicopterCount;

                ViceWantedDiagnostics.LogWatchdogHeartbeat(
                    _core.DisplayedWantedLevel,
                    _core.ActiveCase != null ? _core.ActiveCase.ID : 0,
                    _core.InternalState.ToString(),
                    hasAggregateObserver,
                    isSuspectConfirmed,
                    _policeAI.ActiveCombatTrackerCount,
                    cruisers,
                    helis,
                    _policeAI.ActiveCombatTrackerCount,
                    caseAge,
                    ViceWantedDiagnostics.LastCaseTransition);
            }

            // Sensors & Reporting
            if (player.IsInVehicle() && player.CurrentVehicle != null)
            {
                // The recent-vehicle window is refreshed every frame the player is in a vehicle.
                // After exiting, the handle stays valid for 6000 ms and is then cleared.
                _recentPlayerVehicleHandle = player.CurrentVehicle.Handle;
                _recentPlayerVehicleValidUntil = Game.GameTime + RECENT_VEHICLE_WINDOW_MS;
                ScanForVehicularImpacts(player, player.CurrentVehicle);
            }
            else if (Game.GameTime >= _recentPlayerVehicleValidUntil)
            {
                _recentPlayerVehicleHandle = 0;
            }

            // Crime sensors run in this order each frame: melee, shots, bodies, destroyed police
            // vehicles, then witnesses. So a witness check in the same frame already sees any case
            // a sensor just opened.
            ScanForMeleeContacts(player);
            ProcessSensors(player);
            ProcessCasualties(player);
            ProcessPoliceAssetDestruction(player);
            ProcessWitnesses(player);

            // Evidence system & notifications
            ProcessEvidencePipeline(player, hasAggregateObserver);

            // Combat AI Tree
            bool playerIsDuelingPolice = _core.InternalState == InternalState.ActivePursuit ||
                                         _core.PoliceThreatened ||
                                         (_core.ActiveCase != null && (_core.ActiveCase.GetMatchingEvidenceCount() >= 2 || _core.ActiveCase.PlateScanInProgress));

            // The player counts as dueling police when in pursuit, when police were threatened, or
            // when the case has two matching evidence items or a plate scan running. Combat AI
            // runs at 1 star and at 3 stars or more, but at 2 stars only while dueling; at 0 stars
            // it never runs.
            if (_core.WantedLevel >= 3 || (_core.WantedLevel == 1) || (_core.WantedLevel == 2 && playerIsDuelingPolice))
            {
                _policeAI.ProcessCombatAI(player, _core.FunctionalWantedLevel, _core.PoliceThreatened, _core.LastKnownPosition, _core.InternalState);

                // Predictive interception and close-quarter ramming for >=3 Stars
                if (_core.FunctionalWantedLevel >= 3)
                {
                    _policeAI.ProcessPredictiveInterceptionAndRamming(player);
                }
            }

            // Trunk Wardrobe
            if (EnableTrunkWardrobe)
            {
                ProcessTrunkInteraction(player);
            }

            // Close the trunk after an outfit change
            ProcessPendingTrunkClose();

            // Level & Evidence HUD rendering
            bool isFakeBribeActive = Game.GameTime < BribeFakeEndTime;
            // Stars come from the real displayed level when it is above zero, and from the menu
            // preview otherwise. The bribe decoy replaces both only while the real level is zero,
            // and it is always drawn hollow.
            if (_core.DisplayedWantedLevel > 0 || ViceMenu.ForceWantedPreview || ViceWeaponHUD.PreviewState == ViceWeaponHUD.WeaponHudPreviewState.WantedOnly || ViceWeaponHUD.PreviewState == ViceWeaponHUD.WeaponHudPreviewState.WantedEvidence || isFakeBribeActive)
            {
                int starsToDraw = _core.DisplayedWantedLevel > 0 ? _core.DisplayedWantedLevel : ViceMenu.PreviewStars;
                WantedState stateToDraw = _core.DisplayedWantedLevel > 0 ? CalculateWantedStarState(hasAggregateObserver) : ViceMenu.PreviewWantedState;

                if (isFakeBribeActive && _core.DisplayedWantedLevel == 0)
                {
                    starsToDraw = BribeFakeStars;
                    stateToDraw = WantedState.Hollow;
                }

                AuditStarStateLogging(hasAggregateObserver, stateToDraw, starsToDraw);

                RenderWantedHUD(starsToDraw, stateToDraw, ar);
                RenderEvidenceHUD(ar);
            }
        }
        catch (Exception ex)
        {
            ViceWantedDiagnostics.Log("[FATAL] Error in OnTick: " + ex.Message + "\n" + ex.StackTrace, "ERROR");
        }
    }

    /// <summary>
    /// Picked each frame from the displayed star count. 3 and 4 stars give random blackouts; 5
    /// stars or more, or the jammer preview, give a permanent jam.
    /// </summary>
    private enum RadarInterferenceTier
    {
        None = 0,
        Intermittent3Star = 1,
        Intermittent4Star = 2,
        Full5Star = 3
    }

    /// <summary>
    /// Tier last acted on. Comparing against it makes the notification and the blip toggle fire
    /// once per change rather than every frame.
    /// </summary>
    private RadarInterferenceTier _lastAppliedRadarTier = RadarInterferenceTier.None;
    private bool _radarBlackoutActive = false;
    /// <summary>
    /// End time of the current random blackout, and the earliest time a new blackout may be rolled,
    /// both in game milliseconds.
    /// </summary>
    private int _radarBlackoutEndTime = 0;
    private int _nextRadarGlitchRollTime = 0;
    private static readonly Random _radarRandom = new Random();

    private void ProcessRadarInterference(float ar)
    {
        // Authoritative gameplay signal of police jamming is DisplayedWantedLevel.
        int stars = _core.DisplayedWantedLevel;
        RadarInterferenceTier tier;
        if (stars >= 5 || ViceMenu.ForceJammerPreview)
        {
            tier = RadarInterferenceTier.Full5Star;
        }
        else if (stars == 4)
        {
            tier = RadarInterferenceTier.Intermittent4Star;
        }
        else if (stars == 3)
        {
            tier = RadarInterferenceTier.Intermittent3Star;
        }
        else
        {
            tier = RadarInterferenceTier.None;
        }

        // Detect tier transition for single-track notification distribution
        if (tier != _lastAppliedRadarTier)
        {
            RadarInterferenceTier oldTier = _lastAppliedRadarTier;
            _lastAppliedRadarTier = tier;
            // Any tier change cancels a running blackout and sets the roll time to zero, so the
            // new tier rolls on its next frame.
            _radarBlackoutActive = false;
            _radarBlackoutEndTime = 0;
            _nextRadarGlitchRollTime = 0;

            switch (tier)
            {
                case RadarInterferenceTier.Intermittent3Star:
                    Function.Call(Hash.SET_POLICE_RADAR_BLIPS, true);
                    _notifications.Show("RadarGlitch3", "GPS signal is getting unstable.", ViceWantedNotifications.Priority.Low);
                    ViceWantedDiagnostics.Log($"[HUD UPDATE] Radar interference tier -> {tier}", "INFO");
                    break;

                case RadarInterferenceTier.Intermittent4Star:
                    Function.Call(Hash.SET_POLICE_RADAR_BLIPS, true);
                    _notifications.Show("RadarGlitch4", "GPS signal is becoming unreliable.", ViceWantedNotifications.Priority.Low);
                    ViceWantedDiagnostics.Log($"[HUD UPDATE] Radar interference tier -> {tier}", "INFO");
                    break;

                case RadarInterferenceTier.Full5Star:
                    Function.Call(Hash.SET_POLICE_RADAR_BLIPS, false);
                    _notifications.Show("RadarDown", "Police radio interference is disrupting GPS.", ViceWantedNotifications.Priority.Normal);
                    ViceWantedDiagnostics.Log($"[HUD UPDATE] Radar interference tier -> {tier}", "INFO");
                    break;

                // Leaving jamming turns police blips back on. The restored message is shown only
                // when the previous tier was a jamming tier, so entering None at startup stays
                // silent.
                default:
                    Function.Call(Hash.SET_POLICE_RADAR_BLIPS, true);
                    if (oldTier != RadarInterferenceTier.None)
                    {
                        _notifications.Show("RadarRestored", "GPS signal restored.", ViceWantedNotifications.Priority.Low);
                    }
                    ViceWantedDiagnostics.Log($"[HUD UPDATE] Radar interference tier -> None (restored)", "INFO");
                    break;
            }
        }

        // Intermittent Blackout Processor & Visual Rendering
        if (tier == RadarInterferenceTier.Intermittent3Star || tier == RadarInterferenceTier.Intermittent4Star)
        {
            UpdateIntermittentRadarBlackout(tier, ar);
        }
        else if (tier == RadarInterferenceTier.Full5Star)
        {
            // Always superimpose the jammed overlay for stable 100% 5-star jam
            RenderRadarJammedUI(ar);
        }
    }

    /// <summary>
    /// Alternates between quiet gaps and blackouts. During a blackout the jammer overlay is drawn
    /// every frame until it ends; then blips return and the next roll waits 4–12 s at 4 stars or
    /// 10–25 s at 3 stars. Outside a blackout, a roll fires once that wait is over.
    /// </summary>
    private void UpdateIntermittentRadarBlackout(RadarInterferenceTier tier, float ar)
    {
        if (_radarBlackoutActive)
        {
            if (Game.GameTime >= _radarBlackoutEndTime)
            {
                _radarBlackoutActive = false;
                Function.Call(Hash.SET_POLICE_RADAR_BLIPS, true);
                ViceWantedDiagnostics.Log("[HUD UPDATE] Radar blackout ended — mapping services restored", "INFO");

                // Schedule next random roll interval
                int nextWait = tier == RadarInterferenceTier.Intermittent4Star ? _radarRandom.Next(4000, 12000) : _radarRandom.Next(10000, 25000);
                _nextRadarGlitchRollTime = Game.GameTime + nextWait;
            }
            else
            {
                RenderRadarJammedUI(ar);
            }
            return;
        }

        if (Game.GameTime >= _nextRadarGlitchRollTime)
        {
            // Probability of blackout activating per 2-second tick
            int chance = tier == RadarInterferenceTier.Intermittent4Star ? 45 : 25;

            // Example at 4 stars: Next(0, 100) yields 0–99, so values 0–44 (45 in 100) start a
            // blackout of 3000–10000 ms, and a miss retries 2 s later. At 3 stars only values 0–24
            // hit.
            if (_radarRandom.Next(0, 100) < chance)
            {
                int blackoutDurationMs = _radarRandom.Next(3000, 10001);
                _radarBlackoutActive = true;
                _radarBlackoutEndTime = Game.GameTime + blackoutDurationMs;
                Function.Call(Hash.SET_POLICE_RADAR_BLIPS, false);
                ViceWantedDiagnostics.Log($"[HUD UPDATE] Radar blackout started — duration={blackoutDurationMs}ms tier={tier}", "INFO");
            }
            else
            {
                _nextRadarGlitchRollTime = Game.GameTime + 2000; // Reroll every 2s
            }
        }
    }

    /// <summary>
    /// Draws the jammer panel with JammerPosX and JammerPosY as its top-left corner, converting to
    /// the centre coordinates DRAW_RECT expects. Example: with JammerPosX 0.020 and JammerWidth
    /// 0.155, centreX is 0.020 + 0.0775 = 0.0975.
    /// </summary>
    private void RenderRadarJammedUI(float ar)
    {
        float w = JammerWidth;
        float h = JammerHeight;
        float centerX = JammerPosX + (w / 2f);
        float centerY = JammerPosY + (h / 2f);

        // Dark opaque cover layer
        Function.Call(Hash.DRAW_RECT, centerX, centerY, w, h, 10, 14, 18, 255);

        // Slow passing scanline (1400ms cycle period)
        float scanlineY = (centerY - (h / 2f)) + (float)((Game.GameTime % 1400 / 1400.0) * h);
        // The scanline sits at the top edge plus the elapsed fraction of the 1400 ms period times
        // the panel height. At GameTime % 1400 = 700 it is at mid-height.
        Function.Call(Hash.DRAW_RECT, centerX, scanlineY, w, 0.003f, 40, 65, 90, 90);

        // Solid crimson red hard borders (4 thick edges)
        float borderThick = 0.0025f;
        Function.Call(Hash.DRAW_RECT, centerX, centerY - (h / 2f), w, borderThick, 210, 35, 35, 240);
        Function.Call(Hash.DRAW_RECT, centerX, centerY + (h / 2f), w, borderThick, 210, 35, 35, 240);
        // The vertical borders divide their width by the aspect ratio, so they look as thick as
        // the horizontal ones on a wide screen.
        Function.Call(Hash.DRAW_RECT, centerX - (w / 2f), centerY, borderThick / ar, h, 210, 35, 35, 240);
        Function.Call(Hash.DRAW_RECT, centerX + (w / 2f), centerY, borderThick / ar, h, 210, 35, 35, 240);

        // (Police blips are hidden by the SET_POLICE_RADAR_BLIPS call while jammed)

        // Pulsating center red text LEDs
        float pulse = (float)(0.5 + 0.5 * Math.Sin(Game.GameTime * 0.008f));
        // pulse swings between 0 and 1, so the text alpha swings between 170 and 255.
        int textAlpha = (int)(170 + (85 * pulse));

        Function.Call(Hash.SET_TEXT_FONT, 0);
        Function.Call(Hash.SET_TEXT_SCALE, 0.38f, 0.38f);
        Function.Call(Hash.SET_TEXT_COLOUR, 255, 45, 45, textAlpha);
        Function.Call(Hash.SET_TEXT_CENTRE, true);
        Function.Call(Hash.SET_TEXT_OUTLINE);
        Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
        Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, "SIGNAL JAMMED");
        Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, centerX, centerY - 0.028f);

        Function.Call(Hash.SET_TEXT_FONT, 0);
        Function.Call(Hash.SET_TEXT_SCALE, 0.23f, 0.23f);
        Function.Call(Hash.SET_TEXT_COLOUR, 220, 220, 220, textAlpha);
        Function.Call(Hash.SET_TEXT_CENTRE, true);
        Function.Call(Hash.SET_TEXT_OUTLINE);
        Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
        Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, "NAVIGATION INTERRUPTED");
        Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, centerX, centerY + 0.008f);
    }

    /// <summary>
    /// Sends every drivable, alive, police-driven ground vehicle within the radius of the target to
    /// drive there at full aggression with the siren on; aircraft are skipped. Each driver's
    /// current tasks are cleared first, so the drive order replaces them. Does nothing while the
    /// signal jammer is on or responses are delayed.
    /// </summary>
    private void DispatchDistantUnitsToLocation(Vector3 targetPos, float radius = 450f)
    {
        if (ViceCountermeasures.IsSignalJammerActive || ViceTactics.IsResponseDelayed) return;

        Vehicle[] nearbyVehs = World.GetNearbyVehicles(targetPos, radius);
        foreach (var v in nearbyVehs)
        {
            if (v != null && v.Exists() && v.IsAlive && v.IsDriveable && !v.Model.IsHelicopter && !v.Model.IsPlane)
            {
                Ped driver = v.Driver;
                if (driver != null && driver.Exists() && driver.IsAlive && ViceWantedCore.IsLawEnforcement(driver))
                {
                    Function.Call(Hash.SET_VEHICLE_SIREN, v.Handle, true);
                    Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, driver.Handle, 1.0f);
                    Function.Call(Hash.SET_DRIVER_ABILITY, driver.Handle, 1.0f);
                    Function.Call(Hash.CLEAR_PED_TASKS, driver.Handle);
                    Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, driver.Handle, v.Handle, targetPos.X, targetPos.Y, targetPos.Z, 38.0f, 1.0f, v.Model.Hash, 786603, 15.0f, true);
                }
            }
        }
    }

    /// <summary>
    /// A timed plate check. It runs while the player drives the exact vehicle recorded on the case
    /// with the vehicle match still set and a police ped within FLEE_TRIGGER_RADIUS. The first
    /// qualifying frame only starts the countdown; later frames subtract dt. A scrambler, another
    /// vehicle or no police nearby cancels the scan, so the next try starts from the full duration.
    /// Completion confirms the suspect and starts pursuit.
    /// </summary>
    private void ProcessVehiclePlateScan(Ped player, float dt)
    {
        CrimeCase activeCase = _core.ActiveCase;
        if (activeCase == null || !activeCase.VehicleIdentified || ViceCountermeasures.IsPlateScramblerActive)
        {
            if (activeCase != null && activeCase.PlateScanInProgress)
            {
                activeCase.PlateScanInProgress = false;
                activeCase.PlateScanTimer = 0f;
            }
            return;
        }

        // Verify player is currently driving the exact reported suspect vehicle
        bool drivingReportedVehicle = player.IsInVehicle() && player.CurrentVehicle.Handle == activeCase.KnownVehicleHandle && activeCase.CurrentVehicleMatch;
        if (!drivingReportedVehicle)
        {
            if (activeCase.PlateScanInProgress)
            {
                activeCase.PlateScanInProgress = false;
                activeCase.PlateScanTimer = 0f;
                ViceWantedDiagnostics.Log($"[PLATE SCAN] Interrupted — suspect left known vehicle. Case=#{activeCase.ID}", "INFO");
            }
            return;
        }

        // Skipped during pursuit; an in-progress scan keeps its timer and carries on once pursuit
        // ends.
        if (_core.InternalState == InternalState.ActivePursuit) return; // Catch is already active

        bool hasActiveObserver = false;
        Ped[] nearbyPeds = World.GetNearbyPeds(player.Position, FLEE_TRIGGER_RADIUS);
        foreach (var p in nearbyPeds)
        {
            if (p != null && p.Exists() && p.IsAlive && ViceWantedCore.IsLawEnforcement(p))
            {
                hasActiveObserver = true;
                break;
            }
        }

        if (!hasActiveObserver)
        {
            if (activeCase.PlateScanInProgress)
            {
                activeCase.PlateScanInProgress = false;
                activeCase.PlateScanTimer = 0f;
            }
            return;
        }

        // Trigger scan if not started
        if (!activeCase.PlateScanInProgress)
        {
            activeCase.PlateScanInProgress = true;
            activeCase.PlateScanTimer = WantedThresholds.PlateScanDurationSeconds;
            activeCase.PlateScanVehicleHandle = activeCase.KnownVehicleHandle;
            _notifications.Show("PlateScan", "Police are scanning your plate.", ViceWantedNotifications.Priority.Low);
            ViceWantedDiagnostics.Log($"[PLATE SCAN] Started on known vehicle. Case=#{activeCase.ID}", "INFO");
            return;
        }

        // Processing scan
        activeCase.PlateScanTimer -= dt;
        if (activeCase.PlateScanTimer <= 0f)
        {
            activeCase.PlateScanInProgress = false;
            
            // Confirm suspect and broaden description
            activeCase.SuspectConfirmed = true;
            activeCase.VehicleIdentified = true;
            activeCase.CurrentVehicleMatch = true;
            // PlateConfirmedSuspectVehicle opens the 1→2 star rung in
            // EvaluateAuthoritativeWantedLevel, which clears it again after any escalation.
            activeCase.PlateConfirmedSuspectVehicle = true;
            activeCase.RegisterFreshIdentificationEvent();

            // The plate text is filled in only when the case has none, so a plate reported earlier
            // is kept.
            if (string.IsNullOrEmpty(activeCase.KnownVehiclePlate) && player.IsInVehicle())
            {
                activeCase.KnownVehiclePlate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, player.CurrentVehicle.Handle).Trim();
            }

            string clothingExtra = "";
            // A drawable of 0 or more counts as recorded clothing. With either one recorded, the
            // scan also restores the clothing match and drops the post-disguise requirement.
            if (activeCase.KnownTopDrawable >= 0 || activeCase.KnownLegsDrawable >= 0)
            {
                activeCase.ClothingIdentified = true;
                activeCase.CurrentClothingMatch = true;
                activeCase.ClothingRequiresFreshReportAfterDisguise = false;
                clothingExtra = " Your clothing is also linked to the case.";
                ViceWantedDiagnostics.Log($"[PLATE SCAN] Clothing inherited from plate-confirmed report (Top={activeCase.KnownTopDrawable}, Legs={activeCase.KnownLegsDrawable}). Case=#{activeCase.ID}", "INFO");
            }

            ViceWantedDiagnostics.Log($"[PLATE SCAN] Plate matched reported vehicle — suspect confirmed. Case=#{activeCase.ID}", "INFO");
            _notifications.Show("PlateScanDone", "Police identified your vehicle." + clothingExtra, ViceWantedNotifications.Priority.High);

            _core.SetInternalState(InternalState.ActivePursuit, "Plate-confirmed suspect vehicle");
            _core.SetHudState(WantedState.SolidWhite);
        }
    }

    private int _nextSearchAmbianceScanTime = 0;

    /// <summary>
    /// Every 1.5 s in Searching or Reported, steers police ground vehicles within 400 m of the
    /// player toward a search point. The point is a decoy beacon first, then a GPS spoof, then the
    /// crime location, then the last known position, and the player's own position when all of
    /// those are zero. Vehicles more than 25 m away drive there; those within 25 m and slower than
    /// 2.5 m/s get their drivers out.
    /// </summary>
    private void ProcessSearchAmbiance(Ped player)
    {
        if (_core.InternalState != InternalState.Searching && _core.InternalState != InternalState.Reported) return;
        if (Game.GameTime < _nextSearchAmbianceScanTime) return;
        _nextSearchAmbianceScanTime = Game.GameTime + 1500;

        Vector3 searchPos;
        if (ViceCountermeasures.IsDecoyBeaconActive)
        {
            searchPos = ViceCountermeasures.DecoyLeadPosition;
        }
        else if (ViceCountermeasures.IsGpsSpooferActive)
        {
            searchPos = ViceCountermeasures.SpoofedGpsPosition;
        }
        else
        {
            searchPos = (_core.ActiveCase != null && _core.ActiveCase.CrimeLocation != Vector3.Zero) ? _core.ActiveCase.CrimeLocation : _core.LastKnownPosition;
        }

        if (searchPos == Vector3.Zero) searchPos = player.Position;

        Vehicle[] nearbyVehs = World.GetNearbyVehicles(player.Position, 400f);
        foreach (var v in nearbyVehs)
        {
            if (v != null && v.Exists() && v.IsAlive && v.IsDriveable && !v.Model.IsHelicopter && !v.Model.IsPlane)
            {
                Ped driver = v.Driver;
                if (driver != null && driver.Exists() && driver.IsAlive && ViceWantedCore.IsLawEnforcement(driver))
                {
                    Function.Call(Hash.SET_VEHICLE_SIREN, v.Handle, true);

                    if (v.Position.DistanceTo(searchPos) > 25f)
                    {
                        // Still en route to crime scene, dispatch driving at street speed
                        if (!Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, driver.Handle, 2))
                        {
                            // Reached only when the task check on id 2 reports nothing active, so
                            // a driver already under that task is not cleared and re-tasked every
                            // 1.5 s.
                            Function.Call(Hash.CLEAR_PED_TASKS, driver.Handle);
                            Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, driver.Handle, v.Handle, searchPos.X, searchPos.Y, searchPos.Z, 35.0f, 1.0f, v.Model.Hash, 786603, 12.0f, true);
                        }
                    }
                    else
                    {
                        // Arrived at crime scene — step out to investigate
                        if (v.Speed < 2.5f)
                        {
                            Function.Call(Hash.TASK_LEAVE_VEHICLE, driver.Handle, v.Handle, 256);
                        }
                    }
                }
            }
        }
    }

    private int _nextTrafficScanTime = 0;
    private float _trafficPlateScanTimer = 0f;

    /// <summary>
    /// Reads the player's plate when the case has identified a vehicle and the player drives it, by
    /// the same handle or by the same model while the vehicle match holds. A completed read updates
    /// the last known position and heading, sends units within 420 m and locks every camera out for
    /// 25 s. The wanted level is not changed here.
    /// </summary>
    private void ProcessTrafficCameraNetwork(Ped player, float dt)
    {
        if (ViceCountermeasures.IsSignalJammerActive || ViceCountermeasures.IsPlateScramblerActive)
        {
            _trafficPlateScanTimer = 0f;
            _scanningTrafficCamName = string.Empty;
            return;
        }

        bool playerInVehicle = player.IsInVehicle();
        if (!playerInVehicle || _core.ActiveCase == null || !_core.ActiveCase.VehicleIdentified)
        {
            _trafficPlateScanTimer = 0f;
            _scanningTrafficCamName = string.Empty;
            return;
        }

        Vehicle v = player.CurrentVehicle;
        if (v == null || !v.Exists() || !v.IsDriveable)
        {
            return;
        }

        bool isKnownVehicle = (v.Handle == _core.ActiveCase.KnownVehicleHandle) || 
                              (v.Model.Hash == _core.ActiveCase.KnownVehicleModelHash && _core.ActiveCase.CurrentVehicleMatch);

        if (!isKnownVehicle)
        {
            _trafficPlateScanTimer = 0f;
            _scanningTrafficCamName = string.Empty;
            return;
        }

        if (Game.GameTime < _nextTrafficScanTime) return;

        if (ViceWantedCore.CheckTrafficCameraProximity(player.Position, out string camName))
        {
            // Example: entering camera A starts a 4.5 s read, and after 4.5 s of frames inside A
            // the match fires. Moving to camera B part way through restarts the read at 4.5 s for
            // B, and leaving all zones resets it.
            if (_scanningTrafficCamName != camName)
            {
                _scanningTrafficCamName = camName;
                _trafficPlateScanTimer = 4.5f;
                _notifications.Show("TrafficCamAlert", "Traffic camera spotted your vehicle.", ViceWantedNotifications.Priority.Low);
            }
            else
            {
                _trafficPlateScanTimer -= dt;
                if (_trafficPlateScanTimer <= 0f)
                {
                    _trafficPlateScanTimer = 4.5f; // Reset for repeated checks
                    _nextTrafficScanTime = Game.GameTime + 25000; // 25s global traffic camera cooldown

                    // Infrastructure confirmation is immediate after vehicle match. GPS may still remain stale.
                    _core.LastKnownPosition = player.Position;
                    _core.LastKnownDirection = player.ForwardVector;

                    string plate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, v.Handle).Trim();
                    ViceWantedDiagnostics.Log($"[TRAFFIC CAM MATCH] Camera '{camName}' confirmed plate [{plate}]. Dispatching response.", "INFO");
                    _notifications.Show("TrafficCamMatch", "Police confirmed your plate. Units are responding.", ViceWantedNotifications.Priority.High);

                    // Summon nearby law enforcement to investigate location
                    DispatchDistantUnitsToLocation(player.Position, 420f);
                }
            }
        }
        else
        {
            _scanningTrafficCamName = string.Empty;
            _trafficPlateScanTimer = 0f;
        }
    }

    private int _nextCCTVWarrantScanTime = 0;

    /// <summary>
    /// Runs every 1.2 s while the player stands in a CCTV zone. With a case open, a visible face,
    /// the matched vehicle without a scrambler, or a still-valid clothing match sets CCTV evidence
    /// and the last known position, calls units and pauses checks for 20 s. With no case, a stored
    /// suspect record matched by face, plate or model opens a new 2-star Searching case and pauses
    /// checks for 35 s.
    /// </summary>
    private void ProcessCCTVWarrantRecognition(Ped player)
    {
        if (Game.GameTime < _nextCCTVWarrantScanTime) return;
        _nextCCTVWarrantScanTime = Game.GameTime + 1200;

        if (!ViceWantedCore.CheckCCTVProximity(player.Position, out string cctvName)) return;

        // The face counts as hidden when drawable component 1 is anything other than 0, or when
        // the ghost mask is on.
        bool faceHidden = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player.Handle, 1) != 0 || ViceCountermeasures.IsGhostMaskActive;

        if (_core.ActiveCase != null)
        {
            // Case is already active. Check if camera matches any active case evidence
            bool caseMatched = false;
            string matchDetails = "";

            // Checks run in the order face, vehicle, clothing; only the first match is named in
            // the log.
            if (!faceHidden && _core.ActiveCase.FaceIdentified)
            {
                caseMatched = true;
                matchDetails = "facial profile";
            }
            else if (player.IsInVehicle() && _core.ActiveCase.CurrentVehicleMatch && !ViceCountermeasures.IsPlateScramblerActive)
            {
                caseMatched = true;
                matchDetails = "vehicle";
            }
            else if (_core.ActiveCase.CurrentClothingMatch && !_core.ActiveCase.ClothingRequiresFreshReportAfterDisguise)
            {
                caseMatched = true;
                matchDetails = "clothing description";
            }

            if (caseMatched)
            {
                _core.LastKnownPosition = player.Position;
                _core.LastKnownDirection = player.ForwardVector;
                _core.ActiveCase.CCTVCaptured = true;

                ViceWantedDiagnostics.Log($"[CCTV RECOGNITION] Active case #{_core.ActiveCase.ID} matched at '{cctvName}' via {matchDetails}", "INFO");
                _notifications.Show("CCTVRecognized", "CCTV recognized you. Police alerted.", ViceWantedNotifications.Priority.High);

                // Summon nearby cruisers to verify and converge
                DispatchDistantUnitsToLocation(player.Position, 420f);

                _nextCCTVWarrantScanTime = Game.GameTime + 20000;
            }
        }
        else
        {
            // No active case. Check persistent registered suspect flags in CCTV database
            if (CCTVDataManager.LoadPersistentSuspect(out int regCaseId, out bool regFace, out int regTop, out int regLegs, out int regVehHash, out string regVehDesc, out string regPlate))
            {
                bool match = false;
                string matchDetails = "";

                string currentVehPlate = player.IsInVehicle() ? Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, player.CurrentVehicle.Handle).Trim() : string.Empty;

                if (!faceHidden && regFace)
                {
                    match = true;
                    matchDetails = "unmasked facial match";
                }
                else if (player.IsInVehicle() && !ViceCountermeasures.IsPlateScramblerActive && !string.IsNullOrEmpty(regPlate) && string.Equals(currentVehPlate, regPlate, StringComparison.OrdinalIgnoreCase))
                {
                    // Reached only when the face did not match. Plates are compared ignoring case
                    // against the trimmed current plate, and an empty stored plate never matches.
                    match = true;
                    matchDetails = $"flagged license plate ({regPlate})";
                }
                else if (player.IsInVehicle() && !ViceCountermeasures.IsPlateScramblerActive && regVehHash != 0 && player.CurrentVehicle.Model.Hash == regVehHash)
                {
                    match = true;
                    matchDetails = $"flagged vehicle ({regVehDesc})";
                }
                

                if (match)
                {
                    // Open a fresh active case instantly suspecting them at this camera location
                    _core.CreateNewCase(CrimeType.Assault, player.Position, player.ForwardVector);
                    // The reopened case is filed as Assault with a 50 s search timer. Vehicle
                    // details from the stored record are copied only when a vehicle model hash was
                    // stored.
                    _core.ActiveCase.CCTVCaptured = true;
                    _core.ActiveCase.FaceIdentified = regFace;
                    _core.ActiveCase.SuspectConfirmed = true;

                    if (regVehHash != 0)
                    {
                        _core.ActiveCase.VehicleIdentified = true;
                        _core.ActiveCase.CurrentVehicleMatch = true;
                        _core.ActiveCase.KnownVehicleModelHash = regVehHash;
                        _core.ActiveCase.KnownVehicleName = regVehDesc;
                        _core.ActiveCase.KnownVehiclePlate = regPlate;
                        
                        if (player.IsInVehicle())
                        {
                            _core.ActiveCase.KnownVehicleHandle = player.CurrentVehicle.Handle;
                        }
                    }

                    _core.SetAuthoritativeWantedLevel(2, $"Outstanding CCTV warrant recognized at {cctvName} ({matchDetails})");
                    _core.SetInternalState(InternalState.Searching, "CCTV warrant match");
                    _core.SearchTimer = 50f;

                    ViceWantedDiagnostics.Log($"[CCTV WARRANT REOPENED] Camera '{cctvName}' matched suspect ({matchDetails}). Heat set to 2 Stars.", "INFO");
                    _notifications.Show("CCTVWarrant", "CCTV identified you. Police are responding.", ViceWantedNotifications.Priority.High);

                    // Summon nearby cruisers to verify and converge
                    DispatchDistantUnitsToLocation(player.Position, 450f);

                    // Limit repeated registration frame scans during warrant activation
                    _nextCCTVWarrantScanTime = Game.GameTime + 35000;
                }
            }
        }
    }

    /// <summary>
    /// Aiming a non-melee weapon on foot at the same civilian driver for 2.0 s makes that driver
    /// react once. The target is found again every 150 ms, but the timer adds dt on every frame
    /// while the same handle stays targeted. Switching targets restarts the timer at zero. Any
    /// break resets it: being in a vehicle, having no weapon, not aiming, or a police or dead
    /// target.
    /// </summary>
    private void ProcessCivilianDriverIntimidation(Ped player, float dt)
    {
        if (player.IsInVehicle())
        {
            ResetAimedDriver();
            return;
        }

        Weapon currentWep = player.Weapons.Current;
        if (currentWep == null || currentWep.Hash == WeaponHash.Unarmed || currentWep.Group == WeaponGroup.Melee)
        {
            ResetAimedDriver();
            return;
        }

        bool isAiming = Game.IsControlPressed(GTA.Control.Aim) ||
                        Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player.Handle) ||
                        player.IsShooting;

        if (!isAiming)
        {
            ResetAimedDriver();
            return;
        }

        if (Game.GameTime >= _nextIntimidationScanTime)
        {
            _nextIntimidationScanTime = Game.GameTime + 150;
            _cachedAimedDriver = FindDriverUnderCrosshair(player);
        }

        Ped driver = _cachedAimedDriver;
        if (driver == null || !driver.Exists() || driver.IsDead || driver == player || ViceWantedCore.IsLawEnforcement(driver))
        {
            ResetAimedDriver();
            return;
        }

        if (_reactedDriverHandles.Contains(driver.Handle))
        {
            ResetAimedDriver();
            return;
        }

        if (_currentAimedDriverHandle == driver.Handle)
        {
            _aimAtDriverTimer += dt;
            if (_aimAtDriverTimer >= 2.0f)
            {
                _aimAtDriverTimer = 0f;
                _currentAimedDriverHandle = 0;
                // Recorded before the reaction is triggered, so this driver is never picked again.
                _reactedDriverHandles.Add(driver.Handle);

                TriggerDriverReaction(player, driver);
            }
        }
        else
        {
            _currentAimedDriverHandle = driver.Handle;
            _aimAtDriverTimer = 0f;
        }
    }

    /// <summary>
    /// First asks the game what the player is free-aiming at. A ped is returned only if it drives
    /// its vehicle, and a vehicle returns its living driver. Failing that, it picks the vehicle
    /// within 35 m of the player that is closest to straight ahead of the gameplay camera.
    /// </summary>
    private Ped FindDriverUnderCrosshair(Ped player)
    {
        OutputArgument ptrArg = new OutputArgument();
        if (Function.Call<bool>(Hash.GET_ENTITY_PLAYER_IS_FREE_AIMING_AT, Game.Player.Handle, ptrArg))
        {
            int handle = ptrArg.GetResult<int>();
            if (handle != 0)
            {
                Entity e = Entity.FromHandle(handle);
                if (e is Ped p && p.IsInVehicle())
                {
                    Vehicle pv = p.CurrentVehicle;
                    if (pv != null && pv.Driver == p)
                    {
                        return p;
                    }
                }
                else if (e is Vehicle v)
                {
                    Ped d = v.Driver;
                    if (d != null && d.Exists() && !d.IsDead)
                    {
                        return d;
                    }
                }
            }
        }

        Vector3 camPos = GameplayCamera.Position;
        Vector3 camDir = GameplayCamera.Direction;

        Vehicle[] vehs = World.GetNearbyVehicles(player.Position, 35f);
        Vehicle bestVeh = null;
        // 0.985 is the cosine of about 9.9°, so only vehicles inside a cone of roughly 10° around
        // the camera direction qualify. The loop keeps the highest dot product, which is the
        // best-centred vehicle.
        float bestDot = 0.985f;

        foreach (var veh in vehs)
        {
            if (veh == null || !veh.Exists() || !veh.IsDriveable || veh.Driver == null) continue;

            Vector3 toVeh = veh.Position - camPos;
            toVeh.Normalize();
            float dot = Vector3.Dot(camDir, toVeh);
            
            if (dot > bestDot)
            {
                bestDot = dot;
                bestVeh = veh;
            }
        }

        if (bestVeh != null && bestVeh.Driver != null && bestVeh.Driver.Exists() && !bestVeh.Driver.IsDead)
        {
            return bestVeh.Driver;
        }

        return null;
    }

    /// <summary>
    /// Blocks the driver's reactions to ambient events so they do not override the scripted one,
    /// then rolls Next(0, 100) &lt; 75. Values 0–74, 75 in 100, make the driver stop, get out
    /// leaving the door open, raise hands for 2.5 s and flee. The rest honk for 1800 ms and drive
    /// to a point 60 m ahead.
    /// </summary>
    private void TriggerDriverReaction(Ped player, Ped driver)
    {
        Vehicle v = driver.CurrentVehicle;
        if (v == null || !v.Exists()) return;

        bool evacuate = _reactionRand.Next(0, 100) < 75;

        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, driver.Handle, true);

        if (evacuate)
        {
            Function.Call(Hash.BRING_VEHICLE_TO_HALT, v.Handle, 0.0f, 1, false);
            Function.Call(Hash.SET_VEHICLE_HANDBRAKE, v.Handle, true);
            v.Speed = 0.0f;
            Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED, v.Handle, 1);

            // The tasks are queued in a sequence so they run one after another; the sequence is
            // disposed once it has been handed to the ped.
            var seq = new TaskSequence();
            seq.AddTask.LeaveVehicle(v, LeaveVehicleFlags.LeaveDoorOpen);
            seq.AddTask.HandsUp(2500);
            seq.AddTask.FleeFrom(player);
            seq.Close();

            driver.Task.PerformSequence(seq);
            seq.Dispose();

            // The engine is switched on after the exit order, so the stopped vehicle is left
            // running.
            Function.Call(Hash.SET_VEHICLE_ENGINE_ON, v.Handle, true, true, false);
            ViceWantedDiagnostics.Log($"[DRIVER REACTION] Driver #{driver.Handle} exited vehicle #{v.Handle}, raised hands, then fled.", "INFO");
        }
        else
        {
            Function.Call(Hash.START_VEHICLE_HORN, v.Handle, 1800, GTA.Game.GenerateHash("HELDDOWN"), false);
            Function.Call(Hash.CLEAR_PED_TASKS, driver.Handle);

            Vector3 fleePos = v.Position + (v.ForwardVector * 60f);
            Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, driver.Handle, 1.0f);
            Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, driver.Handle, v.Handle, fleePos.X, fleePos.Y, fleePos.Z, 50.0f, 1.0f, v.Model.Hash, 262144, 2.0f, true);
            ViceWantedDiagnostics.Log($"[DRIVER REACTION] Driver #{driver.Handle} stayed in vehicle and drove away cautiously.", "INFO");
        }
    }

    private void ResetAimedDriver()
    {
        _currentAimedDriverHandle = 0;
        _aimAtDriverTimer = 0f;
    }

    /// <summary>
    /// Counts live vehicles in range that have an emergency model or a law-enforcement driver; used
    /// only for the heartbeat log.
    /// </summary>
    private int CountLawEnforcementVehicles(Vector3 center, float radius)
    {
        int count = 0;
        Vehicle[] vehs = World.GetNearbyVehicles(center, radius);
        foreach (var v in vehs)
        {
            if (v == null || !v.Exists() || !v.IsAlive) continue;
            bool isPolice = v.Model.IsEmergencyVehicle || (v.Driver != null && ViceWantedCore.IsLawEnforcement(v.Driver));
            if (isPolice)
            {
                count++;
            }
        }
        return count;
    }

    private int _nextEvidenceScanTime = 0;
    private bool _lastCctvOn = false;
    private bool _lastFaceOn = false;
    private bool _lastClothingOn = false;
    private bool _lastVehicleOn = false;
    private bool _lastWeaponOn = false;

    /// <summary>
    /// Every 400 ms, passes the case and this frame's observer flag to the evidence helper. It then
    /// logs each evidence flag that flipped, and the combined summary when it differs. The
    /// last-seen flags carry over between cases, so a new case's first log compares against
    /// whatever the previous case ended on.
    /// </summary>
    private void ProcessEvidencePipeline(Ped player, bool hasObserver)
    {
        if (Game.GameTime < _nextEvidenceScanTime) return;
        _nextEvidenceScanTime = Game.GameTime + 400; // 400ms evidence pipeline scan latency

        _evidence.ProcessEvidenceObservations(player, _core.ActiveCase, hasObserver, _notifications);

        // Add evidence normalization bridge logging
        if (_core.ActiveCase != null)
        {
            LogEvidenceFieldTransition("CCTV", _core.ActiveCase.CCTVCaptured, ref _lastCctvOn);
            LogEvidenceFieldTransition("Face", _core.ActiveCase.CurrentFaceMatch, ref _lastFaceOn);
            LogEvidenceFieldTransition("Clothing", _core.ActiveCase.CurrentClothingMatch, ref _lastClothingOn);
            LogEvidenceFieldTransition("Vehicle", _core.ActiveCase.CurrentVehicleMatch, ref _lastVehicleOn);
            LogEvidenceFieldTransition("Weapon", _core.ActiveCase.CurrentWeaponMatch, ref _lastWeaponOn);

            string evidenceMask = $"CCTV={(_core.ActiveCase.CCTVCaptured?"ON":"OFF")} | FACE={(_core.ActiveCase.CurrentFaceMatch?"ON":"OFF")} | CLOTHING={(_core.ActiveCase.CurrentClothingMatch?"ON":"OFF")} | VEHICLE={(_core.ActiveCase.CurrentVehicleMatch?"ON":"OFF")} | WEAPON={(_core.ActiveCase.CurrentWeaponMatch?"ON":"OFF")}";
            if (evidenceMask != _lastLoggedEvidenceMask)
            {
                _lastLoggedEvidenceMask = evidenceMask;
                ViceWantedDiagnostics.Log($"[EVIDENCE HUD] Case=#{_core.ActiveCase.ID} | {evidenceMask}", "INFO");
            }
        }
    }

    /// <summary>
    /// Logs only on a change and updates the caller's stored value through ref, so each flag keeps
    /// one previous state.
    /// </summary>
    private static void LogEvidenceFieldTransition(string label, bool current, ref bool lastValue)
    {
        if (current == lastValue) return;
        ViceWantedDiagnostics.Log($"[HUD UPDATE] {label} {(lastValue?"ON":"OFF")} -> {(current?"ON":"OFF")}", "INFO");
        lastValue = current;
    }

    /// <summary>
    /// Pursuit draws solid white. Searching draws solid red once any identification has ever been
    /// made on the case, and hollow otherwise. Every other state draws hollow.
    /// </summary>
    private WantedState CalculateWantedStarState(bool copHasLOS)
    {
        if (_core.InternalState == InternalState.ActivePursuit)
        {
            return WantedState.SolidWhite;
        }

        if (_core.InternalState == InternalState.Searching)
        {
            // Searching mode: If suspect has been identified earlier, keep solid red. 
            // Revert to hollow until re-identified ONLY if suspect was never identified.
            bool everIdentified = _core.ActiveCase != null && (_core.ActiveCase.SuspectConfirmed || _core.ActiveCase.CCTVCaptured || _core.ActiveCase.FaceIdentified || _core.ActiveCase.ClothingIdentified || _core.ActiveCase.VehicleIdentified);
            if (!everIdentified)
            {
                return WantedState.Hollow;
            }
            else
            {
                return WantedState.SolidRed;
            }
        }

        return WantedState.Hollow;
    }

    /// <summary>
    /// Logs the star count and the star look only when they change. The texture name is worked out
    /// for the log line and does not affect drawing.
    /// </summary>
    private void AuditStarStateLogging(bool copHasLOS, WantedState visualState, int displayedStars)
    {
        if (displayedStars != _lastLoggedStarCount)
        {
            ViceWantedDiagnostics.Log($"[HUD UPDATE] Wanted {_lastLoggedStarCount} -> {displayedStars}", "INFO");
            _lastLoggedStarCount = displayedStars;
        }

        if (visualState != _lastLoggedVisualState)
        {
            _lastLoggedVisualState = visualState;
            string texture = visualState == WantedState.SolidRed ? "star_solid_red.dds" : (visualState == WantedState.SolidWhite ? "star_solid_white.dds" : "star_hollow.dds");
            ViceWantedDiagnostics.Log($"[HUD STAR STATE] Wanted={_core.DisplayedWantedLevel} | State={_core.InternalState} | Identification={(_core.ActiveCase?.SuspectConfirmed ?? false).ToString().ToUpper()} | VisualContact={copHasLOS.ToString().ToUpper()} | Texture={texture}", "INFO");
        }
    }

    private WantedState _lastLoggedVisualState = WantedState.None;
    private int _lastLoggedStarCount = 0;


    /// <summary>
    /// Removes handles whose entity no longer exists. Stale handles are collected first and removed
    /// after the loop, because changing a HashSet while enumerating it throws. The list is
    /// allocated only when something is stale.
    /// </summary>
    private static void PruneStaleHandles(HashSet<int> set)
    {
        List<int> stale = null;
        foreach (int h in set)
        {
            Entity ent = Entity.FromHandle(h);
            if (ent == null || !ent.Exists())
            {
                if (stale == null) stale = new List<int>();
                stale.Add(h);
            }
        }
        if (stale != null)
        {
            for (int i = 0; i < stale.Count; i++)
                set.Remove(stale[i]);
        }
    }

    private int _lastShotGameTime = 0;

    /// <summary>
    /// Turns each shot into case data, at most once every 150 ms. Explosive weapons file Explosion
    /// and others file DischargeFirearm. With no case one is opened silently; otherwise the crime
    /// type is upgraded. It tracks the current gunfire incident and counts bursts: a shot more than
    /// 2500 ms after the last one starts a new burst. Example: shots at 0, 1000 and 4000 ms give
    /// burst 1 with two shots, then burst 2.
    /// </summary>
    private void ProcessSensors(Ped player)
    {
        if (!player.IsShooting) return;

        // _lastShotGameTime is also read by the observation and witness code as "fired within the
        // last 5 s".
        if (Game.GameTime - _lastShotGameTime < 150) return;
        _lastShotGameTime = Game.GameTime;

        Weapon currentWep = player.Weapons.Current;
        bool isExplosive = currentWep != null && (currentWep.Group == WeaponGroup.Heavy || currentWep.Hash == WeaponHash.RPG || currentWep.Hash == WeaponHash.GrenadeLauncher);
        CrimeType gunType = isExplosive ? CrimeType.Explosion : CrimeType.DischargeFirearm;

        if (_core.ActiveCase == null)
        {
            _core.CreateNewCaseSilent(gunType, player.Position, player.ForwardVector);
        }
        else
        {
            _core.UpgradeCrimeType(gunType);
        }

        TriggerNearbyWitnessFlee(player.Position, null);

        CrimeCase c = _core.ActiveCase;
        c.LastCrimeGameTime = Game.GameTime;
        _core.LastKnownPosition = player.Position;
        _core.LastKnownDirection = player.ForwardVector;

        if (isExplosive)
        {
            c.ExplosionCount++;
        }

        // A new incident starts when none exists or the current one has expired, so the witness
        // reporting threshold applies per incident rather than per case.
        if (c.CurrentGunfireIncident == null || c.CurrentGunfireIncident.IsExpired(Game.GameTime, WantedThresholds.GunfireIncidentExpiryMs))
        {
            c.CurrentGunfireIncident = new GunfireIncident
            {
                ShotCount = 1,
                FirstShotGameTime = Game.GameTime,
                LastShotGameTime = Game.GameTime
            };
        }
        else
        {
            c.CurrentGunfireIncident.ShotCount++;
            c.CurrentGunfireIncident.LastShotGameTime = Game.GameTime;
        }

        // The gap is measured against the case's previous shot time before that time is updated
        // below. ShotBurstCount == 0 makes the first shot of a case open burst 1.
        if (Game.GameTime - c.LastShotGameTime > 2500 || c.ShotBurstCount == 0)
        {
            c.ShotBurstCount++;
            c.ShotsInCurrentBurst = 1;
        }
        else
        {
            c.ShotsInCurrentBurst++;
        }
        c.LastShotGameTime = Game.GameTime;
    }

    /// <summary>
    /// Public entry point for an alarm raised elsewhere. Opens a pre-reported Robbery case or
    /// upgrades the current one, and raises the level to the Robbery baseline only if it is lower.
    /// It then notifies and sends units within 450 m of the alarm point.
    /// </summary>
    public void TriggerRobberyAlarm(Vector3 pos, Vector3 fwd, string zoneName)
    {
        if (_core.ActiveCase == null)
        {
            _core.CreateNewCase(CrimeType.Robbery, pos, fwd);
            _core.ActiveCase.ReportedToDispatch = true; // Reported silently by alarm
        }
        else
        {
            _core.UpgradeCrimeType(CrimeType.Robbery);
        }

        _core.ActiveCase.LastCrimeGameTime = Game.GameTime;
        _core.LastKnownPosition = pos;
        _core.LastKnownDirection = fwd;
        
        int baseline = ViceWantedCore.GetBaselineWantedStars(CrimeType.Robbery);
        if (_core.WantedLevel < baseline)
        {
            _core.SetAuthoritativeWantedLevel(baseline, "Store silent alarm tripped at " + zoneName);
            _core.ActiveCase.LastEscalationTime = Game.GameTime;
        }

        _notifications.Show("Robbery", "Silent alarm tripped at " + zoneName + "! Police responding.", ViceWantedNotifications.Priority.Normal);
        DispatchDistantUnitsToLocation(pos, 450f);
    }

    // Robbery heuristics timer states
    private int _nextRobberyHeuristicScanTime = 0;
    private float _robberyThreatSustainedSeconds = 0f;
    private static readonly Random _robberyRnd = new Random();
    private int _robberyAlarmTripGameTime = 0;

    /// <summary>
    /// Simulates a clerk's silent alarm, checked every 250 ms. While the player is on foot in a
    /// CCTV zone, aiming or shooting with a living civilian within 8 m, the first such scan
    /// schedules the alarm. A later qualifying scan past that time files the robbery, at most once
    /// per case. Leaving the zone or getting in a vehicle cancels the schedule; merely lowering the
    /// gun pauses it.
    /// </summary>
    private void ProcessStoreRobbery(Ped player)
    {
        if (_core.ActiveCase != null && _core.ActiveCase.RobberyEventFiledThisCase)
        {
            _robberyThreatSustainedSeconds = 0f;
            _robberyAlarmTripGameTime = 0;
            return;
        }

        if (Game.GameTime < _nextRobberyHeuristicScanTime) return;
        _nextRobberyHeuristicScanTime = Game.GameTime + 250;

        if (player.IsInVehicle())
        {
            _robberyThreatSustainedSeconds = 0f;
            _robberyAlarmTripGameTime = 0;
            return;
        }

        // Must be inside a SurveillanceNetwork CCTV monitored zone
        if (!ViceWantedCore.CheckCCTVProximity(player.Position, out string zoneName))
        {
            _robberyThreatSustainedSeconds = 0f;
            _robberyAlarmTripGameTime = 0;
            return;
        }

        bool isAiming = Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player.Handle) ||
                        player.IsShooting;

        if (!isAiming)
        {
            _robberyThreatSustainedSeconds = 0f;
            return;
        }

        // Check for any civilian peds nearby (register workers/patrons)
        bool hasNearbyCivilian = false;
        Ped[] nearby = World.GetNearbyPeds(player.Position, 8.0f);
        foreach (var p in nearby)
        {
            if (p.Exists() && p.IsAlive && p != player && !ViceWantedCore.IsLawEnforcement(p) && ViceWantedCore.IsValidHumanPed(p))
            {
                hasNearbyCivilian = true;
                break;
            }
        }

        if (!hasNearbyCivilian)
        {
            _robberyThreatSustainedSeconds = 0f;
            return;
        }

        // Civilian threatened with a gun inside a monitored shop
        _robberyThreatSustainedSeconds += 0.25f;

        if (_robberyAlarmTripGameTime == 0)
        {
            // Register clerk triggers silent alarm 6–12 seconds after threat detection
            _robberyAlarmTripGameTime = Game.GameTime + _robberyRnd.Next(6000, 12000);
            // Next's upper bound is exclusive, so the delay is 6000–11999 ms. The logged seconds
            // are rounded down by integer division.
            ViceWantedDiagnostics.Log($"[ROBBERY] Register threatened at {zoneName}. Silent alarm will trip in {(_robberyAlarmTripGameTime - Game.GameTime) / 1000}s.", "INFO");
            return;
        }

        if (Game.GameTime < _robberyAlarmTripGameTime)
        {
            return;
        }

        // Alarm has tripped in dispatch
        if (_core.ActiveCase == null)
        {
            _core.CreateNewCase(CrimeType.Robbery, player.Position, player.ForwardVector);
            _core.ActiveCase.ReportedToDispatch = true;
        }

        _core.ActiveCase.RobberyEventFiledThisCase = true;
        _core.ActiveCase.LastCrimeGameTime = Game.GameTime;
        _core.LastKnownPosition = player.Position;
        _core.LastKnownDirection = player.ForwardVector;

        int baseline = ViceWantedCore.GetBaselineWantedStars(CrimeType.Robbery);
        if (_core.WantedLevel < baseline)
        {
            _core.SetAuthoritativeWantedLevel(baseline, "Store silent alarm tripped — " + ViceWantedCore.DescribeCrimeType(CrimeType.Robbery));
            _core.ActiveCase.LastEscalationTime = Game.GameTime;
        }

        _notifications.Show("Robbery", "Silent alarm tripped at " + zoneName + "! Police responding.", ViceWantedNotifications.Priority.Normal);
        DispatchDistantUnitsToLocation(player.Position, 450f);

        ViceWantedDiagnostics.Log($"[CRIME] Store robbery alarm transmitted | Zone={zoneName} | Case=#{_core.ActiveCase.ID} | Wanted={_core.WantedLevel}", "INFO");
    }

    private int _nextArmedCctvScanTime = 0;

    /// <summary>
    /// Every 500 ms, an on-foot player aiming or firing a firearm inside a CCTV zone files an armed
    /// exposure, at most once per case. It opens a pre-reported Intimidation case if needed, sets
    /// CCTV evidence, raises the level to at least 2 and sends units.
    /// </summary>
    private void ProcessArmedCCTVExposure(Ped player)
    {
        if (Game.GameTime < _nextArmedCctvScanTime) return;
        _nextArmedCctvScanTime = Game.GameTime + 500;

        if (player.IsInVehicle()) return;

        if (_core.ActiveCase != null && _core.ActiveCase.ArmedCctvExposureFiledThisCase) return;

        Weapon w = player.Weapons.Current;
        if (w == null || w.Hash == WeaponHash.Unarmed || w.Group == WeaponGroup.Melee || w.Group == WeaponGroup.Unarmed) return;

        // Brandishing or aiming armed weapon in SurveillanceNetwork CCTV vision cone
        bool isBrandishing = player.IsShooting || Game.IsControlPressed(GTA.Control.Aim) ||
                             Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player.Handle);

        if (!isBrandishing) return;

        // Verify player is within active CCTV watch zone radius
        if (!ViceWantedCore.CheckCCTVProximity(player.Position, out string zoneName)) return;

        if (_core.ActiveCase == null)
        {
            _core.CreateNewCase(CrimeType.Intimidation, player.Position, player.ForwardVector);
            _core.ActiveCase.ReportedToDispatch = true;
        }

        _core.ActiveCase.ArmedCctvExposureFiledThisCase = true;
        _core.ActiveCase.CCTVCaptured = true;
        _core.ActiveCase.LastCrimeGameTime = Game.GameTime;
        _core.LastKnownPosition = player.Position;
        _core.LastKnownDirection = player.ForwardVector;

        if (_core.WantedLevel < 2)
        {
            _core.SetAuthoritativeWantedLevel(2, "Armed suspect observed on CCTV at " + zoneName);
            _core.ActiveCase.LastEscalationTime = Game.GameTime;
        }

        _notifications.Show("ArmedCCTV", "CCTV caught you brandishing a weapon at " + zoneName + "!", ViceWantedNotifications.Priority.High);
        DispatchDistantUnitsToLocation(player.Position, 450f);

        ViceWantedDiagnostics.Log($"[CRIME] Armed CCTV exposure confirmed | Zone={zoneName} | Case=#{_core.ActiveCase.ID} | Wanted={_core.WantedLevel}", "INFO");
    }

    private int _nextMeleeContactScanTime = 0;

    /// <summary>
    /// Every 200 ms, while melee or unarmed is selected, checks valid human peds within 3.5 m that
    /// are alive and were damaged by the player. Each victim counts once: bladed weapons file
    /// StabbingContact and others file Assault. A law-enforcement victim files PoliceAssault
    /// instead and marks police as threatened.
    /// </summary>
    private void ScanForMeleeContacts(Ped player)
    {
        if (Game.GameTime < _nextMeleeContactScanTime) return;
        _nextMeleeContactScanTime = Game.GameTime + 200;

        Weapon currentWep = player.Weapons.Current;
        WeaponGroup group = currentWep != null ? currentWep.Group : WeaponGroup.Unarmed;

        if (group != WeaponGroup.Melee && group != WeaponGroup.Unarmed) return;

        Ped[] nearbyPeds = World.GetNearbyPeds(player.Position, 3.5f);
        foreach (var victim in nearbyPeds)
        {
            if (victim == null || !victim.Exists() || victim == player || !ViceWantedCore.IsValidHumanPed(victim)) continue;
            if (_processedMeleeContacts.Contains(victim.Handle)) continue;

            if (!victim.IsDead && Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, victim.Handle, player.Handle, true))
            {
                _processedMeleeContacts.Add(victim.Handle);

                WeaponHash wepHash = currentWep != null ? currentWep.Hash : WeaponHash.Unarmed;
                CrimeType targetCrime = ViceWantedCore.BladedMeleeWeapons.Contains(wepHash) ? CrimeType.StabbingContact : CrimeType.Assault;
                bool isLaw = ViceWantedCore.IsLawEnforcement(victim);
                CrimeType finalCrime = isLaw ? CrimeType.PoliceAssault : targetCrime;

                if (_core.ActiveCase == null)
                {
                    _core.CreateNewCase(finalCrime, player.Position, player.ForwardVector);
                }
                else
                {
                    _core.UpgradeCrimeType(finalCrime);
                }

                if (isLaw)
                {
                    _core.SetPoliceThreatened(true);
                }

                TriggerNearbyWitnessFlee(player.Position, victim);
                ViceWantedDiagnostics.Log($"[MELEE CONTACT] Victim=#{victim.Handle} Weapon={wepHash} CrimeType={finalCrime}", "INFO");
            }
        }
        
        // The set is static and never cleared per case, so it is pruned of despawned peds once it
        // passes 200 entries.
        if (_processedMeleeContacts.Count > 200) PruneStaleHandles(_processedMeleeContacts);
    }

    private int _nextFleeCleanupTime = 0;

    /// <summary>
    /// Sends civilians within 20 m of the origin fleeing from the player. It skips the excluded
    /// victim, the player, police and peds already sent, and prunes stale handles at most every 15
    /// s.
    /// </summary>
    private void TriggerNearbyWitnessFlee(Vector3 originPos, Ped excludePed)
    {
        Ped[] nearbyPeds = World.GetNearbyPeds(originPos, FLEE_TRIGGER_RADIUS);
        foreach (var w in nearbyPeds)
        {
            if (w != null && w.Exists() && !w.IsDead && w != excludePed && w != Game.Player.Character && ViceWantedCore.IsValidHumanPed(w) && !ViceWantedCore.IsLawEnforcement(w))
            {
                if (_fleeingWitnessPeds.Contains(w.Handle)) continue;
                _fleeingWitnessPeds.Add(w.Handle);
                Function.Call(Hash.TASK_SMART_FLEE_PED, w.Handle, Game.Player.Character.Handle, 100f, -1, false, false);
            }
        }
        
        if (Game.GameTime >= _nextFleeCleanupTime)
        {
            _nextFleeCleanupTime = Game.GameTime + 15000;
            PruneStaleHandles(_fleeingWitnessPeds);
        }
    }

    /// <summary>
    /// Runs every frame the player's vehicle moves at 4 m/s or more. Any ped within 8 m damaged by
    /// that vehicle is recorded once. A living civilian files VehicularContact; a living officer
    /// files PoliceAssault and marks police as threatened. Dead victims are recorded too, so
    /// ProcessCasualties can class the death as VehicularAssault.
    /// </summary>
    private void ScanForVehicularImpacts(Ped player, Vehicle veh)
    {
        if (Function.Call<float>(Hash.GET_ENTITY_SPEED, veh.Handle) < RAM_DETECT_MIN_SPEED) return;

        Ped[] nearbyPeds = World.GetNearbyPeds(veh.Position, 8.0f);
        foreach (var victim in nearbyPeds)
        {
            if (victim == null || !victim.Exists() || victim == player) continue;
            if (_confirmedVehicularVictims.Contains(victim.Handle)) continue;

            if (Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, victim.Handle, veh.Handle, true))
            {
                _confirmedVehicularVictims.Add(victim.Handle);

                if (!victim.IsDead && !ViceWantedCore.IsLawEnforcement(victim))
                {
                    if (_core.ActiveCase == null)
                    {
                        _core.CreateNewCase(CrimeType.VehicularContact, player.Position, player.ForwardVector);
                    }
                    else
                    {
                        _core.UpgradeCrimeType(CrimeType.VehicularContact);
                    }
                }
                else if (!victim.IsDead && ViceWantedCore.IsLawEnforcement(victim))
                {
                    if (_core.ActiveCase == null)
                    {
                        _core.CreateNewCase(CrimeType.PoliceAssault, player.Position, player.ForwardVector);
                    }
                    else
                    {
                        _core.UpgradeCrimeType(CrimeType.PoliceAssault);
                    }
                    _core.SetPoliceThreatened(true);
                }

                TriggerNearbyWitnessFlee(veh.Position, victim);
            }
        }
        
        if (_confirmedVehicularVictims.Count > 200) PruneStaleHandles(_confirmedVehicularVictims);
    }

    /// <summary>
    /// Counts live helicopters in range flown by a living law-enforcement pilot. The heartbeat adds
    /// the six-star response's own helicopters to this count.
    /// </summary>
    private int CountLawEnforcementHelicopters(Vector3 center, float radius)
    {
        int count = 0;
        Vehicle[] vehs = World.GetNearbyVehicles(center, radius);
        foreach (var v in vehs)
        {
            if (v == null || !v.Exists() || !v.IsAlive) continue;
            if (v.Model.IsHelicopter)
            {
                Ped driver = v.Driver;
                if (driver != null && driver.Exists() && driver.IsAlive && ViceWantedCore.IsLawEnforcement(driver))
                {
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Every 300 ms, checks dead human peds within 80 m that are not yet counted. A body counts
    /// when the player damaged it, the game names the player as its source of death, or the
    /// player's vehicle was recorded hitting it. Each counted body goes into the session set and
    /// the case's victim list, so it never counts twice. It is then classified and tallied as a
    /// police or civilian casualty.
    /// </summary>
    private void ProcessCasualties(Ped player)
    {
        // Execute corpse scanning every 300ms instead of every frame
        if (Game.GameTime < _nextCasualtyScanTime) return;
        _nextCasualtyScanTime = Game.GameTime + 300;

        // Prune stale corpse handles every 30s
        if (Game.GameTime >= _nextCorpseHandlePruneTime)
        {
            _nextCorpseHandlePruneTime = Game.GameTime + 30000;
            PruneStaleHandles(_sessionProcessedCorpseHandles);
        }

        Ped[] nearbyPeds = World.GetNearbyPeds(player.Position, 80.0f);
        foreach (var p in nearbyPeds)
        {
            if (p == null || !p.Exists() || !p.IsDead || !ViceWantedCore.IsValidHumanPed(p)) continue;
            if (_sessionProcessedCorpseHandles.Contains(p.Handle)) continue;
            if (_core.ActiveCase != null && _core.ActiveCase.ProcessedVictimHandles.Contains(p.Handle)) continue;

            bool damagedByPlayer = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, p.Handle, player.Handle, true);
            int killerHandle = Function.Call<int>(Hash.GET_PED_SOURCE_OF_DEATH, p.Handle);
            bool killedByPlayerVehicle = _confirmedVehicularVictims.Contains(p.Handle);

            // Example: a ped run over at speed is in _confirmedVehicularVictims, so it passes here
            // even if the game names no killer. It is then classed as VehicularAssault without
            // calling the classifier.
            if (damagedByPlayer || killerHandle == player.Handle || killedByPlayerVehicle)
            {
                // GATE CONFIRMED. Register as finalized session-permanent processed.
                _sessionProcessedCorpseHandles.Add(p.Handle);
                _confirmedVehicularVictims.Remove(p.Handle);

                ViceWantedDiagnostics.Log($"[CASUALTY GATE] Victim=#{p.Handle} damagedByPlayer={damagedByPlayer} killer={killerHandle} playerHandle={player.Handle} confirmedVehicularHit={killedByPlayerVehicle}", "INFO");

                bool isLaw = ViceWantedCore.IsLawEnforcement(p);
                
                Weapon currentWep = player.Weapons.Current;
                WeaponHash wepHash = currentWep != null ? currentWep.Hash : WeaponHash.Unarmed;
                WeaponGroup group = currentWep != null ? currentWep.Group : WeaponGroup.Unarmed;
                
                int playerVehicleHandle = (player.IsInVehicle() && player.CurrentVehicle != null) ? player.CurrentVehicle.Handle : 0;
                CrimeType crimeType = killedByPlayerVehicle 
                    ? CrimeType.VehicularAssault 
                    : ViceWantedCore.ClassifyHomicideCauseOfDeath(p.Handle, playerVehicleHandle, wepHash, group, isLaw);

                // Defensive override: if a freshly handed off vehicle hit this ped, still classify as vehicular assault
                if (crimeType != CrimeType.VehicularAssault
                    && _recentPlayerVehicleHandle != 0
                    && _recentPlayerVehicleHandle != playerVehicleHandle)
                {
                    // Re-classifies the death against the vehicle the player left within the last
                    // 6000 ms; only a VehicularAssault result replaces the first classification.
                    if (ViceWantedCore.ClassifyHomicideCauseOfDeath(p.Handle, _recentPlayerVehicleHandle, wepHash, group, isLaw) == CrimeType.VehicularAssault)
                    {
                        crimeType = CrimeType.VehicularAssault;
                    }
                }

                if (_core.ActiveCase == null)
                {
                    _core.CreateNewCase(crimeType, player.Position, player.ForwardVector);
                }
                else
                {
                    _core.UpgradeCrimeType(crimeType);
                }

                _core.ActiveCase.ProcessedVictimHandles.Add(p.Handle);

                string method = currentWep != null ? currentWep.Hash.ToString() : "Lethal";
                // An officer's death also confirms the suspect and registers a fresh
                // identification event, which the escalation gates in
                // EvaluateAuthoritativeWantedLevel look for.
                if (isLaw)
                {
                    _core.ActiveCase.PoliceCasualties++;
                    _core.SetPoliceThreatened(true);
                    _core.ActiveCase.PoliceAttackEvents++;
                    _core.ActiveCase.SuspectConfirmed = true;
                    _core.ActiveCase.RegisterFreshIdentificationEvent();
                    ViceWantedDiagnostics.Log($"[CASUALTY] OfficerDown #{p.Handle} TotalCopsDown={_core.ActiveCase.PoliceCasualties} CrimeType={crimeType}", "INFO");
                }
                else
                {
                    _core.ActiveCase.CivilianCasualties++;
                    ViceWantedDiagnostics.Log($"[CRIME] Homicide confirmed | Victim=#{p.Handle} | Method={method} | CrimeType={crimeType} | Case=#{_core.ActiveCase.ID}", "INFO");
                }
            }
        }
    }

    /// <summary>
    /// With a case open, counts wrecked emergency-model vehicles and helicopters within 120 m that
    /// the player damaged, once per handle. The counts go into the case's cruiser and helicopter
    /// tallies used by the 4- and 5-star rungs. Any helicopter model passes the filter and is
    /// tallied as a helicopter.
    /// </summary>
    private void ProcessPoliceAssetDestruction(Ped player)
    {
        if (_core.ActiveCase == null) return;

        CrimeCase c = _core.ActiveCase;
        
        if (Game.GameTime >= _nextDestroyedVehicleHandlePruneTime)
        {
            _nextDestroyedVehicleHandlePruneTime = Game.GameTime + 30000;
            PruneStaleHandles(_processedDestroyedVehicleHandles);
        }

        Vehicle[] nearbyVehs = World.GetNearbyVehicles(player.Position, 120f);
        foreach (var v in nearbyVehs)
        {
            if (v == null || !v.Exists()) continue;
            if (!v.Model.IsEmergencyVehicle && !v.Model.IsHelicopter) continue;

            if (!v.IsAlive && !_processedDestroyedVehicleHandles.Contains(v.Handle))
            {
                bool destroyedByPlayer = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, v.Handle, player.Handle, true);
                if (destroyedByPlayer)
                {
                    _processedDestroyedVehicleHandles.Add(v.Handle);

                    if (v.Model.IsHelicopter)
                    {
                        c.PoliceHelicoptersDestroyed++;
                        ViceWantedDiagnostics.Log($"[ASSET DESTROYED] Police helicopter #{v.Handle} destroyed. Total={c.PoliceHelicoptersDestroyed} Case=#{c.ID}", "INFO");
                    }
                    else
                    {
                        c.PoliceVehiclesDestroyed++;
                        ViceWantedDiagnostics.Log($"[ASSET DESTROYED] Police vehicle #{v.Handle} destroyed. Total={c.PoliceVehiclesDestroyed} Case=#{c.ID}", "INFO");
                    }
                }
            }
        }
    }

    private int _nextAuthoritativeEvalTime = 0;

    /// <summary>
    /// Runs once per second and moves at most one rung per call. 0→1 needs a filed report; 1→2
    /// needs plate confirmation, police threat or identification; 2→3, 3→4 and 4→5 need casualty or
    /// destroyed-vehicle thresholds. Each rung also needs new evidence since its gate last fired,
    /// must consume that gate, and must meet the dwell time since the last escalation. 5 stars is
    /// handled separately.
    /// </summary>
    private void EvaluateAuthoritativeWantedLevel(bool copHasLOS)
    {
        if (_core.ActiveCase == null) return;

        CrimeCase c = _core.ActiveCase;
        int current = _core.WantedLevel;

        int totalMatched = c.GetMatchingEvidenceCount();
        // A rise from fewer than 2 matches to 2 or more registers a fresh identification event. A
        // negative stored count skips this check once, and the count is stored on every call.
        if (c.LastEvaluatedMatchCount >= 0 && c.LastEvaluatedMatchCount < 2 && totalMatched >= 2)
        {
            c.RegisterFreshIdentificationEvent();
        }
        c.LastEvaluatedMatchCount = totalMatched;

        // The branches below are tried in order and only the first that fits sets a target. At 1
        // star, plate confirmation is tried before police threat and before identification.
        int target = current;
        string reason = null;
        EscalationGate? gate = null;

        // PER-TIER TIGHTENED ESCALATION LADDER (NO multiplier partial-points - evidence-only escalation)
        if (current == 0 && c.ReportedToDispatch)
        {
            target = 1;
            reason = "Valid incident report filed — " + ViceWantedCore.DescribeCrimeType(c.PrimaryType);
            gate = EscalationGate.ReportFiled;
        }
        else if (current == 1 &&
                 c.PlateConfirmedSuspectVehicle &&
                 c.IdentificationGateHasNewEvidence(EscalationGate.IdentifiedOrHostile))
        {
            target = 2;
            reason = "Reported vehicle license plate verified on scene";
            gate = EscalationGate.IdentifiedOrHostile;
        }
        else if (current == 1 &&
            (_core.PoliceThreatened || c.PoliceAttackEvents >= 1) &&
            c.IdentificationGateHasNewEvidence(EscalationGate.IdentifiedOrHostile))
        {
            target = 2;
            reason = "Responding units attacked or threatened with firearms";
            gate = EscalationGate.IdentifiedOrHostile;
        }
        else if (current == 1 &&
            (c.HasMajorProfileMatch() || c.GetMatchingEvidenceCount() >= 2) &&
            c.IdentificationGateHasNewEvidence(EscalationGate.IdentifiedOrHostile))
        {
            target = 2;
            reason = "Two physical description matches confirmed — suspect identified";
            gate = EscalationGate.IdentifiedOrHostile;
        }
        else if (current == 2)
        {
            bool policeEscalationCond = c.PoliceCasualties >= WantedThresholds.PoliceCasualtiesFor3StarAlt;
            bool humanEscalationCond = c.TotalHumanCasualties >= WantedThresholds.CasualtiesFor3Star;
            if ((policeEscalationCond || humanEscalationCond) && c.CasualtyGateHasNewEvidence(EscalationGate.CoordinatedTactics))
            {
                target = 3;
                reason = policeEscalationCond ? $"Multiple officer casualties sustained ({c.PoliceCasualties})" : $"Civilian & human casualty threshold reached ({c.TotalHumanCasualties})";
                gate = EscalationGate.CoordinatedTactics;
            }
        }
        else if (current == 3)
        {
            bool policeEscalationCond = c.PoliceCasualties >= WantedThresholds.PoliceCasualtiesFor4StarAlt;
            bool humanEscalationCond = c.TotalHumanCasualties >= WantedThresholds.CasualtiesFor4Star;
            bool assetLossCond = c.PoliceVehiclesDestroyed >= WantedThresholds.PoliceVehiclesDestroyedFor4StarAlt;
            if ((policeEscalationCond || humanEscalationCond || assetLossCond) && c.CasualtyGateHasNewEvidence(EscalationGate.TacticalContainment))
            {
                target = 4;
                reason = policeEscalationCond ? $"Severe officer casualties ({c.PoliceCasualties})" :
                         $"Mass casualty incident with vehicle destruction ({c.TotalHumanCasualties} killed, {c.PoliceVehiclesDestroyed} cruisers destroyed)";
                gate = EscalationGate.TacticalContainment;
            }
        }
        else if (current == 4)
        {
            bool policeEscalationCond = c.PoliceCasualties >= WantedThresholds.PoliceCasualtiesFor5StarAlt;
            bool catastropheCond = c.TotalHumanCasualties >= WantedThresholds.CasualtiesFor5Star;
            bool assetLossCond = c.PoliceVehiclesDestroyed >= WantedThresholds.PoliceVehiclesDestroyedFor5StarAlt || c.PoliceHelicoptersDestroyed >= WantedThresholds.PoliceHelicoptersDestroyedFor5StarAlt;
            
            if ((policeEscalationCond || catastropheCond || assetLossCond) && c.CasualtyGateHasNewEvidence(EscalationGate.CitywideEmergency))
            {
                target = 5;
                reason = policeEscalationCond ? $"Critical law enforcement casualties ({c.PoliceCasualties} officers killed)" :
                         $"Citywide emergency declared: {c.TotalHumanCasualties} casualties and heavy asset losses ({c.PoliceVehiclesDestroyed} cruisers, {c.PoliceHelicoptersDestroyed} helicopters)";
                gate = EscalationGate.CitywideEmergency;
            }
        }
        else if (current == 5)
        {
            // Evaluate 6★ Extreme Condition (High Priority tier reqs)
            int sixStarScore = c.ComputeSixStarSeverityScore();
            // All four must hold: the severity score, at least 10 officers down, 4 cruisers or 1
            // helicopter destroyed, and new severity evidence. They must hold on every check for
            // MinDwellMs_5to6. A single failing second resets ExtremeCandidateStartTime to 0 and
            // the wait restarts. Success sets only the visual sixth-star flag.
            if (sixStarScore >= WantedThresholds.SeverityScoreFor6Star && 
                c.PoliceCasualties >= 10 && 
                (c.PoliceVehiclesDestroyed >= 4 || c.PoliceHelicoptersDestroyed >= 1) && 
                c.SeverityGateHasNewEvidence(EscalationGate.TierSixSeverity))
            {
                if (c.ExtremeCandidateStartTime == 0)
                {
                    c.ExtremeCandidateStartTime = Game.GameTime;
                    ViceWantedDiagnostics.Log($"[WANTED 5 star EXTREME CANDIDATE] Score={sixStarScore}. Sustaining extreme condition for {WantedThresholds.MinDwellMs_5to6 / 1000}s.", "INFO");
                }
                else if (Game.GameTime - c.ExtremeCandidateStartTime >= WantedThresholds.MinDwellMs_5to6)
                {
                    if (!_core.SixStarVisualOnly)
                    {
                        if (c.TryConsumeGate(EscalationGate.TierSixSeverity))
                        {
                            _core.SixStarVisualOnly = true;
                            c.LastEscalationTime = Game.GameTime;
                            string sevReason = $"Sustained incident severity index {sixStarScore} (Officers Down={c.PoliceCasualties}, Fleet={c.PoliceVehiclesDestroyed} cruisers, {c.PoliceHelicoptersDestroyed} air, Breaches={c.ContainmentBreachCount})";
                            ViceWantedDiagnostics.Log($"[WANTED 6 star VISUAL] Level 6 reached: {sevReason}. SixStarVisualOnly=TRUE.", "INFO");
                            _notifications.Show("MaxResponse", "Maximum response! Multi-agency deployment underway.", ViceWantedNotifications.Priority.Critical);
                        }
                    }
                }
            }
            else
            {
                c.ExtremeCandidateStartTime = 0;
            }
            // The 5-star branch always returns here, so the generic gate and dwell code below
            // never runs at 5 stars.
            return;
        }

        // With no rung chosen, or a target no higher than the current level, the level is left
        // alone.
        if (target <= current || !gate.HasValue) return;

        // Gate Order Check
        if (!c.TryConsumeGate(gate.Value)) return;

        // Per-tier timing: time-in-state requirement for current rung
        int requiredDwellMs;
        switch (current)
        {
            case 0: requiredDwellMs = WantedThresholds.MinDwellMs_0to1; break;
            case 1: requiredDwellMs = WantedThresholds.MinDwellMs_1to2; break;
            case 2: requiredDwellMs = WantedThresholds.MinDwellMs_2to3; break;
            case 3: requiredDwellMs = WantedThresholds.MinDwellMs_3to4; break;
            default: requiredDwellMs = WantedThresholds.MinDwellMs_4to5; break;
        }
        // If the dwell since LastEscalationTime is too short, the gate just consumed is removed
        // again along with its snapshots, so the next second's check can consume it once more.
        if (Game.GameTime - c.LastEscalationTime < requiredDwellMs)
        {
            // Hold the gate hostage until dwell transpires without consuming evidence-driven jump
            c.ConsumedGates.Remove(gate.Value);
            c.GateCasualtySnapshot.Remove(gate.Value);
            c.GateIdentificationSnapshot.Remove(gate.Value);
            return;
        }

        // Cleared on any escalation, not only plate-driven ones, so one plate match can drive at
        // most one rung.
        c.PlateConfirmedSuspectVehicle = false; // Plate verification gate consumed
        c.LastEscalationTime = Game.GameTime;
        _core.SetAuthoritativeWantedLevel(target, reason);
        
        string starText = (target == 1 ? "1 Star" : target + " Stars");
        _notifications.Show("Escalate", "Wanted level increased to " + starText + ".", ViceWantedNotifications.Priority.High);
    }

    private int _nextWitnessScanTime = 0;
    private int _nextFollowUpReportTime = 0;

    /// <summary>
    /// Runs every 350 ms, outside pursuit and while no jammer is on. Before dispatch knows of the
    /// case, reportable gunfire or a casualty lets the first new living civilian within 50 m of the
    /// crime scene call it in. Once reported, while at 1 star or less, new gunfire or new civilian
    /// casualties let one new witness near the player add one more detail, at most every 6 s.
    /// </summary>
    private void ProcessWitnesses(Ped player)
    {
        if (ViceCountermeasures.IsSignalJammerActive) return;
        if (Game.GameTime < _nextWitnessScanTime || _core.InternalState == InternalState.ActivePursuit) return;
        _nextWitnessScanTime = Game.GameTime + 350;

        if (_core.ActiveCase == null) return;

        CrimeCase c = _core.ActiveCase;
        bool faceHidden = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player.Handle, 1) != 0 || ViceCountermeasures.IsGhostMaskActive;

        if (!c.ReportedToDispatch)
        {
            // Initial 911 report from a witness near the crime scene
            bool gunfireReportable = c.CurrentGunfireIncident != null && c.CurrentGunfireIncident.ShotCount >= WantedThresholds.GunfireShotsToReport && !c.CurrentGunfireIncident.Reported;
            // Gunfire is reportable once the current incident has reached GunfireShotsToReport
            // shots and has not yet been reported; either that or any human casualty lets a
            // witness call.
            bool hasCasualties = c.TotalHumanCasualties > 0;
            if (!gunfireReportable && !hasCasualties) return;

            Ped[] sceneWitnesses = World.GetNearbyPeds(c.CrimeLocation, 50f);
            foreach (var w in sceneWitnesses)
            {
                if (!SafeNative.IsPedAlive(w) || w == player || ViceWantedCore.IsLawEnforcement(w) || !ViceWantedCore.IsValidHumanPed(w)) continue;
                if (c.RegisteredWitnessHandles.Contains(w.Handle)) continue;

                c.RegisteredWitnessHandles.Add(w.Handle);
                c.PrimaryWitnessHandle = w.Handle;
                c.ReportedToDispatch = true;
                c.NewReportedGunfireEvents++;
                if (c.CurrentGunfireIncident != null)
                {
                    c.CurrentGunfireIncident.Reported = true;
                }
                _lastReportedShotBursts = c.ShotBurstCount;
                _lastReportedCasualtyCount = c.CivilianCasualties;
                _nextFollowUpReportTime = Game.GameTime + 5000;

                Function.Call(Hash.TASK_USE_MOBILE_PHONE_TIMED, w.Handle, 4000);

                string reportedDetail;
                if (player.IsInVehicle() && SafeNative.IsVehicleDriveable(player.CurrentVehicle))
                {
                    Vehicle veh = player.CurrentVehicle;
                    string modelName = Function.Call<string>(Hash.GET_DISPLAY_NAME_FROM_VEHICLE_MODEL, veh.Model.Hash);
                    string plate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, veh.Handle).Trim();
                    c.VehicleIdentified = true;
                    c.CurrentVehicleMatch = true;
                    c.KnownVehicleHandle = veh.Handle;
                    c.KnownVehicleModelHash = veh.Model.Hash;
                    c.KnownVehicleName = modelName + " [" + plate + "]";
                    reportedDetail = "vehicle (" + modelName + ", Plate: " + plate + ")";

                    // From a vehicle only the firearm flag is recorded, with KnownWeaponHash set
                    // to Unarmed, so the weapon type stays unknown.
                    if (gunfireReportable && !c.WeaponIdentified)
                    {
                        c.WeaponIdentified = true;
                        c.CurrentWeaponMatch = true;
                        c.KnownWeaponHash = WeaponHash.Unarmed;
                        c.FirearmReportedGameTime = Game.GameTime;
                        reportedDetail += ", firearm observed";
                    }
                }
                else
                {
                    int top = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player.Handle, 11);
                    int legs = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player.Handle, 4);
                    c.ClothingIdentified = true;
                    c.CurrentClothingMatch = true;
                    c.KnownTopDrawable = top;
                    c.KnownLegsDrawable = legs;
                    c.ClothingRequiresFreshReportAfterDisguise = false;
                    reportedDetail = "clothing description";
                }

                // The first report puts the case in Reported with hollow stars and a fresh base
                // search timer, which ProcessObservationAndPursuit then counts down.
                _core.SetInternalState(InternalState.Reported, "Witness reported 911");
                _core.SetHudState(WantedState.Hollow);
                _core.SearchTimer = WantedThresholds.SearchTimerBase;

                string crimeDesc = ViceWantedCore.DescribeCrimeType(c.PrimaryType);
                _notifications.Show("Reported", crimeDesc + " reported! Police logged your " + reportedDetail + ".", ViceWantedNotifications.Priority.Normal);
                DispatchDistantUnitsToLocation(player.Position, 450f);
                return;
            }
            return;
        }

        // Follow-up reports while the case is still low-level
        if (_core.WantedLevel <= 1 && Game.GameTime >= _nextFollowUpReportTime)
        {
            bool newGunfire = c.CurrentGunfireIncident != null && !c.CurrentGunfireIncident.Reported && !c.CurrentGunfireIncident.IsExpired(Game.GameTime, WantedThresholds.GunfireIncidentExpiryMs) && c.CurrentGunfireIncident.ShotCount >= WantedThresholds.GunfireShotsToReport;
            bool newCasualties = c.CivilianCasualties > _lastReportedCasualtyCount;
            if (!newGunfire && !newCasualties) return;

            Ped[] nearbyWitnesses = World.GetNearbyPeds(player.Position, 55f);
            foreach (var w in nearbyWitnesses)
            {
                if (!SafeNative.IsPedAlive(w) || w == player || ViceWantedCore.IsLawEnforcement(w) || !ViceWantedCore.IsValidHumanPed(w)) continue;
                if (c.RegisteredWitnessHandles.Contains(w.Handle)) continue;

                c.RegisteredWitnessHandles.Add(w.Handle);
                _lastReportedShotBursts = c.ShotBurstCount;
                _lastReportedCasualtyCount = c.CivilianCasualties;
                if (c.CurrentGunfireIncident != null)
                {
                    c.CurrentGunfireIncident.Reported = true;
                }
                _nextFollowUpReportTime = Game.GameTime + 6000;

                Function.Call(Hash.TASK_USE_MOBILE_PHONE_TIMED, w.Handle, 3500);

                string detail = "";
                // Each follow-up adds the first missing detail in the order unhidden face,
                // vehicle, clothing, weapon. If all of these are known, the witness still
                // refreshes the position and the search timer but no message is shown.
                if (!faceHidden && !c.FaceIdentified)
                {
                    c.FaceIdentified = true;
                    c.CurrentFaceMatch = true;
                    detail = "facial identity";
                }
                else if (player.IsInVehicle() && !c.VehicleIdentified)
                {
                    Vehicle veh = player.CurrentVehicle;
                    string modelName = Function.Call<string>(Hash.GET_DISPLAY_NAME_FROM_VEHICLE_MODEL, veh.Model.Hash);
                    string plate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, veh.Handle).Trim();
                    c.VehicleIdentified = true;
                    c.CurrentVehicleMatch = true;
                    c.KnownVehicleHandle = veh.Handle;
                    c.KnownVehicleName = modelName + " [" + plate + "]";
                    detail = "vehicle (" + plate + ")";
                }
                else if (!c.ClothingIdentified)
                {
                    int top = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player.Handle, 11);
                    int legs = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player.Handle, 4);
                    c.ClothingIdentified = true;
                    c.CurrentClothingMatch = true;
                    c.KnownTopDrawable = top;
                    c.KnownLegsDrawable = legs;
                    c.ClothingRequiresFreshReportAfterDisguise = false;
                    detail = "clothing description";
                }
                else if (!c.WeaponIdentified && player.Weapons.Current != null && player.Weapons.Current.Hash != WeaponHash.Unarmed)
                {
                    Weapon wep = player.Weapons.Current;
                    if (wep.Group != WeaponGroup.Melee && wep.Group != WeaponGroup.Unarmed)
                    {
                        c.WeaponIdentified = true;
                        c.CurrentWeaponMatch = true;
                        c.KnownWeaponHash = wep.Hash;

                        // Counts as brandished when firing now, when the last shot was within 5000
                        // ms, or when aiming. Only a brandished firearm stamps
                        // FirearmReportedGameTime.
                        bool brandished = player.IsShooting || Game.GameTime - _lastShotGameTime < 5000 ||
                                          ((Game.IsControlPressed(GTA.Control.Aim) || Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player.Handle)) && wep.Group != WeaponGroup.Melee);
                        if (brandished)
                        {
                            c.FirearmReportedGameTime = Game.GameTime;
                            detail = "brandished firearm";
                        }
                        else
                        {
                            detail = "firearm";
                        }
                    }
                    else
                    {
                        bool bladed = wep.Hash == WeaponHash.Knife || wep.Hash == WeaponHash.Dagger || wep.Hash == WeaponHash.Bottle ||
                                      wep.Hash == WeaponHash.Machete || wep.Hash == WeaponHash.SwitchBlade || wep.Hash == WeaponHash.Hatchet;
                        c.WeaponIdentified = true;
                        c.CurrentWeaponMatch = true;
                        c.KnownWeaponHash = wep.Hash;
                        detail = bladed ? "bladed weapon" : "weapon";
                    }
                }

                _core.LastKnownPosition = player.Position;
                _core.SearchTimer = WantedThresholds.SearchTimerBase;
                DispatchDistantUnitsToLocation(player.Position, 450f);

                // An empty detail ends the scan after the update; a filled one notifies and
                // returns. Either way, one witness reports per scan.
                if (string.IsNullOrEmpty(detail)) break;

                _notifications.Show("ReportUpdate", "A witness reported your " + detail + ".", ViceWantedNotifications.Priority.Normal);
                return;
            }
        }
    }

    private int _nextHeliLosScanTime = 0;
    private Vehicle _cachedNearbyHeli = null;
    private Ped _cachedHeliPilot = null;
    private bool _cachedHeliHasClearLOS = false;

    /// <summary>
    /// Evaluates police visual contact and drives pursuit, search and investigation state transitions.
    /// </summary>
    private bool ProcessObservationAndPursuit(Ped player, float dt)
    {
        // With no stars nothing is observed and false is returned, so the state machine below runs
        // only with at least one star.
        if (_core.WantedLevel <= 0) return false;

        // Authoritative aggregate visual observation check
        bool hardVisualContact = _observation.CheckAggregateVisualContact(player, dt, _core.FunctionalWantedLevel, out ObserverType aggregateType, out int observerHandle, out int groundObserverCount, out int vehicleObserverCount, out int heliObserverCount);

        // Scan nearby air support & detect visual line-of-sight
        if (Game.GameTime >= _nextHeliLosScanTime)
        {
            // The helicopter search and line-of-sight check run every 350 ms, and the cached
            // helicopter and result are reused between scans. Only the first police-piloted
            // helicopter within 150 m is kept.
            _nextHeliLosScanTime = Game.GameTime + 350;
            Vehicle nearbyHeli = null;
            Ped heliPilot = null;
            Vehicle[] nearbyVehs = World.GetNearbyVehicles(player.Position, 150f);
            foreach (var v in nearbyVehs)
            {
                if (v != null && v.Exists() && v.IsAlive && v.Model.IsHelicopter)
                {
                    Ped d = v.Driver;
                    if (d != null && d.Exists() && ViceWantedCore.IsLawEnforcement(d))
                    {
                        nearbyHeli = v;
                        heliPilot = d;
                        break;
                    }
                }
            }

            bool heliVisibleLOS = false;
            if (nearbyHeli != null)
            {
                heliVisibleLOS = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, nearbyHeli.Handle, player.Handle, 17);
            }

            _cachedNearbyHeli = nearbyHeli;
            _cachedHeliPilot = heliPilot;
            _cachedHeliHasClearLOS = heliVisibleLOS;
        }

        Vehicle activeCopHeli = _cachedNearbyHeli;
        bool heliHasClearLOS = _cachedHeliHasClearLOS;

        // Identification unlocks pursuit (meets dual-signal or 1 major profile)
        int totalMatched = _core.ActiveCase != null ? _core.ActiveCase.GetMatchingEvidenceCount() : 0;
        bool hasMajorProfile = _core.ActiveCase != null && _core.ActiveCase.HasMajorProfileMatch();

        if (_core.ActiveCase != null)
        {
            // Two matching evidence items or one major profile match make the suspect identified
            // for pursuit. This is recomputed every frame, so a disguise that removes matches can
            // clear it.
            if (totalMatched >= 2 || hasMajorProfile)
            {
                _core.ActiveCase.CurrentlyIdentifiedForPursuit = true;
            }
            else
            {
                _core.ActiveCase.CurrentlyIdentifiedForPursuit = false;
            }
        }

        bool weaponPresentedObservable = (player.Weapons.Current != null && player.Weapons.Current.Hash != WeaponHash.Unarmed && player.Weapons.Current.Group != WeaponGroup.Melee) && (Game.IsControlPressed(GTA.Control.Aim) || Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player.Handle));
        // Shooting counts as observable while firing, for 5000 ms after the last shot, or while
        // aiming a non-melee weapon.
        bool isShootingObservable = player.IsShooting || (Game.GameTime - _lastShotGameTime < 5000) || weaponPresentedObservable;

        bool isIdentified = hasMajorProfile || totalMatched >= 2 || isShootingObservable;

        // Sustained LOS held to reacquire pursuit from Searching
        bool hasAnyObserver = (hardVisualContact || (activeCopHeli != null && heliHasClearLOS)) &&
                              (_core.InternalState == InternalState.ActivePursuit || isIdentified);
        
        // Being observed resets the search timer to the level's full length and zeroes the
        // no-contact clock. Without observation, the sustained-sight timer returns to zero.
        if (hasAnyObserver)
        {
            _sustainedLosTimer += dt;
            _core.SearchTimer = ComputeSearchTimerSeconds(_core.FunctionalWantedLevel); // Reset search timer while player is being actively observed
            
            if (_core.ActiveCase != null)
            {
                _core.ActiveCase.ContinuousNoContactSeconds = 0f; // RESET prolonged escape timer
            }
        }
        else
        {
            _sustainedLosTimer = 0f;

            // Increment continuous no-contact clock while undetected
            if (_core.ActiveCase != null)
            {
                _core.ActiveCase.ContinuousNoContactSeconds += dt;
            }
        }

        switch (_core.InternalState)
        {
            case InternalState.ActivePursuit:
                // Pursuit ends first on lost identity. Otherwise contact keeps it going and
                // updates the last known position. The 6 s loss timer counts only when no ground,
                // vehicle or air observer is counted and no police helicopter is cached. Observers
                // present without contact hold the loss timer at zero.
                if (!_core.ActiveCase.CurrentlyIdentifiedForPursuit && !isShootingObservable)
                {
                    _core.SetInternalState(InternalState.Searching, "Identification lost — disguise defeated current evidence");
                    _core.SearchTimer = ComputeSearchTimerSeconds(_core.FunctionalWantedLevel);
                    _notifications.Show("IdentityLost", "Police lost track of who you are. Still searching.", ViceWantedNotifications.Priority.Normal);
                }
                else if (hardVisualContact || (activeCopHeli != null && heliHasClearLOS))
                {
                    _core.LastKnownPosition = player.Position;
                    _core.LastKnownDirection = player.ForwardVector;
                    _losLostTimer = 0f;
                    _core.SetHudState(WantedState.SolidWhite);
                }
                else if (groundObserverCount == 0 && vehicleObserverCount == 0 && heliObserverCount == 0 && activeCopHeli == null)
                {
                    // Visual LOS lost. After 6 seconds uninterrupted out of sight, drop into Searching
                    _losLostTimer += dt;
                    if (_losLostTimer > 6.0f)
                    {
                        _core.SetInternalState(InternalState.Searching, "Visual contact lost");
                        _losLostTimer = 0f;
                        _core.SearchTimer = ComputeSearchTimerSeconds(_core.FunctionalWantedLevel);
                        _notifications.Show("VisualLost", "Police lost sight of you. They are searching.", ViceWantedNotifications.Priority.Low);
                    }
                }
                else
                {
                    _losLostTimer = 0f;
                }
                break;

            case InternalState.Searching:
                bool identifiedOrShooting = _core.ActiveCase.CurrentlyIdentifiedForPursuit || isShootingObservable;
                
                // Counter-Measure Interceptions
                if (ViceCountermeasures.IsDecoyBeaconActive)
                {
                    _core.LastKnownPosition = ViceCountermeasures.DecoyPosition;
                }
                else if (ViceCountermeasures.IsGpsSpooferActive && !hardVisualContact)
                {
                    _core.LastKnownPosition = ViceCountermeasures.SpoofedPosition; // Spoof position as AI Last Known
                }

                // A helicopter with clear sight reacquires at once, while ground contact needs 1.5
                // s of continuous qualifying sight. With neither, the search timer counts down.
                if ((activeCopHeli != null && heliHasClearLOS) && identifiedOrShooting)
                {
                    _core.SetInternalState(InternalState.ActivePursuit, $"Reacquired by Air Support #{activeCopHeli.Handle}");
                    _core.SetHudState(WantedState.SolidWhite);
                    _losLostTimer = 0f;
                    _core.ActiveCase.ReacquisitionCount++;
                    _notifications.Show("PursuitResumed", "Police spotted you again. Pursuit resumed.", ViceWantedNotifications.Priority.High);
                    return true;
                }
                else if (hardVisualContact && identifiedOrShooting)
                {
                    if (_sustainedLosTimer >= 1.5f)
                    {
                        if (_core.ActiveCase != null) _core.ActiveCase.ReacquisitionCount++;
                        ExecuteSafePursuitReacquisition(aggregateType, observerHandle);
                    }
                }
                else
                {
                    _core.SearchTimer -= dt;
                    // The step-down also fires once the case has gone ProlongedEscapeSeconds
                    // without contact, even while the search timer is still running.
                    bool forcedCoolDueToEscape = _core.ActiveCase.ContinuousNoContactSeconds >= WantedThresholds.ProlongedEscapeSeconds;
                    if (_core.SearchTimer <= 0 || forcedCoolDueToEscape)
                    {
                        StepDownWantedLevelDuringSearch(forcedCoolDueToEscape);
                    }
                }
                break;

            case InternalState.Reported:
            case InternalState.Investigating:
                // From Reported or Investigating, ground contact starts pursuit if the player is
                // shooting, which also records an attack on police. It also starts pursuit if the
                // player is identified at 2 stars or more. Otherwise the timer counts down: above
                // 1 star it steps down a level, and at 1 star the case tries to close, retrying in
                // 5 s if it cannot.
                if (hardVisualContact && _core.ActiveCase != null)
                {
                    if (isShootingObservable)
                    {
                        _core.ActiveCase.SuspectConfirmed = true;
                        _core.ActiveCase.PoliceAttackEvents++;
                        _core.ActiveCase.RegisterFreshIdentificationEvent();
                        _core.SetPoliceThreatened(true);
                        ExecuteSafePursuitReacquisition(aggregateType, observerHandle);
                    }
                    else if (isIdentified && _core.WantedLevel >= 2)
                    {
                        _core.ActiveCase.SuspectConfirmed = true;
                        ExecuteSafePursuitReacquisition(aggregateType, observerHandle);
                    }
                }
                else
                {
                    _core.SearchTimer -= dt;
                    if (_core.SearchTimer <= 0)
                    {
                        if (_core.WantedLevel > 1)
                        {
                            StepDownWantedLevelDuringSearch(false);
                        }
                        else
                        {
                            if (_core.TryClearCase("Investigation concluded — suspect not located at reported scene", false, out string reason))
                            {
                                _policeAI.CleanupAll();
                                _notifications.Show("ReportCold", "Police found no suspect. Case closed.", ViceWantedNotifications.Priority.Normal);
                            }
                            else
                            {
                                _core.SearchTimer = 5f;
                            }
                        }
                    }
                }
                break;
        }

        return hasAnyObserver;
    }

    /// <summary>Returns the search timer baseline in seconds (25s base + 6s per functional star beyond first).</summary>
    private static float ComputeSearchTimerSeconds(int wantedLevel)
    {
        // Example: level 1 gives 25 s, level 3 gives 25 + 12 = 37 s and level 5 gives 49 s; level
        // 0 also gives 25 s.
        return 25f + Math.Max(0, wantedLevel - 1) * 6f;
    }

    /// <summary>Steps the functional wanted level down one step during active search (or prolonged escape force),
    /// resetting the search timer using the new (lower) target.</summary>
    private void StepDownWantedLevelDuringSearch(bool forceDueToProlongedEscape)
    {
        // Special Case: 6-star visual override steps down to functional 5 first
        if (_core.SixStarVisualOnly)
        {
            _core.SixStarVisualOnly = false;
            // Removing the consumed six-star gate lets the sixth star be earned again. The timer
            // restarts at the 5-star length of 49 s.
            if (_core.ActiveCase != null) _core.ActiveCase.ConsumedGates.Remove(EscalationGate.TierSixSeverity);
            _core.SearchTimer = ComputeSearchTimerSeconds(5);
            _core.ActiveCase.ContinuousNoContactSeconds = 0f;
            _core.ActiveCase.LastEscalationTime = Game.GameTime;
            _notifications.Show("CoolingDown", "Response stood down. Cooling to 5 Stars.", ViceWantedNotifications.Priority.Normal);
            ViceWantedDiagnostics.Log($"[SEARCH DECAY] 6 star presentation -> 5 star functional. Reason=" + (forceDueToProlongedEscape ? "Prolonged no-contact" : "Search timer expired"), "INFO");
            return;
        }

        // Each call drops exactly one level and restarts both the search timer for the new level
        // and the no-contact clock, so cooling from 4 stars to 1 takes three separate expiries.
        if (_core.WantedLevel > 1)
        {
            int stepped = _core.WantedLevel - 1;
            string reason = forceDueToProlongedEscape ? "Prolonged no-contact — heat cooling" : "Search timer expired — no new evidence or contact";
            _core.SetAuthoritativeWantedLevel(stepped, reason);
            _core.SearchTimer = ComputeSearchTimerSeconds(stepped);
            _core.ActiveCase.ContinuousNoContactSeconds = 0f;
            _core.ActiveCase.LastEscalationTime = Game.GameTime;

            string starText = stepped == 1 ? "1 Star" : stepped + " Stars";
            _notifications.Show("CoolingDown", "Your case is cooling. Heat reduced to " + starText + ".", ViceWantedNotifications.Priority.Normal);
            ViceWantedDiagnostics.Log($"[SEARCH DECAY] Level reduced to {stepped}. Reason={reason}", "INFO");
        }
        else
        {
            // functional 1★ search exhausted → close case
            string clearReason = forceDueToProlongedEscape ? "Escaped — sustained no-contact" : "Search expired at 1 star — case cooled off";
            int preStarLevel = _core.WantedLevel;
            // Clearing may be refused, and then a 3 s retry is set instead. A successful clear
            // from a non-zero level awards 50 points for evading.
            if (_core.TryClearCase(clearReason, false, out string reasonCleared))
            {
                _policeAI.CleanupAll();
                if (preStarLevel > 0) VicePointsManager.AwardVP("WantedEvaded", 50, 0, VPSource.WantedEscape, 1f);

                _notifications.Show("Escaped", "You lost the cops. Search called off.", ViceWantedNotifications.Priority.Normal);
                ViceWantedDiagnostics.Log("[SEARCH DECAY] Case cleared. Reason=" + clearReason, "INFO");
            }
            else
            {
                _core.SearchTimer = 3f; // Grace retry window if the case could not be cleared yet
            }
        }
    }

    /// <summary>Re-establishes pursuit state once a live observer reacquires the suspect.</summary>
    private void ExecuteSafePursuitReacquisition(ObserverType observerType, int observerHandle)
    {
        // If the observer entity is gone or dead, nothing changes and the caller tries again on a
        // later frame.
        int caseId = _core.ActiveCase?.ID ?? 0;
        Entity ent = Entity.FromHandle(observerHandle);

        if (ent == null || !ent.Exists() || ent.IsDead) return;

        _core.SetInternalState(InternalState.ActivePursuit, $"Reacquired by {observerType} #{observerHandle}");
        _core.SetHudState(WantedState.SolidWhite);
        _losLostTimer = 0f;

        _notifications.Show("PursuitResumed", "Police spotted you. Pursuit resumed.", ViceWantedNotifications.Priority.High);
        ViceWantedDiagnostics.Log($"[PURSUIT STARTED] Case=#{caseId} | Source={observerType} | Observer=#{observerHandle}", "INFO");
    }

    // Vehicle wardrobe interaction state
    private int _pendingTrunkCloseVehicleHandle = 0;
    private int _pendingTrunkCloseTime = 0;

    private bool _wasInVehicleLastFrame = false;
    private bool _wasUnarmedBeforeVehicle = false;
    private bool _enforceUnarmedInVehicle = false;

    private int _nextTrunkScanTime = 0;
    private Vehicle _cachedTrunkVeh = null;

    /// <summary>
    /// Once the scheduled time passes, shuts door 5 of the vehicle opened by the outfit change. The
    /// pending handle is cleared even when that vehicle no longer exists.
    /// </summary>
    private void ProcessPendingTrunkClose()
    {
        if (_pendingTrunkCloseVehicleHandle == 0) return;
        if (Game.GameTime < _pendingTrunkCloseTime) return;

        Vehicle v = Entity.FromHandle(_pendingTrunkCloseVehicleHandle) as Vehicle;
        if (v != null && v.Exists())
        {
            Function.Call(Hash.SET_VEHICLE_DOOR_SHUT, v.Handle, 5, false);
        }
        _pendingTrunkCloseVehicleHandle = 0;
    }

    /// <summary>
    /// On foot, finds the closest drivable vehicle within 5 m every 150 ms and shows a prompt near
    /// its rear; pressing Context changes outfit and grants 12 s of wardrobe immunity. A police
    /// helicopter within 100 m, or an officer within 60 m with clear sight or within 12 m, means
    /// the new outfit is recorded as the case's clothing. Otherwise clothing evidence is cleared,
    /// heat above 3 drops to 3, red stars turn hollow and nearby police helicopters are retasked.
    /// </summary>
    private void ProcessTrunkInteraction(Ped player)
    {
        if (player.IsInVehicle()) return;

        if (Game.GameTime >= _nextTrunkScanTime)
        {
            _nextTrunkScanTime = Game.GameTime + 150;
            _cachedTrunkVeh = World.GetClosestVehicle(player.Position, 5.0f);
        }
        Vehicle veh = _cachedTrunkVeh;
        if (veh == null || !veh.Exists() || !veh.IsDriveable) return;

        OutputArgument dimMin = new OutputArgument();
        OutputArgument dimMax = new OutputArgument();
        Function.Call(Hash.GET_MODEL_DIMENSIONS, veh.Model.Hash, dimMin, dimMax);

        // The model's minimum Y is used as the rear extent, so the prompt point sits 0.2 m beyond
        // it and 0.3 m up, in vehicle space.
        Vector3 rearDim = dimMin.GetResult<Vector3>();
        Vector3 trunkPos = veh.GetOffsetPosition(new Vector3(0.0f, rearDim.Y - 0.2f, 0.3f));
        
        if (player.Position.DistanceTo(trunkPos) < 1.6f)
        {
            DrawText3D(trunkPos + new Vector3(0, 0, 0.4f), "[~g~E~w~] Change Outfit (Disguise)");
            if (Game.IsControlJustPressed(GTA.Control.Context))
            {
                Function.Call(Hash.SET_VEHICLE_DOOR_OPEN, veh.Handle, 5, false, false);
                player.Task.PlayAnimation("clothingtie", "try_tie_positive_a", 8.0f, 2500, AnimationFlags.None);
                _pendingTrunkCloseVehicleHandle = veh.Handle;
                // The close is scheduled 2600 ms out, just after the 2500 ms animation ends.
                _pendingTrunkCloseTime = Game.GameTime + 2600;
                
                // Step through next cycle preset
                ViceDisguisePresets.ApplyNextPreset(player);
                // Resetting the sustained-sight timer means an observer must watch for 1.5 s again
                // before pursuit can be reacquired.
                _sustainedLosTimer = 0f;

                // Grant 12-second strict wardrobe immunity shield
                _core.WardrobeImmunityTimer = 12.0f;

                // Scan for witness
                bool witnessSpotted = false;
                string witnessType = "";

                // Helicopters count as witnesses without a line-of-sight check, while ground
                // officers need clear sight or must be within 12 m.
                Vehicle[] nearbyHelis = World.GetNearbyVehicles(player.Position, 100f);
                foreach (var v in nearbyHelis)
                {
                    if (v != null && v.Exists() && v.IsAlive && v.Model.IsHelicopter)
                    {
                        Ped heliPilot = v.Driver;
                        if (heliPilot != null && heliPilot.Exists() && ViceWantedCore.IsLawEnforcement(heliPilot))
                        {
                            witnessSpotted = true;
                            witnessType = "Helicopter";
                            break;
                        }
                    }
                }

                if (!witnessSpotted)
                {
                    Ped[] nearbyPeds = World.GetNearbyPeds(player.Position, 60f);
                    foreach (var p in nearbyPeds)
                    {
                        if (p != null && p.Exists() && p.IsAlive && p != player && ViceWantedCore.IsLawEnforcement(p))
                        {
                            bool losClear = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, p.Handle, player.Handle, 17);
                            float dist = player.Position.DistanceTo(p.Position);
                            if (losClear || dist < 12f)
                            {
                                witnessSpotted = true;
                                witnessType = "Ground Officer";
                                break;
                            }
                        }
                    }
                }

                if (witnessSpotted)
                {
                    // Failed: Police witnessed the clothing transformation
                    if (_core.ActiveCase != null)
                    {
                        int currentTop = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player.Handle, 11);
                        int currentLegs = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player.Handle, 4);
                        _core.ActiveCase.KnownTopDrawable = currentTop;
                        _core.ActiveCase.KnownLegsDrawable = currentLegs;
                        _core.ActiveCase.CurrentClothingMatch = true;
                        _core.ActiveCase.ClothingIdentified = true;
                        _core.ActiveCase.ClothingRequiresFreshReportAfterDisguise = false;
                    }

                    if (witnessType == "Helicopter")
                    {
                        _notifications.Show("DisguiseFailed", "A police helicopter saw you change!", ViceWantedNotifications.Priority.High);
                    }
                    else
                    {
                        _notifications.Show("DisguiseFailed", "Police saw you change. Appearance noted.", ViceWantedNotifications.Priority.High);
                    }
                }
                else
                {
                    _evidence.InvalidateClothingAndDisguise(player, _core.ActiveCase);
                    
                    // Reward: Drop heat down if still high
                    if (_core.WantedLevel > 3)
                    {
                        _core.SetAuthoritativeWantedLevel(3, "Successful disguise out of police sight");
                        _notifications.Show("DisguiseSuccess", "Disguise worked. Heat reduced to 3 Stars.", ViceWantedNotifications.Priority.High);
                        _core.ActiveCase.LastEscalationTime = Game.GameTime;
                    }
                    else
                    {
                        _notifications.Show("DisguiseSuccess", "Disguise worked. Description cleared.", ViceWantedNotifications.Priority.High);
                    }

                    if (_core.HudState == WantedState.SolidRed)
                    {
                        _core.SetHudState(WantedState.Hollow);
                    }

                    // Redirect nearby police helicopters into a high holding pattern
                    Vehicle[] airUnits = World.GetNearbyVehicles(player.Position, 250f);
                    foreach (var v in airUnits)
                    {
                        if (v != null && v.Exists() && v.IsAlive && v.Model.IsHelicopter)
                        {
                            Ped heliPilot = v.Driver;
                            if (heliPilot != null && heliPilot.Exists() && ViceWantedCore.IsLawEnforcement(heliPilot))
                            {
                                // Each police helicopter within 250 m gets a heli mission aimed at
                                // world point (0, 0, 200).
                                Function.Call(Hash.TASK_HELI_MISSION, heliPilot.Handle, v.Handle, 0, 0, 0f, 0f, 200f, 8, 20f, 40f, -1f, 0, 0, -1f, 0);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Draws six slots right to left from StarPosX. Each slot gets a dark background, and the first
    /// `stars` slots also get the star for the state. Pixel sizes are fractions of a 1080-pixel
    /// height, and widths are also divided by the aspect ratio. Example: 48 px at 16:9 gives a
    /// height of 48/1080 ≈ 0.044 and a width of about 0.025.
    /// </summary>
    private void RenderWantedHUD(int stars, WantedState state, float ar)
    {
        float size = StarSizePx / 1080f / ar;
        float h = StarSizePx / 1080f;
        float spacing = StarSpacingPx / 1080f / ar;
        
        // The factor swings between 0.25 and 1.0, so the hollow-star alpha swings between 63 and
        // 255. With PulseSpeed 4 the sine advances 0.02 rad per ms, a period of about 314 ms.
        float pulseFactor = (float)(0.25 + 0.75 * (0.5 + 0.5 * Math.Sin(Game.GameTime * 0.005f * PulseSpeed)));

        for (int i = 0; i < 6; i++)
        {
            float x = StarPosX - (i * spacing);
            float y = StarPosY;

            // Permanent dark star background
            Function.Call(Hash.DRAW_SPRITE, TXD, "star_bg", x, y, size, h, 0f, 255, 255, 255, 140);

            if (i < stars)
            {
                switch (state)
                {
                    case WantedState.SolidWhite:
                        Function.Call(Hash.DRAW_SPRITE, TXD, "star_solid_white", x, y, size, h, 0f, 255, 255, 255, 255);
                        break;
                    case WantedState.SolidRed:
                        Function.Call(Hash.DRAW_SPRITE, TXD, "star_solid_red", x, y, size, h, 0f, 255, 255, 255, 255);
                        break;
                    case WantedState.Hollow:
                        int pulseAlpha = (int)(255 * pulseFactor);
                        Function.Call(Hash.DRAW_SPRITE, TXD, "star_hollow", x, y, size, h, 0f, 255, 255, 255, pulseAlpha);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Builds the icon list in the fixed order CCTV, face, clothing, vehicle, weapon, and packs it
    /// right to left from StarPosX with no gaps, one EvidenceOffsetYPx row below the stars. The
    /// previews show all five icons. Example: with only face and weapon, face takes the first slot
    /// and weapon the second.
    /// </summary>
    private void RenderEvidenceHUD(float ar)
    {
        List<string> evItems = new List<string>();

        if (ViceMenu.ForceEvidencePreview || ViceWeaponHUD.PreviewState == ViceWeaponHUD.WeaponHudPreviewState.WantedEvidence)
        {
            evItems.Add("cctv");
            evItems.Add("face");
            evItems.Add("hanger");
            evItems.Add("car");
            evItems.Add("weapon");
        }
        else if (_core.ActiveCase != null)
        {
            if (_core.ActiveCase.CCTVCaptured) evItems.Add("cctv");
            if (_core.ActiveCase.CurrentFaceMatch) evItems.Add("face");
            if (_core.ActiveCase.CurrentClothingMatch) evItems.Add("hanger");
            if (_core.ActiveCase.CurrentVehicleMatch) evItems.Add("car");
            if (_core.ActiveCase.CurrentWeaponMatch) evItems.Add("weapon");
        }

        if (evItems.Count == 0) return;

        float iconSize = EvidenceIconSizePx / 1080f / ar;
        float iconH = EvidenceIconSizePx / 1080f;
        float startY = StarPosY + (EvidenceOffsetYPx / 1080f);
        float evSpacing = EvidenceSpacingPx / 1080f / ar;

        for (int i = 0; i < evItems.Count; i++)
        {
            float xPos = StarPosX - (i * evSpacing);
            Function.Call(Hash.DRAW_SPRITE, TXD, evItems[i], xPos, startY, iconSize, iconH, 0f, 255, 255, 255, EvidenceAlpha);
        }
    }

    /// <summary>
    /// Projects a world point to the screen and draws centred, outlined text there; nothing is
    /// drawn when the point does not land on screen.
    /// </summary>
    private void DrawText3D(Vector3 pos, string text)
    {
        OutputArgument sx = new OutputArgument();
        OutputArgument sy = new OutputArgument();
        if (Function.Call<bool>(Hash.GET_SCREEN_COORD_FROM_WORLD_COORD, pos.X, pos.Y, pos.Z, sx, sy))
        {
            float x = sx.GetResult<float>();
            float y = sy.GetResult<float>();
            Function.Call(Hash.SET_TEXT_FONT, 0);
            Function.Call(Hash.SET_TEXT_SCALE, 0.35f, 0.35f);
            Function.Call(Hash.SET_TEXT_COLOUR, 255, 255, 255, 230);
            Function.Call(Hash.SET_TEXT_CENTRE, true);
            Function.Call(Hash.SET_TEXT_OUTLINE);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, x, y);
        }
    }

    /// <summary>
    /// Global switch read at the top of OnTick. Turning it off wipes any open case on the next
    /// playable frame and suspends the script's logic.
    /// </summary>
    public static bool MasterEnabled = true;

    /// <summary>
    /// Exposes the six-star response object owned by this instance.
    /// </summary>
    public ViceWantedSixStar GetSixStarResponse()
    {
        return _sixStarResponse;
    }
}
