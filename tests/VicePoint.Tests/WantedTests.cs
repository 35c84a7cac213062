/*
 * Exercises the wanted system end to end. Each test stages a crime with spawned witnesses,
 * officers, cars or camera locations. It then reads notifications from Run output, the level from
 * Get("wanted"), HUD sprites through Shows, and saved files. Timing assertions rely on
 * WaitForWanted, which polls in fixed steps and returns the time spent, so the asserted ranges
 * allow about a step of slack. New acknowledges the WIP notice first, because shooting is blocked
 * until then.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static VicePoint.Tests.GameSession;

namespace VicePoint.Tests
{
    /// <summary>
    /// The wanted system (ViceWanted2 and its parts). Shots count at most one per 150 ms, so the
    /// tests fire single shots 200 ms apart; the player stands at 0 0 72 unless moved.
    /// </summary>
    public class WantedTests
    {
        /// <summary>
        /// The shots land about 1000, 1200 and 1400 ms after the sequence starts, each 200 ms after
        /// the one before.
        /// </summary>
        private static readonly string[] ThreeShots = { "wait 1000", "shoot 1", "wait 200", "shoot 1", "wait 200", "shoot 1" };

        private static GameSession New()
        {
            var g = new GameSession();
            g.Run("key Return");
            return g;
        }

        private static int Wanted(GameSession g) => g.Get("wanted");

        /// <summary>A witness 7 m away sees three pistol shots; the level reaches one star.</summary>
        private static void ShotsReportedToOneStar(GameSession g)
        {
            g.Spawn("ped a_m_y_business_01 5 5 72");
            g.Run("weapon Pistol");
            g.Run(ThreeShots);
            WaitForWanted(g, 1, 10000);
        }

        /// <summary>Waits in 495 ms steps (15 frames) until the wanted level is reached; returns the ms waited.</summary>
        private static int WaitForWanted(GameSession g, int level, int maxMs)
        {
            int waited = 0;
            // The level is checked before each step, so a level already reached returns 0. The
            // result is a multiple of 495 and can overshoot the real moment by up to one step; for
            // example, 40 steps report 19800 ms. If the level jumps past LEVEL, the loop runs to
            // MAXMS and the assert fails.
            while (Wanted(g) != level && waited < maxMs) { g.Run("wait 495"); waited += 495; }
            Assert.Equal(level, Wanted(g));
            return waited;
        }


        [Fact]
        public void CrimesAreDetectedAndNamedInTheReport()
        {
            // Each case holds commands, where {0} is the victim handle and {1} the car, then the
            // expected notification prefix, then what to spawn as the victim. Every case runs in a
            // fresh session.
            var crimes = new[]
            {
                (new[] { "weapon Pistol", "wait 1000", "kill {0}" }, "Shooting reported!", "ped a_m_y_business_01 5 5 72"),
                (new[] { "weapon Pistol", "wait 1000", "kill {0}" }, "Officer down reported!", "cop s_m_y_cop_01 5 5 72"),
                (new[] { "wait 100", "drive {1} 10", "ram {0}", "wait 300", "ram {0}" }, "Vehicular homicide reported!", "ped a_m_y_business_01 5 5 72"),
                (ThreeShots.Prepend("weapon RPG").ToArray(), "Explosion reported!", "ped a_m_y_business_01 5 5 72"),
            };
            foreach (var (commands, report, victim) in crimes)
                using (var g = New())
                {
                    int v = g.Spawn(victim), car = g.Spawn("vehicle sultan 0 0 72");
                    // A second bystander stands on the other side as the witness.
                    g.Spawn("ped a_m_y_business_01 -5 5 72");
                    g.Run(commands.Select(c => string.Format(c, v, car)).ToArray());
                    Assert.Contains(g.Run("wait 2000"), l => l.StartsWith("[notify] " + report));
                }
        }

        [Fact]
        public void WitnessReportsShotsAndTheStarFollowsAfterItsDwell()
        {
            using (var g = New())
            {
                int caller = g.Spawn("ped a_m_y_business_01 5 5 72");
                int other = g.Spawn("ped a_m_y_business_01 -5 5 72");
                g.Run("weapon Pistol");
                g.Run(ThreeShots);
                var near = string.Join("\n", g.Run("near 20"));
                // The [1-9] requires a nonzero target handle, so the fleeing ped must have a real
                // target.
                Assert.Matches(@"#" + other + @" .*task=SmartFleePed #[1-9]", near);   // flees from the player's ped
                Assert.Contains("[notify] Shots fired reported! Police logged your clothing description.", g.Run("wait 1500"));
                Assert.Contains("task=UseMobilePhone", g.Run("near 20").First(l => l.StartsWith("#" + caller)));
                // On this timeline the first shot is at about 1000 ms and this check at about 2900
                // ms. The star is due at about 6000 ms, which the next 4500 ms wait passes.
                Assert.Equal(0, Wanted(g));                                              // 5 s dwell from the first shot

                Assert.Contains("[notify] Wanted level increased to 1 Star.", g.Run("wait 4500"));
                Assert.Equal(1, Wanted(g));
                var screen = g.Screen();
                // One star with only the clothing known shows a hollow star and the hanger icon.
                Assert.True(Shows(screen, "VicePoint/star_hollow") && Shows(screen, "VicePoint/hanger"));

                Assert.Contains("[notify] You were treated and released. Your heat is cleared.", g.Run("die", "wait 6000"));
                Assert.Equal(0, Wanted(g));
                Assert.False(Shows(g.Screen(), "VicePoint/star_"));
            }
        }

        [Fact]
        public void PoliceInSightIdentifyThePlayerAndPursue()
        {
            using (var g = New())
            {
                ShotsReportedToOneStar(g);
                g.Spawn("cop s_m_y_cop_01 10 0 72");
                // Aiming for 3 s with an officer 10 m away is enough to be seen. A solid white
                // star, the face, the hanger and the weapon must then all show.
                var seen = g.Run("hold RButton", "wait 3000", "release RButton");
                Assert.Contains("[notify] Police spotted you. Pursuit resumed.", seen);
                Assert.Contains("[notify] Police identified your face and weapon.", seen);
                var screen = g.Screen();
                foreach (var s in new[] { "star_solid_white", "VicePoint/face", "VicePoint/hanger", "VicePoint/weapon" })
                    Assert.True(Shows(screen, s), s);
            }
        }

        [Fact]
        public void PursuitTurnsToSearchThenStarsCoolOneAtATime()
        {
            using (var g = New())
            {
                ShotsReportedToOneStar(g);
                g.Spawn("cop s_m_y_cop_01 10 0 72");
                g.Run("wait 500", "shoot 1");                                          // attacks police in sight
                // The 1 -> 2 step waits for 20 s at 1 star.
                Assert.Equal(1, Wanted(g));
                // The 20 s count from the first star, and ShotsReportedToOneStar has already used
                // part of them, so the measured wait may be as short as 15 s.
                Assert.InRange(WaitForWanted(g, 2, 25000), 15000, 21000);

                g.Run("player 500 500 72");
                // Lost sight is reported between 9 and 12 s after the player moves about 700 m
                // away.
                Assert.DoesNotContain("[notify] Police lost sight of you. They are searching.", g.Run("wait 9000"));
                Assert.Contains("[notify] Police lost sight of you. They are searching.", g.Run("wait 3000"));
                Assert.Equal(2, Wanted(g));
                var cooled = g.Run("wait 32000");                                      // 31 s search at 2 stars
                Assert.Contains("[notify] Your case is cooling. Heat reduced to 1 Star.", cooled);
                Assert.Equal(1, Wanted(g));
                // Cooling to one star pays nothing, while losing the cops adds 50 to vp.
                Assert.Equal(0, g.Get("vp"));
                var lost = g.Run("wait 26000");                                        // 25 s at 1 star
                Assert.Contains("[notify] You lost the cops. Search called off.", lost);
                Assert.Equal(0, Wanted(g));
                Assert.Equal(50, g.Get("vp"));
            }
        }

        [Fact]
        public void UnpursuedCaseClosesWithoutRewardAndOneDescriptionKeepsOneStar()
        {
            using (var g = New())
            {
                ShotsReportedToOneStar(g);
                // With one description the level stays at one star. The case closes between 30 and
                // 38 s and gives no vp, unlike a lost pursuit.
                var run = g.Run("wait 30000");                                         // only the clothing is known
                Assert.DoesNotContain("[notify] Wanted level increased to 2 Stars.", run);
                Assert.DoesNotContain("[notify] Police found no suspect. Case closed.", run);
                Assert.Contains("[notify] Police found no suspect. Case closed.", g.Run("wait 8000")); // 35 s search
                Assert.Equal(0, Wanted(g));
                Assert.Equal(0, g.Get("vp"));
            }
        }

        [Fact]
        public void CctvCapturesTheCrimeAndRecognisesTheSuspectLater()
        {
            using (var g = New())
            {
                string data = Path.Combine(g.GameDir, "scripts\\CCTVData.txt");
                g.Run("player 25.7 -1347.3 29.5");
                g.Spawn("ped a_m_y_business_01 28 -1345 29.5");
                g.Run("weapon Pistol");
                // The store location has a camera. The capture is announced and a warrant for that
                // store is written to ViceCCTVWarrants.ini.
                Assert.Contains("[notify] CCTV caught you on camera.", g.Run(ThreeShots).Concat(g.Run("wait 1500")));
                Assert.Contains("24/7 Strawberry = True", g.Ini("ViceCCTVWarrants.ini"));
                WaitForWanted(g, 1, 10000);
                Assert.True(Shows(g.Screen(), "VicePoint/cctv"));
                // Face (camera) and clothing (witness) match: 2 stars after 20 s at 1 star, no police.
                Assert.InRange(WaitForWanted(g, 2, 25000), 18000, 21000);

                g.Run("player 600 600 30");
                // At 600, 600 no police are present, so the case closes within 75 s, but
                // CCTVData.txt keeps the identified face.
                Assert.Contains("[notify] Police found no suspect. Case closed.", g.Run("wait 75000"));
                Assert.Contains("FaceIdentified=True", File.ReadAllText(data));

                g.Restart();
                Assert.Equal(0, Wanted(g));
                // After the restart the level starts at zero. Returning to the store lets the
                // camera recognise the saved face and restore two stars within 3 s.
                Assert.Contains("[notify] CCTV identified you. Police are responding.", g.Run("key Return", "wait 500", "player 25.7 -1347.3 29.5", "wait 3000"));
                Assert.Equal(2, Wanted(g));

                Assert.Contains("[notify] You were arrested. Your record is now clean.", g.Run("arrest", "wait 6000"));
                Assert.Equal(0, Wanted(g));
                // After the arrest the CCTV data file is gone.
                Assert.False(File.Exists(data));
            }
        }

        [Fact]
        public void TrafficCameraAndPlateScanConfirmTheReportedCar()
        {
            using (var g = New())
            {
                int victim = g.Spawn("ped a_m_y_business_01 5 5 72");
                g.Spawn("ped a_m_y_business_01 -5 5 72");
                int car = g.Spawn("vehicle sultan 0 0 72");
                var hit = g.Run("drive " + car + " 10", "ram " + victim, "wait 300", "ram " + victim, "wait 2000");
                Assert.Contains(hit, l => l.StartsWith("[notify] Vehicular homicide reported! Police logged your vehicle (SULTAN, Plate: "));
                WaitForWanted(g, 1, 10000);

                // The move puts the player, still in the reported car, at a traffic camera.
                g.Run("wait 4000", "player 722.5 -1004.2 24.1");
                Assert.Contains("[notify] Traffic camera spotted your vehicle.", g.Run("wait 1500"));
                // Plate confirmation arrives between 2.5 and 5 s after the sighting.
                Assert.DoesNotContain("[notify] Police confirmed your plate. Units are responding.", g.Run("wait 2500"));
                Assert.Contains("[notify] Police confirmed your plate. Units are responding.", g.Run("wait 2500"));

                g.Run("player 100 100 30", "wait 4000");
                g.Spawn("cop s_m_y_cop_01 115 100 30");
                // An officer 15 m from the player starts a plate scan, which finishes between 5
                // and 8 s later and adds the car icon.
                Assert.Contains("[notify] Police are scanning your plate.", g.Run("wait 1500"));
                Assert.DoesNotContain(g.Run("wait 5000"), l => l.StartsWith("[notify] Police identified your vehicle."));
                Assert.Contains(g.Run("wait 3000"), l => l.StartsWith("[notify] Police identified your vehicle."));
                Assert.True(Shows(g.Screen(), "VicePoint/car"));
            }
        }

        [Fact]
        public void TrunkWardrobeDisguiseWorksOnlyUnseen()
        {
            using (var g = New())
            {
                ShotsReportedToOneStar(g);
                g.Spawn("vehicle sultan 0 3 72");                                      // its trunk is 1 m from the player
                Assert.True(Shows(g.Run("wait 500", "screen"), "[~g~E~w~] Change Outfit (Disguise)"));
                Assert.Contains("[notify] Disguise worked. Description cleared.", g.Run("key E", "wait 1500"));
                Assert.False(Shows(g.Screen(), "VicePoint/hanger"));

                g.Spawn("cop s_m_y_cop_01 8 0 72");
                // The 3 s wait lets the officer at 8 m see the player before the change. The
                // disguise then fails and the hanger icon returns.
                Assert.Contains("[notify] Police saw you change. Appearance noted.", g.Run("wait 3000", "key E", "wait 1500"));
                Assert.True(Shows(g.Screen(), "VicePoint/hanger"));
            }
        }

        [Fact]
        public void StoreSilentAlarmOpensARobberyCase()
        {
            using (var g = New())
            {
                g.Run("player 25.7 -1347.3 29.5 0", "weapon Pistol");
                g.Spawn("ped mp_m_shopkeep_01 25.7 -1345.3 29.5 180");
                // The clerk trips the alarm or fights back in 3 of 5 robberies; a compliant one
                // empties the register and the store cools down for 90 s before the next try.
                List<string> run = new List<string>();
                // The loop makes up to 12 attempts. Each one holds aim on the clerk for 16 s, and
                // a failed one leaves, waits out the 90 s cool-down plus 1 s, and comes back.
                for (int i = 0; i < 12 && !Shows(run, "Silent alarm"); i++)
                {
                    run = g.Run("hold RButton", "wait 16000", "release RButton");
                    if (!Shows(run, "Silent alarm")) g.Run("player 0 0 72", "wait 91000", "player 25.7 -1347.3 29.5 0");
                }
                Assert.Contains("[notify] Silent alarm tripped at 24/7 Strawberry! Police responding.", run);
                Assert.True(Wanted(g) >= 2);
            }
        }

        [Fact]
        public void OfficerCasualtiesClimbTheLadderAndHighStarsJamTheRadar()
        {
            using (var g = New())
            {
                g.Run("weapon Pistol", "wait 1000");
                g.Spawn("ped a_m_y_business_01 5 5 72");
                // Fifteen officers 30 to 44 m east are killed in one run to push the ladder. The
                // officer at 10 m keeps the player in sight, so the stars climb instead of
                // cooling.
                var cops = Enumerable.Range(0, 15).Select(i => g.Spawn($"cop s_m_y_cop_01 {30 + i} 0 72")).ToList();
                g.Run(cops.Select(c => "kill " + c).ToArray());
                g.Spawn("cop s_m_y_cop_01 10 0 72");                                    // keeps the player in sight
                WaitForWanted(g, 1, 10000);
                WaitForWanted(g, 2, 25000);
                Assert.InRange(WaitForWanted(g, 3, 40000), 33000, 37000);               // 35 s at 2 stars
                Assert.InRange(WaitForWanted(g, 4, 65000), 58000, 62000);               // 60 s at 3 stars
                Assert.InRange(WaitForWanted(g, 5, 95000), 88000, 92000);               // 90 s at 4 stars
                // At five stars GPS is jammed and SIGNAL JAMMED is drawn on screen.
                Assert.Contains("[notify] Police radio interference is disrupting GPS.", g.Run("wait 3000"));
                Assert.True(Shows(g.Screen(), "SIGNAL JAMMED"));
            }
        }
    }
}
