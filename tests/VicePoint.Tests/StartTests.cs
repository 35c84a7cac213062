/*
 * Checks how the scripts start and stop. A new session has no error lines and draws its HUD, and
 * the WIP notice blocks shooting until Return and is then stored as off in VicePoint.ini. Progress
 * survives Restart, while an unreadable progress file falls back to 500 cash and 2500 bank.
 * Quitting leaves a flight-recorder dump behind.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace VicePoint.Tests
{
    public class StartTests
    {
        [Fact]
        public void EveryScriptIsCreatedAndTicked()
        {
            using (var g = new GameSession())
            {
                Assert.DoesNotContain(g.Lines, l => l.StartsWith("[error]"));
                var screen = g.Run("wait 500", "screen");
                Assert.Contains(screen, l => l.Contains("VicePoint/health_x"));  // player HUD
                Assert.Contains(screen, l => l.Contains("$500"));                // money ring
                Assert.Contains("[blip]", string.Join("\n", g.Lines));             // laundering, stores
                Assert.Single(g.Run("fly 1 2"), l => l.StartsWith("[error]"));
            }
        }

        [Fact]
        public void WipNoticeIsAcknowledgedOnceAndRemembered()
        {
            using (var g = new GameSession())
            {
                int ped = g.Spawn("ped a_m_y_business_01 5 5 72");
                var screen = string.Join("\n", g.Run("wait 100", "weapon Pistol", "screen"));
                Assert.Contains("VicePoint v0.2.0 — WIP Notice", screen);
                Assert.Contains("Press [ENTER] to Acknowledge", screen);
                // Before the notice is acknowledged the shot is refused; after Return the same
                // head shot kills the ped.
                Assert.Contains("[shoot] no shot: a script disables Attack", g.Run($"shoot 1 {ped} head"));
                Assert.Contains("[notify] ~g~[VicePoint]~s~ v0.2.0 initialized successfully.", g.Run("key Return"));
                Assert.Contains(" dead ", GameSession.Text(g.Run($"shoot 1 {ped} head", "near 20")));
                Assert.Contains("ShowWipNotice = False", g.Ini("VicePoint.ini"));
                g.Restart();
                Assert.DoesNotContain(g.Run("wait 100", "screen"), l => l.Contains("WIP Notice"));
            }
        }

        [Fact]
        public void ProgressPersistsAndJunkResetsToDefaults()
        {
            using (var g = new GameSession())
            {
                g.Run("cheat vm");
                // Compares the second line of the state dump before and after a restart. The cheat
                // has moved cash away from 500, so a match shows saved progress rather than
                // defaults.
                string before = g.State().Split('\n')[1];
                g.Restart();
                Assert.Equal(before, g.State().Split('\n')[1]);
                Assert.NotEqual(500, g.Get("cash"));
                g.Run("quit");
            }
            // The callback gets the game directory and writes 64 junk bytes as the progress file
            // before the session reads it.
            using (var g = new GameSession(dir => File.WriteAllBytes(Path.Combine(dir, "scripts\\ViceProgress.bin"), Enumerable.Range(0, 64).Select(i => (byte)(i * 37)).ToArray())))
            {
                Assert.Equal(500, g.Get("cash"));
                Assert.Equal(2500, g.Get("bank"));
            }
        }

        [Fact]
        public void QuitAbortsEveryScript()
        {
            using (var g = new GameSession())
            {
                g.Run("wait 2000", "quit");
                Assert.True(File.Exists(Path.Combine(g.GameDir, "scripts\\ViceFlightRecorder.dmp")));
            }
        }
    }
}
