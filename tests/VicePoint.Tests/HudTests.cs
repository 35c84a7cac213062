/*
 * Checks what the HUD scripts draw by sending game commands and reading the host's "screen" dump,
 * whose lines name sprites, texts, rectangles and hidden stock HUD components. Tests switch
 * weapons, aim, shoot or ram spawned peds, open menus and change vitals, then look for texture
 * names and positions with Shows. Vitals, money and reticle states are also read from "state"
 * through Get. Preview-menu tests move a cursor with Up and Down and apply entries with Return.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static VicePoint.Tests.GameSession;

namespace VicePoint.Tests
{
    /// <summary>
    /// The HUD scripts. VicePlayerHUD times its rates, fades and timers by the wall clock, so the
    /// tests let real time pass (Thread.Sleep) before the frame that should see it.
    /// </summary>
    public class HudTests
    {

        /// <summary>
        /// For example, After(g, 200, "wait 33", "screen") sleeps 0.2 s of real time, then runs one
        /// frame and captures the screen.
        /// </summary>
        private static List<string> After(GameSession g, int realMs, params string[] commands)
        {
            Thread.Sleep(realMs);
            return g.Run(commands);
        }

        [Fact]
        public void ReticleFollowsWeaponGroupAndHitMarkersShowHitKillAndHeadShot()
        {
            using (var g = new GameSession())
            {
                var s = g.Run("key Return", "weapon Pistol", "wait 100", "screen");
                // The pistol reticle is three cross_line sprites, and stock component 14 is hidden
                // in its place.
                Assert.Equal(3, s.Count(l => l.Contains("sprite VicePoint/cross_line ")));
                Assert.Contains("[screen] hide hud 14", s);
                Assert.Equal(2, g.Run("weapon PumpShotgun", "wait 33", "screen").Count(l => l.Contains("sprite VicePoint/cross_par ")));
                s = g.Run("weapon CarbineRifle", "wait 33", "screen");
                // The rifle shows only its dot while not aiming; aiming on the next line brings
                // the full cross_ar.
                Assert.True(Shows(s, "VicePoint/cross_ar_dot ") && !Shows(s, "VicePoint/cross_ar "));
                Assert.True(Shows(g.Run("hold RButton", "wait 33", "screen"), "VicePoint/cross_ar "));
                g.Run("release RButton");

                int a = g.Spawn("ped a_m_y_business_01 0 5 72"), b = g.Spawn("ped a_m_y_business_01 1 5 72");
                // A hit shows white, a kill yellow and a head shot red; the 500 ms waits let the
                // previous marker clear first.
                Assert.True(Shows(g.Run("shoot 1 " + a, "wait 66", "screen"), "VicePoint/x_white "));
                Assert.True(Shows(g.Run("wait 500", "shoot 2 " + a, "wait 66", "screen"), "VicePoint/x_yellow "));
                Assert.True(Shows(g.Run("wait 500", "shoot 1 " + b + " head", "wait 66", "screen"), "VicePoint/x_red "));
                // 66 + 300 ms after the head shot no marker is left.
                Assert.False(Shows(g.Run("wait 300", "screen"), "VicePoint/x_"));
            }
        }

        [Fact]
        public void ReticleRulesForOtherGroupsVehiclesAndMarkerPriority()
        {
            using (var g = new GameSession())
            {
                // A sniper keeps the stock reticle, yet still gets hit markers.
                int a = g.Spawn("ped a_m_y_business_01 0 5 72"), b = g.Spawn("ped a_m_y_business_01 1 5 72");
                var s = g.Run("key Return", "weapon SniperRifle", "shoot 1 " + a, "wait 66", "screen");
                // The sniper keeps the stock reticle, so nothing is hidden and no custom cross is
                // drawn.
                Assert.True(Shows(s, "VicePoint/x_white ") && !Shows(s, "VicePoint/cross") && !Shows(s, "hide hud 14"));
                // A plain hit does not downgrade a head-shot marker still showing.
                Assert.True(Shows(g.Run("wait 500", "shoot 1 " + a + " head", "shoot 1 " + b, "wait 66", "screen"), "VicePoint/x_red "));

                // In a vehicle: only while aiming, only pistols and SMGs.
                int car = g.Spawn("vehicle blista 0 -5 72");
                // In a vehicle the pistol reticle stays off until aiming.
                Assert.False(Shows(g.Run("weapon Pistol", "drive " + car, "wait 500", "screen"), "cross_line"));
                Assert.True(Shows(g.Run("hold RButton", "wait 33", "screen"), "cross_line"));
                s = g.Run("weapon PumpShotgun", "wait 33", "screen");
                Assert.False(Shows(s, "cross_par") || Shows(s, "hide hud 14"));        // the stock reticle stays
            }
        }

        [Fact]
        public void PlayerKillFlashesRedVignetteForSixTenthsOfASecond()
        {
            using (var g = new GameSession())
            {
                int a = g.Spawn("ped a_m_y_business_01 0 5 72");
                // One frame after the kill, a full-width red rect at alpha 64 is drawn.
                Assert.Contains("[screen] rect 0.50 0.00 1.00 0.00 255,0,0,64", g.Run("weapon Pistol", "kill " + a, "screen"));
                Assert.True(Shows(g.Run("wait 500", "screen"), "255,0,0,"));
                // Still red at 500 ms and gone by 650 ms, which brackets the 0.6 s flash.
                Assert.False(Shows(g.Run("wait 150", "screen"), "255,0,0,"));

                // A kill by the car the player drives counts as the player's.
                int b = g.Spawn("ped a_m_y_business_01 0 8 72"), car = g.Spawn("vehicle blista 0 -5 72");
                Assert.False(Shows(g.Run("drive " + car, "ram " + b, "screen"), "255,0,0,"));
                // Only the second ram brings the flash, which fits a flash on kills, not on hits.
                Assert.True(Shows(g.Run("ram " + b, "screen"), "255,0,0,"));
            }
        }

        [Fact]
        public void VitalsRowsRegenerationAndSlowMotion()
        {
            using (var g = new GameSession())
            {
                var s = g.Run("wait 100", "screen");
                // Health and armour rows show by default; the ability and oxygen rows stay hidden.
                Assert.True(Shows(s, "VicePoint/health_x ") && Shows(s, "VicePoint/kevlar ") && !Shows(s, "ability_x") && !Shows(s, "oxygen"));

                // Empty armour hides its row; after 10 s without damage it shows and refills.
                g.Run("armor 0");
                Assert.False(Shows(After(g, 200, "wait 33", "screen"), "kevlar"));
                Assert.Equal(0, g.Get("armor"));
                // 10.1 s of real time without damage passes, after which the row is back and
                // armour is partly refilled.
                Assert.True(Shows(After(g, 10100, "wait 33", "screen"), "VicePoint/kevlar "));
                Assert.InRange(g.Get("armor"), 300, 1000);

                // Aiming shows the ability row; CapsLock while aiming slows time until aiming ends.
                g.Run("weapon Pistol", "hold RButton");
                // CapsLock while aiming drops the time scale to 0.25.
                Assert.True(Shows(After(g, 200, "key CapsLock", "screen"), "VicePoint/ability_x "));
                Assert.Contains("timescale 0.25", g.State());
                g.Run("release RButton", "wait 33");
                // The trailing space keeps "timescale 1" from matching a longer value such as 1.5.
                Assert.Contains("timescale 1 ", g.State());
                g.Run("key CapsLock");   // not aiming: no slow motion
                Assert.Contains("timescale 1 ", g.State());

                g.Run("pose underwater");
                Assert.True(Shows(After(g, 200, "wait 33", "screen"), "VicePoint/oxygen "));
                // Cover regenerates health, but only up to the midpoint (150 of 200).
                g.Run("health 148", "pose cover");
                After(g, 600, "wait 33");
                // Health at 148 rises to 150 and stops there.
                Assert.Equal(150, g.Get("health"));
            }
        }

        [Fact]
        public void MoneyRingShowsCashAndZExpandsBankLootAndPointsForTenSeconds()
        {
            using (var g = new GameSession())
            {
                var s = g.Run("wait 100", "screen");
                // The ring shows $500 at 0.50 0.12 and hides stock components 3, 4 and 13.
                Assert.True(Shows(s, "sprite VicePoint/coh ") && Shows(s, "text 0.50 0.12 $500") && !Shows(s, "VicePoint/bnk"));
                Assert.True(new[] { 3, 4, 13 }.All(c => s.Contains("[screen] hide hud " + c)));

                s = After(g, 200, "key Z", "screen");
                // Z adds bank, loot and points rows, including $2,500 and $0.
                Assert.True(new[] { "VicePoint/bnk ", "VicePoint/lot ", "VicePoint/vp ", "$2,500", "$0" }.All(w => Shows(s, w)));
                After(g, 10100, "wait 33");
                // After 10.1 s the expansion is closed.
                Assert.False(Shows(After(g, 200, "wait 33", "screen"), "VicePoint/bnk"));

                // A second Z closes it early.
                After(g, 200, "key Z");
                // A second Z 0.2 s after the first closes it without waiting ten seconds.
                Assert.False(Shows(After(g, 200, "key Z", "wait 33", "screen"), "VicePoint/bnk"));
            }
        }

        [Fact]
        public void WeaponHudShowsAmmoAndIconOrNameLowerUnderStarsAndEvidence()
        {
            using (var g = new GameSession(dir =>
            {
                // Copies an existing texture under the pistol's icon name so the pistol gets an
                // icon; the rifle, without one, shows its name as text.
                Directory.CreateDirectory(Path.Combine(dir, "textures", "ViceWeapons"));
                File.Copy(Path.Combine(dir, "textures", "VicePoint", "car.png"), Path.Combine(dir, "textures", "ViceWeapons", "wt_pistol.png"));
            }))
            {
                Assert.False(Shows(g.Run("wait 100", "screen"), " / "));   // unarmed: nothing
                var s = g.Run("weapon Pistol 50", "wait 100", "screen");
                // 50 rounds show as 12 in the clip and 38 in reserve.
                Assert.True(Shows(s, "text 0.99 0.06 12 / 38") && Shows(s, "sprite ViceWeapons/wt_pistol 0.98 0.04"));
                s = g.Run("weapon CarbineRifle", "wait 33", "screen");
                Assert.True(Shows(s, "text 0.99 0.06 30 / 220") && Shows(s, "text 0.99 0.02 CarbineRifle"));
                // Melee weapons show no ammo line.
                Assert.False(Shows(g.Run("weapon Knife", "wait 33", "screen"), " / "));

                // Previewed stars, then stars with evidence, push it down.
                g.Run("weapon Pistol", "key F11", "key Up", "key Up", "key Up");
                s = g.Run("key Return", "wait 33", "screen");
                // Previewed stars push the ammo text from 0.06 to 0.09 and the icon from 0.04 to
                // 0.06.
                Assert.True(Shows(s, "text 0.99 0.09 12 / ") && Shows(s, "sprite ViceWeapons/wt_pistol 0.98 0.06"));
                s = g.Run("key Down", "key Return", "wait 33", "screen");
                // Stars with evidence push them further, to 0.13 and 0.10.
                Assert.True(Shows(s, "text 0.99 0.13 12 / ") && Shows(s, "sprite ViceWeapons/wt_pistol 0.98 0.10"));
            }
        }

        [Fact]
        public void PreviewMenuDrawsTheChosenPreviewAndClosingReturnsToTheLiveHud()
        {
            using (var g = new GameSession())
            {
                g.Run("weapon Pistol", "wait 100");
                Assert.Contains("  > PistolReticle", g.Run("key F11"));
                // The hit-marker preview draws exactly one marker-or-reticle sprite: the red
                // marker at screen centre.
                var s = g.Run("key Down", "key Down", "key Down", "key Down", "key Down", "key Return", "wait 33", "screen");
                Assert.Single(s, l => l.Contains("sprite VicePoint/x_") || l.Contains("sprite VicePoint/cross"));
                Assert.Contains(s, l => l.StartsWith("[screen] sprite VicePoint/x_red 0.50 0.50 "));

                s = g.Run("key Down", "key Return", "wait 33", "screen");   // Stars Hollow, no case open
                // Six star backgrounds but only five hollow stars.
                Assert.Equal(6, s.Count(l => l.Contains("VicePoint/star_bg ")));
                Assert.Equal(5, s.Count(l => l.Contains("VicePoint/star_hollow ")));
                Assert.True(Shows(s, "VicePoint/cross_ar_dot "));   // no reticle chosen: the idle dot

                s = g.Run("key Down", "key Down", "key Down", "key Down", "key Return", "wait 33", "screen");
                // The jammed preview replaces the stars with its text.
                Assert.True(Shows(s, "SIGNAL JAMMED") && !Shows(s, "star_"));

                Assert.Contains("[menu closed] Vice Preview", g.Run("key Back"));
                s = g.Run("wait 33", "screen");
                // After Back, the pistol reticle returns and no preview text or stars remain.
                Assert.True(Shows(s, "cross_line") && !Shows(s, "SIGNAL JAMMED") && !Shows(s, "star_") && !Shows(s, "[screen] text 0.02 0.06 Vice Preview"));
            }
        }

        [Fact]
        public void PreviewMenuKeyIsReadFromTheIni()
        {
            // The ini moves the preview menu from F11 to F6, which both opens and closes it.
            using (var g = new GameSession(dir => File.WriteAllText(Path.Combine(dir, "scripts\\VicePoint.ini"), "[Keybinds]\nPreviewMenuKey = F6\n")))
            {
                Assert.DoesNotContain(g.Run("key F11"), l => l.StartsWith("[menu] Vice Preview"));
                Assert.Contains("[menu] Vice Preview | HUD PREVIEWS", g.Run("key F6"));
                Assert.Contains("[menu closed] Vice Preview", g.Run("key F6"));
            }
        }
    }
}
