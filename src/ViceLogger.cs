/*
 * Log lines are timestamped, tagged with a level and a tag, and put on a shared queue instead of
 * being written at once. The first queued line starts one background thread, which drains the
 * queue every 300 ms; Flush drains it on the calling thread, and one lock keeps the two drains
 * from overlapping. Whether lines are queued at all depends on LoggingEnabled, which is read from
 * the ini file when the class is first used and written back by SaveConfig.
 */
using GTA;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

public static class ViceLogger
{
    private const string LOG_PATH = "scripts\\VicePoint.log";
    private static readonly object _lock = new object();
    /// <summary>
    /// Checked only when a line is queued, so lines already queued are still written after it turns
    /// false.
    /// </summary>
    public static bool LoggingEnabled = true;
    private const string INI_PATH = "scripts\\VicePoint.ini";

    private static readonly ConcurrentQueue<KeyValuePair<string, string>> _queue
        = new ConcurrentQueue<KeyValuePair<string, string>>();
    private static readonly object _drainLock = new object();

    private static readonly object _threadLock = new object();
    private static Thread _writerThread;

    static ViceLogger()
    {
        LoadConfig();
    }

    public static void LoadConfig()
    {
        try
        {
            var ini = ScriptSettings.Load(INI_PATH);
            // A missing key gives true, and any exception while loading also leaves logging on.
            LoggingEnabled = ini.GetValue<bool>("Diagnostics", "EnableAllLogging", true);
        }
        catch
        {
            LoggingEnabled = true;
        }
    }

    public static void SaveConfig()
    {
        try
        {
            // Load and save failures are swallowed, so the flag in memory can differ from the
            // file.
            var ini = ScriptSettings.Load(INI_PATH);
            ini.SetValue("Diagnostics", "EnableAllLogging", LoggingEnabled);
            ini.Save();
        }
        catch { }
    }

    public static void Log(string tag, string message)
    {
        Write("INFO", tag, message);
    }

    public static void Warn(string tag, string message)
    {
        Write("WARN", tag, message);
    }

    public static void Error(string tag, string message, Exception ex = null)
    {
        // For example, "load failed" with an IOException whose message is "x" becomes "load failed
        // | IOException: x".
        string full = ex != null
            ? message + " | " + ex.GetType().Name + ": " + ex.Message
            : message;
        Write("ERROR", tag, full);
    }

    private static void Write(string level, string tag, string message)
    {
        string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
            + "] [" + level + "] [" + tag + "] " + message + Environment.NewLine;
        WriteLine(LOG_PATH, line);
    }

    public static void WriteLine(string path, string line)
    {
        if (!LoggingEnabled) return;
        _queue.Enqueue(new KeyValuePair<string, string>(path, line));
        EnsureWriterThread();
    }

    public static void Flush() { Drain(); }

    private static void EnsureWriterThread()
    {
        if (_writerThread != null) return;
        lock (_threadLock)
        {
            // Checked again under the lock so that two callers racing past the first check start
            // only one thread.
            if (_writerThread != null) return;
            // A background thread doesn't keep the process alive, so lines queued since the last
            // drain are lost at exit unless Flush runs; the scripts' Aborted handlers run it.
            _writerThread = new Thread(WriterLoop)
            {
                IsBackground = true,
                Priority     = ThreadPriority.BelowNormal,
                Name         = "ViceLogWriter"
            };
            _writerThread.Start();
        }
    }

    private static void WriterLoop()
    {
        try
        {
            while (true)
            {
                // Because the loop sleeps first, a new line waits up to 300 ms before it reaches
                // the disk.
                Thread.Sleep(300);
                Drain();
            }
        }
        catch (ThreadAbortException) { }
        catch { }
    }

    private static void Drain()
    {
        lock (_drainLock)
        {
            if (_queue.IsEmpty) return;

            // Lines are grouped by path in queue order, so three lines for A and one for B take
            // two appends.
            var byPath = new Dictionary<string, StringBuilder>();
            KeyValuePair<string, string> item;
            while (_queue.TryDequeue(out item))
            {
                StringBuilder sb;
                if (!byPath.TryGetValue(item.Key, out sb))
                {
                    sb = new StringBuilder();
                    byPath[item.Key] = sb;
                }
                sb.Append(item.Value);
            }

            foreach (var kvp in byPath)
            {
                try
                {
                    // If an append fails, that file's batch is dropped, but the other files are
                    // still written.
                    File.AppendAllText(kvp.Key, kvp.Value.ToString());
                }
                catch { }
            }
        }
    }
}
