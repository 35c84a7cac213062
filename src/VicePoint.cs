/*
 * Draws a custom crosshair and hit markers from the "VicePoint" streamed texture dictionary,
 * replacing the stock reticle for pistols, shotguns, SMGs, MGs and assault rifles. OnTick runs
 * each frame and returns early until the player is alive and the textures are loaded. It then
 * updates two pieces of shared state, the recoil values and the active hit type with its timer,
 * and passes them to the per-group draw methods. While ViceMenu.IsMenuOpen is set, it skips all of
 * this and draws a static preview chosen by ViceMenu.ActivePreview. Every size is given in pixels
 * of a 1080-pixel-high screen and goes through DrawSprite, which corrects the width for the aspect
 * ratio.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;

public class VicePoint : Script
{
    private const string TXD = "VicePoint";
    /// <summary>
    /// Bone ids compared against the result of GET_PED_LAST_DAMAGE_BONE; a hit on either one counts
    /// as a headshot when it kills.
    /// </summary>
    private const int HEAD_BONE = 31086;
    private const int NECK_BONE = 39317;
    /// <summary>
    /// These settings are public and static, so any code can change them between ticks; LoadConfig
    /// and SaveConfig move them to and from the INI file.
    /// </summary>
    public static bool EnableVehicleCross = true;
    public static bool AlwaysShowAimDot = true;
    public static float BaseIdleScalePx = 550.0f;
    public static float BaseRecoilScalePx = 400.0f;

    public static float XMarkerStartSizePx = 350.0f;
    public static float XMarkerSizePx = 450.0f;
    public static float HitDisplayDuration = 0.22f;

    public static float PistolBaseOffsetPx = 5.0f;
    public static float PistolRecoilOffsetPx = 15.0f;
    public static float ShotgunBaseOffsetPx = 25.0f;
    public static float ShotgunRecoilOffsetPx = 50.0f;
    public static float ArBaseRatio = 0.1f;
    public static float ArRecoilRatio = 0.6f;
    public static float ArHipDotRatio = 0.05f;
    public static float ArAdsShrinkRatio = 0.2f;
    public static float ArAdsShrinkDuration = 0.4f;

    private const string INI_PATH = "scripts\\VicePoint.ini";
    /// <summary>
    /// Raw recoil state: it jumps to 1 on each shot and falls linearly toward 0 once firing stops.
    /// </summary>
    private float _recoilProgress = 0f;
    /// <summary>
    /// Smoothed copy of _recoilProgress that drives the reticle spread; it lags the raw value
    /// instead of jumping.
    /// </summary>
    private float _smoothRecoil = 0f;
    private bool _wasAiming = false;
    /// <summary>
    /// Seconds left in the ADS shrink animation. It is set to ArAdsShrinkDuration when aiming
    /// starts and forced to 0 whenever the player is not aiming.
    /// </summary>
    private float _adsTimer = 0f;
    /// <summary>
    /// Seconds left to show the hit marker; when it reaches zero, _activeHitType is reset to None.
    /// </summary>
    private float _hitMarkerTimer = 0f;
    private HitType _activeHitType = HitType.None;
    /// <summary>
    /// Game time, in milliseconds, before which UpdateHits skips the ped scan.
    /// </summary>
    private int _nextHitScanTime = 0;
    /// <summary>
    /// The view counts as scoped only when the gameplay camera FOV falls below this value, so no
    /// crosshair is drawn over a scope.
    /// </summary>
    private const float SCOPE_FOV = 42.0f;

    /// <summary>
    /// Hit-marker kinds. Headshot and LethalBody are never downgraded to BodyHit while a marker is
    /// still showing.
    /// </summary>
    private enum HitType
    {
        None,
        BodyHit,
        LethalBody,
        Headshot
    }

    public VicePoint()
    {
        LoadConfig();
        base.Tick += OnTick;
    }

    /// <summary>
    /// Each key falls back to the same default as its field initializer when it is missing, so an
    /// absent INI file gives the built-in values.
    /// </summary>
    public static void LoadConfig()
    {
        ScriptSettings config = ScriptSettings.Load(INI_PATH);
        EnableVehicleCross = config.GetValue<bool>("General", "EnableVehicleCross", true);
        AlwaysShowAimDot = config.GetValue<bool>("General", "AlwaysShowAimDot", true);
        BaseIdleScalePx = config.GetValue<float>("General", "BaseIdleScalePx", 550.0f);
        BaseRecoilScalePx = config.GetValue<float>("General", "BaseRecoilScalePx", 400.0f);
        XMarkerStartSizePx = config.GetValue<float>("General", "XMarkerStartSizePx", 350.0f);
        XMarkerSizePx = config.GetValue<float>("General", "XMarkerSizePx", 450.0f);
        HitDisplayDuration = config.GetValue<float>("General", "HitDisplayDuration", 0.22f);
        PistolBaseOffsetPx = config.GetValue<float>("Pistol", "PistolBaseOffsetPx", 5.0f);
        PistolRecoilOffsetPx = config.GetValue<float>("Pistol", "PistolRecoilOffsetPx", 15.0f);
        ShotgunBaseOffsetPx = config.GetValue<float>("Shotgun", "ShotgunBaseOffsetPx", 25.0f);
        ShotgunRecoilOffsetPx = config.GetValue<float>("Shotgun", "ShotgunRecoilOffsetPx", 50.0f);
        ArBaseRatio = config.GetValue<float>("Rifle", "ArBaseRatio", 0.1f);
        ArRecoilRatio = config.GetValue<float>("Rifle", "ArRecoilRatio", 0.6f);
        ArHipDotRatio = config.GetValue<float>("Rifle", "ArHipDotRatio", 0.05f);
        ArAdsShrinkRatio = config.GetValue<float>("Rifle", "ArAdsShrinkRatio", 0.2f);
        ArAdsShrinkDuration = config.GetValue<float>("Rifle", "ArAdsShrinkDuration", 0.4f);
    }

    /// <summary>
    /// Loads the current file first and overwrites only these keys before saving, so other sections
    /// in the same INI are written back as well.
    /// </summary>
    public static void SaveConfig()
    {
        ScriptSettings config = ScriptSettings.Load(INI_PATH);
        config.SetValue("General", "EnableVehicleCross", EnableVehicleCross);
        config.SetValue("General", "AlwaysShowAimDot", AlwaysShowAimDot);
        config.SetValue("General", "BaseIdleScalePx", BaseIdleScalePx);
        config.SetValue("General", "BaseRecoilScalePx", BaseRecoilScalePx);
        config.SetValue("General", "XMarkerStartSizePx", XMarkerStartSizePx);
        config.SetValue("General", "XMarkerSizePx", XMarkerSizePx);
        config.SetValue("General", "HitDisplayDuration", HitDisplayDuration);
        config.SetValue("Pistol", "PistolBaseOffsetPx", PistolBaseOffsetPx);
        config.SetValue("Pistol", "PistolRecoilOffsetPx", PistolRecoilOffsetPx);
        config.SetValue("Shotgun", "ShotgunBaseOffsetPx", ShotgunBaseOffsetPx);
        config.SetValue("Shotgun", "ShotgunRecoilOffsetPx", ShotgunRecoilOffsetPx);
        config.SetValue("Rifle", "ArBaseRatio", ArBaseRatio);
        config.SetValue("Rifle", "ArRecoilRatio", ArRecoilRatio);
        config.SetValue("Rifle", "ArHipDotRatio", ArHipDotRatio);
        config.SetValue("Rifle", "ArAdsShrinkRatio", ArAdsShrinkRatio);
        config.SetValue("Rifle", "ArAdsShrinkDuration", ArAdsShrinkDuration);
        config.Save();
    }

    private void OnTick(object sender, EventArgs e)
    {
        Ped player = Game.Player.Character;
        if (player == null || !player.IsAlive) return;

        // Until the texture dictionary is loaded, nothing is drawn and the stock reticle stays
        // visible; the request is repeated on each tick until the dictionary loads.
        if (!Function.Call<bool>(Hash.HAS_STREAMED_TEXTURE_DICT_LOADED, TXD))
        {
            Function.Call(Hash.REQUEST_STREAMED_TEXTURE_DICT, TXD, true);
            return;
        }

        float lastFrame = Game.LastFrameTime;
        // A NaN ratio or one of 0.1 or less would make sprite widths and offsets blow up, so 16:9
        // is used instead.
        float ar = Function.Call<float>(Hash.GET_ASPECT_RATIO, false);
        if (float.IsNaN(ar) || ar <= 0.1f)
        {
            ar = 16.0f / 9.0f;
        }

        PointF screenCenter = new PointF(0.5f, 0.5f);

        // The menu preview returns before recoil and hit updates run, so those timers pause while
        // the menu is open.
        if (ViceMenu.IsMenuOpen)
        {
            RenderIsolatedPreview(screenCenter, ar);
            return;
        }

        Weapon currentWeapon = player.Weapons.Current;
        if (currentWeapon == null || currentWeapon.Hash == WeaponHash.Unarmed || !currentWeapon.IsPresent) return;
        
        bool isSupportedWeapon =
            currentWeapon.Group == WeaponGroup.Pistol ||
            currentWeapon.Group == WeaponGroup.SMG ||
            currentWeapon.Group == WeaponGroup.Shotgun ||
            currentWeapon.Group == WeaponGroup.MG ||
            currentWeapon.Group == WeaponGroup.AssaultRifle;

        bool inVehicle = player.IsInVehicle();
        bool isDriveBy = false;
        if (inVehicle)
        {
            if (!EnableVehicleCross) return;
            // In a vehicle the crosshair appears only while aiming or shooting, and only for
            // pistols and SMGs; any other case returns before the stock reticle is hidden.
            isDriveBy = Game.IsControlPressed(Control.Aim) || Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player) || player.IsShooting;
            if (!isDriveBy) return;
            if (currentWeapon.Group != WeaponGroup.Pistol && currentWeapon.Group != WeaponGroup.SMG) return;
        }

        if (isSupportedWeapon)
        {
            // The stock reticle is hidden only for groups that get a custom crosshair, here past the
            // vehicle rules above, so a vehicle weapon with no custom crosshair keeps the game's own.
            Function.Call(Hash.HIDE_HUD_COMPONENT_THIS_FRAME, 14);
        }

        // Recoil and hits update on every tick that reaches this point, even when the current
        // weapon is not supported.
        UpdateRecoil(player, lastFrame);
        UpdateHits(player, lastFrame);

        bool isAiming = inVehicle ? isDriveBy : (Game.IsControlPressed(Control.Aim) || Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player));
        // Residual recoil above 0.01 keeps the reticle in its firing state for a short time after
        // the last shot, while the spread settles.
        bool isFiring = (player.IsShooting) || (_smoothRecoil > 0.01f);

        // The rising edge of aiming, true now and false on the last tick, restarts the shrink
        // animation. Letting go of aim cancels it, so the next aim starts from full length.
        if (isAiming && !_wasAiming) { _adsTimer = ArAdsShrinkDuration; }
        else if (!isAiming) { _adsTimer = 0.0f; }
        if (_adsTimer > 0.0f) { _adsTimer -= lastFrame; if (_adsTimer < 0.0f) _adsTimer = 0.0f; }
        _wasAiming = isAiming;

        int camViewMode = Function.Call<int>(Hash.GET_FOLLOW_PED_CAM_VIEW_MODE);
        float camFov = Function.Call<float>(Hash.GET_GAMEPLAY_CAM_FOV);
        // View mode 4 together with a FOV under SCOPE_FOV counts as scoped. Only the weapon
        // reticle is skipped; the hit marker below is still drawn.
        bool isScoped = ((camViewMode == 4) && isAiming && (camFov < SCOPE_FOV));

        Color reticleColor = Color.FromArgb(255, 255, 255, 255);

        if (isSupportedWeapon && !isScoped)
        {
            // On foot, the pistol, shotgun or rifle reticle is always shown while AlwaysShowAimDot
            // is true. Otherwise it appears only while aiming or while recoil is still settling.
            bool shouldDraw = inVehicle ? isDriveBy : (isAiming || AlwaysShowAimDot || isFiring);
            if (shouldDraw)
            {
                switch (currentWeapon.Group)
                {
                    case WeaponGroup.Pistol: DrawPistol(screenCenter, ar, reticleColor, _smoothRecoil); break;
                    case WeaponGroup.Shotgun: DrawShotgun(screenCenter, ar, reticleColor, _smoothRecoil); break;
                    case WeaponGroup.SMG:
                    case WeaponGroup.MG:
                    case WeaponGroup.AssaultRifle: DrawRifle(screenCenter, ar, reticleColor, _smoothRecoil, isAiming, isFiring, _adsTimer); break;
                }
            }
        }

        DrawAnimatedHitmarker(screenCenter, ar, _activeHitType, _hitMarkerTimer);
    }

    /// <summary>
    /// Returns the radius, in world units, around the player in which hit detection looks for peds.
    /// It is larger for long-range groups, and zero, which turns the scan off, with no weapon or
    /// when unarmed.
    /// </summary>
    private float GetOptimalHitScanRadius(Ped player)
    {
        Weapon weapon = player.Weapons.Current;
        if (weapon == null || weapon.Hash == WeaponHash.Unarmed) return 0.0f;
        switch (weapon.Group)
        {
            case WeaponGroup.Unarmed: case WeaponGroup.Melee: return 5.0f;
            case WeaponGroup.Pistol: case WeaponGroup.Shotgun: return 45.0f;
            case WeaponGroup.SMG: return 65.0f;
            case WeaponGroup.AssaultRifle: case WeaponGroup.MG: return 120.0f;
            case WeaponGroup.Sniper: case WeaponGroup.Heavy: return 220.0f;
            default: return 80.0f;
        }
    }

    /// <summary>
    /// Counts down the marker timer, then scans nearby peds at most once every 60 ms of game time.
    /// A ped that the player damaged sets the marker type and restarts the timer.
    /// </summary>
    private void UpdateHits(Ped player, float dt)
    {
        // The countdown runs before the throttle check, so the marker fades smoothly on ticks that
        // skip the scan.
        if (_hitMarkerTimer > 0f) { _hitMarkerTimer -= dt; if (_hitMarkerTimer <= 0f) _activeHitType = HitType.None; }
        if (Game.GameTime < _nextHitScanTime) return;
        _nextHitScanTime = Game.GameTime + 60;

        float scanRadius = GetOptimalHitScanRadius(player);
        if (scanRadius <= 0f) return;

        Ped[] nearbyPeds = World.GetNearbyPeds(player.Position, scanRadius);
        Vector3 camDir = GameplayCamera.Direction;
        Vector3 playerPos = player.Position;

        for (int i = 0; i < nearbyPeds.Length; i++)
        {
            Ped target = nearbyPeds[i];
            if (target == null || !target.Exists() || target == player) continue;

            Vector3 toPed = (target.Position - playerPos).Normalized;
            // Skips peds outside a cone of about 60 degrees around the camera direction (dot
            // product below 0.5), so damage done behind the camera shows no marker.
            if (Vector3.Dot(camDir, toPed) < 0.5f) continue;

            if (Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, target.Handle, player.Handle, true))
            {
                OutputArgument hitBoneOutput = new OutputArgument();
                Function.Call(Hash.GET_PED_LAST_DAMAGE_BONE, target.Handle, hitBoneOutput);
                int hitBone = hitBoneOutput.GetResult<int>();

                bool isDead = target.IsDead || target.Health <= 0;
                bool isHeadOrNeck = (hitBone == HEAD_BONE) || (hitBone == NECK_BONE);

                // A kill sets Headshot or LethalBody. A non-lethal hit does not replace one of
                // those while it is showing, but it does restart the timer and so keeps it visible
                // longer.
                if (isDead) _activeHitType = isHeadOrNeck ? HitType.Headshot : HitType.LethalBody;
                else if (_activeHitType != HitType.Headshot && _activeHitType != HitType.LethalBody) _activeHitType = HitType.BodyHit;

                _hitMarkerTimer = HitDisplayDuration;
                // Clearing the damage record stops the next scan, 60 ms later, from counting the
                // same hit again.
                Function.Call(Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY, target.Handle);
            }
        }
    }

    /// <summary>
    /// Reloading resets both values at once, so the reticle snaps back to its rest size.
    /// </summary>
    private void UpdateRecoil(Ped player, float dt)
    {
        if (player.IsReloading) { _recoilProgress = 0.0f; _smoothRecoil = 0.0f; return; }
        if (player.IsShooting) { _recoilProgress = 1.0f; }
        else if (_recoilProgress > 0.0f) { _recoilProgress = Math.Max(0.0f, _recoilProgress - (dt * 5.0f)); }
        float speed = player.IsShooting ? 15.0f : 8.0f;
        // Exponential smoothing toward the raw value. Example: at dt 0.016 while shooting, the
        // factor is 0.24, so smooth goes from 0 to 0.24 on the first frame. Without shooting, the
        // raw value decays 5 per second, from 1 to 0 in 0.2 s.
        _smoothRecoil += (_recoilProgress - _smoothRecoil) * Math.Min(1.0f, dt * speed);
    }

    private void DrawPistol(PointF center, float ar, Color col, float rec)
    {
        // Pixel sizes are divided by 1080 to give a fraction of screen height. Example: at rest,
        // size is 550/1080 ≈ 0.509 and offset is 5/1080 ≈ 0.0046.
        float size = (BaseIdleScalePx + (BaseRecoilScalePx * Ease(rec))) / 1080.0f;
        float offset = (PistolBaseOffsetPx + (PistolRecoilOffsetPx * Ease(rec))) / 1080.0f;
        DrawSprite("cross_line", center.X, center.Y + offset, size, 0.0f, ar, col);
        // Horizontal offsets are divided by the aspect ratio so the gap matches the vertical one
        // on screen. The three lines are rotated 0, 90 and 270 degrees around the centre.
        DrawSprite("cross_line", center.X - (offset / ar), center.Y, size, 90.0f, ar, col);
        DrawSprite("cross_line", center.X + (offset / ar), center.Y, size, 270.0f, ar, col);
    }

    private void DrawShotgun(PointF center, float ar, Color col, float rec)
    {
        float size = (BaseIdleScalePx + (BaseRecoilScalePx * Ease(rec))) / 1080.0f;
        float offset = (ShotgunBaseOffsetPx + (ShotgunRecoilOffsetPx * Ease(rec))) / 1080.0f;
        // The two shotgun brackets are mirrored by a 180-degree rotation and move apart as recoil
        // grows.
        DrawSprite("cross_par", center.X - (offset / ar), center.Y, size, 0.0f, ar, col);
        DrawSprite("cross_par", center.X + (offset / ar), center.Y, size, 180.0f, ar, col);
    }

    private void DrawRifle(PointF center, float ar, Color col, float rec, bool isAiming, bool isFiring, float adsTimer)
    {
        // Firing takes priority over the ADS animation. Example: aiming with adsTimer 0.2 of 0.4
        // gives tAds 0.5 and Ease 0.75, so ratio is 0.6 − 0.4 × 0.75 = 0.3, a size of 550 × 0.3 /
        // 1080 ≈ 0.153.
        if (isAiming || isFiring)
        {
            float ratio;
            // Reversed transition curve: starts from large spread and shrinks gracefully into ADS target bounds
            if (isAiming && !isFiring && adsTimer > 0f)
            {
                float tAds = 1f - (adsTimer / ArAdsShrinkDuration); // 0 to 1
                ratio = ArRecoilRatio - ((ArRecoilRatio - ArAdsShrinkRatio) * Ease(tAds));
            }
            else if (isAiming && !isFiring)
            {
                ratio = ArAdsShrinkRatio;
            }
            else
            {
                // Recoil spreads linearly from the ADS ratio when aiming, or from the base ratio
                // from the hip, up to ArRecoilRatio at full recoil.
                float hipTarget = isAiming ? ArAdsShrinkRatio : ArBaseRatio;
                ratio = hipTarget + ((ArRecoilRatio - hipTarget) * rec);
            }

            float size = (BaseIdleScalePx * ratio) / 1080.0f;
            DrawSprite("cross_ar", center.X, center.Y, size, 0.0f, ar, col);
        }
        else
        {
            // With no aim and no recoil, only the small hip dot is drawn.
            float size = (BaseIdleScalePx * ArHipDotRatio) / 1080.0f;
            DrawSprite("cross_ar_dot", center.X, center.Y, size, 0.0f, ar, col);
        }
    }

    /// <summary>
    /// Draws one reticle or marker at rest, with recoil 0 and full size, for the menu preview.
    /// Targets that are not listed fall back to the rifle hip dot.
    /// </summary>
    private void RenderIsolatedPreview(PointF center, float ar)
    {
        Color white = Color.FromArgb(255, 255, 255, 255);
        switch (ViceMenu.ActivePreview)
        {
            case ViceMenu.PreviewTarget.PistolReticle:
                DrawPistol(center, ar, white, 0.0f);
                break;
            case ViceMenu.PreviewTarget.ShotgunReticle:
                DrawShotgun(center, ar, white, 0.0f);
                break;
            case ViceMenu.PreviewTarget.RifleReticle:
                float coreSizePx = BaseIdleScalePx * ArHipDotRatio;
                // The rifle preview overlays three layers: the hip dot, the ADS ring, and the
                // full-recoil ring at alpha 100 to show the spread range.
                DrawSprite("cross_ar_dot", center.X, center.Y, coreSizePx / 1080.0f, 0.0f, ar, Color.FromArgb(255, white.R, white.G, white.B));
                
                float adsSizePx = BaseIdleScalePx * ArAdsShrinkRatio;
                DrawSprite("cross_ar", center.X, center.Y, adsSizePx / 1080.0f, 0.0f, ar, Color.FromArgb(255, white.R, white.G, white.B));
                
                float recoilSizePx = BaseIdleScalePx * ArRecoilRatio;
                DrawSprite("cross_ar", center.X, center.Y, recoilSizePx / 1080.0f, 0.0f, ar, Color.FromArgb(100, white.R, white.G, white.B)); 
                break;
            case ViceMenu.PreviewTarget.HitWhite:
                DrawSprite("x_white", center.X, center.Y, XMarkerSizePx / 1080.0f, 0.0f, ar, Color.White);
                break;
            case ViceMenu.PreviewTarget.HitYellow:
                DrawSprite("x_yellow", center.X, center.Y, XMarkerSizePx / 1080.0f, 0.0f, ar, Color.White);
                break;
            case ViceMenu.PreviewTarget.HitRed:
                DrawSprite("x_red", center.X, center.Y, XMarkerSizePx / 1080.0f, 0.0f, ar, Color.White);
                break;
            default:
                DrawRifle(center, ar, white, 0.0f, false, false, 0f);
                break;
        }
    }

    /// <summary>
    /// Grows the marker from XMarkerStartSizePx to XMarkerSizePx over its first 0.1 s, fades it in
    /// over 0.04 s and fades it out over the last 0.08 s of its timer.
    /// </summary>
    private void DrawAnimatedHitmarker(PointF center, float ar, HitType type, float timer)
    {
        if (timer <= 0.0f || type == HitType.None) return;
        string spriteName = "";
        switch (type)
        {
            case HitType.BodyHit: spriteName = "x_white"; break;
            case HitType.LethalBody: spriteName = "x_yellow"; break;
            case HitType.Headshot: spriteName = "x_red"; break;
            default: return;
        }

        // Example with a duration of 0.22: at elapsed 0.02, t is 0.2, Ease gives 0.36, size is 350
        // + 100 × 0.36 = 386 px, and alpha is 0.5, which becomes 127.
        float elapsed = HitDisplayDuration - timer;
        float t = Math.Min(1.0f, elapsed / 0.1f);
        float sizePx = XMarkerStartSizePx + ((XMarkerSizePx - XMarkerStartSizePx) * Ease(t));
        float alphaFloat = 1.0f;
        // The fade-in branch is checked first, so it takes over whenever a very short duration
        // makes the two windows overlap.
        if (elapsed < 0.04f) { alphaFloat = elapsed / 0.04f; }
        else if (timer < 0.08f) { alphaFloat = Math.Max(0.0f, timer / 0.08f); }
        int finalAlpha = (int)(255.0f * alphaFloat);
        // Drawing is skipped once the alpha truncates to 0.
        if (finalAlpha <= 0) return;

        DrawSprite(spriteName, center.X, center.Y, sizePx / 1080.0f, 0.0f, ar, Color.FromArgb(finalAlpha, 255, 255, 255));
    }

    private void DrawSprite(string name, float x, float y, float size, float rot, float ar, Color col)
    {
        // Height is the given fraction of the screen, and dividing the width by the aspect ratio
        // keeps the sprite square. Example: 0.509 at 16:9 gives a width of about 0.286.
        float w = size / ar;
        float h = size;
        Function.Call(Hash.DRAW_SPRITE, TXD, name, x, y, w, h, rot, col.R, col.G, col.B, col.A);
    }

    /// <summary>
    /// Ease-out curve: 0 maps to 0 and 1 maps to 1, and 0.5 maps to 0.75, so changes start fast and
    /// settle slowly.
    /// </summary>
    private float Ease(float t) { return 1.0f - ((1.0f - t) * (1.0f - t)); }
}
