/*
 * Drives a game session through police-response scenarios and checks three things: the lines
 * returned by "near" queries, the wanted level from Get, and the text of scripts\ViceWanted2.log.
 * Street builds a fixed scene, and Report and RaiseTo push the wanted level up. Log and Until poll
 * the log until a marker appears, so that Handle can pull an entity handle out of it. Tests then
 * look up that handle, and the handles just above it, in a "near" listing, so they expect a
 * vehicle's crew to sit under the next consecutive handles. Each test owns one session and
 * disposes it at the end.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using static VicePoint.Tests.GameSession;

namespace VicePoint.Tests
{
    public class PoliceTests
    {
        /// <summary>
        /// Finds the single near-listing line for a handle. The trailing space in the prefix keeps
        /// #12 from matching #123, and SingleOrDefault throws if two lines share the prefix. A
        /// missing handle fails with the whole listing in the message.
        /// </summary>
        private static string Of(List<string> near, int handle)
        {
            var line = near.SingleOrDefault(l => l.StartsWith($"#{handle} "));
            Assert.True(line != null, $"#{handle} not in:\n{Text(near)}");
            return line;
        }
        /// <summary>
        /// An entity's listing ends in " mission" while the response system holds it, so tests use
        /// the absence of that suffix to prove a release.
        /// </summary>
        private static bool Mission(string line) => line.EndsWith(" mission");
        /// <summary>
        /// Reads the fifth space-separated field, the y coordinate: in "#40 vehicle riot 3.0 -250.5
        /// 0.0 alive" that is -250.5. Invariant culture keeps the decimal point from being misread
        /// in other locales.
        /// </summary>
        private static float Y(string line) => float.Parse(line.Split(' ')[4], System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>The notice acknowledged, the player at the origin facing north with a pistol, two
        /// bystanders beside him, a third one 8 m ahead (the victim), six officers on foot 30 m ahead.</summary>
        private static int Street(GameSession g, out List<int> cops)
        {
            g.Run("key Return", "player 0 0 0", "weapon Pistol 500");
            g.Spawn("ped a_m_y_business_01 5 5 0");
            g.Spawn("ped a_m_y_business_01 -5 5 0");
            int victim = g.Spawn("ped a_m_y_business_01 0 8 0");
            // Officers stand at x = 0, 5, 10, 15, 20 and 25 on the line y = 30, so cops[0] is
            // straight ahead at 30 m and cops[5] is about 39 m away.
            cops = Enumerable.Range(0, 6).Select(i => g.Spawn($"cop s_m_y_cop_01 {i * 5} 30 0")).ToList();
            return victim;
        }

        /// <summary>Four shots (a bystander reports the clothing: 1 star), then the victim killed (the
        /// other reports the face) unless null.</summary>
        private static void Report(GameSession g, int? victim)
        {
            // The 7 s wait after the last shot lets the report and its dwell finish before the
            // level is checked.
            g.Run("shoot 1", "wait 200", "shoot 1", "wait 200", "shoot 1", "wait 200", "shoot 1", "wait 7000");
            Assert.Equal(1, g.Get("wanted"));
            if (victim.HasValue) g.Run($"kill {victim}", "wait 2000");
        }

        /// <summary>An officer shot dead every 5 s until the wanted level is reached.</summary>
        private static void RaiseTo(GameSession g, int stars)
        {
            // Each pass spawns an officer 60 m west, kills it and waits 5 s, with a cap of 80
            // passes (400 s of game time). The exact Assert.Equal fails if one kill pushes the
            // level past the target.
            for (int i = 0; i < 80 && g.Get("wanted") < stars; i++)
                g.Run($"kill {g.Spawn("cop s_m_y_cop_01 -60 0 0")}", "wait 5000");
            Assert.Equal(stars, g.Get("wanted"));
        }

        /// <summary>scripts\ViceWanted2.log once it holds TEXT (a background thread writes it every 300 ms).</summary>
        private static string Log(GameSession g, string text, int ms = 6000)
        {
            // The loop makes ms / 100 polls, 100 ms of real time apart, which is 60 polls for the
            // default 6000. It returns the last read even when TEXT never appeared, so callers
            // must still assert on the result, and a missing file reads as empty.
            string path = Path.Combine(g.GameDir, "scripts\\ViceWanted2.log"), log = "";
            for (int i = 0; i < ms / 100 && !log.Contains(text); i++)
            {
                Thread.Sleep(100);
                log = File.Exists(path) ? File.ReadAllText(path) : "";
            }
            return log;
        }

        /// <summary>Runs the game on 2 s at a time (30 s at most) until the log holds TEXT.</summary>
        private static string Until(GameSession g, string text)
        {
            string log;
            // Log runs before the i < 15 test, so the log is read up to 16 times with 15 waits of
            // 2 s between reads. The first read that holds TEXT ends the loop without another
            // wait.
            for (int i = 0; !(log = Log(g, text, 1000)).Contains(text) && i < 15; i++) g.Run("wait 2000");
            return log;
        }

        private static int Handle(string log, string pattern)
        {
            // PATTERN is a regular expression, which is why callers escape brackets and
            // parentheses. Taking the last match means a repeated event yields its newest handle.
            var m = Regex.Matches(log, pattern + @" #(\d+)").Cast<Match>().LastOrDefault();
            Assert.True(m != null, $"'{pattern}' not in:\n{log}");
            return int.Parse(m.Groups[1].Value);
        }

        [Fact]
        public void AtThreeStarsBackstopCarsAndHelicoptersAreSentAndDeathReleasesThem()
        {
            using (var g = new GameSession())
            {
                Report(g, Street(g, out _));
                RaiseTo(g, 3);
                Until(g, "(Active=2/2)");
                var log = Until(g, "[ARMED AIR SUPPORT]");
                Assert.Contains("[TIER RESPONSE] 3★ -> LSPD", log);
                int car = Handle(log, @"Backstop car spawned"), heli = Handle(log, @"Helicopter registered successfully");
                int armed = Handle(log, @"\[ARMED AIR SUPPORT\] PolMav");
                Assert.Contains("(Active=2/2)", log);
                var near = g.Run("near 600");
                Assert.Matches(@"vehicle police3 .* mission$", Of(near, car));
                // The handle one above the car is expected to be its driver, in a vehicle task and
                // still under mission control.
                Assert.Matches(@"ped s_m_y_cop_01 .* task=Vehicle.* mission$", Of(near, car + 1));
                Assert.Matches(@"vehicle polmav .* mission$", Of(near, heli));
                // heli + 1 is the first helicopter's crew member, and armed + 1 and armed + 2 are
                // the armed helicopter's crew; the second of these must carry a carbine rifle.
                Assert.Matches(@"ped s_m_y_swat_01 .* group=COP .* task=HeliChase #\d+ mission$", Of(near, heli + 1));
                Assert.Matches(@"ped s_m_y_swat_01 .* task=HeliChase #\d+ mission$", Of(near, armed + 1));
                Assert.Matches(@"ped s_m_y_swat_01 .* weapon=CarbineRifle .* mission$", Of(near, armed + 2));

                // After death the level must be zero and no entity within 600 m may still be
                // marked mission, yet both helicopter crews stay listed and flying under
                // HeliMission.
                g.Run("die", "wait 6000");
                Assert.Equal(0, g.Get("wanted"));
                near = g.Run("near 600");
                Assert.DoesNotContain(near, l => Mission(l));
                Assert.Contains("task=HeliMission", Of(near, heli + 1));
                Assert.Contains("task=HeliMission", Of(near, armed + 1));
                log = Log(g, "[TACTICAL RESET]");
                Assert.Contains("Backstop pursuers stood down (Player wasted)", log);
                Assert.Contains("Grounding all helicopters: Player wasted", log);
                Assert.Contains("[TACTICAL RESET] Tactical response assets stood down", log);
            }
        }

        [Fact]
        public void OneStarSendsTwoInvestigatorsThenOfficersWithin160mAreArmedByStarsAndDistance()
        {
            using (var g = new GameSession())
            {
                Street(g, out var cops);
                // One officer stands 10 m east and one 170 m north; the far one is outside the 160
                // m reach, so it must stay untouched at every level.
                int close = g.Spawn("cop s_m_y_cop_01 10 0 0"), far = g.Spawn("cop s_m_y_cop_01 0 170 0");
                Report(g, null);
                var near = g.Run("near 200");
                // At one star only two officers are sent: cops[0] and cops[1] run to the origin,
                // while cops[2] and the close officer keep a pistol and no task.
                Assert.Contains("weapon=Pistol task=RunTo 0.0 0.0 0.0", Of(near, cops[0]));
                Assert.Contains("weapon=Pistol task=RunTo 0.0 0.0 0.0", Of(near, cops[1]));
                Assert.Contains("weapon=Pistol task=none", Of(near, cops[2]));
                Assert.Contains("weapon=Pistol task=none", Of(near, close));

                g.Run("shoot 1", "wait 200", "shoot 1", "wait 200", "shoot 1", "wait 1000");    // seen shooting: threat
                near = g.Run("near 200");
                // Once the player is seen shooting, every officer within reach switches to a stun
                // gun, but the one at 170 m does not.
                Assert.All(cops.Concat(new[] { close }), c => Assert.Contains("weapon=StunGun", Of(near, c)));
                Assert.Contains("weapon=Pistol task=none", Of(near, far));

                RaiseTo(g, 2);
                g.Run("wait 1000");
                Assert.Contains("weapon=CombatPistol", Of(g.Run("near 200"), cops[5]));
                RaiseTo(g, 3);
                g.Run("wait 1000");
                near = g.Run("near 200");
                Assert.Contains("weapon=CombatPistol task=CombatPed", Of(near, close));            // within 22 m
                // At three stars the weapon depends on distance: the officer 10 m away gets a
                // combat pistol and cops[0] at 30 m gets a pump shotgun, both in combat.
                Assert.Contains("weapon=PumpShotgun task=CombatPed", Of(near, cops[0]));
                Assert.Contains("weapon=Pistol task=none", Of(near, far));
            }
        }

        [Fact]
        public void OfficersWithin35mLeaveTheirCarOnceThePlayerHasSatStillInHisForThreeSeconds()
        {
            using (var g = new GameSession())
            {
                Street(g, out _);
                Report(g, null);
                g.Run("shoot 1", "wait 200", "shoot 1", "wait 1000");                       // seen shooting: threat
                g.Run($"drive {g.Spawn("vehicle sultan 0 0 0")} 0");
                int car = g.Spawn("vehicle police 0 20 0"), cop = g.Spawn("cop s_m_y_cop_01 0 20 0");
                // Two seconds after being seated the officer is still in the car, and two seconds
                // later it is leaving that car, so the three-second stillness timer is checked on
                // both sides.
                Assert.DoesNotContain("task=LeaveVehicle", Of(g.Run($"seat {cop} {car}", "wait 2000", "near 40"), cop));
                Assert.Contains($"task=LeaveVehicle #{car}", Of(g.Run("wait 2000", "near 40"), cop));
            }
        }

        [Fact]
        public void BackstopCarNeedsTwoMatchesSpawnsWithinReachAndIsReleasedBeyond280m()
        {
            using (var g = new GameSession())
            {
                int victim = Street(g, out _);
                Report(g, null);                                      // clothing only
                // With only the clothing known, no vehicle appears within 400 m over 13 s. The
                // kill adds the face as a second description, and that second match allows the
                // backstop car.
                Assert.DoesNotContain(g.Run("wait 13000", "near 400"), l => l.Contains(" vehicle "));
                g.Run($"kill {victim}", "wait 13000");                // the face too
                var log = Log(g, "Backstop car spawned");
                int car = Handle(log, "Backstop car spawned");
                var line = Of(g.Run("near 400"), car);
                // The car must be on the player's line at a y between 90.0 and 159.9, that is 90
                // to 160 m north, alive and under mission.
                Assert.Matches(@"vehicle police 0\.0 (9\d|1[0-5]\d)\.\d 0\.0 alive .* mission$", line);
                g.Run("wait 25000");
                Assert.True(Mission(Of(g.Run("near 400"), car)));
                // After another 25 s the car is still held and the log shows exactly one spawn, so
                // it was kept rather than respawned.
                Assert.Single(Regex.Matches(Log(g, "[WATCHDOG]"), "Backstop car spawned").Cast<Match>());

                // From y = -200, a car at y 90 to 160 is 290 to 360 m away, past the 280 m release
                // range.
                g.Run("player 0 -200 0", "wait 500");                 // over 280 m away
                Assert.False(Mission(Of(g.Run("near 600"), car)));
            }
        }

        [Fact]
        public void FourAndFiveStarsBringCordonsRammerAndFederalUnitsAndArrestReleasesThem()
        {
            using (var g = new GameSession())
            {
                Report(g, Street(g, out _));
                RaiseTo(g, 4);
                var log = Until(g, "[ROADBLOCK] Tier=4 Layout=TACTICAL PoliceVehicles=3");
                Assert.Contains("[TIER RESPONSE] 4★ -> LSPD/NOOSE", log);
                var near = g.Run("near 600");
                // The cordon is a riot vehicle 200 to 399.9 m north, ahead of the player, who
                // faces north.
                Assert.Contains(near, l => Regex.IsMatch(l, @"vehicle riot -?\d+\.\d ([2-3]\d\d)\.\d 0\.0 alive .* mission$"));
                int car = g.Spawn("vehicle sultan 0 0 0");
                g.Run($"drive {car}", "wait 1000", "leave");
                Assert.Contains("[RAMMER] riot2 assigned to player vehicle", Log(g, "[RAMMER]"));
                near = g.Run("near 600");
                // Exactly one riot2 under mission is expected. Its handle comes from the line's
                // "#" prefix, and its driver is rammer + 1.
                int rammer = int.Parse(Regex.Match(near.Single(l => Regex.IsMatch(l, "vehicle riot2 .* mission$")), @"^#(\d+)").Groups[1].Value);
                Assert.Contains("task=VehicleChase", Of(near, rammer + 1));             // 280 m out: it closes in

                RaiseTo(g, 5);
                log = Until(g, "[FEDERAL DISPATCH]");
                Assert.Contains("[TIER RESPONSE] 5★ -> LSPD/NOOSE/FIB", log);
                int fed = Handle(log, @"\[FEDERAL DISPATCH\] FederalFIB active unit deployed \(fbi2?\)");
                Assert.Matches("ped s_m_m_fiboffice_01 .* weapon=SpecialCarbine task=VehicleChase .* mission$", Of(g.Run("near 600"), fed + 1));

                g.Run("player 0 0 0 180");                              // facing south: a federal cordon ahead
                log = Until(g, "[ROADBLOCK] Tier=5");
                Assert.Contains("[ROADBLOCK] Tier=5 Layout=FEDERAL Vehicles=5", log);
                // Among the riot vehicles south of y = -200, the largest y is the one nearest the
                // player. For example, with cordon vehicles at -260 and -240, lead is -240 and the
                // next step puts the player at -140.
                float lead = g.Run("near 600").Where(l => l.Contains(" vehicle riot ")).Select(Y).Where(y => y < -200).Max();
                g.Run($"player 0 {lead + 100} 0 180", "wait 1000");  // within 140 m: officers posted
                // The whole log is read, so exactly four FEDERAL AI spawn entries must exist in
                // total. All four must be posted, idle and armed at 100 m, and then in combat at
                // 50 m.
                var guards = Regex.Matches(Log(g, "unit spawned"), @"\[FEDERAL AI\] \w+ unit spawned #(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
                Assert.Equal(4, guards.Count);                          // one a barrier vehicle
                near = g.Run("near 150");
                Assert.All(guards, h => Assert.Matches(@"ped s_m_m_(fib|cia)\w+ .* weapon=(SpecialCarbine|CombatPDW) task=none mission$", Of(near, h)));
                g.Run($"player 0 {lead + 50} 0 180", "wait 1000");   // within 80 m: they engage, the interceptor launches
                near = g.Run("near 150");
                Assert.All(guards, h => Assert.Contains("task=CombatPed", Of(near, h)));
                Assert.Contains("launched from barrier", Log(g, "launched from barrier"));

                // Arrest clears the level and every mission mark the way death does, but the
                // grounding reason names the bust.
                g.Run("arrest", "wait 6000");
                Assert.Equal(0, g.Get("wanted"));
                Assert.DoesNotContain(g.Run("near 600"), l => Mission(l));
                log = Log(g, "[TACTICAL RESET]");
                Assert.Contains("Grounding all helicopters: Player busted", log);
                Assert.Contains("[TACTICAL RESET] Tactical response assets stood down", log);
            }
        }

        [Fact]
        public void GroundAirOrderSendsHelicoptersAwayAndCoolingBelowThreeStarsStandsTheTierDown()
        {
            using (var g = new GameSession())
            {
                // A burner phone and an inside dispatcher from the Families fence.
                var setup = Text(g.Run("key Return", "cheat vp", "cheat vp", "cheat vm", "cheat vm", "player 85.8 -1957 20.8", "wait 2000", "key E", "wait 500",
                    "key Down", "key Down", "key Down", "key Down", "key Return", "key Down", "key Down", "key Return", "key Back"));
                Assert.Contains("Purchased Burner Phone", setup);
                Assert.Contains("Contact Linked", setup);
                Report(g, Street(g, out _));
                RaiseTo(g, 3);
                var log = Until(g, "[ARMED AIR SUPPORT]");
                int heli = Handle(log, "Helicopter registered successfully"), armed = Handle(log, @"\[ARMED AIR SUPPORT\] PolMav");

                Assert.Contains("Ground Police Air Support", Text(g.Run("key U", "wait 100")));
                // The 5 s wait lets the grounding order reach the log before it is read.
                Assert.Contains("Air Units Grounded", Text(g.Run("key Down", "key Down", "key Down", "key Down", "key Return", "wait 5000")));
                Assert.Contains("Grounding all helicopters: Grounded by corrupt dispatcher directive", Log(g, "Grounded by"));
                var near = g.Run("wait 30000", "near 600");
                // 30 s later both crews fly a HeliMission without the mission mark, and exactly
                // two police helicopters remain in range.
                Assert.All(new[] { Of(near, heli + 1), Of(near, armed + 1) }, l => { Assert.Contains("task=HeliMission", l); Assert.False(Mission(l)); });
                Assert.Equal(2, near.Count(l => l.Contains(" polmav ")));             // none sent while grounded

                // At 3000, 3000 the player is far from every unit. 60 s of search drops the level
                // below three stars, which stands the tier down with that reason.
                g.Run("player 3000 3000 0", "wait 60000");                         // out of sight: the search cools
                log = Until(g, "[TACTICAL RESET]");
                Assert.Contains("[TACTICAL RESET] Tactical response assets stood down (Wanted level dropped below 3 stars)", log);
                Assert.Contains("Grounding all helicopters: Wanted level dropped below 3 stars", log);
                Assert.True(g.Get("wanted") < 3);
            }
        }
    }
}
