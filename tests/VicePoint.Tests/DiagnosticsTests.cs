/*
 * Checks the mod's log and dump files in the game folder's scripts directory, and its on-screen
 * telemetry overlay, under different [Diagnostics] ini switches. Tests start a session, optionally
 * with an ini written by WithIni, play some game time, quit, then read files through Log. Log
 * lines are written in the background, so Settle waits for the folder to stop growing before files
 * are read. Count tallies literal occurrences of a text, to check how many lines a log holds and
 * whether a log restarts or appends across loads.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace VicePoint.Tests
{
    public class DiagnosticsTests
    {
        /// <summary>
        /// Section header prepended to each test's ini so the switches that follow land under
        /// [Diagnostics].
        /// </summary>
        private const string Prefs = "[Diagnostics]\n";

        /// <summary>Log lines are written by a background writer (every 300 ms): waits until the game
        /// folder stops changing, as nothing runs between host commands.</summary>
        private static void Settle(GameSession g)
        {
            // last starts at −1 so the first check passes with size 0. Each pass keeps the
            // previous total, measures again and sleeps 700 ms. The loop exits when two totals
            // match, e.g. 0, 1200, 1500, 1500 stops after the fourth measurement.
            for (long last = -1, size = 0; size != last; Thread.Sleep(700))
            {
                last = size;
                size = Directory.GetFiles(g.GameDir).Sum(f => new FileInfo(f).Length);
            }
        }

        /// <summary>A file of the game's scripts folder; "" when missing.</summary>
        private static string Log(GameSession g, string name)
        {
            string path = Path.Combine(g.GameDir, "scripts\\" + name);
            // Returning "" for a missing file lets DoesNotContain pass and Equal("") confirm a log
            // was never written.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>
        /// Escape makes texts like "[WATCHDOG]" match literally instead of as a regex character
        /// class.
        /// </summary>
        private static int Count(string text, string what) => Regex.Matches(text, Regex.Escape(what)).Count;

        private static GameSession WithIni(string ini) =>
            new GameSession(dir => File.WriteAllText(Path.Combine(dir, "scripts\\VicePoint.ini"), ini));

        [Fact]
        public void AMinuteOfPlayFillsEveryLogAndQuitDumpsTheFlightRecorder()
        {
            using (var g = new GameSession())
            {
                int ped = g.Spawn("ped a_m_y_business_01 3 3 72");
                g.Run("kill " + ped, "wait 60000");
                // The overlay is off without an ini enabling it.
                Assert.DoesNotContain(g.Screen(), l => l.Contains("Live Telemetry"));
                g.Run("quit");                                   // every line is on disk when quit returns
                Assert.Contains("[STATUS] Interceptor aborted. Flight recorder dump saved.", Log(g, "ViceCrashInterceptor.log"));
                Assert.Contains("[SHUTDOWN] Telemetry monitor safely terminated.", Log(g, "ViceTelemetry.log"));
                // About one watchdog line per second of the 60 s wait; 59–62 allows for start-up
                // and shutdown slack.
                Assert.InRange(Count(Log(g, "ViceWanted2.log"), "[WATCHDOG] Wanted=0 | Case=#"), 59, 62);
                Assert.Contains("[INIT]", Log(g, "ViceDispatcher.log"));
                Assert.Contains("[INIT]", Log(g, "ViceCountermeasures.log"));
                // Peds=2 counts the player and the killed ped; the overlay test below sees P: 1
                // with no spawns.
                Assert.Contains("[POOL] Peds=2 (Dead=1", Log(g, "VicePoolMonitor.log"));
                Assert.Contains("[TELEMETRY] [OBSERVED] Peds=2 (Dead=1", Log(g, "ViceCrashInterceptor.log"));
                // Three or four heartbeat lines in a minute of game time.
                Assert.InRange(Count(Log(g, "ViceTelemetry.log"), "[HEARTBEAT] FPS="), 3, 4);
                Assert.Contains("[AWARD_SUCCESS] Reason='CivilianKill'", Log(g, "VicePoints.log"));
                Assert.Contains("Tick End", Log(g, "ViceFlightRecorder.dmp"));
            }
        }

        [Fact]
        public void AllLoggingOffWritesNothingWhileTheOverlayShows()
        {
            // Turns every log off but keeps the overlay, to show the two are separate.
            using (var g = WithIni(Prefs + "EnableAllLogging = false\nEnableDisplayTelemetry = true\n"))
            {
                g.Run("wait 3000");
                var screen = string.Join("\n", g.Screen());
                Assert.Contains("ViceSuite Live Telemetry", screen);
                Assert.Contains("Frame Time: 33.00 ms", screen);
                Assert.Contains("World Entities: P: 1 | V: 0", screen);
                g.Run("quit");
                Settle(g);
                // After quitting and settling, no .log or .dmp file exists directly in the game
                // folder.
                Assert.Empty(Directory.GetFiles(g.GameDir).Where(f => f.EndsWith(".log") || f.EndsWith(".dmp")));
            }
        }

        [Fact]
        public void EachMonitorHasItsOwnSwitch()
        {
            // Turns off three monitors; the wanted watchdog keeps logging.
            using (var g = WithIni(Prefs + "EnablePoolMonitor = false\nEnableCrashInterceptor = false\nEnableTelemetryLogging = false\n"))
            {
                g.Run("wait 5000", "quit");
                Settle(g);
                var dump = Log(g, "ViceFlightRecorder.dmp");
                Assert.Contains("Interceptor Started", dump);
                // With the interceptor's telemetry off, the recorder holds its start line but no
                // tick breadcrumbs.
                Assert.DoesNotContain("Tick", dump);
                Assert.DoesNotContain("[TELEMETRY]", Log(g, "ViceCrashInterceptor.log"));
                Assert.Contains("Enabled=False", Log(g, "VicePoolMonitor.log"));
                Assert.DoesNotContain("[POOL]", Log(g, "VicePoolMonitor.log"));
                Assert.Contains("[WATCHDOG]", Log(g, "ViceWanted2.log"));
                // Log returns "" when the file was never created.
                Assert.Equal("", Log(g, "ViceTelemetry.log"));
            }
        }

        [Fact]
        public void EachLoadStartsFreshSessionLogsAndKeepsTheLastFortyBreadcrumbsInOrder()
        {
            using (var g = new GameSession())
            {
                // Settling between loads keeps the first load's background writes from mixing with
                // the second load.
                g.Run("wait 3000");
                Settle(g);
                g.Restart();
                g.Run("wait 2000", "quit");
                Settle(g);

                // One load line after two loads means these logs start over on each load, while
                // the two [INIT] counts below show those logs are appended.
                Assert.Equal(1, Count(Log(g, "ViceWanted2.log"), "ViceWanted 2.0 Loaded"));
                Assert.Equal(1, Count(Log(g, "VicePoolMonitor.log"), "VicePoolMonitor started"));
                Assert.Equal(1, Count(Log(g, "ViceCrashInterceptor.log"), "Telemetry Initialized"));
                Assert.Equal(2, Count(Log(g, "VicePoints.log"), "[INIT]"));
                Assert.Equal(2, Count(Log(g, "ViceTelemetry.log"), "[INIT]"));

                // Breadcrumb lines are the ones containing "->".
                var crumbs = Log(g, "ViceFlightRecorder.dmp").Split('\n').Where(l => l.Contains("->")).ToList();
                Assert.Equal(40, crumbs.Count);
                var frames = crumbs.Select(l => int.Parse(Regex.Match(l, @"Frame:(\d+)").Groups[1].Value)).ToList();
                // The frame numbers must already be in ascending order, and the final crumb is the
                // last tick's end.
                Assert.Equal(frames.OrderBy(f => f), frames);
                Assert.EndsWith("Tick End", crumbs.Last().TrimEnd());
            }
        }
    }
}
