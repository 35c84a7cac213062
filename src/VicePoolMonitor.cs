/*
 * Runs on every tick but does work only while Enabled and once every SAMPLE_INTERVAL_MS of game
 * time. Each sample walks every ped and vehicle, raises the running peaks, and writes one summary
 * line through ViceLogger, plus a warning line when dead or wrecked counts are high. Its setting
 * lives in the same INI file as the crosshair script, under a separate section.
 */
using System;
using System.IO;
using GTA;

/// <summary>
/// Entity pool monitor.
///
/// Samples the number of peds, vehicles and props every few seconds, counts
/// dead peds and wrecked vehicles, tracks peak values and the managed heap
/// size, and writes the results to its own log file at
/// scripts\VicePoolMonitor.log. It is reporting-only: it takes no action on
/// the entities it counts.
/// </summary>
public class VicePoolMonitor : Script
{
    private const string LOG_PATH = "scripts\\VicePoolMonitor.log";
    private const string INI_PATH = "scripts\\VicePoint.ini";

    public static bool Enabled { get; set; } = true;

    private const int SAMPLE_INTERVAL_MS = 2000;

    private int _nextSampleTime = 0;
    private int _peakPeds = 0;
    private int _peakVehicles = 0;
    private int _peakProps = 0;
    private int _peakDeadPeds = 0;
    private int _peakWreckedVehicles = 0;

    public static void LoadConfig()
    {
        // Any failure to read the file leaves the monitor enabled.
        try
        {
            ScriptSettings config = ScriptSettings.Load(INI_PATH);
            Enabled = config.GetValue<bool>("Diagnostics", "EnablePoolMonitor", true);
        }
        catch
        {
            Enabled = true;
        }
    }

    /// <summary>
    /// Errors while writing are swallowed, so a failed save leaves the file unchanged and throws
    /// nothing.
    /// </summary>
    public static void SaveConfig()
    {
        try
        {
            ScriptSettings config = ScriptSettings.Load(INI_PATH);
            config.SetValue("Diagnostics", "EnablePoolMonitor", Enabled);
            config.Save();
        }
        catch { }
    }

    public VicePoolMonitor()
    {
        LoadConfig();
        if (ViceLogger.LoggingEnabled)
        {
            // The log is truncated only when logging is enabled. The start line below is logged
            // even when the monitor is disabled.
            try { File.WriteAllText(LOG_PATH, string.Empty); } catch { }
        }

        base.Tick += OnTick;
        Log("=== VicePoolMonitor started (PID sampling every " + SAMPLE_INTERVAL_MS + "ms). Enabled=" + Enabled + " ===");
    }

    private void OnTick(object sender, EventArgs e)
    {
        if (!Enabled) return;

        if (Game.GameTime < _nextSampleTime) return;
        _nextSampleTime = Game.GameTime + SAMPLE_INTERVAL_MS;

        Ped[] allPeds = World.GetAllPeds();
        Vehicle[] allVehicles = World.GetAllVehicles();
        Prop[] allProps = World.GetAllProps();

        int pedCount = allPeds.Length;
        int vehicleCount = allVehicles.Length;
        int propCount = allProps.Length;

        // Dead peds and wrecked vehicles that still exist. Read-only count;
        // no entity is modified or released here.
        int deadPeds = 0;
        for (int i = 0; i < allPeds.Length; i++)
        {
            Ped p = allPeds[i];
            if (p != null && p.Exists() && p.IsDead)
            {
                deadPeds += 1;
            }
        }

        int wreckedVehicles = 0;
        for (int i = 0; i < allVehicles.Length; i++)
        {
            Vehicle v = allVehicles[i];
            // A vehicle counts as wrecked if it is either not driveable or not alive.
            if (v != null && v.Exists() && (!v.IsDriveable || !v.IsAlive))
            {
                wreckedVehicles += 1;
            }
        }

        // Peaks only grow, so they hold the maximum seen since this script instance started.
        if (pedCount > _peakPeds) _peakPeds = pedCount;
        if (vehicleCount > _peakVehicles) _peakVehicles = vehicleCount;
        if (propCount > _peakProps) _peakProps = propCount;
        if (deadPeds > _peakDeadPeds) _peakDeadPeds = deadPeds;
        if (wreckedVehicles > _peakWreckedVehicles) _peakWreckedVehicles = wreckedVehicles;

        // Passing false means the heap is not collected first; integer division truncates, so 1.9
        // MB is logged as 1.
        long managedHeapMb = GC.GetTotalMemory(false) / (1024L * 1024L);

        string line =
            "[POOL] " +
            "Peds=" + pedCount + " (Dead=" + deadPeds + ", PeakDead=" + _peakDeadPeds + ") | " +
            "Vehicles=" + vehicleCount + " (Wrecked=" + wreckedVehicles + ", PeakWrecked=" + _peakWreckedVehicles + ") | " +
            "Props=" + propCount + " | " +
            "Peaks: Peds=" + _peakPeds + " Vehicles=" + _peakVehicles + " Props=" + _peakProps + " | " +
            "Heap=" + managedHeapMb + "MB";

        Log(line);

        // The thresholds apply to the current sample, not to the peaks, so a warning follows any
        // sample at or above them.
        if (deadPeds >= 15 || wreckedVehicles >= 8)
        {
            Log("[POOL WARNING] High stale-entity count — Dead peds=" + deadPeds +
                ", Wrecked vehicles=" + wreckedVehicles + ". " +
                "If this number keeps climbing across samples rather than fluctuating, " +
                "entities are not being released (SET_PED_AS_NO_LONGER_NEEDED / " +
                "SET_VEHICLE_AS_NO_LONGER_NEEDED are never being called on them).");
        }
    }

    private static void Log(string message)
    {
        // Timestamps use local time with milliseconds; writing is left to ViceLogger.WriteLine
        // with this script's own log path.
        string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "] " + message + Environment.NewLine;
        ViceLogger.WriteLine(LOG_PATH, line);
    }
}
