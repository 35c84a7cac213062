/*
 * Runs a set of in-game countermeasure devices that the player buys with Vice Points. The devices
 * are picked from a LemonUI menu that opens on a configurable key. Each device's state is held in
 * a DeviceState record keyed by a short id. TriggerDeviceActivation checks the rules, charges
 * points and starts the device's effect. OnTick counts down cooldowns, drains or recharges
 * batteries, warns before shutdown and calls PowerDownDevice when time or battery runs out. Other
 * scripts read the static Is…Active flags and positions through Instance, and police case data is
 * read from and written to ViceWanted2.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using LemonUI;
using LemonUI.Menus;

public class ViceCountermeasures : Script
{
    /// <summary>
    /// Relative path handed to ViceLogger for every Log call.
    /// </summary>
    private const string LOG_PATH = @"scripts\ViceCountermeasures.log";

    /// <summary>
    /// Set by the constructor, so it points to the most recently constructed script; the static
    /// flags below read through it.
    /// </summary>
    public static ViceCountermeasures Instance { get; private set; }
    /// <summary>
    /// Each flag is false while no instance exists and otherwise mirrors the IsActive field of the
    /// device with that id.
    /// </summary>
    public static bool IsSignalJammerActive => Instance != null && Instance.IsDeviceActive("jammer");
    public static bool IsPoliceScannerActive => Instance != null && Instance.IsDeviceActive("scanner");
    public static bool IsGpsSpooferActive => Instance != null && Instance.IsDeviceActive("spoofer");
    public static bool IsPlateScramblerActive => Instance != null && Instance.IsDeviceActive("scrambler");
    public static bool IsGhostMaskActive => Instance != null && Instance.IsDeviceActive("ghostmask");
    public static bool IsDecoyBeaconActive => Instance != null && Instance.IsDeviceActive("decoy");
    /// <summary>
    /// Both return the last computed position and keep it after the device shuts down, so only the
    /// matching Is…Active flag tells whether it is current.
    /// </summary>
    public static Vector3 DecoyPosition => DecoyLeadPosition;
    public static Vector3 SpoofedPosition => SpoofedGpsPosition;

    // --- CONFIGURABLE COSTS (Vice Points) ---
    public const int COST_SIGNAL_JAMMER = 120;
    public const int COST_POLICE_SCANNER = 45;
    public const int COST_GPS_SPOOFER = 85;
    public const int COST_PLATE_SCRAMBLER = 65;
    public const int COST_GHOST_MASK = 90;
    public const int COST_EVIDENCE_WIPE = 140;
    public const int COST_DECOY_BEACON = 100;

    // --- ACTIVE DURATION & COOLDOWN CONFIG ---
    public const float DURATION_SIGNAL_JAMMER = 45.0f;
    public const float DURATION_GPS_SPOOFER = 35.0f;
    public const float DURATION_PLATE_SCRAMBLER = 40.0f;
    public const float DURATION_GHOST_MASK = 30.0f;
    public const float DURATION_DECOY_BEACON = 40.0f;
    public const float DURATION_EVIDENCE_WIPE = 6.0f; // Requires 6s standing at scene

    /// <summary>
    /// Cooldowns are set at the moment of activation, so they run while the device is still on. For
    /// example, the jammer's 30s cooldown has already expired by the time its 45s active period
    /// ends.
    /// </summary>
    public const float COOLDOWN_SIGNAL_JAMMER = 30.0f;
    public const float COOLDOWN_POLICE_SCANNER = 10.0f;
    public const float COOLDOWN_GPS_SPOOFER = 25.0f;
    public const float COOLDOWN_PLATE_SCRAMBLER = 20.0f;
    public const float COOLDOWN_GHOST_MASK = 25.0f;
    public const float COOLDOWN_EVIDENCE_WIPE = 45.0f;
    public const float COOLDOWN_DECOY_BEACON = 40.0f;

    // --- BATTERY DRAIN CONFIG (Drain per second) ---
    public const float DRAIN_SIGNAL_JAMMER = 2.2222223f; // 100% / 45s
    /// <summary>
    /// At 1.40 per second, a full scanner battery reaches the 0.5% shutdown threshold after about
    /// 71s, because the scanner has no real time limit.
    /// </summary>
    public const float DRAIN_SCANNER = 1.40f;            // 100% / ~71s
    public const float DRAIN_GPS_SPOOFER = 2.857143f;    // 100% / 35s
    public const float DRAIN_PLATE_SCRAMBLER = 2.5f;     // 100% / 40s
    public const float DRAIN_GHOST_MASK = 3.3333333f;    // 100% / 30s

    /// <summary>
    /// Mutable per-device record, created once in InitializeDevices and updated in place by the
    /// menu, TriggerDeviceActivation, OnTick and PowerDownDevice.
    /// </summary>
    public class DeviceState
    {
        public string Id;
        public string Name;
        public string Description;
        public int CostVP;
        /// <summary>
        /// Percentage from 0 to 100; it only matters when HasBattery is true.
        /// </summary>
        public float Battery;
        public bool HasBattery;
        public bool IsActive;
        /// <summary>
        /// Seconds of operation left, counted down by OnTick only while IsActive.
        /// </summary>
        public float ActiveTimer;
        public float CooldownTimer;
        /// <summary>
        /// Seconds after a shutdown during which the battery does not recharge.
        /// </summary>
        public float DeadRecoveryTimer;
        /// <summary>
        /// The last countdown second (3, 2 or 1) already announced; -1 means none, so each second
        /// is warned about once per activation.
        /// </summary>
        public int LastWarningSecond = -1;
    }

    /// <summary>
    /// Keys are the device ids. OnTick and BuildMenu index "jammer", "scanner", "spoofer",
    /// "scrambler", "ghostmask" and "wipekit" directly, so those entries must exist.
    /// </summary>
    private readonly Dictionary<string, DeviceState> _devices = new Dictionary<string, DeviceState>();

    // Active operational state trackers
    private bool _isChannelingWipe;
    /// <summary>
    /// Seconds of channeling left; it is only counted down while _isChannelingWipe is set.
    /// </summary>
    private float _wipeChannelTimer;
    /// <summary>
    /// Player position at the start of the channel; moving more than 4.5m from it cancels the wipe.
    /// </summary>
    private Vector3 _wipeSceneCenter = Vector3.Zero;
    /// <summary>
    /// Prop placed by the jammer; it is released in PowerDownDevice.
    /// </summary>
    private Prop _jammerProp;
    public static Vector3 DecoyLeadPosition { get; private set; } = Vector3.Zero;
    public static Vector3 SpoofedGpsPosition { get; private set; } = Vector3.Zero;
    private static Blip _decoyBlip = null;
    private static Blip _spooferBlip = null;
    /// <summary>
    /// Game time in milliseconds at which the next scanner chirp may play; it is static and shared
    /// across refreshes.
    /// </summary>
    private static int _nextScannerChirpTime = 0;

    private ObjectPool _pool;
    private NativeMenu _countermeasuresMenu;
    private NativeMenu _scannerDisplayMenu;
    /// <summary>
    /// F9 unless the ini file supplies another key.
    /// </summary>
    private Keys _menuKey = Keys.F9;

    public ViceCountermeasures()
    {
        // Assigned before anything else, so the static flags work as soon as construction starts.
        Instance = this;
        InitializeDevices();
        _pool = new ObjectPool();
        _countermeasuresMenu = new NativeMenu("Vice Countermeasures", "TACTICAL ELECTRONIC WARFARE");
        _scannerDisplayMenu = new NativeMenu("Police Radio Scanner", "ACTIVE CASE INTERCEPT");

        _pool.Add(_countermeasuresMenu);
        _pool.Add(_scannerDisplayMenu);

        BuildMenu();
        // Any failure while reading or parsing the ini falls back to F9 instead of stopping the
        // constructor.
        try { _menuKey = ScriptSettings.Load(@"scripts\VicePoint.ini").GetValue<Keys>("Keybinds", "CountermeasuresKey", Keys.F9); } catch { _menuKey = Keys.F9; }
        Tick += OnTick;
        KeyDown += OnKeyDown;
        Log("INIT", "ViceCountermeasures engine initialized. Standalone event logging active.");
    }

    public static void Log(string tag, string message)
    {
        // Produces one line with a millisecond timestamp and a bracketed tag, ending in a newline.
        string text = string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] [{1}] {2}{3}", DateTime.Now, tag, message, Environment.NewLine);
        ViceLogger.WriteLine(LOG_PATH, text);
    }

    private void InitializeDevices()
    {
        // Starting battery levels for the rechargeable devices come from saved ViceData, so charge
        // carries over between sessions.
        _devices["jammer"] = new DeviceState { Id = "jammer", Name = "Signal Jammer", CostVP = COST_SIGNAL_JAMMER, Battery = ViceData.SignalJammerBattery, HasBattery = true, Description = "Blinds police radar and blocks dispatch calls for 45s." };
        _devices["scanner"] = new DeviceState { Id = "scanner", Name = "Police Scanner", CostVP = COST_POLICE_SCANNER, Battery = ViceData.ScannerBattery, HasBattery = true, Description = "Intercepts live dispatch data on active CaseID." };
        _devices["spoofer"] = new DeviceState { Id = "spoofer", Name = "GPS Spoofer", CostVP = COST_GPS_SPOOFER, Battery = ViceData.GpsSpooferBattery, HasBattery = true, Description = "Feeds false coordinates to redirect search units." };
        _devices["scrambler"] = new DeviceState { Id = "scrambler", Name = "Plate Scrambler", CostVP = COST_PLATE_SCRAMBLER, Battery = ViceData.PlateScramblerBattery, HasBattery = true, Description = "Blinds automated CCTV and cruiser plate scanners." };
        _devices["ghostmask"] = new DeviceState { Id = "ghostmask", Name = "Ghost Identity Mask", CostVP = COST_GHOST_MASK, Battery = ViceData.GhostMaskBattery, HasBattery = true, Description = "Blocks facial recognition by witnesses & CCTV." };
        // The wipe kit and the decoy have no battery. They are limited only by cost, cooldown and,
        // for the kit, distance to the scene.
        _devices["wipekit"] = new DeviceState { Id = "wipekit", Name = "Evidence Wipe Kit", CostVP = COST_EVIDENCE_WIPE, Battery = 100f, HasBattery = false, Description = "Cleans scene traces and unlogged 911 calls (30m range)." };
        _devices["decoy"] = new DeviceState { Id = "decoy", Name = "Decoy Search Beacon", CostVP = COST_DECOY_BEACON, Battery = 100f, HasBattery = false, Description = "Fires a false emergency lead 220m away." };
    }

    public bool IsDeviceActive(string id)
    {
        // Unknown ids return false instead of throwing.
        return _devices.TryGetValue(id, out var d) && d.IsActive;
    }

    public void ActivateDevice(string id)
    {
        // Public entry point for other scripts; it goes through the same checks as a menu
        // selection.
        TriggerDeviceActivation(id);
    }

    private void BuildMenu()
    {
        // The menu is rebuilt from scratch each time, so the points total and the status text
        // reflect the current state.
        _countermeasuresMenu.Clear();

        var vpItem = new NativeItem(string.Format("Vice Points: ~y~{0:N0} VP~s~", ViceData.VicePoints), "Points available to deploy countermeasures.");
        vpItem.Enabled = false;
        _countermeasuresMenu.Add(vpItem);

        foreach (var kvp in _devices)
        {
            var dev = kvp.Value;
            // The scanner is a toggle that can be switched off, so it gets its own item below
            // instead of the one-shot activation item.
            if (dev.Id == "scanner") continue; // Scanner gets its own toggle below

            // Precedence is active, then cooling, then depleted, then ready. Because the cooldown
            // starts at activation, an active device shows ACTIVE even though its cooldown is
            // running.
            string statusAlt = dev.IsActive ? $"~g~ACTIVE ({Math.Ceiling(dev.ActiveTimer)}s)~s~" :
                               (dev.CooldownTimer > 0f ? $"~r~COOLING ({Math.Ceiling(dev.CooldownTimer)}s)~s~" :
                               (dev.HasBattery && dev.Battery <= 4f ? "~c~DEPLETED~s~" : "~y~READY~s~"));

            string batteryStr = dev.HasBattery ? $"Battery: {Math.Round(dev.Battery)}% | " : "";

            var item = new NativeItem($"{dev.Name} (~y~{dev.CostVP} VP~s~)", dev.Description + "\n" + batteryStr + "Status: " + statusAlt);
            item.AltTitle = statusAlt;
            // The lambda captures dev, so each item activates its own device. Rebuilding
            // afterwards refreshes the points total and the status.
            item.Activated += (s, e) =>
            {
                TriggerDeviceActivation(dev.Id);
                BuildMenu();
            };
            _countermeasuresMenu.Add(item);
        }

        // Police Scanner Toggle
        var sc = _devices["scanner"];
        // The scanner is offered for power-down while active; other devices cannot be switched off
        // early from the menu.
        string scAlt = sc.IsActive ? $"~g~[ONLINE: {Math.Round(sc.Battery)}%]~s~" : "~c~[OFFLINE]~s~";
        var scanItem = new NativeItem($"Police Radio Scanner (~y~{sc.CostVP} VP~s~)", $"Power receiver to monitor live dispatch telemetry.\nBattery: {Math.Round(sc.Battery)}% | {scAlt}");
        scanItem.AltTitle = scAlt;
        // Switching off uses PowerDownDevice directly, which starts the 10s no-recharge period but
        // leaves the cooldown set at activation running.
        scanItem.Activated += (s, e) => {
            if (sc.IsActive) {
                PowerDownDevice("scanner", "SCANNER POWERED OFF");
            } else {
                TriggerDeviceActivation("scanner");
            }
            BuildMenu();
        };
        _countermeasuresMenu.Add(scanItem);
        // The intel submenu is filled only in OnTick while it is visible, through
        // UpdateScannerIntel.
        _countermeasuresMenu.AddSubMenu(_scannerDisplayMenu);
    }

    private void UpdateScannerIntel()
    {
        // Called every tick while the submenu is visible, so the list is cleared and refilled each
        // frame from the current case data.
        _scannerDisplayMenu.Clear();
        if (!IsDeviceActive("scanner"))
        {
            var off = new NativeItem("Receiver Inactive", "Power on the police scanner from the Countermeasures menu.");
            off.Enabled = false;
            _scannerDisplayMenu.Add(off);
            return;
        }

        // Simulate live police radio chatter pulses every ~8 seconds
        if (Game.GameTime >= _nextScannerChirpTime)
        {
            // For example, a chirp at game time 10000 blocks the next one until 18000, however
            // often the menu refreshes.
            _nextScannerChirpTime = Game.GameTime + 8000;
            PlayScannerSoundDoubleGain();
        }

        // A missing ViceWanted2 instance is treated like having no case and wanted level 0, which
        // shows the clear message.
        CrimeCase cas = ViceWanted2.Instance != null ? ViceWanted2.Instance.GetActiveCase() : null;
        int level = ViceWanted2.Instance != null ? ViceWanted2.Instance.GetWantedLevel() : 0;

        if (cas == null || level == 0)
        {
            var clear = new NativeItem("Radio Traffic: Clear", "No active emergency dispatch cases broadcasting.");
            clear.Enabled = false;
            _scannerDisplayMenu.Add(clear);
            return;
        }

        // The item text is the label, and the case details go into the item description.
        _scannerDisplayMenu.Add(new NativeItem("Case ID", $"#{cas.ID} ({ViceWantedCore.DescribeCrimeType(cas.PrimaryType)})"));
        _scannerDisplayMenu.Add(new NativeItem("Suspect Status", cas.SuspectConfirmed ? "~r~CONFIRMED IDENTITY~s~" : "~y~UNCONFIRMED SUSPECT~s~"));
        
        string vehStr = cas.VehicleIdentified ? (cas.KnownVehicleName ?? "") : "None Logged";
        _scannerDisplayMenu.Add(new NativeItem("Flagged Vehicle", vehStr));

        string plateStr = !string.IsNullOrEmpty(cas.KnownVehiclePlate) ? $"~y~{cas.KnownVehiclePlate}~s~" : "Unscanned";
        _scannerDisplayMenu.Add(new NativeItem("License Plate", plateStr));

        string clothStr = cas.ClothingIdentified ? $"Top #{cas.KnownTopDrawable}, Legs #{cas.KnownLegsDrawable}" : "Generic Profile";
        _scannerDisplayMenu.Add(new NativeItem("Clothing Record", clothStr));

        string wepStr = cas.WeaponIdentified ? $"{cas.KnownWeaponHash}" : "Unreported";
        _scannerDisplayMenu.Add(new NativeItem("Weapon Identified", wepStr));

        // Reaching this line needs a non-null case, which only comes from a non-null
        // ViceWanted2.Instance, so the direct access here is covered.
        Vector3 pos = ViceWanted2.Instance.GetLastKnownPosition();
        _scannerDisplayMenu.Add(new NativeItem("Search Anchor", $"X:{pos.X:F0} Y:{pos.Y:F0} Z:{pos.Z:F0}"));
    }

    public void TriggerDeviceActivation(string id)
    {
        // Unknown ids are ignored silently, before anything is logged.
        if (!_devices.TryGetValue(id, out var dev)) return;

        Log("ACTIVATION_ATTEMPT", $"Device='{dev.Name}' Cost={dev.CostVP} VP_Available={ViceData.VicePoints} Battery={dev.Battery:F1}% Cooldown={dev.CooldownTimer:F1}s");

        // The checks run in a fixed order: running, cooling, battery, player alive, points, then
        // device-specific rules. Only the first failing check is reported, and no points are spent
        // on any refusal.
        if (dev.IsActive) { Notification.Show($"~y~{dev.Name}~s~ is currently operating."); return; }
        if (dev.CooldownTimer > 0f) { Notification.Show($"~r~{dev.Name} cooling down.~s~ Wait {Math.Ceiling(dev.CooldownTimer)}s."); return; }
        // The 4% floor is above the 0.5% shutdown threshold, so a device that just died cannot be
        // restarted until it has recharged above 4%.
        if (dev.HasBattery && dev.Battery <= 4f) { Notification.Show($"~r~{dev.Name} battery depleted.~s~ Recharging..."); return; }

        Ped player = Game.Player.Character;
        // A missing or dead player aborts without any notification.
        if (player == null || !player.Exists() || player.IsDead) return;

        // Points are only compared here; they are taken later, once the device-specific rules have
        // passed.
        if (ViceData.VicePoints < dev.CostVP)
        {
            Notification.Show($"~r~Insufficient Vice Points.~s~ Requires {dev.CostVP} VP.");
            return;
        }

        // --- EXECUTION PHYSICS & RESTRICTIONS ---
        if (id == "jammer" && player.IsInVehicle())
        {
            Notification.Show("~r~Cannot Deploy:~s~ Exit vehicle to set the Signal Jammer down.");
            return;
        }

        if (id == "wipekit")
        {
            // The kit never sets IsActive, so a channel already running is refused here.
            if (_isChannelingWipe) { Notification.Show($"~y~{dev.Name}~s~ is currently operating."); return; }
            // The kit needs a case with a recorded crime location; a zero vector counts as no
            // scene.
            var cas = ViceWanted2.Instance?.GetActiveCase();
            if (cas == null || cas.CrimeLocation == Vector3.Zero)
            {
                Notification.Show("~y~Evidence Wipe:~s~ No active crime scene available to sanitize.");
                return;
            }

            // The scene may be up to 35m away to start, but during the channel the player must
            // stay within 4.5m of where they stood.
            if (player.Position.DistanceTo(cas.CrimeLocation) > 35f)
            {
                Notification.Show("~r~Out of Range:~s~ You must be within 35m of the crime scene.");
                return;
            }

            // Deduct VP immediately, but wipe takes 6s physical channeling
            ViceData.VicePoints -= dev.CostVP;
            ViceData.Save();

            // The kit's cooldown is not set here; ExecuteEligibleEvidencePurge sets it only when
            // the channel completes, so a cancelled channel leaves the kit ready again.
            StartEvidenceWipeChannel(cas.CrimeLocation);
            return; // Wipe logs after 6s completion
        }

        // Execute Gesture Animation (bracketed by GTA V native wait-for-dictionary)
        if (!ExecuteDeviceAnimation(player, id))
        {
            return; // Animation failed, abort cleanly
        }

        // Deduct Points & Activate
        ViceData.VicePoints -= dev.CostVP;
        // Points are saved straight away, so the spend persists even if the effect is cut short.
        ViceData.Save();

        // From here on OnTick drives the device. Each case below sets its active time and
        // cooldown, and the scanner's cooldown starts at the same moment as its power-on.
        dev.IsActive = true;
        // Cleared so that the 3-2-1 countdown can fire again for this activation.
        dev.LastWarningSecond = -1;

        switch (id)
        {
            case "jammer":
                // With the jammer drain rate, a full battery lasts exactly 45s (2.2222223 × 45 ≈
                // 100). A partly charged one dies earlier; at 50% it stops after about 22s.
                dev.ActiveTimer = DURATION_SIGNAL_JAMMER;
                dev.CooldownTimer = COOLDOWN_SIGNAL_JAMMER;
                DeployPhysicalJammerUnit(player);
                Log("EFFECT_START", "Signal Jammer active: Police communications severed.");
                Notification.Show("~y~Signal Jammer Online:~s~ Local police radio & dispatch severed for 45s.");
                break;

            case "scanner":
                dev.ActiveTimer = 9999f; // Open indefinitely while powered
                // The scanner's 9999s timer never reaches the countdown window in practice, so it
                // ends through battery drain or the menu toggle.
                dev.CooldownTimer = COOLDOWN_POLICE_SCANNER;
                PlayScannerSoundDoubleGain();
                Log("EFFECT_START", "Device='Police Scanner' Receiver online. Intercepting verified CaseID stream.");
                Notification.Show("~b~Scanner Active:~s~ Intercepting verified CaseID dispatches.");
                break;

            case "spoofer":
                dev.ActiveTimer = DURATION_GPS_SPOOFER;
                dev.CooldownTimer = COOLDOWN_GPS_SPOOFER;
                // Generate a false coordinate 180m behind and 110m to the right to misdirect police
                SpoofedGpsPosition = player.Position + (player.ForwardVector * -180f) + (player.RightVector * 110f);
                // Any existing blip is deleted first, so at most one spoofer blip exists at a
                // time.
                if (_spooferBlip != null && _spooferBlip.Exists()) _spooferBlip.Delete();
                _spooferBlip = World.CreateBlip(SpoofedGpsPosition);
                if (_spooferBlip != null)
                {
                    _spooferBlip.Sprite = BlipSprite.BigCircle;
                    _spooferBlip.Color = (BlipColor)50;
                    _spooferBlip.Alpha = 180;
                    _spooferBlip.Name = "Spoofed GPS Coordinate";
                }
                Notification.Show("~y~GPS Spoofer Active:~s~ False telemetry projected on map.");
                break;

            case "scrambler":
                dev.ActiveTimer = DURATION_PLATE_SCRAMBLER;
                dev.CooldownTimer = COOLDOWN_PLATE_SCRAMBLER;
                Notification.Show("~g~Plate Scrambler Online:~s~ Optical & cruiser cameras blinded for 40s.");
                break;

            case "ghostmask":
                dev.ActiveTimer = DURATION_GHOST_MASK;
                dev.CooldownTimer = COOLDOWN_GHOST_MASK;
                var activeCase = ViceWanted2.Instance?.GetActiveCase();
                // This clears the face match only once, at activation; it is not held false for
                // the 30s.
                if (activeCase != null) activeCase.CurrentFaceMatch = false;
                Notification.Show("~b~Ghost Mask Active:~s~ Facial recognition signature suppressed for 30s.");
                break;

            case "decoy":
                dev.ActiveTimer = DURATION_DECOY_BEACON;
                dev.CooldownTimer = COOLDOWN_DECOY_BEACON;
                // 220m behind the player, snapped to the nearest road node when one is found.
                DecoyLeadPosition = CalculateDecoyPosition(player);
                if (_decoyBlip != null && _decoyBlip.Exists()) _decoyBlip.Delete();
                _decoyBlip = World.CreateBlip(DecoyLeadPosition);
                if (_decoyBlip != null) { _decoyBlip.Sprite = BlipSprite.PoliceCar; _decoyBlip.Color = (BlipColor)66; _decoyBlip.Name = "Active Decoy Lead"; }
                
                // Push nearby active patrol units toward the decoy lead
                foreach (var v in World.GetNearbyVehicles(player.Position, 300f))
                {
                    // Only vehicles whose driver counts as law enforcement are redirected;
                    // civilian traffic within 300m is left alone.
                    if (v != null && v.Exists() && ViceWantedCore.IsLawEnforcement(v.Driver))
                    {
                        Function.Call(Hash.SET_VEHICLE_SIREN, v.Handle, true);
                        // The driving task starts the unit moving toward the decoy position; the
                        // speed is 38 and the stop range is 10.
                        Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, v.Driver.Handle, v.Handle, DecoyLeadPosition.X, DecoyLeadPosition.Y, DecoyLeadPosition.Z, 38f, 1f, v.Model.Hash, 786603, 10f, true);
                    }
                }
                Notification.Show("~r~Decoy Beacon Fired!~s~ Searching police units rerouted to decoy position.");
                break;
        }

        // Success audio pulse
        Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "NAV_UP_DOWN", "HUD_FRONTEND_DEFAULT_SOUNDSET", true);
    }

    /// <summary>
    /// Each sound is played twice, layered on top of itself. The audio scene started here stays on
    /// until the scanner is powered down.
    /// </summary>
    public static void PlayScannerSoundDoubleGain()
    {
        Function.Call(Hash.START_AUDIO_SCENE, "POLICE_SCANNER_SCENE");
        Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "Radio_Chatter", "DLC_GR_Generic_Soundset", true);
        Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "Radio_Chatter", "DLC_GR_Generic_Soundset", true);
        Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "COP_HELI_CAM_BLEEP", "POLICE_CHASE_SOUNDSET", true);
        Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "COP_HELI_CAM_BLEEP", "POLICE_CHASE_SOUNDSET", true);
    }

    /// <summary>
    /// Returns false only when an exception is thrown. An id without an animation, such as the
    /// decoy's own case or an unknown id, still counts as success.
    /// </summary>
    private bool ExecuteDeviceAnimation(Ped player, string id)
    {
        try
        {
            switch (id)
            {
                case "jammer":
                case "decoy":
                    PlayTaskAnim(player, "pickup_object", "pickup_low", 1200);
                    return true;
                case "spoofer":
                case "scrambler":
                    PlayTaskAnim(player, "anim@mp_player_intmenu@key_fob@", "fob_click", 1000, AnimationFlags.UpperBodyOnly);
                    return true;
                case "ghostmask":
                    PlayTaskAnim(player, "mp_masks@on_foot", "put_on_mask", 1200, AnimationFlags.UpperBodyOnly);
                    return true;
                case "scanner":
                    PlayTaskAnim(player, "cellphone@", "cellphone_call_listen_base", 1400, AnimationFlags.UpperBodyOnly);
                    return true;
            }
        }
        catch (Exception ex)
        {
            Log("ERROR", "Animation exception on device '" + id + "': " + ex.Message);
            return false;
        }
        // Ids not handled in the switch play no animation but do not block activation.
        return true;
    }

    /// <summary>
    /// Blocks the script with Script.Wait until the dictionary loads or 800ms pass. If it never
    /// loads, the animation is skipped without an error.
    /// </summary>
    private void PlayTaskAnim(Ped player, string dict, string anim, int durationMs, AnimationFlags flags = 0)
    {
        Function.Call(Hash.REQUEST_ANIM_DICT, dict);
        // A time limit keeps an unavailable dictionary from stalling the script indefinitely.
        int timeoutMs = Game.GameTime + 800; // Wait max 800ms
        while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict) && Game.GameTime < timeoutMs)
        {
            Script.Wait(10);
        }
        // Checked again because the loop may have ended on the timeout instead of on a successful
        // load.
        if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict))
        {
            player.Task.PlayAnimation(dict, anim, 8.0f, durationMs, flags);
        }
    }

    /// <summary>
    /// Returns the raw point 220m behind the player when the native finds no road node nearby.
    /// </summary>
    private Vector3 CalculateDecoyPosition(Ped player)
    {
        Vector3 pos = player.Position + (player.ForwardVector * -220f); // Behind player
        OutputArgument outPos = new OutputArgument();
        OutputArgument outHeading = new OutputArgument();
        // The result from the native call is kept and the returned heading is ignored.
        if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, pos.X, pos.Y, pos.Z, outPos, outHeading, 1, 3.0f, 0f))
        {
            return outPos.GetResult<Vector3>();
        }
        return pos;
    }

    /// <summary>
    /// The prop spawns 0.8m in front of the player and is then settled onto the ground.
    /// </summary>
    private void DeployPhysicalJammerUnit(Ped player)
    {
        Vector3 spawn = player.Position + (player.ForwardVector * 0.8f);
        // The prop is kept until the jammer shuts down, then released.
        Prop jammerProp = _jammerProp = World.CreateProp(new Model("prop_cs_walkie_talkie"), spawn, false, false);
        if (jammerProp != null && jammerProp.Exists())
        {
            Function.Call(Hash.PLACE_OBJECT_ON_GROUND_PROPERLY, jammerProp.Handle);
        }
    }

    /// <summary>
    /// The scenePos parameter is not read; the channel is anchored to the player's current position
    /// instead.
    /// </summary>
    private void StartEvidenceWipeChannel(Vector3 scenePos)
    {
        _isChannelingWipe = true;
        _wipeChannelTimer = DURATION_EVIDENCE_WIPE;
        // Anchoring to the player, instead of the crime location, lets the player stand anywhere
        // inside the 35m range and only requires them to stay put.
        _wipeSceneCenter = Game.Player.Character.Position;

        Log("WIPE_CHANNEL_START", $"Sanitizing crime scene at {_wipeSceneCenter}. Channelling for {DURATION_EVIDENCE_WIPE}s.");
        Game.Player.Character.Task.PlayAnimation("amb@world_human_gardener_plant@male@base", "base", 8.0f, (int)(DURATION_EVIDENCE_WIPE * 1000), AnimationFlags.UpperBodyOnly);
        Notification.Show("~y~Sanitizing Scene...~s~ Remain stationary for 6s.");
    }

    /// <summary>
    /// Called first in every OnTick. It cancels or finishes the channel before the device timers
    /// run.
    /// </summary>
    private void ProcessEvidenceWipeChannel(float dt)
    {
        if (!_isChannelingWipe) return;

        Ped player = Game.Player.Character;
        // The channel is cancelled if the player is gone, is dead or has moved more than 4.5m. No
        // refund is made here.
        if (player == null || !player.Exists() || player.IsDead || player.Position.DistanceTo(_wipeSceneCenter) > 4.5f)
        {
            _isChannelingWipe = false;
            _wipeChannelTimer = 0f;
            Log("WIPE_CHANNEL_CANCELLED", "Evidence wipe aborted. Player moved out of range or died.");
            Notification.Show("~r~Sanitization Aborted:~s~ Action interrupted or moved too far.");
            return;
        }

        // For example, at a 60 fps frame time of about 0.0167s, the 6s channel finishes after
        // roughly 360 ticks.
        _wipeChannelTimer -= dt;
        if (_wipeChannelTimer <= 0f)
        {
            _isChannelingWipe = false;
            ExecuteEligibleEvidencePurge();
        }
    }

    /// <summary>
    /// A case that has disappeared during the channel ends the wipe with no effect and no cooldown.
    /// </summary>
    private void ExecuteEligibleEvidencePurge()
    {
        var cas = ViceWanted2.Instance?.GetActiveCase();
        if (cas == null) return;

        // Eligibility Check: Full wipe only for a minor event (at most 1-star wanted) with an unconfirmed suspect
        if (ViceWanted2.Instance.GetWantedLevel() <= 1 && !cas.SuspectConfirmed)
        {
            // The full clear applies only at wanted level 0 or 1 with an unconfirmed suspect;
            // anything else falls through to the partial scrub.
            ViceWanted2.Instance.ForceClear("Crime scene sanitized with Wipe Kit");
            Notification.Show("~g~Scene Sanitized:~s~ Ballistics and leads destroyed. Police dropped the case!");
            _devices["wipekit"].CooldownTimer = COOLDOWN_EVIDENCE_WIPE;
        }
        else
        {
            // purged counts individual leads: one per witness removed, plus one for gunfire and
            // one for CCTV.
            int purged = 0;
            // Scrub witnesses within 45m
            foreach (var witness in World.GetNearbyPeds(cas.CrimeLocation, 45f))
            {
                // Only peds within 45m of the crime location that are also registered as witnesses
                // are removed; other nearby peds are skipped.
                if (witness != null && witness.Exists() && cas.RegisteredWitnessHandles.Contains(witness.Handle))
                {
                    cas.RegisteredWitnessHandles.Remove(witness.Handle);
                    Function.Call(Hash.CLEAR_PED_TASKS, witness.Handle);
                    purged++;
                }
            }

            // Scrub gunfire
            if (cas.CurrentGunfireIncident != null && !cas.CurrentGunfireIncident.Reported)
            {
                // Marking the gunfire as reported is how the incident is shut off, since an
                // already reported incident is no longer picked up here.
                cas.CurrentGunfireIncident.ShotCount = 0;
                cas.CurrentGunfireIncident.Reported = true;
                purged++;
            }

            // Reset CCTV frames
            if (cas.CCTVCaptured && !cas.SuspectConfirmed)
            {
                cas.CCTVCaptured = false;
                cas.FaceIdentified = false;
                cas.CurrentFaceMatch = false;
                purged++;
            }

            if (ViceWanted2.Instance != null)
            {
                // SearchTimer is halved with a floor of 5: 30 becomes 15, and 8 becomes 5 instead
                // of 4.
                ViceWanted2.Instance.SearchTimer = Math.Max(5f, ViceWanted2.Instance.SearchTimer * 0.5f); // Halve search radius
            }

            // Both branches end by starting the 45s kit cooldown.
            _devices["wipekit"].CooldownTimer = COOLDOWN_EVIDENCE_WIPE;
            Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "CHECKPOINT_PERFECT", "HUD_MINI_GAME_SOUNDSET", true);
            Notification.Show($"~g~Scene Sanitized:~s~ Purged {purged} leads. Police search radius halved.");
        }
    }

    // --- CONTINUOUS TICK SYSTEM ENGINE ---
    private void OnTick(object sender, EventArgs e)
    {
        // LemonUI needs Process every frame to draw the menus and handle their input, including
        // item activations.
        _pool.Process();
        // Every timer and drain rate is in seconds and is scaled by this frame time.
        float dt = Game.LastFrameTime;

        // Runs before the device loop, so a wipe that completes this frame sets the kit cooldown
        // and only starts counting it down next frame.
        ProcessEvidenceWipeChannel(dt);

        foreach (var kvp in _devices)
        {
            var dev = kvp.Value;

            // Cooldown clock
            if (dev.CooldownTimer > 0f)
            {
                dev.CooldownTimer -= dt;
                // Clamped to zero so the ready log line is written once per cooldown.
                if (dev.CooldownTimer <= 0f) { dev.CooldownTimer = 0f; Log("COOLDOWN_END", $"Device='{dev.Name}' Ready for activation."); }
            }

            // Dead period recovery timer (10s after shutdown)
            if (dev.DeadRecoveryTimer > 0f)
            {
                dev.DeadRecoveryTimer -= dt;
                if (dev.DeadRecoveryTimer <= 0f) { dev.DeadRecoveryTimer = 0f; Log("RECOVERY_END", $"Device='{dev.Name}' Dead period ended. Battery recovery started."); }
            }

            // Offline Rechargeable Battery Recovery
            if (dev.HasBattery && !dev.IsActive && dev.CooldownTimer <= 0f && dev.DeadRecoveryTimer <= 0f && dev.Battery < 100f)
            {
                // Recharging only happens while the device is off, out of cooldown and past its
                // dead period. For example, from 4% it reaches 100% in 64s.
                dev.Battery = Math.Min(100f, dev.Battery + (dt * 1.5f)); // Recharges fully in ~66s
            }

            // Process active device duration & countdown
            if (dev.IsActive)
            {
                dev.ActiveTimer -= dt;

                // Battery drain dynamics
                if (dev.HasBattery)
                {
                    // Only battery devices get here. Anything not matched earlier, which in
                    // practice is the ghost mask, uses the ghost mask rate.
                    float drainRate = (dev.Id == "jammer") ? DRAIN_SIGNAL_JAMMER :
                                      (dev.Id == "scanner") ? DRAIN_SCANNER :
                                      (dev.Id == "spoofer") ? DRAIN_GPS_SPOOFER :
                                      (dev.Id == "scrambler") ? DRAIN_PLATE_SCRAMBLER :
                                      DRAIN_GHOST_MASK;
                    
                    // The battery is clamped at 0, so a long frame cannot push it negative.
                    dev.Battery = Math.Max(0f, dev.Battery - (drainRate * dt));
                }

                // 3-second countdown warning
                int sLeft = (int)Math.Ceiling(dev.ActiveTimer);
                // This fires at most once each for 3, 2 and 1. For example, ActiveTimer 2.4 rounds
                // up to 3, which warns once; 1.9 and 1.2 both round to 2 and warn only once.
                if (sLeft <= 3 && sLeft >= 1 && sLeft != dev.LastWarningSecond)
                {
                    dev.LastWarningSecond = sLeft;
                    if (sLeft == 3) { Log("WARNING", $"Device='{dev.Name}' Countdown: 3 seconds remaining."); Notification.Show($"~y~{dev.Name.ToUpper()} ENDING~s~"); }
                    else { Log("WARNING", $"Device='{dev.Name}' Countdown: {sLeft}"); }
                    
                    // Each warned second shows its number, in addition to the ENDING banner shown
                    // at 3.
                    Notification.Show($"~y~{sLeft}~s~");
                    Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "TIMER_STOP", "HUD_MINI_GAME_SOUNDSET", true);
                }

                // Hard shutdown conditions
                if (dev.ActiveTimer <= 0f || (dev.HasBattery && dev.Battery <= 0.5f))
                {
                    // The shutdown message always says BATTERY DOWN, even when the timer ran out
                    // first.
                    string shutdownReason = (dev.Id == "jammer") ? "JAMMER BATTERY DOWN" : (dev.Name.ToUpper() + " BATTERY DOWN");
                    PowerDownDevice(dev.Id, shutdownReason);
                }
            }
        }

        // Commit state to save data
        ViceData.SignalJammerBattery = _devices["jammer"].Battery;
        // These batteries are copied into ViceData every tick so the in-memory save values stay
        // current; writing to disk happens elsewhere.
        ViceData.ScannerBattery = _devices["scanner"].Battery;
        ViceData.GpsSpooferBattery = _devices["spoofer"].Battery;
        ViceData.PlateScramblerBattery = _devices["scrambler"].Battery;
        ViceData.GhostMaskBattery = _devices["ghostmask"].Battery;

        // Refresh scanner UI live
        if (_scannerDisplayMenu.Visible)
        {
            // Rebuilding the list while it is visible is also what plays the periodic scanner
            // chirps.
            UpdateScannerIntel();
        }
    }

    /// <summary>
    /// Shared by timer or battery shutdown in OnTick and by the scanner toggle. It resets the
    /// activation fields and undoes each device's world effects.
    /// </summary>
    private void PowerDownDevice(string id, string message)
    {
        if (!_devices.TryGetValue(id, out var dev)) return;
        // Once IsActive is false, OnTick stops draining, and recharging waits for the dead period
        // and any cooldown still running.
        dev.IsActive = false;
        dev.ActiveTimer = 0f;
        dev.LastWarningSecond = -1;
        
        // Enforce 10-second dead period
        dev.DeadRecoveryTimer = COOLDOWN_POLICE_SCANNER;

        // CooldownTimer is left untouched, so whatever remains of the cooldown set at activation
        // still applies.
        Log("EFFECT_END", $"Device='{dev.Name}' Shutdown message='{message}'. Restrictions lifted. Dead recovery: 10s. Cooldown: {dev.CooldownTimer:F1}s.");
        
        // Log restoration of police radio behavior on jammer shutdown
        if (id == "jammer")
        {
            Log("JAMMER_RESTRICTIONS_REMOVED", "Police radio lines re-established. Radar mapping restored.");
            // The prop is handed back to the game for cleanup instead of being deleted
            // immediately.
            if (_jammerProp != null && _jammerProp.Exists()) _jammerProp.MarkAsNoLongerNeeded();
            _jammerProp = null;
        }

        if (!string.IsNullOrEmpty(message))
        {
            Notification.Show("~r~" + message + "~s~");
            Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "ERROR", "HUD_AMMO_ADD_SOUNDSET", true);
        }

        // The blip fields are cleared only when the blip still exists; a blip already gone from
        // the game keeps its stale reference until it is next replaced.
        if (id == "decoy" && _decoyBlip != null && _decoyBlip.Exists())
        {
            _decoyBlip.Delete();
            _decoyBlip = null;
        }
        if (id == "spoofer" && _spooferBlip != null && _spooferBlip.Exists())
        {
            _spooferBlip.Delete();
            _spooferBlip = null;
        }
        if (id == "scanner")
        {
            // Ends the audio scene that PlayScannerSoundDoubleGain starts.
            Function.Call(Hash.STOP_AUDIO_SCENE, "POLICE_SCANNER_SCENE");
        }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Only the configured key toggles the menu; all other keys are ignored.
        if (e.KeyCode != _menuKey) return;
        bool open = _countermeasuresMenu.Visible || _scannerDisplayMenu.Visible;
        // Rebuilt on open so the points total and device statuses are current.
        if (!open) BuildMenu();
        _countermeasuresMenu.Visible = !open;
        // Pressing the key while either menu is showing closes both; when the menus are closed, it
        // opens the main menu.
        _scannerDisplayMenu.Visible = false;
    }
}
