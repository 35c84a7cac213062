/*
 * Keeps a static ring of the last 40 breadcrumbs, each stamped with wall-clock time and game frame
 * count, and writes it oldest-first to a dump file when the script is aborted. While Enabled is
 * set, each tick is bracketed by start and end breadcrumbs. On game-time timers, each tick also
 * runs a graphics check every 120 ms and a pool census every 1500 ms. The census logs ped, vehicle
 * and prop counts with dead, wrecked and mission subtotals, the managed heap size and running
 * peaks. Enabled is read from and saved to the [Diagnostics] section of the settings file.
 */
using System;
using System.IO;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

/// <summary>
/// ViceCrashInterceptor: Black-box telemetry & diagnostic layer.
/// Runs independently to capture deep runtime breadcrumbs, monitor renderer state, and log
/// pool watermarks. Distinguishes between OBSERVED, CONFIGURED, and UNKNOWN/NOT EXPOSED engine metrics.
/// </summary>
public class ViceCrashInterceptor : Script
{
    public static bool Enabled { get; set; } = true; // Configurable via VicePoint.ini [Diagnostics]

    /// <summary>
    /// These are the ring slots. _breadcrumbIndex counts every breadcrumb ever recorded, and that
    /// count modulo BUFFER_SIZE is the next slot to overwrite. Once the ring has wrapped, it is
    /// also the slot holding the oldest entry.
    /// </summary>
    private static readonly string[] _breadcrumbs = new string[BUFFER_SIZE];
    private static int _breadcrumbIndex = 0;
    /// <summary>
    /// Only DumpFlightRecorder takes this lock; RecordBreadcrumb and Log write without it.
    /// </summary>
    private static readonly object _logLock = new object();

    private const string INTERCEPT_LOG = @"scripts\ViceCrashInterceptor.log";
    private const string BREADCRUMB_LOG = @"scripts\ViceFlightRecorder.dmp";
    private const string INI_PATH = @"scripts\VicePoint.ini";
    private const string TARGET_TXD = "VicePoint";
    private const int BUFFER_SIZE = 40;

    // Watermarks
    private int _peakPeds = 0;
    /// <summary>
    /// Peaks are instance fields, so they start at zero with each new instance of the script and
    /// only ever grow.
    /// </summary>
    private int _peakVehicles = 0;
    private int _peakProps = 0;
    /// <summary>
    /// Both timers start at 0, so the first enabled tick runs both checks at once.
    /// </summary>
    private int _nextPoolScanTime = 0;
    private int _nextGfxScanTime = 0;

    public static void LoadConfig()
    {
        try
        {
            // A missing key yields the default true, and any exception while loading also leaves
            // diagnostics on.
            Enabled = ScriptSettings.Load(INI_PATH).GetValue<bool>("Diagnostics", "EnableCrashInterceptor", true);
        }
        catch { Enabled = true; }
    }

    public static void SaveConfig()
    {
        // Failures are swallowed, so if the settings file cannot be written, the change to Enabled
        // lives in memory only.
        try
        {
            ScriptSettings sets = ScriptSettings.Load(INI_PATH);
            sets.SetValue("Diagnostics", "EnableCrashInterceptor", Enabled);
            sets.Save();
        }
        catch { }
    }

    public ViceCrashInterceptor()
    {
        // Config is loaded before the handlers are attached, so a disabled setting applies from
        // the first tick. The breadcrumb and status line below are still recorded whatever Enabled
        // holds.
        LoadConfig();
        if (ViceLogger.LoggingEnabled)
        {
            try
            {
                // WriteAllText truncates any existing log, so each session's log starts with this
                // header. This step is skipped when ViceLogger logging is off.
                File.WriteAllText(INTERCEPT_LOG, $"=== ViceCrashInterceptor Telemetry Initialized [{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] ==={Environment.NewLine}");
            }
            catch { }
        }

        Tick += OnTick;
        Aborted += OnAborted;

        RecordBreadcrumb("Interceptor Started");
        Log("STATUS", "Telemetry recorder active. Distinguishing OBSERVED vs CONFIGURED vs UNKNOWN/NOT EXPOSED engine metrics.");
    }

    private void OnTick(object sender, EventArgs e)
    {
        // When disabled, no breadcrumbs or scans are added, but the ring keeps what it already
        // holds for a later dump.
        if (!Enabled) return;
        RecordBreadcrumb("Tick Start");

        // HUD Renderer Guard: Verify state of target TXD & Aspect Ratio
        if (Game.GameTime >= _nextGfxScanTime)
        {
            // The next check is scheduled from the current game time, not from the old deadline. A
            // long frame therefore delays later checks instead of causing a burst of catch-up
            // scans.
            _nextGfxScanTime = Game.GameTime + 120;
            VerifyGraphicsTelemetry();
        }

        // Pool Watermark Scanning (OBSERVED metrics only)
        if (Game.GameTime >= _nextPoolScanTime)
        {
            _nextPoolScanTime = Game.GameTime + 1500; // Scan watermarks every 1.5s
            AuditObservedEntities();
        }

        RecordBreadcrumb("Tick End");
    }

