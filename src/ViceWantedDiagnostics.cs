/*
 * Appends timestamped lines to one log file through ViceLogger, emptying the file once on the
 * first log call made while logging is enabled. The latest case transition, wanted evaluation and
 * spawn are kept as static strings, so the watchdog heartbeat can report them alongside unit
 * counts and heap size.
 */
using System;

public static class ViceWantedDiagnostics
{
    private const string LOG_PATH = "scripts\\ViceWanted2.log";

    public static string LastCaseTransition = "None";
    public static string LastWantedEvaluation = "None";
    public static string LastSpawn = "None";

    /// <summary>
    /// Stays 0 until the first truncation. Interlocked.Exchange lets exactly one caller see 0 and
    /// empty the file, so later and concurrent callers never truncate again. While logging is
    /// disabled the flag stays 0, so truncation waits for the first call after logging is enabled.
    /// </summary>
    private static int _truncatedFlag = 0;

    private static void EnsureFreshLogFile()
    {
        if (!ViceLogger.LoggingEnabled) return;
        if (System.Threading.Interlocked.Exchange(ref _truncatedFlag, 1) != 0) return;
        try
        {
            System.IO.File.WriteAllText(LOG_PATH, string.Empty);
        }
        catch { }
    }

    public static void Log(string message, string level = "INFO")
    {
        EnsureFreshLogFile();
        string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] [{1}] {2}{3}",
            DateTime.Now, level, message, Environment.NewLine);
        ViceLogger.WriteLine(LOG_PATH, line);
    }

    public static void LogSixStarSpawn(string entityType, string model, int handle, GTA.Math.Vector3 position, float distanceFromPlayer, string reason)
    {
        string info = string.Format("{0} '{1}' #{2} at {3} ({4:F0}m from player) — {5}",
            entityType, model, handle, position, distanceFromPlayer, reason);
        LastSpawn = info;
        Log("[SIX STAR SPAWN] " + info, "INFO");
    }

    public static void LogSixStarRelease(string entityType, int handle, string reason)
    {
        Log(string.Format(
            "[SIX STAR RELEASE] Type={0} Handle=#{1} Reason={2}",
            entityType, handle, reason), "INFO");
    }

    public static void LogWatchdogHeartbeat(int wantedLevel, int caseId, string state, 
        bool visualContact, bool identified, int peds, int vehs, int helis, int combat,
        float caseAgeSeconds, string lastTransition)
    {
        // Integer division rounds the managed heap size down: 157,286,400 bytes is reported as 150
        // MB.
        long memoryMB = GC.GetTotalMemory(false) / (1024L * 1024L);
        Log(string.Format(
            "[WATCHDOG] Wanted={0} | Case=#{1} | State={2} | VisualContact={3} | Identification={4} | " +
            "ActivePeds={5} | ActiveVehicles={6} | ActiveHelicopters={7} | CombatUnits={8} | " +
            "Heap={9}MB | CaseAge={10:F1}s | LastTransition='{11}' | LastWantedEvaluation='{12}' | LastSpawn='{13}'",
            wantedLevel,
            caseId,
            state,
            visualContact.ToString().ToUpper(),
            identified.ToString().ToUpper(),
            peds, vehs, helis, combat,
            memoryMB,
            caseAgeSeconds,
            lastTransition,
            ViceWantedDiagnostics.LastWantedEvaluation,
            ViceWantedDiagnostics.LastSpawn
        ), "INFO");
    }
}
