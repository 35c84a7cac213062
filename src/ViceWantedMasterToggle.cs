/*
 * Draws a six-slot wanted-star row from VicePoint sprites in place of the game's stars, adds a
 * visual sixth star once the player has held five or more stars for 90 seconds, and hides ammo and
 * cash while wanted. OnTick gates everything on Enabled: while it reads true the tick only clears
 * the radar flag and returns. Otherwise it calls a raw-hash native once, runs the countdown before
 * the playing/dead/arrested early return so that state can reset, and then draws. The countdown
 * and the drawing share _sixthStarVisualActive.
 */
using System;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.UI;
using GTA.Native;

public class ViceWantedMasterToggle : Script
{
    private const string INI_PATH = @"scripts\ViceWanted.ini";

    private const int HUD_COMPONENT_WANTED_STARS = 1;
    private const int SIXTH_STAR_COUNTDOWN_MS = 90000;
    private bool _sixthStarVisualActive = false;
    private bool _hasEnforcedVanillaRadar = false;

    // Base Vanilla Resources
    private const int HUD_COMPONENT_WEAPON_AMMO = 2;
    private const int HUD_COMPONENT_CASH = 3;

    /// <summary>
    /// The getter returns true unconditionally, and any assignment, whatever its value, sets
    /// ViceWanted2.MasterEnabled to true.
    /// </summary>
    public static bool Enabled 
    { 
        get { return true; } 
        set { ViceWanted2.MasterEnabled = true; } 
    }

    public static void LoadConfig()
    {
        // A missing key defaults to true, and any exception while loading also falls back to true.
        try { Enabled = GTA.ScriptSettings.Load(INI_PATH).GetValue<bool>("Master", "EnableWantedSystem", true); }
        catch { Enabled = true; }
    }

    public static void SaveConfig()
    {
        // Any exception during load, set or save is swallowed, so a failed write is silent.
        try { 
            var s = GTA.ScriptSettings.Load(INI_PATH); 
            s.SetValue("Master", "EnableWantedSystem", Enabled); 
            s.Save(); 
        } catch {}
    }

    private void DrawVanillaStyleStars()
    {
        // The sixth star is visual only: with five real stars and the countdown finished, all six
        // slots are filled.
        int wantedLevel = Game.Player.WantedLevel + (_sixthStarVisualActive ? 1 : 0);
        if (wantedLevel <= 0) return;

        // Streams in the VicePoint texture dictionary holding the star sprites
        if (!Function.Call<bool>(Hash.HAS_STREAMED_TEXTURE_DICT_LOADED, "VicePoint"))
        {
            Function.Call(Hash.REQUEST_STREAMED_TEXTURE_DICT, "VicePoint", true);
            // Nothing is drawn on this call while the dictionary streams in, and later calls
            // repeat the check until it reports loaded.
            return;
        }

        // Hides vanilla wanted stars so they don't overlap
        Function.Call(Hash.HIDE_HUD_COMPONENT_THIS_FRAME, HUD_COMPONENT_WANTED_STARS);

        // Width and spacing are also divided by the aspect ratio so the sprite stays square. For
        // example, 32 px gives a height of about 0.0296, and at 16:9 (about 1.778) a width of
        // about 0.0167.
        float aspectRatio = Function.Call<float>(Hash.GET_ASPECT_RATIO, false);

        // Convert pixel parameters to percentages (base resolution is 1080p)
        float starWidth  = ViceWanted2.StarSizePx / 1080f / aspectRatio;
        float starHeight = (ViceWanted2.StarSizePx / 1080f);
        float spacing   = ViceWanted2.StarSpacingPx / 1080f / aspectRatio; // Compensate spacing for the screen aspect ratio
        float starY     = ViceWanted2.StarPosY;

        // Slot 0 sits at StarPosX and each later slot steps one spacing to the left, so filled
        // stars grow from the right: wanted level 3 fills slots 0 to 2, the three rightmost.
        for (int i = 0; i < 6; i++)
        {
            float finalX = ViceWanted2.StarPosX - (i * spacing);
            float finalY = starY;

            // 1. Always draw the translucent background star layer
            Function.Call(Hash.DRAW_SPRITE, 
                "VicePoint", "star_bg", 
                finalX, finalY, starWidth, starHeight, 0f,
                255, 255, 255, 140);

            // 2. Only draw the solid WHITE star layer if wanted level is active
            if (i < wantedLevel)
            {
                Function.Call(Hash.DRAW_SPRITE, 
                    "VicePoint", "star_solid_white", 
                    finalX, finalY, starWidth, starHeight, 0f,
                    255, 255, 255, 255);
            }
        }

    }


    /// <summary>
    /// Game time at which the current unbroken run at five or more stars began; -1 means no run is
    /// being timed.
    /// </summary>
    private int _fiveStarSinceGameTime = -1;

    private void ProcessSixthStarCountdown(bool isPlaying, bool isDead, bool isArrested)
    {
        int wantedLevel = Game.Player.WantedLevel;
        // Any break in the run restarts the 90-second wait from zero and removes the sixth star.
        if (!isPlaying || isDead || isArrested || wantedLevel < 5)
        {
            _fiveStarSinceGameTime = -1;
            _sixthStarVisualActive = false;
            return;
        }

        if (_fiveStarSinceGameTime < 0)
        {
            _fiveStarSinceGameTime = Game.GameTime;
        }

        // This fires once per run: a run starting at 10000 ms activates at 100000 ms, and the flag
        // keeps the notification from repeating.
        if (!_sixthStarVisualActive && (Game.GameTime - _fiveStarSinceGameTime) >= SIXTH_STAR_COUNTDOWN_MS)
        {
            _sixthStarVisualActive = true;
            GTA.UI.Notification.Show("~r~Maximum Response:~s~ Every available unit is now converging on your position.");
        }
    }

    public ViceWantedMasterToggle()
    {
        LoadConfig();
        Tick += OnTick;
    }

    private void OnTick(object sender, EventArgs e)
    {
        if (Enabled)
        {
            // Clearing the flag makes the raw-hash native run again the next time Enabled reads
            // false.
            _hasEnforcedVanillaRadar = false;
            return;
        }

        if (!_hasEnforcedVanillaRadar)
        {
            _hasEnforcedVanillaRadar = true;
            Function.Call((GTA.Native.Hash)0x43286D561B72B8BF, true);
        }


        bool isPlaying = Function.Call<bool>(Hash.IS_PLAYER_PLAYING, Game.Player.Handle);
        Ped player = Game.Player.Character;
        // A missing or nonexistent character counts as dead.
        bool isDead = (player == null || !player.Exists() || player.IsDead);
        bool isArrested = Function.Call<bool>(Hash.IS_PLAYER_BEING_ARRESTED, Game.Player.Handle);

        ProcessSixthStarCountdown(isPlaying, isDead, isArrested);

        if (!isPlaying || isDead || isArrested) return;

        DrawVanillaStyleStars();

        // Only real stars count here; the visual sixth star alone does not hide ammo and cash.
        if (Game.Player.WantedLevel > 0)
        {
            Function.Call(Hash.HIDE_HUD_COMPONENT_THIS_FRAME, HUD_COMPONENT_WEAPON_AMMO);
            Function.Call(Hash.HIDE_HUD_COMPONENT_THIS_FRAME, HUD_COMPONENT_CASH);
        }
    }

}
