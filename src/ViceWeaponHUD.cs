/*
 * Draws a weapon HUD every tick for the player's current weapon: a right-aligned "clip / reserve"
 * ammo count and an icon sprite from a streamed texture dictionary, falling back to the weapon's
 * name as text when no icon can be drawn. Positions and sizes are public static properties that
 * LoadConfig fills from the INI file and SaveConfig writes back. Vertical positions switch among
 * three layouts, picked by PreviewState or, in Live mode, by the wanted and evidence flags read
 * from ViceWanted2. Construction loads the config, renames cached icon files to the names the tick
 * looks up, then attaches the tick handler.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Native;
using GTA.Math;

public class ViceWeaponHUD : Script
{
    /// <summary>
    /// Texture dictionary that OnTick requests and draws from; icons inside it are looked up as
    /// "wt_" plus the lowercased weapon enum name.
    /// </summary>
    private const string TXD = "ViceWeapons";

    private const string INI_PATH = "scripts\\ViceWeaponHUD.ini";
    private const string CACHE_DIR = "scripts\\ViceWeaponIcons";

    // SHOW/HIDE
    public static bool EnableWeaponHud = true;

    public enum WeaponHudPreviewState
    {
        Live,
        Default,
        WantedOnly,
        WantedEvidence
    }
    /// <summary>
    /// Live picks the layout from game state each tick; the other three values force that layout
    /// regardless of game state.
    /// </summary>
    public static WeaponHudPreviewState PreviewState = WeaponHudPreviewState.Live;

    // AMMO COUNT COORDS AND SCALING
    public static float AmmoPosX { get; set; } = 0.994f;
    public static float AmmoPosY { get; set; } = 0.015f;
    public static float AmmoTextScale { get; set; } = 0.55f;

    // AMMO COUNT COORDS (STATE-DEPENDENT)
    public static float AmmoPosY_Default { get; set; } = 0.015f;
    public static float AmmoPosY_Wanted { get; set; } = 0.047f;
    public static float AmmoPosY_Evidence { get; set; } = 0.080f;

    // ICON COORDS AND DIMENSIONS
    public static float IconPosX { get; set; } = 0.994f;
    public static float IconPosY { get; set; } = 0.059f;
    public static float IconWidth { get; set; } = 0.08f;
    public static float IconHeight { get; set; } = 0.04f;

    // ICON COORDS (STATE-DEPENDENT)
    public static float IconPosY_Default { get; set; } = 0.059f;
    public static float IconPosY_Wanted { get; set; } = 0.088f;
    public static float IconPosY_Evidence { get; set; } = 0.125f;

    /// <summary>
    /// Config is loaded and icons renamed before the tick is attached, so the first draw already
    /// uses configured positions.
    /// </summary>
    public ViceWeaponHUD()
    {
        LoadConfig();
        RenameDownloadedIconsToVanilla();
        Tick += OnTick;
    }

    public static void LoadConfig()
    {
        ScriptSettings config = ScriptSettings.Load(INI_PATH);

        EnableWeaponHud = config.GetValue<bool>("Main", "EnableWeaponHud", true);

        AmmoPosX = config.GetValue<float>("Ammo", "AmmoPosX", 0.987f);
        // The newer _Default key wins; if absent, the older AmmoPosY key is read, then 0.059.
        AmmoPosY = config.GetValue<float>("Ammo", "AmmoPosY_Default", config.GetValue<float>("Ammo", "AmmoPosY", 0.059f));
        AmmoPosY_Wanted = config.GetValue<float>("Ammo", "AmmoPosY_Wanted", 0.085f);
        AmmoPosY_Evidence = config.GetValue<float>("Ammo", "AmmoPosY_Evidence", 0.125f);
        AmmoTextScale = config.GetValue<float>("Ammo", "AmmoTextScale", 0.65f);

        IconPosX = config.GetValue<float>("Icon", "IconPosX", 0.994f);
        IconPosY = config.GetValue<float>("Icon", "IconPosY_Default", config.GetValue<float>("Icon", "IconPosY", 0.015f));
        IconPosY_Wanted = config.GetValue<float>("Icon", "IconPosY_Wanted", 0.04f);
        IconPosY_Evidence = config.GetValue<float>("Icon", "IconPosY_Evidence", 0.08f);
        IconWidth = config.GetValue<float>("Icon", "IconWidth", 0.080f);
        IconHeight = config.GetValue<float>("Icon", "IconHeight", 0.040f);
    }

    public static void SaveConfig()
    {
        // Loads the existing file first so the values below are set on top of what it already
        // holds before saving.
        ScriptSettings config = ScriptSettings.Load(INI_PATH);

        config.SetValue<bool>("Main", "EnableWeaponHud", EnableWeaponHud);

        config.SetValue<float>("Ammo", "AmmoPosX", AmmoPosX);
        // AmmoPosY is stored under the _Default key, which LoadConfig reads first, so a save
        // followed by a load returns the same value.
        config.SetValue<float>("Ammo", "AmmoPosY_Default", AmmoPosY);
        config.SetValue<float>("Ammo", "AmmoPosY_Wanted", AmmoPosY_Wanted);
        config.SetValue<float>("Ammo", "AmmoPosY_Evidence", AmmoPosY_Evidence);
        config.SetValue<float>("Ammo", "AmmoTextScale", AmmoTextScale);

        config.SetValue<float>("Icon", "IconPosX", IconPosX);
        config.SetValue<float>("Icon", "IconPosY_Default", IconPosY);
        config.SetValue<float>("Icon", "IconPosY_Wanted", IconPosY_Wanted);
        config.SetValue<float>("Icon", "IconPosY_Evidence", IconPosY_Evidence);
        config.SetValue<float>("Icon", "IconWidth", IconWidth);
        config.SetValue<float>("Icon", "IconHeight", IconHeight);

        config.Save();
    }

    /// <summary>
    /// Walks every WeaponHash value and, for a cached file named by the hash's unsigned decimal
    /// value, renames it to the "wt_" name OnTick uses. Nothing happens when the cache folder is
    /// absent.
    /// </summary>
    private void RenameDownloadedIconsToVanilla()
    {
        if (!System.IO.Directory.Exists(CACHE_DIR)) return;

        foreach (WeaponHash hash in Enum.GetValues(typeof(WeaponHash)))
        {
            uint hashVal = (uint)hash;
            string oldFileName = $"{hashVal.ToString()}.png";
            string oldPath = System.IO.Path.Combine(CACHE_DIR, oldFileName);

            if (System.IO.File.Exists(oldPath))
            {
                // Transform name based on the script's own formatting algorithm
                string nameLower = hash.ToString().ToLower();
                if (nameLower.EndsWith("mk2"))
                {
                    // Example: a name such as PistolMk2 becomes "pistolmk2", then "pistol_mk2",
                    // giving "wt_pistol_mk2.png". This must match the transform in OnTick.
                    nameLower = nameLower.Replace("mk2", "_mk2");
                }
                string newFileName = "wt_" + nameLower + ".png";
                string newPath = System.IO.Path.Combine(CACHE_DIR, newFileName);

                // Only rename if the target name does not already exist
                if (!System.IO.File.Exists(newPath))
                {
                    // A failed move is swallowed, leaving the numbered file in place to be tried
                    // again on the next start.
                    try
                    {
                        System.IO.File.Move(oldPath, newPath);
                    }
                    catch { }
                }
            }
        }
    }

    /// <summary>
    /// Live falls to the default branch. Evidence alone does nothing; it only moves the text lower
    /// when a wanted level is also present.
    /// </summary>
    public static float GetActiveAmmoPosY()
    {
        switch (PreviewState)
        {
            case WeaponHudPreviewState.Default: return AmmoPosY;
            case WeaponHudPreviewState.WantedOnly: return AmmoPosY_Wanted;
            case WeaponHudPreviewState.WantedEvidence: return AmmoPosY_Evidence;
            default:
                bool hasWanted = ViceWanted2.HasWantedLevel;
                bool hasEvidence = ViceWanted2.HasActiveEvidence;
                
                if (hasWanted && hasEvidence) return AmmoPosY_Evidence;
                if (hasWanted) return AmmoPosY_Wanted;
                return AmmoPosY;
        }
    }

    /// <summary>
    /// Same selection as GetActiveAmmoPosY, applied to the icon's Y values.
    /// </summary>
    public static float GetActiveIconPosY()
    {
        switch (PreviewState)
        {
            case WeaponHudPreviewState.Default: return IconPosY;
            case WeaponHudPreviewState.WantedOnly: return IconPosY_Wanted;
            case WeaponHudPreviewState.WantedEvidence: return IconPosY_Evidence;
            default:
                bool hasWanted = ViceWanted2.HasWantedLevel;
                bool hasEvidence = ViceWanted2.HasActiveEvidence;
                
                if (hasWanted && hasEvidence) return IconPosY_Evidence;
                if (hasWanted) return IconPosY_Wanted;
                return IconPosY;
        }
    }

    // -------------------------------------------------------
    //  LOAD CONFIG
    // -------------------------------------------------------
    public void LoadSettings()
    {
        // Reads both the older and the _Default keys into separate fields. An exception stops
        // reading, leaving later fields at their previous values.
        try
        {
            ScriptSettings config = ScriptSettings.Load(INI_PATH);

            EnableWeaponHud = config.GetValue<bool>("Main", "EnableWeaponHud", true);

            AmmoPosX = config.GetValue<float>("Ammo", "AmmoPosX", 0.994f);
            AmmoPosY = config.GetValue<float>("Ammo", "AmmoPosY", 0.015f);
            AmmoTextScale = config.GetValue<float>("Ammo", "AmmoTextScale", 0.55f);
            
            // Ammo State Coordinates
            AmmoPosY_Default = config.GetValue<float>("Ammo", "AmmoPosY_Default", 0.015f);
            AmmoPosY_Wanted = config.GetValue<float>("Ammo", "AmmoPosY_Wanted", 0.047f);
            AmmoPosY_Evidence = config.GetValue<float>("Ammo", "AmmoPosY_Evidence", 0.080f);

            IconPosX = config.GetValue<float>("Icon", "IconPosX", 0.994f);
            IconPosY = config.GetValue<float>("Icon", "IconPosY", 0.059f);
            IconWidth = config.GetValue<float>("Icon", "IconWidth", 0.080f);
            IconHeight = config.GetValue<float>("Icon", "IconHeight", 0.040f);

            // Icon State Coordinates
            IconPosY_Default = config.GetValue<float>("Icon", "IconPosY_Default", 0.059f);
            IconPosY_Wanted = config.GetValue<float>("Icon", "IconPosY_Wanted", 0.088f);
            IconPosY_Evidence = config.GetValue<float>("Icon", "IconPosY_Evidence", 0.125f);
        }
        catch { }
    }

    // -------------------------------------------------------
    //  MAIN LOOP
    // -------------------------------------------------------
    private void OnTick(object sender, EventArgs e)
    {
        if (!EnableWeaponHud)
            return;

        Ped playerPed = Game.Player.Character;
        if (playerPed == null || !playerPed.Exists())
            return;

        Weapon currentWeapon = playerPed.Weapons.Current;
        // Returning here skips all drawing for this tick, so the HUD disappears while unarmed or
        // without a weapon.
        if (currentWeapon == null || currentWeapon.Hash == WeaponHash.Unarmed || !currentWeapon.IsPresent)
            return;

        // -------------------------------------------------------
        //  READ BOTH VALUES
        // -------------------------------------------------------
        float currentPosYAmmo = GetActiveAmmoPosY();
        float currentPosYIcon = GetActiveIconPosY();

        int inClip = currentWeapon.AmmoInClip;
        int ammoTotal = currentWeapon.Ammo;
        // Example: Ammo 120 with 30 in the clip gives reserve 90 and the text "30 / 90". The clamp
        // keeps reserve at 0 if the total reads lower than the clip.
        int reserve = Math.Max(0, ammoTotal - inClip);

        // Either of these two group values blanks the text, which skips the ammo block below; the
        // icon is still drawn.
        bool isMeleeOrUnarmed = ((uint)currentWeapon.Group == 0xD49321D4) ||
                                ((uint)currentWeapon.Group == 0xA00FC1E4);

        string ammoText = isMeleeOrUnarmed ? "" : $"{inClip} / {reserve}";

        // -------------------------------------------------------
        //  TEXT WITH NATIVES
        // -------------------------------------------------------
        if (!string.IsNullOrEmpty(ammoText))
        {
            // These text settings apply only to the next text draw, so they must all come before
            // BEGIN/END_TEXT_COMMAND_DISPLAY_TEXT.
            Function.Call(Hash.SET_TEXT_FONT, 7);
            Function.Call(Hash.SET_TEXT_SCALE, AmmoTextScale, AmmoTextScale);
            Function.Call(Hash.SET_TEXT_COLOUR, 255, 255, 255, 240);
            Function.Call(Hash.SET_TEXT_RIGHT_JUSTIFY, true);
            // With right justification, the wrap's right edge at AmmoPosX makes the text end at
            // that x.
            Function.Call(Hash.SET_TEXT_WRAP, 0.0f, AmmoPosX);
            Function.Call(Hash.SET_TEXT_OUTLINE);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, ammoText);
            // USES THE STATE-SPECIFIC Y POSITION
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, AmmoPosX, currentPosYAmmo);
        }

        // -------------------------------------------------------
        //  ICON FROM GTA TXD
        // -------------------------------------------------------
        string weaponName = currentWeapon.Hash.ToString().ToLower();
        if (weaponName.EndsWith("mk2"))
        {
            weaponName = weaponName.Replace("mk2", "_mk2");
        }
        string iconTexture = "wt_" + weaponName;

        // The request is repeated every tick until the dictionary reports loaded; until then
        // control falls through to the name fallback.
        if (!Function.Call<bool>(Hash.HAS_STREAMED_TEXTURE_DICT_LOADED, TXD))
        {
            Function.Call(Hash.REQUEST_STREAMED_TEXTURE_DICT, TXD, true);
        }
        else
        {
            Vector3 dims = Function.Call<Vector3>(Hash.GET_TEXTURE_RESOLUTION, TXD, iconTexture);
            // Example with IconWidth 0.08 and IconHeight 0.04 on the 1280x720 reference: the
            // target box is 102.4x28.8 px. A 256x64 texture gives ratio min(0.4, 0.45) = 0.4, so
            // 102.4x25.6 px, or 0.08 x 0.0356 of the screen, keeping its aspect ratio.
            if (dims.X > 0 && dims.Y > 0)
            {
                float targetPixelsW = IconWidth * 1280.0f;
                float targetPixelsH = IconHeight * 720.0f;
                float scaleRatio = Math.Min(targetPixelsW / dims.X, targetPixelsH / dims.Y);
                float finalPixelsW = dims.X * scaleRatio;
                float finalPixelsH = dims.Y * scaleRatio;

                float finalW = finalPixelsW / 1280.0f;
                float finalH = finalPixelsH / 720.0f;

                // DRAW_SPRITE takes the sprite's centre, so subtracting half the width puts its
                // right edge at IconPosX; the Y offset uses the configured height, not the scaled
                // one.
                float drawX = IconPosX - (finalW / 2.0f);
                float drawY = currentPosYIcon + (IconHeight / 2.0f);

                Function.Call(Hash.DRAW_SPRITE, TXD, iconTexture, drawX, drawY, finalW, finalH, 0.0f, 255, 255, 255, 220);
                // A drawn sprite ends the tick so the name fallback below isn't also drawn.
                return;
            }
        }

        // -------------------------------------------------------
        //  Fallback: weapon name if missing in TXD
        // -------------------------------------------------------
        string fallbackText = currentWeapon.LocalizedName;
        // An empty localized name falls back to the enum name.
        if (string.IsNullOrEmpty(fallbackText))
            fallbackText = currentWeapon.Hash.ToString();

        Function.Call(Hash.SET_TEXT_FONT, 7);
        // The name is drawn at 70% of the ammo text scale, for example 0.65 becomes 0.455.
        Function.Call(Hash.SET_TEXT_SCALE, AmmoTextScale * 0.7f, AmmoTextScale * 0.7f);
        Function.Call(Hash.SET_TEXT_COLOUR, 200, 200, 200, 255);
        Function.Call(Hash.SET_TEXT_RIGHT_JUSTIFY, true);
        Function.Call(Hash.SET_TEXT_WRAP, 0.0f, IconPosX);
        Function.Call(Hash.SET_TEXT_OUTLINE);
        Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
        Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, fallbackText);
        // USES THE STATE-SPECIFIC Y POSITION
        Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, IconPosX, currentPosYIcon);
    }
}