    private void VerifyGraphicsTelemetry()
    {
        RecordBreadcrumb("VerifyGraphicsTelemetry:Start");

        // Check GET_ASPECT_RATIO for float NaN/Inf division hazards
        float aspect = Function.Call<float>(Hash.GET_ASPECT_RATIO, false);
        // Values at or below 0.05 count as invalid, as do NaN and infinity. While the condition
        // lasts, this message is logged on every 120 ms check.
        if (float.IsNaN(aspect) || float.IsInfinity(aspect) || aspect <= 0.05f)
        {
            Log("ERR_GFX_HAZARD", $"CRITICAL: GET_ASPECT_RATIO returned invalid float: {aspect}. Potential divide-by-zero risk in HUD renderers.");
        }

        // Check TXD load: OBSERVED
        if (!Function.Call<bool>(Hash.HAS_STREAMED_TEXTURE_DICT_LOADED, TARGET_TXD))
        {
            // Note: Do NOT log this as an error every 120ms, as it's normal before loadscreen completes.
            RecordBreadcrumb("TXD Not Loaded");
        }

        RecordBreadcrumb("VerifyGraphicsTelemetry:End");
    }

    private void AuditObservedEntities()
    {
        RecordBreadcrumb("AuditObservedEntities:Start");

        // OBSERVED: Actual items registered in World pools
        Ped[] peds = World.GetAllPeds();
        Vehicle[] vehicles = World.GetAllVehicles();
        Prop[] props = World.GetAllProps();

        // Totals count every entry the arrays return, while the subtotals below skip entries that
        // fail the existence check. The subtotals can therefore come to less than the totals.
        int pedsCount = peds.Length;
        int vehiclesCount = vehicles.Length;
        int propsCount = props.Length;

        // PEAKS tracked: These are peaks observed by the interceptor scanner
        if (pedsCount > _peakPeds) _peakPeds = pedsCount;
        if (vehiclesCount > _peakVehicles) _peakVehicles = vehiclesCount;
        // For example, scans seeing 80, 95 and then 70 peds leave _peakPeds at 95.
        if (propsCount > _peakProps) _peakProps = propsCount;

        int deadPeds = 0;
        int missionPeds = 0;
        foreach (Ped p in peds)
        {
            // Null or non-existing entries are skipped before IsDead or the mission flag is
            // queried on them.
            if (p != null && p.Exists())
            {
                if (p.IsDead) deadPeds++;
                if (Function.Call<bool>(Hash.IS_ENTITY_A_MISSION_ENTITY, p.Handle)) missionPeds++;
            }
        }

        int wreckedVehicles = 0;
        int missionVehicles = 0;
        foreach (Vehicle v in vehicles)
        {
            if (v != null && v.Exists())
            {
                // A vehicle counts as wrecked if it is either not drivable or not alive, so each
                // vehicle adds at most one.
                if (!v.IsDriveable || !v.IsAlive) wreckedVehicles++;
                if (Function.Call<bool>(Hash.IS_ENTITY_A_MISSION_ENTITY, v.Handle)) missionVehicles++;
            }
        }

        // This covers managed heap bytes only, converted to MiB with integer division; for
        // example, 5,000,000 bytes gives 4.
        long heapMb = GC.GetTotalMemory(false) / 1048576;

        Log("TELEMETRY", $"[OBSERVED] Peds={pedsCount} (Dead={deadPeds}, Mission={missionPeds}) | Vehs={vehiclesCount} (Wrecked={wreckedVehicles}, Mission={missionVehicles}) | Props={propsCount} | Heap={heapMb}MB || " +
            $"[PEAKS] Peds={_peakPeds} Vehs={_peakVehicles} Props={_peakProps} || " +
            "[ENGINE POOL CAPACITY] RAGE Internal Capacity=UNKNOWN/NOT EXPOSED");

        RecordBreadcrumb("AuditObservedEntities:End");
    }

    public static void RecordBreadcrumb(string op)
    {
        // Post-increment hands out consecutive counts. For example, the 45th breadcrumb (count 44)
        // lands in slot 4 and overwrites the 5th.
        int idx = _breadcrumbIndex++ % BUFFER_SIZE;
        _breadcrumbs[idx] = $"[{DateTime.Now:HH:mm:ss.fff}] [Frame:{Game.FrameCount}] {op}";
    }

    private void DumpFlightRecorder()
    {
        if (!ViceLogger.LoggingEnabled) return;
        lock (_logLock)
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine($"=== BLACK BOX FLIGHT RECORDER [{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] ===");
                sb.AppendLine("Chronological tail of the last operations prior to script unload/crash:");
                for (int i = 0; i < BUFFER_SIZE; i++)
                {
                    // Starting at the next slot to overwrite walks from oldest to newest. After 45
                    // breadcrumbs it reads slots 5 to 39, then 0 to 4. Before the first wrap, the
                    // start slot and all slots after it are empty, and the null check below skips
                    // them.
                    int idx = (_breadcrumbIndex + i) % BUFFER_SIZE;
                    if (!string.IsNullOrEmpty(_breadcrumbs[idx]))
                    {
                        sb.AppendLine($"  -> {_breadcrumbs[idx]}");
                    }
                }
                // The dump file is overwritten on each abort, so it holds only the latest tail.
                File.WriteAllText(BREADCRUMB_LOG, sb.ToString());
            }
            catch { }
        }
    }

    private static void Log(string tag, string message)
    {
        string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{tag}] {message}{Environment.NewLine}";
        ViceLogger.WriteLine(INTERCEPT_LOG, line);
    }

    private void OnAborted(object sender, EventArgs e)
    {
        // The dump goes to its own file first; only then is the closing status line logged and
        // ViceLogger flushed.
        DumpFlightRecorder();
        Log("STATUS", "Interceptor aborted. Flight recorder dump saved.");
        ViceLogger.Flush();
    }
}
