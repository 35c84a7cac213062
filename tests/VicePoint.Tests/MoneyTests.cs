/*
 * Checks the money side of the game through scripted sessions: the ATM, the store's shop and
 * register robbery, the profile menu, bleeding and first aid, the trunk stash, the bypass kit,
 * cheats and Vice Point awards. Start builds each session, writing an ini into the game folder
 * first when one is given, and clears the opening notice with Return. Tests then send command
 * strings, read counters with Get or State and assert on printed notices and menus. A new game
 * holds $500 cash, $2,500 bank, 2 bandages, 1 tourniquet and 1 bypass kit; cheat vm adds $10,000
 * cash, $10,000 loot and $125,000 bank.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace VicePoint.Tests
{
    /// <summary>Jobs 5-13: ATM, store, robbery, profile, first aid, trunk stash, bypass kit, cheats, Vice Points.</summary>
    public class MoneyTests
    {
        /// <summary>
        /// The clerk is placed 1.5 m north of the spot the player is moved to, close enough for the
        /// counter prompt.
        /// </summary>
        private const string Store = "player 25.7 -1347.3 29.5", Clerk = "ped mp_m_shopkeep_01 25.7 -1345.8 29.5 180";

        /// <summary>A fresh game with the WIP notice acknowledged (it blocks aiming until then).</summary>
        private static GameSession Start(string ini = null)
        {
            // The ini text goes to scripts\VicePoint.ini inside the folder GameSession passes to
            // the callback; with no ini the defaults apply.
            var g = ini == null ? new GameSession() : new GameSession(dir => File.WriteAllText(Path.Combine(dir, "scripts\\VicePoint.ini"), ini));
            g.Run("key Return");
            return g;
        }

        /// <summary>
        /// Repeats one command n times, e.g. Times(3, "key Down") gives three presses.
        /// </summary>
        private static string[] Times(int n, string cmd) => Enumerable.Repeat(cmd, n).ToArray();

        [Fact]
        public void AtmDepositsAndWithdrawsWithinTheCaps()
        {
            using (var g = Start())
            {
                g.Run("cheat vm", "spawn prop prop_atm_01 1 0 72", "wait 100");
                Assert.Contains(g.Screen(), l => l.EndsWith("[~g~E~w~ / ~g~B~w~] Access ATM"));
                Assert.Contains("[menu] Maze Bank ATM | AUTOMATED TELLER MACHINE", g.Run("key E", "wait 100"));
                g.Run("key Down", "key Down", "type 100", "key Return");             // Deposit Custom Amount
                // Cash 10,500 → 10,400 and bank 127,500 → 127,600.
                Assert.Equal(new[] { 10400, 127600 }, new[] { g.Get("cash"), g.Get("bank") });
                g.Run("type abc", "key Return", "type", "key Return");              // refused: nothing moves
                Assert.Equal(new[] { 10400, 127600 }, new[] { g.Get("cash"), g.Get("bank") });
                g.Run("type 999999", "key Return");                                 // more than the cash: all of it
                // All 10,400 goes in: 127,600 + 10,400 = 138,000.
                Assert.Equal(new[] { 0, 138000 }, new[] { g.Get("cash"), g.Get("bank") });
                g.Run("key Down", "key Return");                                    // Withdraw Max Cash
                // Withdrawing stops at the $50,000 cash cap, leaving 88,000.
                Assert.Equal(new[] { 50000, 88000 }, new[] { g.Get("cash"), g.Get("bank") });
                g.Run("key Up", "key Up", "key Return");                            // Deposit All Cash
                Assert.Equal(new[] { 0, 138000 }, new[] { g.Get("cash"), g.Get("bank") });
                // B both closes the open ATM menu and reopens it.
                Assert.Contains("[menu closed] Maze Bank ATM", g.Run("key B"));
                Assert.Contains("[menu] Maze Bank ATM | AUTOMATED TELLER MACHINE", g.Run("key B", "wait 100"));
            }
        }

        [Fact]
        public void AtmKeyComesFromTheIniAndAnEmptyBankRefuses()
        {
            // AtmKey replaces B as the second ATM key, so B no longer opens the menu below.
            using (var g = Start("[General]\nAtmKey = N\n"))
            {
                Assert.DoesNotContain(g.Run("key N", "wait 100"), l => l.StartsWith("[menu]"));   // no ATM near
                g.Run("spawn prop prop_fleeca_atm 1 0 72", "wait 100");
                Assert.Contains(g.Screen(), l => l.EndsWith("[~g~E~w~ / ~g~N~w~] Access ATM"));
                Assert.DoesNotContain(g.Run("key B", "wait 100"), l => l.StartsWith("[menu]"));
                Assert.Contains("[menu] Maze Bank ATM | AUTOMATED TELLER MACHINE", g.Run("key N", "wait 100"));
                // With no cheat the bank holds 2,500; withdrawing all of it brings cash from 500
                // to 3,000.
                g.Run(Times(3, "key Down").Concat(new[] { "key Return" }).ToArray());  // Withdraw Max: the whole bank
                Assert.Equal(new[] { 3000, 0 }, new[] { g.Get("cash"), g.Get("bank") });
                // A second withdrawal from the empty bank is refused and changes nothing.
                Assert.Contains("[notify] ~y~ATM:~s~ Insufficient bank funds.", g.Run("key Return"));
                Assert.Equal(new[] { 3000, 0 }, new[] { g.Get("cash"), g.Get("bank") });
            }
        }

        [Fact]
        public void StoreSellsFoodAndSuppliesForCleanCash()
        {
            using (var g = Start())
            {
                g.Run(Store, "wait 100");
                Assert.Contains(g.Screen(), l => l.EndsWith("[~g~F~w~] Interact"));
                Assert.Contains("[menu] Store Counter | SELECT ACTION", g.Run("key F", "wait 100"));
                Assert.Contains("[menu] Convenience Store | PURCHASE SUPPLIES", g.Run("key Return", "wait 100"));
                // Health is set to 189 first so the +10 from the $4 Energy Bar shows as 199; cash
                // 500 → 496.
                g.Run("health 189", "key Return");                                  // Energy Bar ($4), +10 HP
                Assert.Equal(new[] { 496, 199 }, new[] { g.Get("cash"), g.Get("health") });
                // Five rows down is the bandage: 496 − 45 = 451, bandages 2 → 3.
                g.Run(Times(5, "key Down").Concat(new[] { "key Return" }).ToArray()); // Sterile Bandage ($45)
                Assert.Equal(new[] { 451, 3 }, new[] { g.Get("cash"), g.Get("bandages") });
                // One more Down reaches the tourniquet; four at $95 cost 380, cash 451 → 71 and
                // tourniquets 1 → 5.
                g.Run(new[] { "key Down" }.Concat(Times(4, "key Return")).ToArray()); // 4 Combat Tourniquets ($95)
                Assert.Equal(new[] { 71, 5 }, new[] { g.Get("cash"), g.Get("tourniquets") });
                // A fifth would cost 95 but only 71 is left, so it is refused and nothing changes.
                Assert.Contains("[notify] ~r~Insufficient clean cash.~s~", g.Run("key Return"));
                Assert.Equal(new[] { 71, 5 }, new[] { g.Get("cash"), g.Get("tourniquets") });
            }
        }

        [Fact]
        public void RobbingTheRegisterLootsWhileAimingAndTheAlarmOpensACase()
        {
            using (var g = Start())
            {
                g.Run(Store, "weapon Pistol");
                g.Spawn(Clerk);
                // F opens the counter, Down and Return choose the robbery, and holding the right
                // mouse button keeps the gun aimed.
                g.Run("wait 100", "key F", "wait 100", "key Down", "key Return", "hold RButton");
                // The clerk's answer is random (complies, trips the alarm, fights back); aiming on
                // starts the next robbery once the 90 s cooldown is over (a fight starts it too),
                // until one trips the alarm.
                var seen = new List<string>();
                int wantedAtAlarm = -1;
                // Polls in 500 ms steps, up to 750 s of game time, until both the alarm and an
                // emptied register have been seen.
                for (int i = 0; i < 1500 && (wantedAtAlarm < 0 || !seen.Any(l => l.Contains("Register Emptied"))); i++)
                {
                    var step = g.Run("wait 500", "screen");
                    seen.AddRange(step);
                    // The wanted level is read as soon as the alarm notice first appears.
                    if (wantedAtAlarm < 0 && step.Any(l => l.Contains("Silent alarm tripped"))) wantedAtAlarm = g.Get("wanted");
                }
                Assert.Contains(seen, l => l.Contains("~r~Snatching: $"));
                Assert.Contains("[notify] ~g~Register Emptied:~s~ You got it all! Get out of here.", seen);
                Assert.Contains("[notify] ~y~+120 VP~s~ | ~w~Store Heist Executed~s~", seen);
                Assert.True(wantedAtAlarm >= 1, "the alarm gave no stars");
                // The floors of $2,500 and 120 VP allow for more than one robbery having paid out
                // during the loop.
                Assert.True(g.Get("loot") >= 2500 && g.Get("vp") >= 120);
                var profile = g.Run("release RButton", "key F7", "wait 100");
                // The profile row is matched with its exact indent, with a count whose first digit
                // is 1 to 9.
                Assert.Matches(@"^    Stores Robbed  [1-9]", profile.First(l => l.Contains("Stores Robbed")));
            }
        }

        [Fact]
        public void RobberyNeedsAClerkKeepsWhatWasGrabbedOnFleeingAndCoolsDown()
        {
            using (var g = Start())
            {
                g.Run(Store, "weapon Pistol", "wait 100", "key F", "wait 100", "key Down");
                // With no clerk spawned the robbery row refuses at once.
                Assert.Contains("[notify] ~r~No Clerk:~s~ There is no one here to rob.", g.Run("key Return"));
                g.Spawn(Clerk);
                g.Run("wait 1600", "key F", "wait 100", "key Down", "key Return", "hold RButton");
                for (int i = 0; i < 1500 && g.Get("loot") == 0; i++) g.Run("wait 300");   // a clerk who fights back first sets the 90 s cooldown
                int loot = g.Get("loot");
                Assert.True(loot > 0);
                // Moving 14.3 m east while loot is held ends the robbery as fled, and the loot
                // stays.
                Assert.Contains("[notify] ~y~Fled:~s~ You walked away early, but kept what you grabbed.", g.Run("release RButton", "player 40 -1347.3 29.5", "wait 100"));
                Assert.Equal(loot, g.Get("loot"));
                g.Run(Store, "wait 100", "key F", "wait 100", "key Down");
                // Coming back, the register is still on its cooldown.
                Assert.Contains("[notify] ~r~Register Empty:~s~ This store was hit recently.", g.Run("key Return"));
            }
        }

        [Fact]
        public void AClerkWhoFightsBackKeepsHisGunWhileTheRegisterCoolsDown()
        {
            using (var g = Start())
            {
                g.Run(Store, "weapon Pistol");
                int clerk = g.Spawn(Clerk);
                g.Run("wait 1600");
                // The clerk's answer is random: one that puts his hands up is left before any cash
                // is taken (no cooldown), until one fights back.
                string fight = "";
                for (int i = 0; i < 60 && !fight.Contains("fought back"); i++)
                {
                    // When the aim does not show an active robbery, the clerk's reaction is read
                    // over the next 1.6 s; otherwise the player walks away and comes back before
                    // trying again.
                    if (!GameSession.Text(g.Run("hold RButton", "wait 100")).Contains("Robbery Active")) fight = GameSession.Text(g.Run("wait 1600"));
                    else g.Run("release RButton", "player 40 -1347.3 29.5", "wait 100", Store, "wait 100");
                }
                Assert.Contains("[notify] ~r~Robbery Failed:~s~ The clerk fought back!", fight);
                // For a second after the fight no new cash demand starts, as the register is on
                // cooldown.
                Assert.DoesNotContain("demand cash", GameSession.Text(g.Run("wait 1000")));
                Assert.Contains("~r~Register Empty~s~", GameSession.Text(g.Screen()));
                // The clerk still holds the pistol and stays in combat against a target given by
                // handle.
                Assert.Contains("weapon=Pistol task=CombatPed #", g.Run("near 5").Single(l => l.StartsWith($"#{clerk} ")));
            }
        }

        [Fact]
        public void ProfileListsTheValuesAsAltTitles()
        {
            using (var g = Start())
            {
                g.Run("cheat vm");
                var menu = g.Run("key F7", "wait 100");
                Assert.Contains("[menu] Vice Profile | UNDERWORLD DOSSIER", menu);
                // Net worth 148,000 is 127,500 bank + 10,500 cash + 10,000 loot; the first row is
                // selected, and the last line is its description, indented by two spaces only.
                foreach (var row in new[] { "  > Net Worth  ~g~$148,000", "    Bank  ~b~$127,500", "    Cash  ~g~$10,500",
                    "    Loot  ~r~$10,000", "    Vice Points  ~y~0 VP", "    Families Rep  0", "    Ballas Rep  0", "    Vagos Rep  0",
                    "    Stores Robbed  0", "    Laundered  $0", "    Bribes Used  0", "  Total combined assets." })
                    Assert.Contains(row, menu);
                Assert.Contains("[menu closed] Vice Profile", g.Run("key F7"));
            }
        }

        [Fact]
        public void BleedingDrainsAndFirstAidTreatsByTier()
        {
            using (var g = Start())
            {
                // A 30 point hit from 200 health counts as heavy bleeding, a bandage case.
                Assert.Contains("[notify] ~r~Wounded:~s~ Heavy bleeding detected. Apply a Bandage.", g.Run("wait 100", "hurt 30"));
                Assert.Equal(170, g.Get("health"));
                Thread.Sleep(2100);                        // the bleed clock runs in real seconds
                g.Run("wait 100");
                // Three health points are lost over the two-second sleep.
                Assert.Equal(167, g.Get("health"));
                Assert.Contains("[notify] ~g~Bandage Applied:~s~ Treated wounds (1 remaining).", g.Run("key H"));
                // A 45 point hit is arterial and needs a tourniquet; H applies the item that
                // matches the tier.
                Assert.Contains("[notify] ~r~Critical Injury:~s~ Arterial bleeding detected! Apply a Tourniquet.", g.Run("hurt 45"));
                Assert.Contains("[notify] ~g~Tourniquet Applied:~s~ Arterial bleeding treated (0 remaining).", g.Run("key H"));
                g.Run("health 200", "wait 100", "hurt 45");
                // With no tourniquet left H refuses instead of using a bandage, so bandages stay
                // at 1.
                Assert.Contains("[notify] ~r~Out of Tourniquets:~s~ Arterial bleeding requires a Tourniquet. Restock at any 24/7 store.", g.Run("key H"));
                Assert.Equal(new[] { 1, 0 }, new[] { g.Get("bandages"), g.Get("tourniquets") });
            }
        }

        [Fact]
        public void TrunkStashTakesTheLootAndGivesItBack()
        {
            // TrunkStashKey = K replaces the default L, which the next line shows doing nothing.
            using (var g = Start("[Keybinds]\nTrunkStashKey = K\n"))
            {
                g.Run("cheat vm");
                g.Spawn("vehicle sultan 0 3 72");
                Assert.DoesNotContain(g.Run("key L"), l => l.Contains("Stashed"));
                Assert.Contains("[notify] Stashed ~r~$10,000~s~ in the trunk.", g.Run("key K"));
                Assert.Equal(new[] { 0, 10000 }, new[] { g.Get("loot"), g.Get("stash") });
                // After a 2 s wait the full 10,000 moves back from the stash to loot.
                Assert.Contains("[notify] Retrieved ~r~$10,000~s~ from the trunk.", g.Run("wait 2000", "key K"));
                Assert.Equal(new[] { 10000, 0 }, new[] { g.Get("loot"), g.Get("stash") });
            }
        }

        [Fact]
        public void StashComesBackOnlyFromItsCarAndIsLostWithIt()
        {
            using (var g = Start())
            {
                g.Run("cheat vm");
                int car = g.Spawn("vehicle sultan 0 3 72");
                g.Spawn("vehicle sultan 50 50 72");
                // The loot goes into the car at 0 3; the player then stands 2 m from the other
                // car.
                g.Run("key L", "wait 2000", "player 50 48 72");
                // Near the other car L finds no loot to stash and gives nothing back, so the stash
                // stays with its own car.
                Assert.Contains("[notify] No dirty loot to stash.", g.Run("key L"));
                Assert.Equal(10000, g.Get("stash"));
                // Destroying the stash car loses the whole $10,000.
                Assert.Contains("[notify] ~r~Disaster:~s~ Your stash vehicle was destroyed! ~r~$10,000~s~ lost.", g.Run("kill " + car));
                Assert.Equal(new[] { 0, 0 }, new[] { g.Get("loot"), g.Get("stash") });
            }
        }

        [Fact]
        public void BypassKitUnlocksALockedCarAfterTwoSeconds()
        {
            using (var g = Start())
            {
                int car = g.Spawn("vehicle sultan 0 3 72");
                g.Run("lock " + car, "wait 100");
                Assert.Contains(g.Screen(), l => l.EndsWith("[~g~E~w~] Use Bypass Kit"));
                Assert.Contains("[notify] ~y~Bypassing Security...~s~ Hold still.", g.Run("key E"));
                // 1.5 s is not yet enough; by 2.5 s the bypass has finished, using the one kit a
                // new game starts with, and the player is set to enter as driver.
                Assert.DoesNotContain(g.Run("wait 1500"), l => l.Contains("Bypass Kit Used"));
                Assert.Contains("[notify] ~g~Bypass Kit Used:~s~ Security disabled.", g.Run("wait 1000"));
                Assert.Equal(0, g.Get("kits"));
                Assert.Contains($"task EnterVehicle #{car} Driver", g.State());
                // Once the car is unlocked the prompt is gone.
                Assert.DoesNotContain(g.Screen(), l => l.Contains("Use Bypass Kit"));
            }
        }

        [Fact]
        public void BypassKitIsKeptWhenThePlayerMovesAway()
        {
            using (var g = Start())
            {
                int car = g.Spawn("vehicle sultan 0 3 72");
                // Right after E the player is moved to 0 -5, 8 m from the car, so the bypass never
                // finishes and the kit is kept.
                g.Run("lock " + car, "wait 100", "key E", "player 0 -5 72");
                Assert.DoesNotContain(g.Run("wait 2500"), l => l.Contains("Bypass Kit Used"));
                Assert.Equal(1, g.Get("kits"));
            }
        }

        [Fact]
        public void CheatsAddPointsAndMoneyAndDeathOrArrestTakesTheLoot()
        {
            using (var g = Start())
            {
                Assert.Contains("[notify] ~y~CHEAT ACTIVATED:~s~ +1000 Vice Points", g.Run("cheat vp"));
                g.Run("cheat vm");
                var s = g.State();
                // Money reads one named value out of the state text.
                Assert.Equal(new[] { 1000, 10500, 10000, 127500 }, new[] { "vp", "cash", "loot", "bank" }.Select(n => GameSession.Money(s, n)));
                g.Run("die", "wait 100");
                // Death takes the loot but leaves the cash.
                Assert.Equal(new[] { 0, 10500 }, new[] { g.Get("loot"), g.Get("cash") });
                // Six seconds on, new loot is taken again by an arrest.
                g.Run("wait 6000", "cheat vm", "arrest", "wait 100");
                Assert.Equal(0, g.Get("loot"));
            }
        }

        [Fact]
        public void KillsAndWrecksAwardVicePointsByTheRepeatRulesAndAreSaved()
        {
            using (var g = Start())
            {
                g.Run("weapon Pistol", "wait 2000");                     // the wreck gap counts from game time 0
                int cop = g.Spawn("cop s_m_y_cop_01 8 5 72");
                var civ = Enumerable.Range(0, 4).Select(i => g.Spawn($"ped a_m_y_business_01 {i} 5 72")).ToArray();
                int car1 = g.Spawn("vehicle sultan 20 0 72"), car2 = g.Spawn("vehicle sultan 25 0 72"), heli = g.Spawn("vehicle buzzard 30 0 72");
                var vp = new List<int>();
                foreach (var cmd in new[] { "kill " + cop, "kill " + civ[0], "kill " + civ[1], "kill " + civ[2] })
                {
                    g.Run(cmd, "wait 500");
                    vp.Add(g.Get("vp"));
                }
                Assert.Equal(new[] { 15, 25, 29, 29 }, vp);                  // cop 15; civilians 10, 40 %, nothing
                g.Run("kill " + car1, "kill " + car2, "wait 600");
                Assert.Equal(49, g.Get("vp"));                              // the second wreck within 2 s pays nothing
                // The helicopter adds 75: 49 + 75 = 124.
                Assert.Contains("[notify] ~y~+75 VP~s~ | ~w~Air Unit Neutralized~s~", g.Run("kill " + heli, "wait 600"));
                // After 61 s the civilian count starts over, so this head shot pays 13: 124 + 13 =
                // 137.
                g.Run("wait 61000", "shoot 1 " + civ[3] + " head", "wait 500");
                Assert.Equal(137, g.Get("vp"));                             // a new window: head shot 10 x 1.3
                g.Run("wait 7000");
                // The 137 VP is still there after a restart.
                g.Restart();
                Assert.Equal(137, g.Get("vp"));
            }
        }
    }
}
