/*
 * Awards Vice Points and records game performance. Every award passes through
 * VicePointsManager.AwardVP. It refuses a repeat award for the same entity handle, scales or
 * refuses kills and vehicle wrecks by how recently similar awards happened, and clamps the total
 * kept in ViceData. It then logs the result and schedules a save, which its tick handler performs
 * once six seconds pass without another award. ViceTelemetry samples frame times each tick and
 * reads CPU and free memory on a background thread. It also audits entities and managed memory
 * once a second, then writes spike and heartbeat lines to its log or draws them on screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using Control = GTA.Control;

// Authoritative Vice Points award system with cooldown guards and debounced saving
public class VicePointsManager : Script
{
    /// <summary>
    /// Log lines from the manager go to this file through ViceLogger; the telemetry class writes to
    /// its own file.
    /// </summary>
    private const string LOG_PATH = "scripts\\VicePoints.log";
    
    // Anti-Spam/Abuse Windows
    public const int COOLDOWN_KILL_WINDOW = 60000; // 60 seconds
    /// <summary>
    /// Applies only to the reason "VehicleDestroyed". Helicopter and aircraft awards use other
    /// reason strings and skip this gap.
    /// </summary>
    public const int COOLDOWN_VEHICLE_MIN_GAP = 2000; // 2 seconds
    /// <summary>
    /// Maps an entity handle to the game time of its last award, so AwardVP refuses the same handle
    /// again within 120000 ms.
    /// </summary>
    private static readonly Dictionary<int, int> _recentEntityAwards = new Dictionary<int, int>();
    /// <summary>
    /// Kill counters and the time of the latest kill of each kind. A count resets only when more
    /// than COOLDOWN_KILL_WINDOW passes between two kills, so a steady run of kills keeps the
    /// window open.
    /// </summary>
    private static int _civilianKillsInWindow = 0;
    private static int _copKillsInWindow = 0;
    private static int _lastCivilianKillTime = 0;
    private static int _lastCopKillTime = 0;
    private static int _lastVehicleDestroyTime = 0;
    
    // Debounced Save System
    private static bool _isSavePending = false;
    /// <summary>
    /// Game time at which OnTick writes ViceData; each award pushes it forward.
    /// </summary>
    private static int _saveExecutionGameTime = 0;
    private const int SAVE_DEBOUNCE_DELAY_MS = 6000; // Commit changes 6 seconds after awarding points

    public static VicePointsManager Instance { get; private set; }

    public VicePointsManager()
    {
        Instance = this;
        Tick += OnTick;
        Aborted += OnAborted;
        Log("INIT", $"VicePointsManager online. Authoritative VP={ViceData.VicePoints:N0}");
    }

    public static void Log(string tag, string message)
    {
        string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{tag}] {message}{Environment.NewLine}";
        ViceLogger.WriteLine(LOG_PATH, line);
    }

    // Authoritative Award System with Debounced I/O and Cooldown Enforcement
    public static bool AwardVP(string reason, int baseAmount, int entityHandle = 0, VPSource source = VPSource.Combat, float customMultiplier = 1.0f)
    {
        // Zero or negative amounts are refused before any cooldown or handle state changes.
        if (baseAmount <= 0) return false;

        int currTime = Game.GameTime;

        // Same Entity Guard (Wasted ped/vehicle 120s double-count lock)
        if (entityHandle != 0)
        {
            // The handle is recorded before the kill and vehicle checks below. A kill later
            // refused for diminishing returns therefore still blocks that handle for 120 s.
            if (_recentEntityAwards.TryGetValue(entityHandle, out int lastTime) && (currTime - lastTime) < 120000)
            {
                return false;
            }
            _recentEntityAwards[entityHandle] = currTime;
        }

        // Safe memory cleanup
        if (_recentEntityAwards.Count > 128)
        {
            // Pruning runs only once the map holds more than 128 handles and drops entries older
            // than 120 s. Keys are gathered first because a Dictionary cannot be changed while it
            // is enumerated.
            var staleKeys = new List<int>();
            foreach (var kvp in _recentEntityAwards)
            {
                if (currTime - kvp.Value > 120000) staleKeys.Add(kvp.Key);
            }
            for (int i = 0; i < staleKeys.Count; i++) _recentEntityAwards.Remove(staleKeys[i]);
        }

        float finalMultiplier = customMultiplier;

        // Kill Spam & Diminishing Returns Guard
        if (reason.StartsWith("CivilianKill"))
        {
            // Also matches "CivilianKillHeadshot". The time is updated even when the kill is
            // refused, so every further kill extends the window. Example: base 10 with headshot
            // 1.3 on the second kill in the window gives 10 × 0.52 = 5.2, rounded to 5.
            if (currTime - _lastCivilianKillTime > COOLDOWN_KILL_WINDOW) _civilianKillsInWindow = 0;
            _lastCivilianKillTime = currTime;
            _civilianKillsInWindow++;
            if (_civilianKillsInWindow == 1) finalMultiplier *= 1.0f;
            else if (_civilianKillsInWindow == 2) finalMultiplier *= 0.4f;
            else
            {
                Log("REJECTED_DIMINISHED", $"CivilianKill rejected. Repeat kill count in window={_civilianKillsInWindow} (0 VP)");
                return false;
            }
        }
        else if (reason.StartsWith("CopKill"))
        {
            // Also matches "CopKillHeadshot". Kills 1 to 4 in the window keep the multiplier, 5 to
            // 8 scale it by 0.65, and 9 onward by 0.35. Example: wanted level 4 gives base 25, so
            // a fifth plain cop kill yields 25 × 0.65 = 16.25, rounded to 16, which is too small
            // for a notification.
            if (currTime - _lastCopKillTime > COOLDOWN_KILL_WINDOW) _copKillsInWindow = 0;
            _lastCopKillTime = currTime;
            _copKillsInWindow++;
            if (_copKillsInWindow > 8) finalMultiplier *= 0.35f;
            else if (_copKillsInWindow > 4) finalMultiplier *= 0.65f;
        }
        else if (reason == "VehicleDestroyed")
        {
            // A wreck within 2000 ms of the last accepted one is refused. Unlike the kill windows,
            // a refused attempt does not move the timer.
            if ((currTime - _lastVehicleDestroyTime) < COOLDOWN_VEHICLE_MIN_GAP)
            {
                Log("REJECTED_COOLDOWN", $"VehicleDestroyed rejected. Gap {currTime - _lastVehicleDestroyTime}ms < {COOLDOWN_VEHICLE_MIN_GAP}ms");
                return false;
            }
            _lastVehicleDestroyTime = currTime;
        }

        // Math.Round rounds halves to even by default. A result below 0.5 rounds to 0 and the
        // award is refused, after the cooldown state above has already been updated.
        int scaled = (int)Math.Round(baseAmount * finalMultiplier);
        if (scaled <= 0) return false;

        int before = ViceData.VicePoints;
        // The total is clamped to 0 through 1,000,000, so points past the cap are dropped while
        // the log still shows the full scaled value as Final.
        ViceData.VicePoints = Math.Max(0, Math.Min(1000000, before + scaled));

        Log("AWARD_SUCCESS", $"Reason='{reason}' Source={source} Base={baseAmount} Mult={finalMultiplier:F2} Final=+{scaled} VP_Before={before} VP_After={ViceData.VicePoints}");

        // Small combat awards stay silent. An award of 25 or more, or any robbery, wanted escape
        // or laundering award, shows a notification. Example: a headshot cop kill at wanted level
        // 4 is 25 × 1.3, about 32.5, which rounds to 32 and is shown.
        if (scaled >= 25 || source == VPSource.Robbery || source == VPSource.WantedEscape || source == VPSource.Laundering)
        {
            Notification.Show($"~y~+{scaled:N0} VP~s~ | ~w~{FormatReasonText(reason)}~s~", false);
        }

        // Safe Batched Disk Write
        RequestDebouncedSave();

        return true;
    }

    /// <summary>
    /// Turns a ped death into an award. Non-human peds give nothing, civilians are worth 10, and
    /// law enforcement is worth 15, 20 or 25 as the wanted level reaches 3 and 4. A headshot
    /// multiplies the award by 1.3. The ped handle is passed on so the same body is not paid twice.
    /// </summary>
    public static void AwardCombatKill(Ped victim, bool isHeadshot)
    {
        if (victim == null || !victim.Exists()) return;

        bool isHuman = Function.Call<bool>(Hash.IS_PED_HUMAN, victim.Handle);
        if (!isHuman)
        {
            Log("REJECTED_ANIMAL", $"Ped #{victim.Handle} is not human. 0 VP.");
            return;
        }

        int baseVal = 10;
        string reasonKey = "CivilianKill";

        if (ViceWantedCore.IsLawEnforcement(victim))
        {
            // Without a ViceWanted2 instance the level is taken as 1, which gives the base of 15.
            int wLvl = ViceWanted2.Instance != null ? ViceWanted2.Instance.GetWantedLevel() : 1;
            baseVal = wLvl >= 4 ? 25 : (wLvl >= 3 ? 20 : 15);
            reasonKey = isHeadshot ? "CopKillHeadshot" : "CopKill";
        }
        else
        {
            reasonKey = isHeadshot ? "CivilianKillHeadshot" : "CivilianKill";
        }

        float cmult = isHeadshot ? 1.3f : 1.0f;
        AwardVP(reasonKey, baseVal, victim.Handle, VPSource.Combat, cmult);
    }

    /// <summary>
    /// Wrecks are worth 20, helicopters 75 and planes 90. Only plain vehicles fall under the
    /// 2-second gap, because the other two use different reason strings.
    /// </summary>
    public static void AwardVehicleDestruction(Vehicle veh)
    {
        if (veh == null || !veh.Exists()) return;
        int baseVal = 20;
        string type = "VehicleDestroyed";

        if (veh.Model.IsHelicopter) { baseVal = 75; type = "HelicopterDestroyed"; }
        else if (veh.Model.IsPlane) { baseVal = 90; type = "AircraftDestroyed"; }

        AwardVP(type, baseVal, veh.Handle, VPSource.Combat, 1.0f);
    }

    /// <summary>
    /// Labels for the notification text. Any reason not listed, including AircraftDestroyed and
    /// plain kills, shows the default text.
    /// </summary>
    private static string FormatReasonText(string reason)
    {
        switch (reason)
        {
            case "StoreRobberySuccess": return "Store Heist Executed";
            case "LaunderingSettled": return "Dirty Loot Laundered";
            case "WantedEvaded": return "Police Pursuit Evaded";
            case "HelicopterDestroyed": return "Air Unit Neutralized";
            case "CopKillHeadshot": return "Tactical Headshot";
            default: return "Underworld Engagement";
        }
    }

    /// <summary>
    /// Re-arming on every award means a burst of awards produces one write, six seconds after the
    /// last of them.
    /// </summary>
    private static void RequestDebouncedSave()
    {
        _isSavePending = true;
        _saveExecutionGameTime = Game.GameTime + SAVE_DEBOUNCE_DELAY_MS;
    }

    private void OnTick(object sender, EventArgs e)
    {
        if (_isSavePending && Game.GameTime >= _saveExecutionGameTime)
        {
            // Cleared before saving, so an award made after this point schedules a fresh write.
            _isSavePending = false;
            ViceData.Save();
            Log("DEBOUNCED_SAVE", $"Batch VP write committed to disk. Authoritative VP={ViceData.VicePoints:N0}");
        }
    }

    private void OnAborted(object sender, EventArgs e)
    {
        // On unload, writes any save that was scheduled but not yet performed, then flushes
        // ViceLogger.
        if (_isSavePending)
        {
            ViceData.Save();
            Log("SHUTDOWN_SAVE", "Pending VP state flushed to disk on script unload.");
        }
        ViceLogger.Flush();
    }
}


// Telemetry Engine: Analyzes FPS Lag Spikes and Resource Pressure (Hotkey Free)
public class ViceTelemetry : Script
{
    private const string LOG_PATH = "scripts\\ViceTelemetry.log";

    /// <summary>
    /// Read from the Diagnostics section of VicePoint.ini. When the file or keys cannot be read,
    /// the HUD defaults to off and logging to on.
    /// </summary>
    public static bool EnableDisplayHUD { get; set; } = false;
    public static bool EnableFileLogging { get; set; } = true;

    public static ViceTelemetry Instance { get; private set; }
    private bool _isRunning = true;

    // Background thread variables
    private Thread _hardwareThread;
    /// <summary>
    /// Written by the background thread and read on the game tick. A value of -1 marks counters
    /// that could not be created or read, which the HUD shows as Restricted.
    /// </summary>
    private float _cpuUsage = 0f;
    private float _ramAvailableMb = 0f;

    // High-Frequency Telemetry Buffers (Sampled every frame)
    private const int SAMPLE_COUNT = 120;
    /// <summary>
    /// Ring buffer of the last 120 frame times in milliseconds, written at _sampleIndex each tick.
    /// </summary>
    private readonly float[] _frametimeSamples = new float[SAMPLE_COUNT];
    private int _sampleIndex = 0;

    // Derived Metrics
    private float _gcMemoryMb = 0f;
    private int _gcGen0Count = 0;
    private int _gcGen1Count = 0;
    private int _gcGen2Count = 0;
    private float _fps = 0f;
    private float _smoothFps = 0f;
    /// <summary>
    /// Taken from the slowest frame in the buffer, not from a percentile.
    /// </summary>
    private float _onePercentLowFps = 0f;
    private float _frametimeMs = 0f;

    // World Entity Audit (1Hz)
    private int _activePedsCount = 0;
    private int _activeVehiclesCount = 0;
    /// <summary>
    /// Next game time for the once-a-second audit. This one and the two timers below start at 0, so
    /// all three run on the first tick.
    /// </summary>
    private int _nextEntityAuditTime = 0;

    // Cached UI Strings
    private string _cachedFpsStr = "FPS: --";
    private string _cachedLowFpsStr = "1% Low: --";
    private string _cachedFrametimeStr = "Frame Time: -- ms";
    private string _cachedCpuStr = "CPU Usage: --%";
    private string _cachedRamStr = "Available RAM: -- MB";
    private string _cachedGcStr = "Managed Heap: -- MB";
    private string _cachedGcGenStr = "GC G0/G1/G2: 0/0/0";
    private string _cachedEntityStr = "World Entities: P: 0 | V: 0";
    private Color _cachedFpsColor = Color.White;

    private int _nextUiStringUpdateTime = 0;
    private int _nextLogHeartbeatTime = 0;

    public ViceTelemetry()
    {
        Instance = this;
        LoadConfig();
        Tick += OnTick;
        Aborted += OnAborted;
        Log("INIT", "ViceTelemetry engine initialized. High-frequency diagnostic active.");

        // A lowest-priority background thread, so it does not keep the process alive. It leaves
        // its loop when OnAborted clears _isRunning, after at most one more one-second sleep.
        _hardwareThread = new Thread(HardwareMonitorLoop) { IsBackground = true, Priority = ThreadPriority.Lowest };
        _hardwareThread.Start();
    }

    public static void LoadConfig()
    {
        try
        {
            ScriptSettings ini = ScriptSettings.Load("scripts\\VicePoint.ini");
            EnableDisplayHUD = ini.GetValue<bool>("Diagnostics", "EnableDisplayTelemetry", false);
            EnableFileLogging = ini.GetValue<bool>("Diagnostics", "EnableTelemetryLogging", true);
        }
        catch
        {
            EnableDisplayHUD = false;
            EnableFileLogging = true;
        }
    }

    /// <summary>
    /// Reloads the ini and writes both flags back, so other keys in the file are kept. Any error is
    /// swallowed.
    /// </summary>
    public static void SaveConfig()
    {
        try
        {
            ScriptSettings ini = ScriptSettings.Load("scripts\\VicePoint.ini");
            ini.SetValue<bool>("Diagnostics", "EnableDisplayTelemetry", EnableDisplayHUD);
            ini.SetValue<bool>("Diagnostics", "EnableTelemetryLogging", EnableFileLogging);
            ini.Save();
        }
        catch { }
    }

    public static void Log(string tag, string message)
    {
        if (!EnableFileLogging) return;
        string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{tag}] {message}{Environment.NewLine}";
        ViceLogger.WriteLine(LOG_PATH, line);
    }

    private void HardwareMonitorLoop()
    {
        try
        {
            using (PerformanceCounter cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
            using (PerformanceCounter ram = new PerformanceCounter("Memory", "Available MBytes"))
            {
                // The first read of a rate counter such as processor time returns 0, so it is
                // discarded before the loop.
                cpu.NextValue();
                while (_isRunning)
                {
                    _cpuUsage = cpu.NextValue();
                    _ramAvailableMb = ram.NextValue();
                    Thread.Sleep(1000);
                }
            }
        }
        catch
        {
            _cpuUsage = -1f;
            _ramAvailableMb = -1f;
        }
    }

    private void OnTick(object sender, EventArgs e)
    {
        // Game frame timing
        float frameTime = Game.LastFrameTime;
        _frametimeMs = frameTime * 1000f;
        // Instantaneous FPS from this frame alone. A zero frame time yields 0 instead of dividing
        // by zero.
        _fps = frameTime > 0f ? (1.0f / frameTime) : 0f;

        // Store in sliding window circular buffer
        _frametimeSamples[_sampleIndex] = _frametimeMs;
        // Wraps after 120 entries, so the oldest sample is overwritten next.
        _sampleIndex = (_sampleIndex + 1) % SAMPLE_COUNT;

        // Log performance hitch events (FRAME_SPIKE if frame duration exceeds 33.33ms / drops below 30 FPS)
        if (_frametimeMs > 33.33f)
        {
            // A frame over 33.33 ms, below 30 FPS, is logged with the latest audit values, which
            // may be up to a second old.
            Log("FRAME_SPIKE", $"Duration={_frametimeMs:F2}ms ({_fps:F1} FPS) | Heap={_gcMemoryMb:F1}MB | G0/G1/G2={_gcGen0Count}/{_gcGen1Count}/{_gcGen2Count} | Peds={_activePedsCount} | Vehs={_activeVehiclesCount}");
        }

        int gameTime = Game.GameTime;

        // 1 Hz Entity Audit & Managed Memory Sampling
        if (gameTime >= _nextEntityAuditTime)
        {
            _nextEntityAuditTime = gameTime + 1000;
            // GetAllPeds and GetAllVehicles return arrays of every entity, so the count runs only
            // once a second.
            _activePedsCount = World.GetAllPeds().Length;
            _activeVehiclesCount = World.GetAllVehicles().Length;
            // GetTotalMemory(false) reads the heap without forcing a collection. Dividing by
            // 1048576 converts bytes to MB.
            _gcMemoryMb = GC.GetTotalMemory(false) / 1048576.0f;
            _gcGen0Count = GC.CollectionCount(0);
            _gcGen1Count = GC.CollectionCount(1);
            _gcGen2Count = GC.CollectionCount(2);
        }

        // Update UI Strings at 4 Hz
        if (gameTime >= _nextUiStringUpdateTime)
        {
            _nextUiStringUpdateTime = gameTime + 250;
            UpdateCachedStrings();
        }

        // 20s Long-Term Session Heartbeat Log
        if (gameTime >= _nextLogHeartbeatTime)
        {
            _nextLogHeartbeatTime = gameTime + 20000;
            Log("HEARTBEAT", $"FPS={_smoothFps:F1} (1% Low={_onePercentLowFps:F1}) | FrameTime={_frametimeMs:F2}ms | CPU={_cpuUsage:F0}% | RAM_Avail={_ramAvailableMb:F0}MB | Heap={_gcMemoryMb:F2}MB | GC_G0/G1/G2={_gcGen0Count}/{_gcGen1Count}/{_gcGen2Count} | Peds={_activePedsCount} | Vehs={_activeVehiclesCount}");
        }

        if (EnableDisplayHUD)
        {
            DrawTelemetryUI();
        }
    }

    /// <summary>
    /// Until 120 frames are recorded, the unwritten slots hold 0 and still count in the average.
    /// Example: 120 frames of 16.67 ms give 1000 / 16.67 = 60 FPS, and one 40 ms frame among them
    /// sets 1% Low to 25.
    /// </summary>
    private void UpdateCachedStrings()
    {
        float sum = 0f;
        float max = 0f;
        for (int i = 0; i < SAMPLE_COUNT; i++)
        {
            float val = _frametimeSamples[i];
            sum += val;
            if (val > max) max = val;
        }

        float avgFrame = sum / SAMPLE_COUNT;
        _smoothFps = avgFrame > 0f ? (1000f / avgFrame) : 0f;
        _onePercentLowFps = max > 0f ? (1000f / max) : 0f;

        _cachedFpsStr = $"FPS: {Math.Round(_smoothFps)}";
        _cachedLowFpsStr = $"1% Low: {Math.Round(_onePercentLowFps)}";
        _cachedFrametimeStr = $"Frame Time: {_frametimeMs:F2} ms";
        _cachedCpuStr = _cpuUsage >= 0f ? $"CPU Usage: {Math.Round(_cpuUsage)}%" : "CPU Usage: Restricted";
        _cachedRamStr = _ramAvailableMb >= 0f ? $"Available RAM: {Math.Round(_ramAvailableMb)} MB" : "Available RAM: Restricted";
        _cachedGcStr = $"Managed Heap: {_gcMemoryMb:F2} MB";
        _cachedGcGenStr = $"GC G0/G1/G2: {_gcGen0Count} / {_gcGen1Count} / {_gcGen2Count}";
        _cachedEntityStr = $"World Entities: P: {_activePedsCount} | V: {_activeVehiclesCount}";
        
        // Red below 30 FPS, yellow below 50, otherwise white.
        _cachedFpsColor = _smoothFps < 30f ? Color.Red : (_smoothFps < 50f ? Color.Yellow : Color.White);
    }

    /// <summary>
    /// Draws nine lines spaced 0.022 of the screen height apart, from y 0.32 down to 0.496. The
    /// heap line turns red above 65 MB.
    /// </summary>
    private void DrawTelemetryUI()
    {
        float x = 0.015f;
        float y = 0.32f;
        float spacing = 0.022f;

        DrawText("~y~ViceSuite Live Telemetry~s~", x, y, 0.32f, 255, 255, 255);
        DrawText(_cachedFpsStr, x, y + spacing * 1f, 0.28f, _cachedFpsColor.R, _cachedFpsColor.G, _cachedFpsColor.B);
        DrawText(_cachedLowFpsStr, x, y + spacing * 2f, 0.28f, 200, 200, 200);
        DrawText(_cachedFrametimeStr, x, y + spacing * 3f, 0.28f, 220, 220, 220);
        DrawText(_cachedCpuStr, x, y + spacing * 4f, 0.28f, 220, 220, 220);
        DrawText(_cachedRamStr, x, y + spacing * 5f, 0.28f, 220, 220, 220);
        DrawText(_cachedGcStr, x, y + spacing * 6f, 0.28f, _gcMemoryMb > 65f ? 255 : 220, _gcMemoryMb > 65f ? 50 : 220, _gcMemoryMb > 65f ? 50 : 220);
        DrawText(_cachedGcGenStr, x, y + spacing * 7f, 0.28f, 180, 180, 180);
        DrawText(_cachedEntityStr, x, y + spacing * 8f, 0.28f, 180, 180, 180);
    }

    /// <summary>
    /// Called every tick while the HUD is on, because native display text lasts only for the frame
    /// it is drawn in. Alpha is fixed at 240.
    /// </summary>
    private void DrawText(string text, float x, float y, float scale, int r, int g, int b)
    {
        Function.Call(Hash.SET_TEXT_FONT, 0);
        Function.Call(Hash.SET_TEXT_SCALE, scale, scale);
        Function.Call(Hash.SET_TEXT_COLOUR, r, g, b, 240);
        Function.Call(Hash.SET_TEXT_OUTLINE);
        Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
        Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
        Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, x, y);
    }

    private void OnAborted(object sender, EventArgs e)
    {
        // Signals the hardware thread to leave its loop; the thread is not joined.
        _isRunning = false;
        Log("SHUTDOWN", "Telemetry monitor safely terminated.");
        ViceLogger.Flush();
    }
}
