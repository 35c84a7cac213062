/*
 * Drives a scripted game session through the gang fences, guard dogs, greetings and the chop shop,
 * and checks the text the game prints. Each test opens its own GameSession, sends command strings
 * through Run and asserts on the returned lines, the screen or values read with Get. Within one
 * open menu the selection stays where the last Pick left it, so a later count of Down presses
 * starts from that row; a reopened menu starts at the top. The money figures follow from a new
 * game holding $500 cash and $2,500 bank, with each cheat vm adding $10,000 cash, $10,000 loot and
 * $125,000 bank.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static VicePoint.Tests.GameSession;

namespace VicePoint.Tests
{
    public class LaunderingTests
    {
        // 1.5 m from the Families fence, 3.5 m from its dog (spawned 2 m east of the fence).
        private const string AtFence = "player 84.3 -1959.4 20.8";
        private const string AtDog = "player 89.3 -1959.4 20.8";

        /// <summary>
        /// Presses E and gives the game 100 ms to react, returning everything printed as one string
        /// so a test can look for a menu header or a notice with Assert.Contains.
        /// </summary>
        private static string Open(GameSession g) => Text(g.Run("key E", "wait 100"));
        /// <summary>Moves the menu selection down N items and activates it.</summary>
        private static string Pick(GameSession g, int downs) => Text(g.Run(Enumerable.Repeat("key Down", downs).Concat(new[] { "key Return", "wait 100" }).ToArray()));

        [Fact]
        public void FenceBlipsAtStartFenceAndDogSpawnWithin100mAndGreet()
        {
            using (var g = new GameSession())
            {
                // The blips are already printed when the session starts, so the first lines list
                // all four fences.
                var start = Text(g.Lines);
                Assert.Contains("[blip] Fence: The Families 85.8 -1959.4 20.8", start);
                Assert.Contains("[blip] Fence: Ballas", start);
                Assert.Contains("[blip] Fence: Los Santos Vagos", start);
                Assert.Contains("[blip] Chop Shop Fence 472.5 -1311.2 29.2", start);
                // The fence stands at y -1959.4, so y -1850 puts the player 109.4 m away and the
                // gang member is not among the entities within 120 m, while y -1870 is 89.4 m
                // away, inside the 100 m the test name gives.
                Assert.DoesNotContain("g_m_y_famca_01", Text(g.Run("player 85.8 -1850 20.8", "wait 100", "near 120")));
                var near = Text(g.Run("player 85.8 -1870 20.8", "wait 100", "near"));
                Assert.Contains("g_m_y_famca_01 85.8 -1959.4", near);
                Assert.Contains("a_c_rottweiler", near);
                // At AtFence both the talk prompt and the Families respect counter are on screen.
                var screen = Text(g.Run(AtFence, "wait 100", "screen"));
                Assert.Contains("[~g~E~w~] Talk to Fence (The Families)", screen);
                Assert.Contains("~g~Fam:~s~", screen);
            }
        }

        [Fact]
        public void SettlementPaysCashNowAndWiresToTheBankAfter24Hours()
        {
            using (var g = new GameSession())
            {
                g.Run("clock +1392", "cheat vm", AtFence, "wait 100");     // 28 February, 12:00: the wire clears on 1 March

                // At Rep 0 the fee is 20%, and the dirty loot is the $10,000 the cheat added.
                Assert.Contains("Fence Fee: 20.0% (Rep: 0) | Dirty Loot: $10,000", Open(g));
                // The empty answer is given before the amount row is activated, and the amount
                // stays at the full loot.
                g.Run("type");
                Assert.Contains("Amount: ~y~$10,000~s~", Pick(g, 2));          // empty answer: unchanged
                Assert.Contains("Amount: ~y~$4,000~s~", Text(g.Run("type 4000", "key Return", "wait 100")));
                // Five rows below the amount row is the cash settlement: $4,000 at 20% costs $800
                // and pays $3,200, so cash goes 10,500 → 13,700 and loot 10,000 → 6,000.
                Assert.Contains("Received ~g~$3,200~s~ Cash (Fee: ~r~$800~s~)", Pick(g, 5));
                Assert.Equal(13700, g.Get("cash"));
                Assert.Equal(6000, g.Get("loot"));

                // One settlement has raised the reputation to 1.
                Assert.Contains("(Rep: 1)", Open(g));
                Assert.Contains("Amount: ~y~$6,000~s~", Pick(g, 3));           // max
                // Max sits one row below the amount row, so five more Downs land one row past the
                // cash settlement, on the wire. At Rep 1 the fee is 19.5%: 6,000 × 0.195 = 1,170,
                // leaving 4,830 to be wired.
                Assert.Contains("Wire Scheduled:~s~ Cleared $6,000 (Fee: ~r~$1,170~s~)", Pick(g, 5));
                Assert.Contains("clearing in ~y~24h~s~", Text(g.Run("screen")));
                // Nothing arrives after 23 hours; two more hours pass the 24-hour mark and the
                // transfer arrives, from a sender whose name begins with a capital letter.
                Assert.DoesNotContain("BANK TRANSFER", Text(g.Run("clock +23", "wait 100")));
                var got = Text(g.Run("clock +2", "wait 100"));
                Assert.Matches("BANK TRANSFER RECEIVED — ~g~\\+\\$4,830~s~ from ~y~[A-Z]", got);
                // 127,500 bank plus the 4,830 wire gives 132,330.
                Assert.Equal(132330, g.Get("bank"));
            }
        }

        [Fact]
        public void FenceSellsPhoneAndKitForVpAndRecruitsTheDispatcher()
        {
            using (var g = new GameSession())
            {
                g.Run(AtFence, "wait 100");
                Open(g);
                // With 0 VP the phone (row 4) and the kit (row 5) are refused on price, and row 6,
                // the dispatcher, needs a phone first.
                Assert.Contains("Burner Phone requires 1,500 VP.", Pick(g, 4));
                Assert.Contains("Bypass Kit requires 60 VP.", Pick(g, 1));
                Assert.Contains("No Phone Available", Pick(g, 1));
                // Back closes the menu; two cheats give 2,000 VP, and the reopened menu starts at
                // the top again.
                g.Run("key Back", "cheat vp", "cheat vp", "wait 100");
                Open(g);
                Assert.Contains("Purchased Burner Phone~s~ (Total: 1)", Pick(g, 4));
                Assert.Contains("Purchased Bypass Kit~s~ (Total: 2)", Pick(g, 1));
                Assert.Contains("Insufficient Cash", Pick(g, 1));
                // 2,000 − 1,500 − 60 leaves 440 VP; the kit total of 2 is the bought one plus the
                // one a new game starts with.
                Assert.Contains("vp 440 bandages 2 tourniquets 1 kits 2 phones 1", g.State());
                g.Run("cheat vm", "cheat vm", "wait 100");
                // The cursor is still on the dispatcher row, so Pick with 0 recruits; $20,500 cash
                // minus $20,000 leaves 500.
                Assert.Contains("Contact Linked", Pick(g, 0));
                Assert.Equal(500, g.Get("cash"));
                // The payroll status shown after the restart comes from what the game kept across
                // it.
                g.Restart();
                g.Run(AtFence, "wait 100");
                Assert.Contains("Corrupt Dispatcher: ~g~ON PAYROLL~s~", Open(g));
            }
        }

        [Fact]
        public void AmbushAbove15000WonIsPaidInFullAtThePickupNextDay()
        {
            using (var g = new GameSession())
            {
                g.Run("cheat vm", "cheat vm", AtFence, "wait 100");
                Open(g);
                // Two cheats make $20,000 of loot, and settling all of it from row 7 sets off the
                // ambush; the settlement test clears exactly $15,000 without one.
                Assert.Contains("~r~Ambush!~s~", Pick(g, 7));
                var rivals = g.Run("near").Where(l => l.Contains("RIVAL_HIJACKERS")).ToList();
                Assert.Equal(4, rivals.Count);
                // Each rival's line carries its handle after '#', which the kill command takes.
                foreach (var r in rivals) g.Run("kill " + Regex.Match(r, @"#(\d+)").Groups[1].Value);
                g.Run("wait 100");
                Assert.True(g.Has("Ambush Eliminated!"));
                // The loot is already gone while the payout waits at the pickup.
                Assert.Equal(0, g.Get("loot"));
                Assert.Contains("Ready in ~y~24h~s~", Text(g.Run("screen")));
                Assert.Contains("[~g~E~w~] Collect Laundered Cash", Text(g.Run("clock +25", "wait 100", "screen")));
                var collect = Text(g.Run("key E", "wait 100"));
                Assert.Contains("+80 VP", collect);
                Assert.Contains("Received ~g~$20,000~s~ in clean cash!", collect);
                // No fee is taken: 20,500 + 20,000 = 40,500.
                Assert.Equal(40500, g.Get("cash"));
            }
        }

        [Fact]
        public void GuardDogMenuPetsFeedsAndSitsAndGangMembersAreGreeted()
        {
            using (var g = new GameSession())
            {
                Assert.Contains("[~g~E~w~] Interact with Dog", Text(g.Run(AtDog, "wait 100", "screen")));
                var open = Open(g);
                Assert.Contains("[menu] Guard Dog | CANINE INTERACTIONS", open);
                Assert.DoesNotContain("Respect", open);                                  // opening the menu is no greeting
                Assert.Contains("You petted the guard dog! ~y~(+1 Gang Respect)~s~", Pick(g, 0));
                // After petting, the pet row is marked as cooling down; feeding (row 1) is refused
                // as well, while sitting (row 2) still works.
                Assert.Contains("Pet Dog (+1 Rep) ~r~(Cooldown)~s~", Open(g));
                Assert.Contains("Wait a bit before interacting again.", Pick(g, 1));
                Assert.Contains("~g~Good Boy!~s~", Pick(g, 1));                   // sit: no cooldown
                // A minute of game time ends the cooldown; the reopened menu starts at the top, so
                // one Down reaches feeding, which costs $5 (500 → 495).
                g.Run("wait 60000");
                Open(g);
                Assert.Contains("You fed the guard dog! ~y~(+2 Gang Respect)~s~", Pick(g, 1));
                Assert.Equal(495, g.Get("cash"));
                // With a Families member standing 1 m from the dog, E earns a greeting, counted as
                // 1 of the 6 a session allows.
                g.Spawn("ped g_m_y_famdnf_01 89.3 -1958.4 20.8");
                Assert.Contains("Respect Earned!~s~ (+1 The Families Respect) [1/6]", Text(g.Run("key E")));
            }
        }

        [Fact]
        public void ChopShopBuysSlowCarsForLootUntilTheGarageIsFull()
        {
            using (var g = new GameSession())
            {
                // Three identical cars parked 5 m apart next to the chop shop, so each can be
                // offered in turn.
                int a = g.Spawn("vehicle sultan 470 -1305 29.2"), b = g.Spawn("vehicle sultan 470 -1300 29.2"), c = g.Spawn("vehicle sultan 470 -1295 29.2");
                g.Run("player 470 -1305 29.2", $"drive {a} 8", "wait 100");
                Assert.DoesNotContain("Mechanic", Text(g.Screen()));             // still moving
                var offer = Text(g.Run($"drive {a} 0", "wait 100", "screen"));
                // The price is read back from the offer with commas removed, so the test does not
                // depend on how the shop values the car.
                int price = int.Parse(Regex.Match(offer, @"I'll take that SULTAN for \$([\d,]+)\.").Groups[1].Value.Replace(",", ""));
                Assert.Contains("Sell SULTAN (0/2 Limit)", offer);
                Assert.Contains($"chopped for ~r~${price:N0} Loot~s~. (1 space left)", Text(g.Run("key E")));
                Assert.Equal(price, g.Get("loot"));
                // The second car reaches the two-car limit, so its sale message already says the
                // garage is full.
                Assert.Contains("Garage full.", Text(g.Run("leave", $"drive {b} 0", "wait 100", "key E")));
                var full = Text(g.Run("leave", $"drive {c} 0", "wait 100", "screen"));
                // The third car gets no sale row, only the notice to come back later.
                Assert.Contains("Garage is full. Come back in ~y~4 days", full);
                Assert.DoesNotContain("Sell SULTAN", full);
            }
        }

        [Fact]
        public void SettlementRefusesNoLootClampsTheAmountAndSpillsIntoTheBank()
        {
            using (var g = new GameSession())
            {
                g.Run(AtFence, "wait 100");
                Open(g);
                Assert.Contains("You have no illicit cash to clean.", Pick(g, 7));
                g.Run("cheat vm", "cheat vm", "cheat vm", "cheat vm", "cheat vm", "wait 100");   // cash at its $50,000 cap
                Open(g);
                // 99,999 is clamped to the $50,000 of loot; text that is not a number leaves the
                // amount unchanged, and −5 is raised to the $1 minimum.
                g.Run("type 99999");
                Assert.Contains("Amount: ~y~$50,000~s~", Pick(g, 2));
                Assert.Contains("Amount: ~y~$50,000~s~", Text(g.Run("type abc", "key Return", "key Down", "wait 100")));
                Assert.Contains("Amount: ~y~$1~s~", Text(g.Run("type -5", "key Up", "key Return", "wait 100")));
                g.Run("type 15000", "key Return", "wait 100");
                var paid = Pick(g, 5);                                          // exactly $15,000: no ambush
                Assert.DoesNotContain("Ambush", paid);
                // The fee is 20% of 15,000 = 3,000; with cash already at its cap the remaining
                // 12,000 goes to the bank instead.
                Assert.Contains("Received ~g~$0~s~ Cash, ~b~$12,000~s~ Bank (Fee: ~r~$3,000~s~)", paid);
                // 2,500 starting bank + 5 × 125,000 from the cheats + 12,000 = 639,500; the $500
                // of cash over the cap is not banked.
                Assert.Equal(639500, g.Get("bank"));
            }
        }

        [Fact]
        public void AmbushLostLocksTheFenceForFourHours()
        {
            using (var g = new GameSession())
            {
                g.Run("cheat vm", "cheat vm", AtFence, "wait 100");
                Open(g);
                Assert.Contains("~r~Ambush!~s~", Pick(g, 7));
                // Dying during the ambush loses it; six seconds later the four rivals are still
                // there but no longer held as mission entities.
                g.Run("die", "wait 6000");
                var rivals = g.Run("near").Where(l => l.Contains("RIVAL_HIJACKERS")).ToList();
                Assert.Equal(4, rivals.Count);
                Assert.All(rivals, r => Assert.DoesNotMatch("alive.* mission$", r));   // released to the game
                Assert.Equal(0, g.Get("loot"));
                Assert.Contains("~r~Area on lockdown.~s~", Text(g.Screen()));
                // Under lockdown E opens no fence menu; five hours later the talk prompt is back.
                Assert.DoesNotContain("[menu] Fence Menu", Open(g));
                Assert.Contains("Talk to Fence (The Families)", Text(g.Run("clock +5", "wait 100", "screen")));
            }
        }

        [Fact]
        public void GreetingsCountEachMemberOnceUpToTheSessionLimit()
        {
            using (var g = new GameSession())
            {
                // Seven gang members 0.3 m apart along x, the third from the Ballas; seven presses
                // of E count the Ballas greeting third, and the seventh press hits the limit of
                // six.
                var peds = Enumerable.Range(1, 7).Select(k => g.Spawn($"ped {(k == 3 ? "g_m_y_ballaorig_01" : "g_m_y_famdnf_01")} {0.3 * k} 0 72")).ToList();
                var said = Text(g.Run(Enumerable.Repeat("key E", 7).ToArray()));
                Assert.Contains("(+1 The Families Respect) [1/6]", said);
                Assert.Contains("(+1 Ballas Respect) [3/6]", said);
                Assert.Contains("[6/6]", said);
                Assert.Contains("Limit Reached", said);
                var near = g.Run("near 5");
                Assert.Equal(6, near.Count(l => l.Contains("gesture_hello")));
                // The last member spawned, 2.1 m out, is the one left without a greeting.
                Assert.DoesNotContain("gesture_hello", near.Single(l => l.StartsWith($"#{peds[6]} ")));
            }
        }
    }
}
