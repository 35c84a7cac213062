/*
 * Stores tunable thresholds as mutable static fields, and keeps one suspect profile in a key=value
 * text file. SavePersistentSuspect overwrites the file completely. LoadPersistentSuspect parses it
 * back only when ActiveWarrant is true. ClearPersistentSuspect deletes the file. All three share
 * one lock, so their file access does not interleave, and each swallows exceptions.
 */
using System;
using System.IO;
using System.Text;
using GTA;

public static class WantedThresholds
{
    public static bool RequireHostileOrIdentifiedFor2Star = true;

    public static int CasualtiesFor3Star = 8;
    public static int CasualtiesFor4Star = 18;
    public static int CasualtiesFor5Star = 32;

    public static int PoliceCasualtiesFor3StarAlt = 3;
    public static int PoliceCasualtiesFor4StarAlt = 8;
    public static int PoliceCasualtiesFor5StarAlt = 15;

    public static int PoliceVehiclesDestroyedFor4StarAlt = 3;
    public static int PoliceVehiclesDestroyedFor5StarAlt = 6;
    public static int PoliceHelicoptersDestroyedFor5StarAlt = 2;

    public static int SeverityScoreFor6Star = 100;

    /// <summary>
    /// Dwell times are in milliseconds, one per star step from the lower count to the higher. The
    /// 5-to-6 step is set shorter than the 4-to-5 step.
    /// </summary>
    public static int MinDwellMs_0to1 = 5000;
    public static int MinDwellMs_1to2 = 20000;
    public static int MinDwellMs_2to3 = 35000;
    public static int MinDwellMs_3to4 = 60000;
    public static int MinDwellMs_4to5 = 90000;
    public static int MinDwellMs_5to6 = 60000;

    public static int GunfireIncidentExpiryMs = 4500;
    public static int GunfireShotsToReport = 3;

    public static float PlateScanDurationSeconds = 7.5f;
    public static float SearchTimerBase = 35.0f;
    public static float SearchTimerPerStar = 8.0f;
    public static float ProlongedEscapeSeconds = 150f;
}

public static class CCTVDataManager
{
    /// <summary>
    /// A relative path, resolved against the process's current directory.
    /// </summary>
    private const string CCTV_DATA_FILE = "scripts\\CCTVData.txt";
    private static readonly object _fileLock = new object();

    /// <summary>
    /// A null case writes nothing. Each call replaces the whole file, so only one profile exists at
    /// a time. CrimeLocation and the two saved times are written here but never read back by
    /// LoadPersistentSuspect.
    /// </summary>
    public static void SavePersistentSuspect(CrimeCase c)
    {
        if (c == null) return;
        try
        {
            lock (_fileLock)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("ActiveWarrant=true");
                sb.AppendLine($"CaseID={c.ID}");
                sb.AppendLine($"FaceIdentified={c.FaceIdentified}");
                sb.AppendLine($"TopDrawable={c.KnownTopDrawable}");
                sb.AppendLine($"LegsDrawable={c.KnownLegsDrawable}");
                sb.AppendLine($"VehicleHash={c.KnownVehicleModelHash}");
                sb.AppendLine("VehicleName=" + c.KnownVehicleName);
                sb.AppendLine("VehiclePlate=" + c.KnownVehiclePlate);
                sb.AppendLine($"CrimeLocation={c.CrimeLocation.X:F2},{c.CrimeLocation.Y:F2},{c.CrimeLocation.Z:F2}");
                sb.AppendLine($"SavedGameTime={Game.GameTime}");
                sb.AppendLine($"SavedRealTime={DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                File.WriteAllText(CCTV_DATA_FILE, sb.ToString());
            }
            // The log call sits outside the lock. Because the catch swallows everything, a failed
            // write produces no log line.
            ViceWantedDiagnostics.Log($"[CCTV PERSISTENCE] Suspect profile saved to {CCTV_DATA_FILE} (Case #{c.ID})", "INFO");
        }
        catch { }
    }

    public static bool LoadPersistentSuspect(out int caseId, out bool faceIdentified, out int top, out int legs, out int vehHash, out string vehName, out string vehPlate)
    {
        // Every out value is assigned first, so each early false return hands back these defaults.
        caseId = 0; faceIdentified = false; top = -1; legs = -1; vehHash = 0; vehName = string.Empty; vehPlate = string.Empty;
        try
        {
            lock (_fileLock)
            {
                if (!File.Exists(CCTV_DATA_FILE)) return false;
                string[] lines = File.ReadAllLines(CCTV_DATA_FILE);
                System.Collections.Generic.Dictionary<string, string> dict = new System.Collections.Generic.Dictionary<string, string>();
                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    if (trimmed.Length == 0) continue;
                    int idx = trimmed.IndexOf('=');
                    // idx > 0 skips lines with no '=' or a leading '='. Splitting happens at the
                    // first '=', so a value may itself contain '='. When a key repeats, the last
                    // occurrence wins.
                    if (idx > 0) dict[trimmed.Substring(0, idx)] = trimmed.Substring(idx + 1);
                }
                // A missing, unparsable or false ActiveWarrant rejects the file, even if the other
                // keys are present.
                if (!dict.TryGetValue("ActiveWarrant", out string aw) || !bool.TryParse(aw, out bool isActive) || !isActive) return false;
                if (dict.TryGetValue("CaseID", out string cid)) int.TryParse(cid, out caseId);
                if (dict.TryGetValue("FaceIdentified", out string fid)) bool.TryParse(fid, out faceIdentified);
                // A failed TryParse sets the out value to 0 rather than keeping -1, so
                // "TopDrawable=abc" yields top = 0.
                if (dict.TryGetValue("TopDrawable", out string tDrw)) int.TryParse(tDrw, out top);
                if (dict.TryGetValue("LegsDrawable", out string lDrw)) int.TryParse(lDrw, out legs);
                if (dict.TryGetValue("VehicleHash", out string vHash)) int.TryParse(vHash, out vehHash);
                if (dict.TryGetValue("VehicleName", out string vName)) vehName = vName;
                if (dict.TryGetValue("VehiclePlate", out string vPlate)) vehPlate = vPlate;
                return true;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// The purge is logged only when a file actually existed and was deleted.
    /// </summary>
    public static void ClearPersistentSuspect()
    {
        try
        {
            lock (_fileLock)
            {
                if (File.Exists(CCTV_DATA_FILE))
                {
                    File.Delete(CCTV_DATA_FILE);
                    ViceWantedDiagnostics.Log("[CCTV PERSISTENCE] Suspect record purged upon arrest/death.", "INFO");
                }
            }
        }
        catch { }
    }
}
