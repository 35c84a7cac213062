/*
 * Covers the burner phone: the orders a recruited dispatcher sells, their prices by wanted level
 * and risk, the bank charge after clearance, refusals, the trace that burns the line, and the
 * spoofed target. Equipped buys phones and the contact at the Families fence and earns one star,
 * using Fence to shop and Star to raise the wanted level. Orders are placed by opening the phone
 * with U and choosing a row by name with Pick, which reads the last printed menu; tests wait 4.6 s
 * for an order to resolve and 25 s or more before the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace VicePoint.Tests
{
    public class PhoneTests
    {
        // Moves to an item of the last printed menu and accepts it, as a player does.
        private static List<string> Pick(GameSession g, string item)
        {
            int start = g.Lines.FindLastIndex(l => l.StartsWith("[menu] "));
            var items = g.Lines.Skip(start + 1).TakeWhile(l => l.StartsWith("  ")).Where(l => l.StartsWith("  > ") || l.StartsWith("    ")).ToList();
            int sel = items.FindIndex(l => l.StartsWith("  > ")), at = items.FindIndex(l => l.Contains(item));
            // On a miss the failure message shows the last 30 printed lines.
            Assert.True(at >= 0, item + " not in the menu:\n" + string.Join("\n", g.Lines.Skip(Math.Max(0, g.Lines.Count - 30))));
            return g.Run(Enumerable.Repeat(at > sel ? "key Down" : "key Up", Math.Abs(at - sel)).Concat(new[] { "key Return" }).ToArray());
        }

        // Buys at the Families fence, then comes back to the scene.
        private static void Fence(GameSession g, params string[] items)
        {
            // The player is placed on the fence's blip and waits 3 s before E opens its menu;
            // items are then bought by name, and Back closes the menu before the return to the
            // scene at 200 -1900.
            g.Run("player 85.8 -1959.4 20.8", "wait 3000", "key E", "wait 100");
            foreach (var i in items) Pick(g, i);
            g.Run("key Back", "player 200 -1900 21");
        }

        // A witnessed killing gives the star, killed officers the next ones (three down: 3 stars);
        // a watching officer keeps the case open.
        private static void Star(GameSession g, int stars = 1)
        {
            g.Run("player 200 -1900 21", "weapon Pistol");
            // A bystander 5 m west witnesses the killing.
            g.Spawn("ped a_m_y_business_01 195 -1900 21");
            // Three stars take two kills here, so a call for 3 must follow one for 2.
            for (int i = stars == 3 ? 2 : 1; i > 0; i--)
                g.Run("kill " + g.Spawn(stars == 1 ? "ped a_m_y_business_01 205 -1900 21" : "cop s_m_y_cop_01 210 -1900 21"));
            // Polls for up to 40 s of game time until the state shows the wanted level.
            for (int i = 0; i < 40 && !g.State().Contains("wanted " + stars); i++) g.Run("wait 1000");
            Assert.Contains("wanted " + stars, g.State());
            if (stars == 1) g.Spawn("cop s_m_y_cop_01 215 -1900 21");
        }

        private static GameSession Equipped(int phones = 1)
        {
            var g = new GameSession();
            // 3,000 VP covers two $1,500 phones, and two cheats bring cash to 20,500 for the
            // $20,000 contact.
            g.Run("key Return", "cheat vp", "cheat vp", "cheat vp", "cheat vm", "cheat vm");
            Fence(g, Enumerable.Repeat("Burner Phone", phones).Concat(new[] { "Recruit Inside Dispatcher" }).ToArray());
            Star(g);
            return g;
        }

        [Fact]
        public void OrderIsPaidFromTheBankAfterClearance()
        {
            using (var g = Equipped())
            {
                var menu = g.Run("key U");
                Assert.Contains("[menu] Burner Phone | ENCRYPTED DISPATCH FREQUENCY", menu);
                Assert.Contains(menu, l => l.Contains("Delay Ground Backup (~b~$4,000~s~)"));
                int bank = g.Get("bank");
                Assert.Contains(Pick(g, "Delay Ground Backup"), l => l.Contains("Order Transmitted"));
                Assert.Equal(bank, g.Get("bank"));
                // The $4,000 is charged only when the order clears, 4.6 s later.
                Assert.Contains(g.Run("wait 4600"), l => l.Contains("Ground Backup Suspended"));
                Assert.Equal(bank - 4000, g.Get("bank"));
            }
        }

        [Fact]
        public void PhoneNeedsAStarAPhoneAContactAndAFreeLine()
        {
            using (var g = new GameSession())
            {
                g.Run("key Return", "cheat vp", "cheat vp", "cheat vm", "cheat vm");
                // Without a star the phone has nothing to offer.
                Assert.Contains(g.Run("key U"), l => l.Contains("Frequencies clear"));
                Star(g);
                Assert.Contains(g.Run("key U"), l => l.Contains("No Burner Phone"));
                Fence(g, "Burner Phone");
                Assert.Contains(g.Run("key U"), l => l.Contains("No Contact Assigned"));
                Fence(g, "Recruit Inside Dispatcher");
                g.Run("key U");
                Pick(g, "Query Case Status");
                // While the query is pending the line is busy; once it resolves a cooldown shows,
                // and 25 s more reopens the menu.
                Assert.Contains(g.Run("key U"), l => l.Contains("Line Busy"));
                Assert.Contains(g.Run("wait 4600"), l => l.Contains("Case Telemetry"));
                Assert.Contains(g.Run("key U"), l => l.Contains("Wait ~y~25s~s~"));
                Assert.Contains("[menu] Burner Phone | ENCRYPTED DISPATCH FREQUENCY", g.Run("wait 25000", "key U"));
            }
        }

        [Fact]
        public void TooLittleInTheBankIsRefused()
        {
            using (var g = new GameSession())
            {
                // One cheat gives 10,500 cash and 127,500 bank.
                g.Run("key Return", "cheat vp", "cheat vp", "cheat vm");
                g.Spawn("prop prop_atm_01 201 -1900 21");
                // Withdraw Max Cash fills cash to its $50,000 cap from the ATM placed 1 m from the
                // scene.
                Action withdraw = () => { g.Run("player 200 -1900 21", "wait 500", "key E", "wait 100"); Pick(g, "Withdraw Max Cash"); g.Run("key Back"); };
                withdraw();                                                   // cash for the contact
                Fence(g, "Burner Phone", "Recruit Inside Dispatcher");
                // Bank goes 127,500 → 88,000 on the first withdrawal and, after the $20,000
                // contact, → 68,000 on this one.
                withdraw();
                Star(g);
                // Four bribes, each followed by 29.6 s for the line to clear, spend the bank down
                // until the Spoof price no longer fits.
                foreach (var bribe in new[] { "Muddy", "Cool", "Cool", "Cool" })
                {
                    g.Run("key U");
                    Pick(g, "Bribe: " + bribe);
                    g.Run("wait 29600");
                }
                int bank = g.Get("bank");
                g.Run("key U");
                Assert.Contains(Pick(g, "Spoof APB Target"), l => l.Contains("Transfer Rejected"));
                // A rejected transfer starts no order, so nothing resolves and the bank is
                // untouched.
                Assert.DoesNotContain(g.Run("wait 5000"), l => l.Contains("Spoof"));
                Assert.Equal(bank, g.Get("bank"));
            }
        }

        [Fact]
        public void PricesFollowStarsAndRiskDecays()
        {
            using (var g = Equipped())
            {
                string one = string.Join("\n", g.Run("key U"));
                Assert.Contains("Scramble Search Telemetry (~b~$5,000~s~)", one);
                // At one star Downgrade and Ground Police Air are not offered.
                Assert.DoesNotContain("Downgrade", one);
                Assert.DoesNotContain("Ground Police Air", one);
                g.Run("key U", "wait 20000");
                Star(g, 2);
                string two = string.Join("\n", g.Run("key U"));
                // Two stars double the one-star prices: 4,000 → 8,000 and 5,000 → 10,000.
                Assert.Contains("Delay Ground Backup (~b~$8,000~s~)", two);
                Assert.Contains("Scramble Search Telemetry (~b~$10,000~s~)", two);
                Pick(g, "Bribe: Downgrade Alert (~b~$22,000~s~)");
                Assert.Contains(g.Run("wait 4600"), l => l.Contains("filed as something a lot less serious"));
                // The downgrade drops the level from 2 to 1.
                Assert.Contains("wanted 1", g.State());
                // 29.6 s pass after the downgrade order: 22 − 0.12 × 29.6 ≈ 18.4, shown as 18%.
                string later = string.Join("\n", g.Run("wait 25000", "key U"));
                Assert.Contains("Risk: 18%", later);                          // 22 added, 0.12 a second off
                Assert.Contains("Query Case Status (~b~$1,200~s~)", later);   // flat at any risk
            }
        }

        [Fact]
        public void GroundAirAtThreeStarsSendsPoliceHelicoptersAway()
        {
            using (var g = Equipped())
            {
                g.Run("wait 20000");
                Star(g, 2);
                g.Run("wait 36000");
                Star(g, 3);
                // A police helicopter 80 m up over the scene with an officer seated as pilot.
                int heli = g.Spawn("vehicle polmav 260 -1900 80"), pilot = g.Spawn("cop s_m_y_cop_01 260 -1900 80");
                g.Run($"seat {pilot} {heli}", "key U");
                Pick(g, "Ground Police Air Support (~b~$15,000~s~)");
                Assert.Contains(g.Run("wait 4600"), l => l.Contains("Air Units Grounded"));
                // After the order the pilot's task is a helicopter mission task.
                Assert.Contains(g.Run("near 100"), l => l.StartsWith($"#{pilot} ") && l.Contains("task=HeliMission"));
            }
        }

        [Fact]
        public void RiskBringsRefusalsThenTheTraceBurnsTheLine()
        {
            // Two phones, so one can burn and one remains afterwards.
            using (var g = Equipped(phones: 2))
            {
                int bank = g.Get("bank");
                // Up to 25 rounds, stopping as soon as the line is compromised.
                for (int i = 0; i < 25 && !g.Has("COMPROMISED"); i++)
                {
                    string menu = string.Join("\n", g.Run("key U"));
                    int risk = int.Parse(Regex.Match(menu, @"Risk: (\d+)%").Groups[1].Value);
                    int price = int.Parse(Regex.Match(menu, @"Spoof APB Target \(~b~\$([\d,]+)").Groups[1].Value.Replace(",", ""));
                    // The shown risk is rounded, so the price is checked for a risk half a point
                    // either side, with 1 of slack below: at 20% it must lie between 21,158 and
                    // 21,321 (18,000 × 1.18 = 21,240).
                    Assert.InRange(price, 18000 * (1 + (risk - 0.5) * 0.009) - 1, 18000 * (1 + (risk + 0.5) * 0.009));
                    Pick(g, "Spoof APB Target");
                    string outcome = string.Join("\n", g.Run("wait 4600"));
                    // Decoy orders add 20 risk; with no civilian driver about they are refunded.
                    if (risk + 21 < 60) Assert.Contains("Spoof Failed", outcome);
                    // risk + 21 is the risk after this order's 20, with one point for the rounded
                    // display; below 60 every spoof fails plainly, a refusal needs at least 60 and
                    // the trace at least 80.
                    if (outcome.Contains("Dispatcher Refusal")) Assert.True(risk + 21 >= 60);
                    if (outcome.Contains("COMPROMISED")) Assert.True(risk + 21 >= 80);
                    g.Run("wait 25000");
                }
                Assert.True(g.Has("COMPROMISED"));
                // Every failed or refused spoof was refunded, so the bank ends where it began.
                Assert.Equal(bank, g.Get("bank"));
                // The burned line costs one of the two phones.
                Assert.Contains("phones 1", g.State());
                Assert.Contains(g.Run("key U"), l => l.Contains("Line Burned"));
                g.Restart();                                                  // the burned contact is saved
                Star(g);
                Assert.Contains(g.Run("key U"), l => l.Contains("Line Burned"));
            }
        }

        [Fact]
        public void SpoofFramesANearbyCivilianDriverOrRefunds()
        {
            using (var g = Equipped())
            {
                int bank = g.Get("bank");
                g.Run("key U");
                Pick(g, "Spoof APB Target");
                // With no civilian driver about, the spoof fails and the bank is not charged.
                Assert.Contains(g.Run("wait 4600"), l => l.Contains("Spoof Failed"));
                Assert.Equal(bank, g.Get("bank"));
                // A car with a civilian driver 30 m from the player at 200 -1900; the 25 s wait
                // lets the line cool down before the next order.
                int car = g.Spawn("vehicle blista 230 -1900 21"), driver = g.Spawn("ped a_m_y_business_01 230 -1900 21");
                g.Run($"seat {driver} {car}", "wait 25000", "key U");
                Pick(g, "Spoof APB Target");
                Assert.Contains(g.Run("wait 4600"), l => l.StartsWith("[blip] Decoy Target"));
                Assert.True(g.Get("bank") < bank);
                // About a second after the blip an officer is attacking the framed driver, and
                // police ignore the player until the spoof expires 10 s later.
                Assert.Contains(g.Run("wait 1100", "near 30"), l => l.Contains("s_m_y_cop_01") && l.Contains("task=CombatPed #" + driver));
                Assert.Contains("policeignore on", g.State());
                Assert.Contains(g.Run("wait 10000"), l => l.Contains("Spoof Expired"));
                Assert.Contains("policeignore off", g.State());
            }
        }

        [Fact]
        public void SpoofEndsWhenTheDecoyDiesAndLetsItsCarAndThePlayerGo()
        {
            using (var g = Equipped())
            {
                int car = g.Spawn("vehicle blista 230 -1900 21"), driver = g.Spawn("ped a_m_y_business_01 230 -1900 21");
                g.Run($"seat {driver} {car}", "key U");
                Pick(g, "Spoof APB Target");
                Assert.Contains(g.Run("wait 4600"), l => l.StartsWith("[blip] Decoy Target"));
                // The decoy car is held as a mission entity while the spoof runs.
                Assert.EndsWith(" mission", g.Run("near 40").Single(l => l.StartsWith($"#{car} ")));
                Assert.Contains(g.Run($"kill {driver}", "wait 100"), l => l.Contains("Spoof Ended"));
                // Once the driver dies both car and driver are released, and police stop ignoring
                // the player.
                Assert.DoesNotContain(g.Run("near 40"), l => (l.StartsWith($"#{car} ") || l.StartsWith($"#{driver} ")) && l.EndsWith(" mission"));
                Assert.Contains("policeignore off", g.State());
            }
        }
    }
}
