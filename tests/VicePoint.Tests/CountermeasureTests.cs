/*
 * Drives the mod's countermeasure menu through a scripted game host and checks both the printed
 * lines and values parsed from the host's state. Each test begins with a fresh session from Start,
 * which presses Return and usually grants points with "cheat vp". Devices are then bought and
 * triggered with the key sequences that Use builds. Crimes come from the fixed Shots burst near a
 * spawned ped. Assertions search the joined output of each Run call, or numbers read through Get,
 * such as "vp" and "wanted".
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static VicePoint.Tests.GameSession;

namespace VicePoint.Tests
{
    public class CountermeasureTests
    {
        // Menu rows: 1 jammer, 2 spoofer, 3 scrambler, 4 ghost mask, 5 wipe kit, 6 decoy, 7 scanner, 8 readout.
        private static string[] Use(int row) => new[] { "key F9" }.Concat(Enumerable.Repeat("key Down", row))
            .Concat(new[] { "key Return", "wait 1000", "key F9" }).ToArray();

        /// <summary>
        /// Equips a pistol with 100 rounds and fires four single shots 200 ms apart, then waits
        /// 3000 ms so witness reports and police reactions have printed before the returned lines
        /// are checked.
        /// </summary>
        private static readonly string[] Shots = { "weapon Pistol 100", "wait 100", "shoot 1", "wait 200", "shoot 1", "wait 200", "shoot 1", "wait 200", "shoot 1", "wait 3000" };


        /// <summary>
        /// Pass false to start at 0 VP for refusal and price checks; the tests treat the cheat as
        /// taking the balance from 0 to 1000.
        /// </summary>
        private static GameSession Start(bool vp = true)
        {
            var g = new GameSession();
            g.Run("key Return");
            if (vp) g.Run("cheat vp");
            return g;
        }

        [Fact]
        public void MenuKeyShowsDevicesAndTheJammerSilencesWitnesses()
        {
            // Starts without the cheat so the menu shows 0 VP and the scanner row as offline.
            using (var g = Start(false))
            {
                string menu = Text(g.Run("key F9"));
                Assert.Contains("[menu] Vice Countermeasures | TACTICAL ELECTRONIC WARFARE", menu);
                Assert.Contains("Vice Points: ~y~0 VP~s~", menu);
                Assert.Contains("Signal Jammer (~y~120 VP~s~)  ~y~READY~s~", menu);
                Assert.Contains("Police Radio Scanner (~y~45 VP~s~)  ~c~[OFFLINE]~s~", menu);
                Assert.Contains("Police Radio Scanner  >>>", menu);
                // One Down highlights the first device row, the jammer, and its detail line shows
                // battery and status.
                Assert.Contains("Battery: 100% | Status: ~y~READY~s~", Text(g.Run("key Down")));
                Assert.Contains("[menu closed] Vice Countermeasures", Text(g.Run("key F9")));

                g.Run("cheat vp");
                string on = Text(g.Run(Use(1)));
                Assert.Contains("Signal Jammer Online", on);
                // The jammer costs 120, so 1000 − 120 = 880.
                Assert.Contains("Vice Points: ~y~880 VP~s~", on);
                g.Spawn("ped a_m_y_business_01 5 5 72");
                // With the jammer running, the shots near a ped print no report and leave the
                // wanted level at 0.
                Assert.DoesNotContain("reported!", Text(g.Run(Shots)));
                Assert.Equal(0, g.Get("wanted"));
                // Restart unloads the host's domain and reloads it on the same folder, so 880
                // surviving shows the balance outlasts the mod's in-memory state.
                g.Restart();
                Assert.Equal(880, g.Get("vp"));
            }
        }

        [Fact]
        public void MenuKeyIsReadFromTheKeybinds()
        {
            // The prepare callback writes the ini before the host starts, so the mod reads the F10
            // binding at load and F9 no longer opens the menu.
            using (var g = new GameSession(dir => System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "scripts\\VicePoint.ini"), "[Keybinds]\nCountermeasuresKey = F10\n")))
            {
                Assert.DoesNotContain("Vice Countermeasures", Text(g.Run("key F9")));
                Assert.Contains("[menu] Vice Countermeasures", Text(g.Run("key F10")));
            }
        }

        [Fact]
        public void RefusalsTakeNoPoints()
        {
            using (var g = Start(false))
            {
                // At 0 VP the refusal quotes the jammer's 120 VP price.
                Assert.Contains("Insufficient Vice Points.~s~ Requires 120 VP.", Text(g.Run(Use(1))));
                g.Run("cheat vp");
                // Row 5, the wipe kit, needs a crime scene and none exists yet.
                Assert.Contains("No active crime scene", Text(g.Run(Use(5))));
                // Spawn returns the vehicle's handle, which "drive" uses to seat the player, so
                // the next deploy is refused inside a vehicle.
                g.Run("drive " + g.Spawn("vehicle sultan 0 0 72"));
                Assert.Contains("Cannot Deploy:~s~ Exit vehicle", Text(g.Run(Use(1))));
                g.Run("leave");
                // None of the three refusals charged anything: the balance is still the 1000 from
                // the cheat.
                Assert.Equal(1000, g.Get("vp"));

                g.Run(Use(1));
                // A second activation while the jammer runs is refused.
                Assert.Contains("Signal Jammer~s~ is currently operating.", Text(g.Run(Use(1))));
                // The first scanner press powers it on, the second powers it off, and the third is
                // refused during its cooldown.
                g.Run(Use(7));
                Assert.Contains("SCANNER POWERED OFF", Text(g.Run(Use(7))));
                Assert.Contains("Police Scanner cooling down.~s~ Wait", Text(g.Run(Use(7))));
                // Only the two first activations are paid: 1000 − 120 − 45 = 835.
                Assert.Equal(1000 - 120 - 45, g.Get("vp"));
            }
        }

        [Fact]
        public void BatteryDrainsWarnsShutsDownAndRechargesAfterTheDeadPeriod()
        {
            using (var g = Start())
            {
                // The jammer drains within the next 45 s of game time.
                g.Run(Use(1));
                var end = g.Run("wait 45000");
                int ending = end.FindIndex(l => l.Contains("SIGNAL JAMMER ENDING"));
                Assert.True(ending >= 0, Text(end));
                // The countdown line "1" and the battery-down line must both come after the ending
                // warning.
                Assert.True(end.FindIndex(l => l.Contains("~y~1~s~")) > ending);
                Assert.True(end.FindIndex(l => l.Contains("JAMMER BATTERY DOWN")) > ending);

                Assert.Contains("Battery: 0% | Status: ~c~DEPLETED~s~", Text(g.Run("key F9", "key Down")));
                // Activating a depleted jammer is refused with a message instead of a charge.
                Assert.Contains("Signal Jammer battery depleted.", Text(g.Run("key Return", "key F9")));
                g.Run("wait 15000");
                string menu = Text(g.Run("key F9", "key Down", "key F9"));
                // After 15 s, 10 are dead and 5 recharge at 1.5 % each, giving about 7.5 %; the
                // 5–15 range allows for timing slack.
                int battery = int.Parse(Regex.Match(menu, @"Battery: (\d+)%").Groups[1].Value);
                Assert.InRange(battery, 5, 15);   // 10 s dead, then 1.5 % a second
                Assert.Contains("Status: ~y~READY~s~", menu);
            }
        }

        [Fact]
        public void ScannerReadoutShowsTheLiveCase()
        {
            using (var g = Start())
            {
                // Up from the menu's opening position reaches the readout row; with the scanner
                // off it reports an inactive receiver.
                Assert.Contains("Receiver Inactive", Text(g.Run("key F9", "key Up", "key Return", "wait 100", "key F9")));
                Assert.Contains("Scanner Active", Text(g.Run(Use(7))));
                // With the scanner on and no crime yet, the readout reports clear traffic.
                Assert.Contains("Radio Traffic: Clear", Text(g.Run("key F9", "key Up", "key Return", "wait 100", "key F9")));

                g.Spawn("ped a_m_y_business_01 5 5 72");
                g.Run(Shots);
                g.Run("wait 2000");
                // Opens the readout and presses Down six times to step through its entries; the
                // assertions search the output of all those steps together.
                string readout = Text(g.Run(new[] { "key F9", "key Up", "key Return", "wait 100" }.Concat(Enumerable.Repeat("key Down", 6)).ToArray()));
                Assert.Contains("(Shots fired)", readout);
                Assert.Contains("UNCONFIRMED SUSPECT", readout);
                Assert.Contains("None Logged", readout);
                Assert.Contains("Top #", readout);
                // The logged position matches where the shots were fired.
                Assert.Contains("X:0 Y:0 Z:72", readout);
                Assert.Contains("[menu closed] Police Radio Scanner", Text(g.Run("key F9")));
            }
        }

        [Fact]
        public void SpooferMarksAFalseLeadAndDecoyDrawsPolice()
        {
            using (var g = Start())
            {
                // The spoofer places its false-lead blip at fixed coordinates.
                Assert.Contains("[blip] Spoofed GPS Coordinate 110.0 -180.0 72.0", Text(g.Run(Use(2))));
                int victim = g.Spawn("ped a_m_y_business_01 5 5 72");
                g.Spawn("ped a_m_y_business_01 3 3 72");
                g.Run(Shots);
                g.Run("kill " + victim);
                // Polls up to 30 times, 500 ms apart, until a cop model appears within 500 m; the
                // loop body is empty because the condition does the polling.
                for (int i = 0; i < 30 && !Text(g.Run("wait 500", "near 500")).Contains("s_m_y_cop_01"); i++) { }
                g.Run(Use(4));                 // the ghost mask stands the pursuit car down
                g.Run("player 0 -100 72");     // out of the police AI's 160 m, within the decoy's 300 m
                // The decoy blip at 0 −320 is 220 m from the player's new position at 0 −100.
                Assert.Contains("[blip] Active Decoy Lead 0.0 -320.0 72.0", Text(g.Run(Use(6))));
                // Within 5 s a nearby unit is tasked to drive to the decoy's coordinates.
                Assert.Contains("task=VehicleDriveToCoord 0.0 -320.0 72.0", Text(g.Run("wait 5000", "near 500")));
            }
        }

        [Fact]
        public void GhostMaskHidesTheFaceAndScramblerBlindsTrafficCameras()
        {
            using (var g = Start())
            {
                // The mask is worn before the crime, so the witness report that follows omits the
                // face.
                g.Run(Use(4));
                int victim = g.Spawn("ped a_m_y_business_01 5 5 72");
                g.Spawn("ped a_m_y_business_01 3 3 72");
                g.Run(Shots);
                string reports = Text(g.Run("kill " + victim, "wait 4000"));
                Assert.Contains("A witness reported your", reports);
                Assert.DoesNotContain("facial identity", reports);
            }
            // A second fresh session keeps the mask from carrying over into the vehicle test.
            using (var g = Start())
            {
                g.Run("weapon Pistol 100", "wait 100", "drive " + g.Spawn("vehicle sultan 0 0 72"));
                g.Spawn("ped a_m_y_business_01 5 5 72");
                // Shots fired from the driven car make the police log the vehicle model.
                Assert.Contains("Police logged your vehicle (SULTAN", Text(g.Run(Shots)));
                Assert.Contains("Plate Scrambler Online", Text(g.Run(Use(3))));
                // After the player moves, no plate confirmation arrives within 6 s while the
                // scrambler runs.
                Assert.DoesNotContain("Police confirmed your plate", Text(g.Run("player 722.5 -1004.2 24.1", "wait 6000")));
                // After another 40 s the scrambler no longer holds, and the plate is confirmed.
                Assert.Contains("Police confirmed your plate", Text(g.Run("wait 40000")));
            }
        }

        [Fact]
        public void WipeKitNeedsTheSceneAndAStillChannel()
        {
            using (var g = Start())
            {
                g.Spawn("ped a_m_y_business_01 5 5 72");
                // The shots at the origin create the crime scene the kit needs.
                Assert.Contains("reported!", Text(g.Run(Shots)));
                g.Run("player 0 40 72");
                // At 40 m from the scene the kit is refused, and the balance stays at 1000.
                Assert.Contains("Out of Range", Text(g.Run(Use(5))));
                Assert.Equal(1000, g.Get("vp"));
                g.Run("player 0 0 72");
                Assert.Contains("Sanitizing Scene", Text(g.Run(Use(5))));
                // At the scene the kit is paid: 1000 − 860 = 140 VP.
                Assert.Equal(860, g.Get("vp"));
                // Moving 10 m during sanitizing aborts it.
                Assert.Contains("Sanitization Aborted", Text(g.Run("player 0 10 72", "wait 100")));
                g.Run(Use(5));
                // The retry after the abort pays again, but the second press while it runs is only
                // refused.
                Assert.Contains("Evidence Wipe Kit~s~ is currently operating.", Text(g.Run(Use(5))));   // not paid again
                // Two paid uses: 1000 − 2 × 140 = 720.
                Assert.Equal(720, g.Get("vp"));
                // Six seconds of standing still completes the wipe, and the case and wanted level
                // clear.
                Assert.Contains("Police dropped the case!", Text(g.Run("wait 6000")));
                Assert.Equal(0, g.Get("wanted"));
                Assert.Contains("Evidence Wipe Kit cooling down.", Text(g.Run(Use(5))));
            }
        }
    }
}
