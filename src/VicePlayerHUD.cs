/*
 * Runs a per-tick player vitals and money overlay for the game through its scripting API. Each
 * tick with a live player, OnTick measures real elapsed time and runs health regen, bleeding,
 * armour and the slow-motion ability in that order, all of them changing the player through native
 * calls. It then draws the vitals rows and money rings from the streamed texture dictionary, using
 * smoothed percentages and alpha values kept in fields from frame to frame. Layout numbers are
 * public static fields that LoadConfig fills from an INI file and SaveConfig writes back. Bleed
 * state and the ability flag are static, so ApplyTourniquet and ApplyBandage change the same
 * values that ProcessBleeding and DrawHUD use.
 */
using GTA;
using GTA.Native;
using GTA.UI;
using System;
using System.Drawing;
using System.Windows.Forms;
using LemonUI;
using LemonUI.Menus;

/// <summary>
/// The constructor subscribes OnTick, OnKeyDown and OnAborted, and those three handlers are the
/// only entry points into the per-frame logic.
/// </summary>
public class VicePlayerHUD : Script
{
    // ==========================================
    // MASTER CONFIGURATION & INI SETTINGS
    // ==========================================
    private const string TXD = "VicePoint";
    /// <summary>
    /// Relative path passed to ScriptSettings.Load in both LoadConfig and SaveConfig, so reading
    /// and writing use the same file.
    /// </summary>
    private const string INI_PATH = "scripts\\VicePlayerHUD.ini";

    // --- HUD Layout & Master ---
    public static bool EnableHUD = true;
    /// <summary>
    /// When false, OnTick skips ProcessAbility, ends any running slowdown and re-enables the game's
    /// own special ability each tick, and DrawHUD hides the ability row.
    /// </summary>
    public static bool EnableAbility = true;
    /// <summary>
    /// Multiplies every vitals-row offset, size, bar dimension, stroke and row spacing in DrawHUD,
    /// but not HudAnchorX and HudAnchorY themselves.
    /// </summary>
    public static float MasterScale = 0.85f;
    /// <summary>
    /// Centre of the health circle as fractions of screen width and height; the other rows stack
    /// downward from HudAnchorY.
    /// </summary>
    public static float HudAnchorX = 0.064f;
    public static float HudAnchorY = 0.025f;
    /// <summary>
    /// Vertical gap per stacked row before MasterScale, e.g. 0.029 × 0.85 = 0.02465 of screen
    /// height.
    /// </summary>
    public static float RowSpacing = 0.029f;
    /// <summary>
    /// Circle height as a fraction of screen height; the width is divided by the aspect ratio so
    /// the sprite stays round, e.g. 0.3 / 1.7778 × 0.85 ≈ 0.143 wide by 0.255 tall at 16:9.
    /// </summary>
    public static float CircleSize = 0.3f;
    /// <summary>
    /// Inset between a bar's background and its fill on each side; the horizontal part is divided
    /// by the aspect ratio when drawn.
    /// </summary>
    public static float StrokeThickness = 0.002f;

    // --- Health Ring Options ---
    public static float HealthCircleOffsetX = 0.000f;
    public static float HealthCircleOffsetY = -0.015f;
    /// <summary>
    /// Icon size as a fraction of the circle size; each row's InnerScale works the same way, and a
    /// value above 1, like oxygen's 1.2, draws the icon larger than the circle.
    /// </summary>
    public static float HealthInnerScale = 0.95f;
    public static float HealthIconOffsetX = -0.003f;
    public static float HealthIconOffsetY = 0.018f;
    /// <summary>
    /// Shift of the bar's left edge from the circle's right edge; the negative default starts the
    /// bar inside the circle's sprite area.
    /// </summary>
    public static float HealthBarOffsetX = -0.130f;
    public static float HealthBarWidth = 0.125f;
    public static float HealthBarHeight = 0.016f;

    // --- Armor Ring Options ---
    public static float ArmorCircleOffsetX = 0.000f;
    public static float ArmorCircleOffsetY = -0.012f;
    public static float ArmorInnerScale = 0.980f;
    public static float ArmorIconOffsetX = -0.001f;
    public static float ArmorIconOffsetY = 0.002f;
    public static float ArmorBarOffsetX = -0.130f;
    public static float ArmorBarWidth = 0.125f;
    public static float ArmorBarHeight = 0.016f;

    // --- Ability Ring Options ---
    public static float AbilityCircleOffsetX = 0.000f;
    public static float AbilityCircleOffsetY = -0.012f;
    public static float AbilityInnerScale = 0.95f;
    public static float AbilityIconOffsetX = -0.003f;
    public static float AbilityIconOffsetY = -0.012f;
    public static float AbilityBarOffsetX = -0.130f;
    public static float AbilityBarWidth = 0.100f;
    public static float AbilityBarHeight = 0.016f;

    // --- Oxygen Ring Options ---
    public static float OxygenCircleOffsetX = 0.000f;
    public static float OxygenCircleOffsetY = -0.012f;
    public static float OxygenInnerScale = 1.200f;
    public static float OxygenIconOffsetX = 0.011f;
    public static float OxygenIconOffsetY = -0.037f;
    public static float OxygenBarOffsetX = -0.130f;
    public static float OxygenBarWidth = 0.125f;
    public static float OxygenBarHeight = 0.016f;

    // --- Money HUD Config ---
    public static float MoneyMasterScale = 1.000f;
    /// <summary>
    /// X where all three money rings sit when collapsed, and where the cash ring stays when
    /// expanded.
    /// </summary>
    public static float MoneyAnchorX = 0.5f;
    public static float MoneyAnchorY = 0.080f;
    /// <summary>
    /// Distance from the cash ring to the bank and loot rings when expanded, multiplied by
    /// MoneyMasterScale.
    /// </summary>
    public static float MoneySpacing = 0.120f;

    /// <summary>
    /// Scale for the points icon and its label, separate from MoneyMasterScale; the points icon
    /// does not slide with the expand animation, it only fades.
    /// </summary>
    public static float VpMasterScale = 1.000f;
    public static float VpAnchorX = 0.850f;
    public static float VpAnchorY = 0.080f;
    public static float VpTextOffsetY = 0.035f;

    public static float VpIconScale = 0.040f;
    public static float VpIconOffsetX = 0.000f;
    public static float VpIconOffsetY = 0.000f;

    /// <summary>
    /// Sprite height of the tinted background drawn first in DrawCustomMoneyRing; the Carc and Icon
    /// groups below work the same way, with offsets multiplied by the ring's scale.
    /// </summary>
    public static float CbgScale = 0.040f;
    public static float CbgOffsetX = 0.000f;
    public static float CbgOffsetY = 0.000f;

    public static float CarcScale = 0.040f;
    public static float CarcOffsetX = 0.000f;
    public static float CarcOffsetY = 0.000f;

    /// <summary>
    /// Distance of the fill dots from the ring centre. The Fill fields are reused: FillMinY is
    /// added to this radius, FillMinX and FillMaxX are the start and end angles in degrees, and
    /// FillMaxY is the dot size.
    /// </summary>
    public static float FillRadius = 0.016f;
    public static float FillOffsetX = 0.000f;
    public static float FillOffsetY = 0.000f;
    public static float FillMinX = 0.000f;
    public static float FillMinY = 0.000f;
    public static float FillMaxX = 360.000f;
    public static float FillMaxY = 0.006f;

    public static float IconScale = 0.040f;
    public static float IconOffsetX = 0.000f;
    public static float IconOffsetY = 0.000f;

    /// <summary>
    /// Text scale for both the ring labels and the points label, multiplied by the matching master
    /// scale; TextOffsetY is how far below ring centre the ring labels sit.
    /// </summary>
    public static float TextScale = 0.55f;
    public static float TextOffsetY = 0.035f;

    // Economic Limits for Ring calculations
    public static int MaxCleanCash = ViceData.MAX_CLEAN_CASH;
    /// <summary>
    /// These limits are copied from ViceData when the type is initialised and divide the balances
    /// in ProcessAndDrawMoneyHUD, so a balance at or above its limit shows a full ring.
    /// </summary>
    public static int MaxBankBalance = ViceData.MAX_BANK_BALANCE;
    public static int MaxDirtyLoot = ViceData.MAX_DIRTY_LOOT;

    // Money HUD Expand animations & timers
    private bool _moneyExpanded = false;
    /// <summary>
    /// Seconds left before the expanded money view closes by itself; OnKeyDown sets it to 10 on
    /// each expand and ProcessAndDrawMoneyHUD counts it down.
    /// </summary>
    private float _moneyTimer = 0.0f;
    private float _animAlpha = 0.0f;
    private bool _moneyInitialized = false;
    /// <summary>
    /// Current on-screen X of each ring, eased towards its target each frame; the 0.5 start values
    /// are replaced on the first money frame.
    /// </summary>
    private float _animCashX = 0.5f;
    private float _animBankX = 0.5f;
    private float _animLootX = 0.5f;
    /// <summary>
    /// Smoothed ring fill fractions; -1 is only a start value, overwritten with the real fraction
    /// when _moneyInitialized is first set.
    /// </summary>
    private float _lerpCashFill = -1f;
    private float _lerpBankFill = -1f;
    private float _lerpLootFill = -1f;

    // --- Ability Time & Polling State ---
    public static float MaxAbilitySeconds = 6.0f;
    /// <summary>
    /// Remaining slow-motion pool in real seconds, drained while active and slowly refilled
    /// otherwise; static, so every instance shares it.
    /// </summary>
    private static float _currentAbilitySeconds = 6.0f;
    /// <summary>
    /// True while the slowdown runs; every place in this class that clears it also sets
    /// Game.TimeScale back to 1.
    /// </summary>
    public static bool IsAbilityActive = false;

    /// <summary>
    /// A negative value means nothing shown yet: DrawHUD then snaps all four displayed percentages
    /// and the three row alphas to their targets instead of easing from -1. Death sets it back to
    /// -1.
    /// </summary>
    private static float _displayedHealthPct = -1.0f;
    private static float _displayedArmorPct = -1.0f;
    private static float _displayedAbilityPct = -1.0f;
    private static float _displayedOxygenPct = -1.0f;
    /// <summary>
    /// Eased 0–1 visibility of the optional rows; above 0.01 a row is drawn and takes a stacking
    /// slot.
    /// </summary>
    private static float _armorAlpha = 0.0f;
    private static float _abilityAlpha = 0.0f;
    private static float _oxygenAlpha = 0.0f;

    /// <summary>
    /// Previous-tick health and armour, which ProcessArmor uses to detect damage; the 9999/999
    /// start values are replaced on the first initialisation.
    /// </summary>
    private int _lastHp = 9999;
    private int _lastArmor = 999;
    /// <summary>
    /// Seconds since health or armour last dropped; at 10 or more, armour shows again at zero and
    /// starts regenerating.
    /// </summary>
    private float _timeSinceDamage = 10.0f;
    /// <summary>
    /// Counts down from 0.30 s after armour loss; while it is positive, DrawHUD blends the armour
    /// colour from red back to teal.
    /// </summary>
    private float _armorFlashTimer = 0.0f;
    private bool _isArmorVisible = true;
    private float _armorRegenAccumulator = 0.0f;
    private bool _vitalsInitialized = false;
    /// <summary>
    /// Largest underwater time seen while not submerged, at least 10; DrawHUD divides the current
    /// value by it to get the oxygen fraction.
    /// </summary>
    private float _maxO2 = 10.0f;

    public static int BleedTier = 0; // 0 = None, 1 = Light, 2 = Heavy, 3 = Arterial
    /// <summary>
    /// Real seconds collected towards the next bleed tick, which fires every 2 s.
    /// </summary>
    private static float _bleedTimer = 0.0f;
    /// <summary>
    /// Health at the end of the previous bleeding check. A drop against it picks the bleed tier,
    /// and bleed ticks, bandages and health rises all move it, so their own changes are not counted
    /// as new wounds.
    /// </summary>
    private static int _lastDamageHealth = 200;
    /// <summary>
    /// Game.GameTime in milliseconds before which health drops are ignored; renewed on each dead
    /// frame, so drops in the 8 s after the last dead frame cannot start bleeding.
    /// </summary>
    private static int _safeTime = 0;

    /// <summary>
    /// Environment.TickCount of the previous tick in milliseconds; OnTick subtracts it to get dt in
    /// real seconds, unaffected by Game.TimeScale.
    /// </summary>
    private int _lastTick;

    /// <summary>
    /// Fills the static settings from the INI when the type is first used; the instance constructor
    /// reads the file again.
    /// </summary>
    static VicePlayerHUD()
    {
        LoadConfig();
    }

    public VicePlayerHUD()
    {
        LoadConfig();
        this.Tick += OnTick;
        this.KeyDown += OnKeyDown;
        this.Aborted += OnAborted;
        // Seeds the clock so the first dt is the time since construction, not the whole TickCount
        // value divided by 1000.
        _lastTick = Environment.TickCount;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Z toggles the money view. Opening restarts the 10 s auto-close; closing leaves the timer
        // alone, since it only counts while expanded.
        if (e.KeyCode == Keys.Z)
        {
            _moneyExpanded = !_moneyExpanded;
            if (_moneyExpanded)
            {
                _moneyTimer = 10.0f;
            }
        }
    }

    // =====================================
    // INI FILE I/O METHODS
    // =====================================
    public static void LoadConfig()
    {
        // A missing key gets the same default as the field initialiser. Keys such as CircleOffsetX
        // repeat across sections, so the section name picks the row.
        ScriptSettings config = ScriptSettings.Load(INI_PATH);

        EnableHUD = config.GetValue<bool>("Main", "EnableHUD", true);
        EnableAbility = config.GetValue<bool>("Main", "EnableAbility", true);
        MasterScale = config.GetValue<float>("Layout", "MasterScale", 0.85f);
        HudAnchorX = config.GetValue<float>("Layout", "HudAnchorX", 0.064f);
        HudAnchorY = config.GetValue<float>("Layout", "HudAnchorY", 0.025f);
        RowSpacing = config.GetValue<float>("Layout", "RowSpacing", 0.029f);
        CircleSize = config.GetValue<float>("Layout", "CircleSize", 0.3f);
        StrokeThickness = config.GetValue<float>("Layout", "StrokeThickness", 0.002f);

        HealthCircleOffsetX = config.GetValue<float>("Health", "CircleOffsetX", 0.000f);
        HealthCircleOffsetY = config.GetValue<float>("Health", "CircleOffsetY", -0.015f);
        HealthInnerScale = config.GetValue<float>("Health", "InnerScale", 0.95f);
        HealthIconOffsetX = config.GetValue<float>("Health", "IconOffsetX", -0.003f);
        HealthIconOffsetY = config.GetValue<float>("Health", "IconOffsetY", 0.018f);
        HealthBarOffsetX = config.GetValue<float>("Health", "BarOffsetX", -0.130f);
        HealthBarWidth = config.GetValue<float>("Health", "BarWidth", 0.125f);
        HealthBarHeight = config.GetValue<float>("Health", "BarHeight", 0.016f);

        ArmorCircleOffsetX = config.GetValue<float>("Armor", "CircleOffsetX", 0.000f);
        ArmorCircleOffsetY = config.GetValue<float>("Armor", "CircleOffsetY", -0.012f);
        ArmorInnerScale = config.GetValue<float>("Armor", "InnerScale", 0.980f);
        ArmorIconOffsetX = config.GetValue<float>("Armor", "IconOffsetX", -0.001f);
        ArmorIconOffsetY = config.GetValue<float>("Armor", "IconOffsetY", 0.002f);
        ArmorBarOffsetX = config.GetValue<float>("Armor", "BarOffsetX", -0.13f);
        ArmorBarWidth = config.GetValue<float>("Armor", "BarWidth", 0.125f);
        ArmorBarHeight = config.GetValue<float>("Armor", "BarHeight", 0.016f);

        AbilityCircleOffsetX = config.GetValue<float>("Ability", "CircleOffsetX", 0.000f);
        AbilityCircleOffsetY = config.GetValue<float>("Ability", "CircleOffsetY", -0.012f);
        AbilityInnerScale = config.GetValue<float>("Ability", "InnerScale", 0.95f);
        AbilityIconOffsetX = config.GetValue<float>("Ability", "IconOffsetX", -0.003f);
        AbilityIconOffsetY = config.GetValue<float>("Ability", "IconOffsetY", -0.012f);
        AbilityBarOffsetX = config.GetValue<float>("Ability", "BarOffsetX", -0.13f);
        AbilityBarWidth = config.GetValue<float>("Ability", "BarWidth", 0.1f);
        AbilityBarHeight = config.GetValue<float>("Ability", "BarHeight", 0.016f);

        OxygenCircleOffsetX = config.GetValue<float>("Oxygen", "CircleOffsetX", 0.000f);
        OxygenCircleOffsetY = config.GetValue<float>("Oxygen", "CircleOffsetY", -0.012f);
        OxygenInnerScale = config.GetValue<float>("Oxygen", "InnerScale", 1.200f);
        OxygenIconOffsetX = config.GetValue<float>("Oxygen", "IconOffsetX", 0.011f);
        OxygenIconOffsetY = config.GetValue<float>("Oxygen", "IconOffsetY", -0.037f);
        OxygenBarOffsetX = config.GetValue<float>("Oxygen", "BarOffsetX", -0.13f);
        OxygenBarWidth = config.GetValue<float>("Oxygen", "BarWidth", 0.125f);
        OxygenBarHeight = config.GetValue<float>("Oxygen", "BarHeight", 0.016f);

        MoneyMasterScale = config.GetValue<float>("MoneyHUD", "MasterScale", 1.000f);
        MoneyAnchorX = config.GetValue<float>("MoneyHUD", "AnchorX", 0.5f);
        MoneyAnchorY = config.GetValue<float>("MoneyHUD", "AnchorY", 0.080f);
        MoneySpacing = config.GetValue<float>("MoneyHUD", "Spacing", 0.120f);

        VpMasterScale = config.GetValue<float>("MoneyHUD", "VpMasterScale", 1.000f);
        VpAnchorX = config.GetValue<float>("MoneyHUD", "VpAnchorX", 0.850f);
        VpAnchorY = config.GetValue<float>("MoneyHUD", "VpAnchorY", 0.080f);
        VpTextOffsetY = config.GetValue<float>("MoneyHUD", "VpTextOffsetY", 0.035f);

        VpIconScale = config.GetValue<float>("MoneyHUD", "VpIconScale", 0.040f);
        VpIconOffsetX = config.GetValue<float>("MoneyHUD", "VpIconOffsetX", 0.000f);
        VpIconOffsetY = config.GetValue<float>("MoneyHUD", "VpIconOffsetY", 0.000f);

        CbgScale = config.GetValue<float>("MoneyHUD", "CbgScale", 0.040f);
        CbgOffsetX = config.GetValue<float>("MoneyHUD", "CbgOffsetX", 0.000f);
        CbgOffsetY = config.GetValue<float>("MoneyHUD", "CbgOffsetY", 0.000f);

        CarcScale = config.GetValue<float>("MoneyHUD", "CarcScale", 0.040f);
        CarcOffsetX = config.GetValue<float>("MoneyHUD", "CarcOffsetX", 0.000f);
        CarcOffsetY = config.GetValue<float>("MoneyHUD", "CarcOffsetY", 0.000f);

        FillRadius = config.GetValue<float>("MoneyHUD", "FillRadius", 0.016f);
        FillOffsetX = config.GetValue<float>("MoneyHUD", "FillOffsetX", 0.000f);
        FillOffsetY = config.GetValue<float>("MoneyHUD", "FillOffsetY", 0.000f);
        FillMinX = config.GetValue<float>("MoneyHUD", "FillMinX", 0.000f);
        FillMinY = config.GetValue<float>("MoneyHUD", "FillMinY", 0.000f);
        FillMaxX = config.GetValue<float>("MoneyHUD", "FillMaxX", 360.000f);
        FillMaxY = config.GetValue<float>("MoneyHUD", "FillMaxY", 0.006f);

        IconScale = config.GetValue<float>("MoneyHUD", "IconScale", 0.040f);
        IconOffsetX = config.GetValue<float>("MoneyHUD", "IconOffsetX", 0.000f);
        IconOffsetY = config.GetValue<float>("MoneyHUD", "IconOffsetY", 0.000f);

        TextScale = config.GetValue<float>("MoneyHUD", "TextScale", 0.55f);
        TextOffsetY = config.GetValue<float>("MoneyHUD", "TextOffsetY", 0.035f);
    }

    public static void SaveConfig()
    {
        // Starts from the file's current contents and overwrites, under the same sections and
        // keys, every setting that LoadConfig reads.
        ScriptSettings config = ScriptSettings.Load(INI_PATH);

        config.SetValue("Main", "EnableHUD", EnableHUD);
        config.SetValue("Main", "EnableAbility", EnableAbility);
        config.SetValue("Layout", "MasterScale", MasterScale);
        config.SetValue("Layout", "HudAnchorX", HudAnchorX);
        config.SetValue("Layout", "HudAnchorY", HudAnchorY);
        config.SetValue("Layout", "RowSpacing", RowSpacing);
        config.SetValue("Layout", "CircleSize", CircleSize);
        config.SetValue("Layout", "StrokeThickness", StrokeThickness);

        config.SetValue("Health", "CircleOffsetX", HealthCircleOffsetX);
        config.SetValue("Health", "CircleOffsetY", HealthCircleOffsetY);
        config.SetValue("Health", "InnerScale", HealthInnerScale);
        config.SetValue("Health", "IconOffsetX", HealthIconOffsetX);
        config.SetValue("Health", "IconOffsetY", HealthIconOffsetY);
        config.SetValue("Health", "BarOffsetX", HealthBarOffsetX);
        config.SetValue("Health", "BarWidth", HealthBarWidth);
        config.SetValue("Health", "BarHeight", HealthBarHeight);

        config.SetValue("Armor", "CircleOffsetX", ArmorCircleOffsetX);
        config.SetValue("Armor", "CircleOffsetY", ArmorCircleOffsetY);
        config.SetValue("Armor", "InnerScale", ArmorInnerScale);
        config.SetValue("Armor", "IconOffsetX", ArmorIconOffsetX);
        config.SetValue("Armor", "IconOffsetY", ArmorIconOffsetY);
        config.SetValue("Armor", "BarOffsetX", ArmorBarOffsetX);
        config.SetValue("Armor", "BarWidth", ArmorBarWidth);
        config.SetValue("Armor", "BarHeight", ArmorBarHeight);

        config.SetValue("Ability", "CircleOffsetX", AbilityCircleOffsetX);
        config.SetValue("Ability", "CircleOffsetY", AbilityCircleOffsetY);
        config.SetValue("Ability", "InnerScale", AbilityInnerScale);
        config.SetValue("Ability", "IconOffsetX", AbilityIconOffsetX);
        config.SetValue("Ability", "IconOffsetY", AbilityIconOffsetY);
        config.SetValue("Ability", "BarOffsetX", AbilityBarOffsetX);
        config.SetValue("Ability", "BarWidth", AbilityBarWidth);
        config.SetValue("Ability", "BarHeight", AbilityBarHeight);

        config.SetValue("Oxygen", "CircleOffsetX", OxygenCircleOffsetX);
        config.SetValue("Oxygen", "CircleOffsetY", OxygenCircleOffsetY);
        config.SetValue("Oxygen", "InnerScale", OxygenInnerScale);
        config.SetValue("Oxygen", "IconOffsetX", OxygenIconOffsetX);
        config.SetValue("Oxygen", "IconOffsetY", OxygenIconOffsetY);
        config.SetValue("Oxygen", "BarOffsetX", OxygenBarOffsetX);
        config.SetValue("Oxygen", "BarWidth", OxygenBarWidth);
        config.SetValue("Oxygen", "BarHeight", OxygenBarHeight);

        config.SetValue("MoneyHUD", "MasterScale", MoneyMasterScale);
        config.SetValue("MoneyHUD", "AnchorX", MoneyAnchorX);
        config.SetValue("MoneyHUD", "AnchorY", MoneyAnchorY);
        config.SetValue("MoneyHUD", "Spacing", MoneySpacing);

        config.SetValue("MoneyHUD", "VpMasterScale", VpMasterScale);
        config.SetValue("MoneyHUD", "VpAnchorX", VpAnchorX);
        config.SetValue("MoneyHUD", "VpAnchorY", VpAnchorY);
        config.SetValue("MoneyHUD", "VpTextOffsetY", VpTextOffsetY);

        config.SetValue("MoneyHUD", "VpIconScale", VpIconScale);
        config.SetValue("MoneyHUD", "VpIconOffsetX", VpIconOffsetX);
        config.SetValue("MoneyHUD", "VpIconOffsetY", VpIconOffsetY);

        config.SetValue("MoneyHUD", "CbgScale", CbgScale);
        config.SetValue("MoneyHUD", "CbgOffsetX", CbgOffsetX);
        config.SetValue("MoneyHUD", "CbgOffsetY", CbgOffsetY);

        config.SetValue("MoneyHUD", "CarcScale", CarcScale);
        config.SetValue("MoneyHUD", "CarcOffsetX", CarcOffsetX);
        config.SetValue("MoneyHUD", "CarcOffsetY", CarcOffsetY);

        config.SetValue("MoneyHUD", "FillRadius", FillRadius);
        config.SetValue("MoneyHUD", "FillOffsetX", FillOffsetX);
        config.SetValue("MoneyHUD", "FillOffsetY", FillOffsetY);
        config.SetValue("MoneyHUD", "FillMinX", FillMinX);
        config.SetValue("MoneyHUD", "FillMinY", FillMinY);
        config.SetValue("MoneyHUD", "FillMaxX", FillMaxX);
        config.SetValue("MoneyHUD", "FillMaxY", FillMaxY);

        config.SetValue("MoneyHUD", "IconScale", IconScale);
        config.SetValue("MoneyHUD", "IconOffsetX", IconOffsetX);
        config.SetValue("MoneyHUD", "IconOffsetY", IconOffsetY);

        config.SetValue("MoneyHUD", "TextScale", TextScale);
        config.SetValue("MoneyHUD", "TextOffsetY", TextOffsetY);

        config.Save();
    }

    // =====================================
    // ON TICK
    // =====================================
    private void OnTick(object sender, EventArgs e)
    {
        int now = Environment.TickCount;
        // Real elapsed seconds, e.g. 16 ms gives 0.016; every timer, accumulator and easing step
        // below scales by it.
        float dt = (now - _lastTick) / 1000.0f;
        _lastTick = now;

        Ped player = Game.Player.Character;
        // With no live player ped nothing is processed or drawn, but _lastTick has already moved,
        // so the next dt starts from this frame.
        if (player == null || !player.Exists()) return;

        // While the player is dead, the slowdown is cancelled, the HUD and vitals are marked for
        // re-initialisation and bleeding is held off. Returning here skips regen, armour and all
        // drawing until the player is alive again.
        if (player.IsDead)
        {
            if (IsAbilityActive)
            {
                IsAbilityActive = false;
                Game.TimeScale = 1.0f;
            }
            // Resetting only the health percentage is enough, since DrawHUD re-snaps every
            // displayed value while it is negative; clearing _vitalsInitialized makes ProcessArmor
            // refill armour to 1000 on the first living tick.
            _displayedHealthPct = -1.0f;
            _vitalsInitialized = false;

            _safeTime = Game.GameTime + 8000;
            BleedTier = 0;
            _bleedTimer = 0.0f;
            // Health at death becomes the bleeding baseline; any rise after respawn only moves the
            // baseline up in ProcessBleeding.
            _lastDamageHealth = Function.Call<int>(Hash.GET_ENTITY_HEALTH, player.Handle);
            Function.Call(Hash.ANIMPOSTFX_STOP_ALL);
            return;
        }

        // Either the aim control or the native free-aim check counts as aiming; ProcessAbility
        // needs it to start and keep the slowdown, and DrawHUD uses it to show the ability row.
        bool isAiming = Game.IsControlPressed(GTA.Control.Aim) || Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player.Handle);
        bool inVehicle = player.IsInVehicle();

        // Set every tick to keep the game's own health recharge at zero; ProcessHealthRegen
        // supplies the limited in-cover regen instead.
        Function.Call(Hash.SET_PLAYER_HEALTH_RECHARGE_MULTIPLIER, Game.Player.Handle, 0f);

        ProcessHealthRegen(player, dt);
        // A health rise seen here, including this tick's regen, only rebases the bleed baseline
        // and skips that frame's bleed tick.
        ProcessBleeding(player, dt);
        // Runs after bleeding, so a bleed tick in this same tick counts as a health drop here and
        // restarts the 10 s armour regen wait.
        ProcessArmor(player, dt);

        if (EnableAbility)
        {
            ProcessAbility(dt, isAiming, inVehicle);
        }
        else
        {
            // With the feature off, any running slowdown ends at once and the game's special
            // ability is re-enabled each tick, undoing ProcessAbility's disable.
            if (IsAbilityActive)
            {
                IsAbilityActive = false;
                Game.TimeScale = 1.0f;
            }
            Function.Call(Hash.ENABLE_SPECIAL_ABILITY, Game.Player.Handle, true, 0);
        }

        if (EnableHUD)
        {
            // Until the dictionary reports loaded, the request repeats and drawing is skipped; the
            // gameplay steps above have already run for this tick.
            if (!Function.Call<bool>(Hash.HAS_STREAMED_TEXTURE_DICT_LOADED, TXD))
            {
                Function.Call(Hash.REQUEST_STREAMED_TEXTURE_DICT, TXD, true);
                return;
            }

            DrawHUD(player, isAiming, dt, inVehicle);
            // Runs only while EnableHUD is true, so the money timer and easing pause while the HUD
            // is off.
            ProcessAndDrawMoneyHUD(dt);
        }
    }

    // =====================================
    // MONEY HUD DRAWING & PROCESSING
    // =====================================
    private void ProcessAndDrawMoneyHUD(float dt)
    {
        // Fraction of each limit, clamped to 0–1; e.g. 2,500 against 10,000 gives 0.25, and a
        // negative balance shows an empty ring.
        float cleanPct = Math.Max(0f, Math.Min(1f, (float)ViceData.CleanCash / MaxCleanCash));
        float bankPct = Math.Max(0f, Math.Min(1f, (float)ViceData.BankBalance / MaxBankBalance));
        float lootPct = Math.Max(0f, Math.Min(1f, (float)ViceData.DirtyLoot / MaxDirtyLoot));

        // Expanded, bank sits one spacing left and loot one spacing right of cash, e.g. 0.38, 0.5
        // and 0.62 with the defaults. Collapsed, all three share the anchor, so bank and loot
        // slide into cash while they fade.
        float spacing = MoneySpacing * MoneyMasterScale;
        float targetCashX, targetBankX, targetLootX;
        if (_moneyExpanded)
        {
            targetBankX = MoneyAnchorX - spacing;
            targetCashX = MoneyAnchorX;
            targetLootX = MoneyAnchorX + spacing;
        }
        else
        {
            targetBankX = MoneyAnchorX;
            targetCashX = MoneyAnchorX;
            targetLootX = MoneyAnchorX;
        }

        float targetAlpha = _moneyExpanded ? 1.0f : 0.0f;

        // The first frame snaps positions, fills and alpha to their targets, so the rings do not
        // sweep in from the start values.
        if (!_moneyInitialized)
        {
            _lerpCashFill = cleanPct;
            _lerpBankFill = bankPct;
            _lerpLootFill = lootPct;
            _animCashX = targetCashX;
            _animBankX = targetBankX;
            _animLootX = targetLootX;
            _animAlpha = targetAlpha;
            _moneyInitialized = true;
        }

        // The targets were already computed above, so a timeout here takes effect from the next
        // frame.
        if (_moneyExpanded)
        {
            _moneyTimer -= dt;
            if (_moneyTimer <= 0f)
            {
                _moneyExpanded = false;
            }
        }

        // Exponential easing: each frame closes min(1, dt × 8.5) of the remaining gap, e.g. 0.136
        // at 16 ms; frames of about 118 ms or longer jump straight to the target.
        float animSpeed = Math.Min(1f, dt * 8.5f);
        _animCashX += (targetCashX - _animCashX) * animSpeed;
        _animBankX += (targetBankX - _animBankX) * animSpeed;
        _animLootX += (targetLootX - _animLootX) * animSpeed;
        _animAlpha += (targetAlpha - _animAlpha) * animSpeed;

        _lerpCashFill += (cleanPct - _lerpCashFill) * animSpeed;
        _lerpBankFill += (bankPct - _lerpBankFill) * animSpeed;
        _lerpLootFill += (lootPct - _lerpLootFill) * animSpeed;

        // Bank, loot and points are not drawn at all once their alpha falls to 0.01 or below.
        if (_animAlpha > 0.01f)
        {
            DrawCustomMoneyRing(_animBankX, MoneyAnchorY, _lerpBankFill, Color.FromArgb(255, 179, 121, 246), "bnk", _animAlpha, ViceData.BankBalance, MoneyMasterScale);
            DrawCustomMoneyRing(_animLootX, MoneyAnchorY, _lerpLootFill, Color.FromArgb(255, 214, 81, 80), "lot", _animAlpha, ViceData.DirtyLoot, MoneyMasterScale);
            DrawVicePointsIcon(VpAnchorX, VpAnchorY, _animAlpha, ViceData.VicePoints, VpMasterScale);
        }

        // Cash is drawn at full alpha regardless of the expand state, so it stays visible at all
        // times.
        DrawCustomMoneyRing(_animCashX, MoneyAnchorY, _lerpCashFill, Color.FromArgb(255, 100, 208, 96), "coh", 1.0f, ViceData.CleanCash, MoneyMasterScale);
    }

    /// <summary>
    /// Draws the points sprite and its number at a fixed position, fading with the money view's
    /// alpha; the width is the height divided by the aspect ratio so the sprite looks square.
    /// </summary>
    private void DrawVicePointsIcon(float baseX, float baseY, float alphaMult, int amount, float scaleMult)
    {
        // Alpha is scaled to 0–255; anything that truncates to 0 draws nothing.
        int alphaInt = (int)(255 * alphaMult);
        if (alphaInt <= 0) return;

        float ar = GTA.UI.Screen.AspectRatio;
        // Falls back to 16:9 when the reported ratio is NaN or near zero, which keeps the width
        // division finite.
        if (float.IsNaN(ar) || ar <= 0.05f) ar = 1.7777778f;

        float sm = scaleMult;
        float cx = baseX + VpIconOffsetX * sm;
        float cy = baseY + VpIconOffsetY * sm;
        float s = VpIconScale * sm;

        // The colour is white, so the sprite shows its own colours and only alpha varies.
        Function.Call(Hash.DRAW_SPRITE, TXD, "vp", cx, cy, s / ar, s, 0.0f, 255, 255, 255, alphaInt);

        float tScale = TextScale * sm;
        // Text natives set state for the next text command, so font, scale, colour, centring and
        // outline must come before BEGIN/END; END draws the text centred at baseX, VpTextOffsetY
        // below the icon centre.
        Function.Call(Hash.SET_TEXT_FONT, 7);
        Function.Call(Hash.SET_TEXT_SCALE, tScale, tScale);
        Function.Call(Hash.SET_TEXT_COLOUR, 255, 205, 55, alphaInt);
        Function.Call(Hash.SET_TEXT_CENTRE, true);
        Function.Call(Hash.SET_TEXT_OUTLINE);
        Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
        // Uses the current culture's group separators, e.g. 12345 shows as 12,345 in an English
        // culture.
        Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, string.Format("{0:N0}", amount));
        Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, baseX, baseY + VpTextOffsetY * sm);
    }

    /// <summary>
    /// Draws one money ring as layers sharing the centre (baseX, baseY): a tinted background, a
    /// border, an arc of fill dots proportional to fillPct, the named icon and a dollar label in
    /// the ring colour. Each offset and size is multiplied by scaleMult, and each width is divided
    /// by the aspect ratio.
    /// </summary>
    private void DrawCustomMoneyRing(float baseX, float baseY, float fillPct, Color col, string tex, float alphaMult, int amount, float scaleMult)
    {
        int alphaInt = (int)(255 * alphaMult);
        if (alphaInt <= 0) return;

        float ar = GTA.UI.Screen.AspectRatio;
        if (float.IsNaN(ar) || ar <= 0.05f) ar = 1.7777778f;

        float sm = scaleMult;

        // 1. Draw background circle tinted with the ring colour
        float bgCx = baseX + CbgOffsetX * sm;
        float bgCy = baseY + CbgOffsetY * sm;
        float bgS = CbgScale * sm;
        Function.Call(Hash.DRAW_SPRITE, TXD, "cbg", bgCx, bgCy, bgS / ar, bgS, 0.0f, col.R, col.G, col.B, alphaInt);

        // 2. Draw alpha structural border ring around progress fill
        float carcCx = baseX + CarcOffsetX * sm;
        float carcCy = baseY + CarcOffsetY * sm;
        float carcS = CarcScale * sm;
        Function.Call(Hash.DRAW_SPRITE, TXD, "carc", carcCx, carcCy, carcS / ar, carcS, 0.0f, 255, 255, 255, alphaInt);

        // 3. Draw Pie-Slice compounded connected segments slider progress fill
        if (fillPct > 0.001f)
        {
            // The fill is an arc of up to 24 dot sprites; below 0.001 nothing is drawn, so an
            // essentially empty ring shows no dot.
            float fillCx = baseX + FillOffsetX * sm;
            float fillCy = baseY + FillOffsetY * sm;
            // A negative sum is clamped to 0, which stacks all dots on the centre instead of
            // mirroring them to the opposite side.
            float radius = (FillRadius + FillMinY) * sm;
            if (radius < 0f) radius = 0f;

            float dotSize = (FillMaxY > 0.001f ? FillMaxY : CarcScale) * sm;

            float startDeg = FillMinX;
            // Arc from FillMinX to FillMaxX degrees, 0–360 by default. A span under 0.1° counts as
            // a full circle, and a negative span lays the dots anticlockwise.
            float totalArcDeg = FillMaxX - FillMinX;
            if (Math.Abs(totalArcDeg) < 0.1f) totalArcDeg = 360.0f;

            // Segments round up, so any visible fill shows at least one dot: 0.5 gives 12 and 0.01
            // gives 1. The step always divides the arc by 24, so 12 dots cover half of it.
            int fillSegments = Math.Min(24, (int)Math.Ceiling(fillPct * 24.0f));
            float step = totalArcDeg / 24.0f;

            for (int i = 0; i < fillSegments; i++)
            {
                // Angle 0 is straight up and angles grow clockwise. X uses sin and Y uses minus
                // cos because screen Y grows downward, so 90° places the dot radius/ar to the
                // right. Dividing by ar keeps the circle round on a wide screen.
                float deg = startDeg + (i * step);
                float rad = deg * ((float)Math.PI / 180.0f);
                float itemX = fillCx + (radius / ar) * (float)Math.Sin(rad);
                float itemY = fillCy - (radius) * (float)Math.Cos(rad);

                // Each dot is rotated by its own angle so it follows the arc's direction.
                Function.Call(Hash.DRAW_SPRITE, TXD, "fill",
                    itemX, itemY,
                    dotSize / ar, dotSize,
                    deg, col.R, col.G, col.B, alphaInt);
            }
        }

        // 4. Center 2D HUD icon-image item
        string texSafe = tex.ToLowerInvariant().Trim();
        float iconCx = baseX + IconOffsetX * sm;
        float iconCy = baseY + IconOffsetY * sm;
        float iconS = IconScale * sm;

        // tex has been lower-cased and trimmed and is used directly as the sprite name in the
        // dictionary.
        Function.Call(Hash.DRAW_SPRITE, TXD, texSafe, iconCx, iconCy, iconS / ar, iconS, 0.0f, 255, 255, 255, alphaInt);

        // 5. Formatted text countersign label
        float tScale = TextScale * sm;
        Function.Call(Hash.SET_TEXT_FONT, 7);
        Function.Call(Hash.SET_TEXT_SCALE, tScale, tScale);
        Function.Call(Hash.SET_TEXT_COLOUR, col.R, col.G, col.B, alphaInt);
        Function.Call(Hash.SET_TEXT_CENTRE, true);
        Function.Call(Hash.SET_TEXT_OUTLINE);
        Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
        // Amount with a dollar sign and separators, e.g. 1500 shows as $1,500; a negative amount
        // prints its minus sign after the dollar sign.
        Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, string.Format("${0:N0}", amount));
        Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, baseX, baseY + TextOffsetY * sm);
    }

    // =====================================
    // BLEEDING & ARMOR PROCESSING
    // =====================================
    private void ProcessBleeding(Ped player, float dt)
    {
        // A dead result clears bleeding and restarts the 8 s grace period, as OnTick's dead branch
        // does.
        if (Function.Call<bool>(Hash.IS_ENTITY_DEAD, Game.Player.Handle))
        {
            BleedTier = 0;
            _bleedTimer = 0.0f;
            _safeTime = Game.GameTime + 8000;
            _lastDamageHealth = Function.Call<int>(Hash.GET_ENTITY_HEALTH, player.Handle);
            Function.Call(Hash.ANIMPOSTFX_STOP_ALL);
            return;
        }

        int currentHealth = Function.Call<int>(Hash.GET_ENTITY_HEALTH, player.Handle);

        // Inside the grace period, or after any health rise, the baseline just follows health;
        // that frame changes no tier and applies no bleed tick.
        if (Game.GameTime < _safeTime || currentHealth > _lastDamageHealth)
        {
            _lastDamageHealth = currentHealth;
            return;
        }

        // The drop since the last check picks the tier. A drop of 40 or more always sets arterial
        // and repeats its notice; 25–39 raises a lower tier to heavy; 12–24 raises only no
        // bleeding to light. E.g. at light, a 30-point hit raises to heavy, while at heavy another
        // 30-point hit changes nothing.
        if (currentHealth < _lastDamageHealth)
        {
            int dropDelta = _lastDamageHealth - currentHealth;
            if (dropDelta >= 40)
            {
                BleedTier = 3;
                Notification.Show("~r~Critical Injury:~s~ Arterial bleeding detected! Apply a Tourniquet.");
            }
            else if (dropDelta >= 25 && BleedTier < 2)
            {
                BleedTier = 2;
                Notification.Show("~r~Wounded:~s~ Heavy bleeding detected. Apply a Bandage.");
            }
            else if (dropDelta >= 12 && BleedTier < 1)
            {
                BleedTier = 1;
                Notification.Show("~y~Injured:~s~ Light bleeding detected.");
            }
        }

        // Rebased after every non-rising check, so damage is measured per frame: two 20-point
        // drops on separate frames give light bleeding, not arterial.
        _lastDamageHealth = currentHealth;

        if (BleedTier > 0)
        {
            _bleedTimer += dt;
            // Every 2 s of real time, bleeding takes 5%, 3% or 1% of the health range above 100
            // for arterial, heavy and light, with a minimum of 1. With max health 200 that is 5, 3
            // or 1 point per tick, and bleeding never takes health below 101.
            if (_bleedTimer >= 2.0f)
            {
                _bleedTimer = 0.0f;
                int maxHp = Function.Call<int>(Hash.GET_ENTITY_MAX_HEALTH, player.Handle);
                int maxBleed = Math.Max(1, maxHp - 100);

                float tickFraction = BleedTier == 3 ? 0.05f : (BleedTier == 2 ? 0.030f : 0.010f);
                int bleedDmg = Math.Max(1, (int)(maxBleed * tickFraction));
                int newHealth = Math.Max(101, currentHealth - bleedDmg);

                Function.Call(Hash.SET_ENTITY_HEALTH, player.Handle, newHealth);
                // The baseline follows the bleed so the next check does not read this damage as a
                // new wound.
                _lastDamageHealth = newHealth;

                if (BleedTier >= 2)
                {
                    // Heavy and arterial bleeding replay the screen damage effect on each tick;
                    // the death reset and both treatments stop it.
                    Function.Call(Hash.ANIMPOSTFX_PLAY, "Damage", 0, false);
                }
            }
        }
    }

    /// <summary>
    /// Clears any tier, arterial included, without restoring health; the timer restarts, so a new
    /// wound waits a full 2 s for its first tick.
    /// </summary>
    public static void ApplyTourniquet()
    {
        if (BleedTier == 0)
        {
            Notification.Show("No active bleeding to treat.");
            return;
        }
        BleedTier = 0;
        _bleedTimer = 0.0f;
        Function.Call(Hash.ANIMPOSTFX_STOP_ALL);
        Notification.Show("~g~Tourniquet applied.~s~ Massive bleeding arrested.");
    }

    /// <summary>
    /// Clears light or heavy bleeding and adds up to 15 health, but not past the midpoint between
    /// 100 and max health, and never lowers health that is already above it. With max 200 the
    /// midpoint is 150: 120 becomes 135, 140 becomes 150 and 160 stays 160. Arterial bleeding is
    /// refused and left as it is.
    /// </summary>
    public static void ApplyBandage()
    {
        if (BleedTier == 0)
        {
            Notification.Show("No active bleeding to treat.");
            return;
        }
        if (BleedTier == 3)
        {
            Notification.Show("~r~Ineffective:~s~ Bandages cannot stop arterial bleeding! Use a Tourniquet.");
            return;
        }

        Ped player = Game.Player.Character;
        BleedTier = 0;
        _bleedTimer = 0.0f;
        Function.Call(Hash.ANIMPOSTFX_STOP_ALL);

        int current = Function.Call<int>(Hash.GET_ENTITY_HEALTH, player.Handle);
        int maxHp = Function.Call<int>(Hash.GET_ENTITY_MAX_HEALTH, player.Handle);
        int stableFloor = 100 + (maxHp - 100) / 2;

        int newHealth = current < stableFloor ? Math.Min(stableFloor, current + 15) : current;

        Function.Call(Hash.SET_ENTITY_HEALTH, player.Handle, newHealth);
        // With the baseline set here, the next bleeding check sees no change from the bandage.
        _lastDamageHealth = newHealth;
        Notification.Show("~g~Bandage applied.~s~ Wounds dressed.");
    }

    /// <summary>
    /// Keeps armour capacity at 1000 or more and refills armour after load or death. Any drop in
    /// health or armour restarts a 10 s wait, after which armour regenerates at a rate that fills
    /// the whole capacity in 25 s.
    /// </summary>
    private void ProcessArmor(Ped player, float dt)
    {
        // Any capacity below 1000 is raised to 1000 each tick; a higher capacity is left alone and
        // used as the cap.
        int playerArmorMax = Function.Call<int>(Hash.GET_PLAYER_MAX_ARMOUR, Game.Player.Handle);
        if (playerArmorMax < 1000)
        {
            Function.Call(Hash.SET_PLAYER_MAX_ARMOUR, Game.Player.Handle, 1000);
            playerArmorMax = 1000;
        }

        int currentHp = Function.Call<int>(Hash.GET_ENTITY_HEALTH, player.Handle);
        int currentArmor = Function.Call<int>(Hash.GET_PED_ARMOUR, player.Handle);

        // Runs on the first tick and on the first living tick after death; armour is filled and
        // the trackers are seeded, so the refill is not seen as a change.
        if (!_vitalsInitialized)
        {
            Function.Call(Hash.SET_PED_ARMOUR, player.Handle, 1000);
            currentArmor = 1000;
            _lastHp = currentHp;
            _lastArmor = 1000;
            _displayedArmorPct = 1.0f;
            _armorAlpha = 1.0f;
            _timeSinceDamage = 10.0f;
            _isArmorVisible = true;
            _vitalsInitialized = true;
        }

        // Any drop in health or armour restarts the 10 s wait, and only an armour drop starts the
        // colour flash.
        if (currentHp < _lastHp || currentArmor < _lastArmor)
        {
            _timeSinceDamage = 0.0f;
            if (currentArmor < _lastArmor)
            {
                _armorFlashTimer = 0.30f;
            }
        }
        else
        {
            _timeSinceDamage += dt;
        }

        _lastHp = currentHp;
        _lastArmor = currentArmor;

        if (_armorFlashTimer > 0.0f)
        {
            // The timer goes negative once expired; DrawHUD flashes only while it is positive.
            _armorFlashTimer -= dt;
        }

        bool zeroArmor = currentArmor <= 0;
        // Armour at zero hides the row until 10 s pass without damage; with any armour left, the
        // row stays shown.
        _isArmorVisible = (!zeroArmor) || (_timeSinceDamage >= 10.0f);

        // Regen runs at capacity/25 per second, e.g. 1000 / 25 = 40 points a second, so empty to
        // full takes 25 s.
        if (_isArmorVisible && currentArmor < playerArmorMax && _timeSinceDamage >= 10.0f)
        {
            _armorRegenAccumulator += (playerArmorMax / 25.0f) * dt;
            // Only whole points are applied: at 16 ms the accumulator gains 0.64, so the first
            // frame adds nothing and the second adds 1 and keeps 0.28.
            if (_armorRegenAccumulator >= 1.0f)
            {
                int wholeInc = (int)_armorRegenAccumulator;
                int newArmor = Math.Min(playerArmorMax, currentArmor + wholeInc);
                Function.Call(Hash.SET_PED_ARMOUR, player.Handle, newArmor);
                _lastArmor = newArmor;
                _armorRegenAccumulator -= wholeInc;
            }
        }
        else
        {
            // Cleared whenever regen is not running, so a leftover fraction does not carry into
            // the next regen.
            _armorRegenAccumulator = 0.0f;
        }
    }

    // ======================================
    // HP REGEN & ABILITY LOGIC
    // ======================================
    private void ProcessHealthRegen(Ped player, float dt)
    {
        // Health regenerates only in cover, at 5 points a second, up to the midpoint between 100
        // and max health, and only while already above 100. With max 200 the target is 150, and a
        // player at 120 reaches it after about 6 s in cover.
        if (player.IsInCover)
        {
            int currentHp = Function.Call<int>(Hash.GET_ENTITY_HEALTH, player.Handle);
            int maxHp = Function.Call<int>(Hash.GET_ENTITY_MAX_HEALTH, player.Handle);
            int regenTarget = 100 + (maxHp - 100) / 2;

            if (currentHp < regenTarget && currentHp > 100)
            {
                // At 16 ms a frame adds 0.08, so one point lands about every 13 frames.
                _healthRegenAccumulator += dt * 5.0f;
                if (_healthRegenAccumulator >= 1.0f)
                {
                    int wholeInc = (int)_healthRegenAccumulator;
                    Function.Call(Hash.SET_ENTITY_HEALTH, player.Handle, Math.Min(regenTarget, currentHp + wholeInc));
                    _healthRegenAccumulator -= wholeInc;
                }
            }
        }
        else
        {
            _healthRegenAccumulator = 0.0f;
        }
    }

    /// <summary>
    /// Fractional regen carried between ticks; it is reset to 0 whenever the player is out of
    /// cover.
    /// </summary>
    private float _healthRegenAccumulator = 0.0f;

    /// <summary>
    /// Replaces the game's special ability with a slow-motion toggle used while aiming on foot. The
    /// native ability is disabled and any active one is cancelled, the slowdown sets Game.TimeScale
    /// to 0.25, and a pool of up to MaxAbilitySeconds drains and refills in real time.
    /// </summary>
    private void ProcessAbility(float dt, bool isAiming, bool inVehicle)
    {
        Function.Call(Hash.ENABLE_SPECIAL_ABILITY, Game.Player.Handle, false, 0);

        // The ability controls are disabled for the game each frame; the press check below reads
        // the same three controls.
        Game.DisableControlThisFrame(GTA.Control.SpecialAbility);
        Game.DisableControlThisFrame(GTA.Control.SpecialAbilityPC);
        Game.DisableControlThisFrame(GTA.Control.SpecialAbilitySecondary);

        if (Function.Call<bool>(Hash.IS_SPECIAL_ABILITY_ACTIVE, Game.Player.Handle))
        {
            Function.Call(Hash.SPECIAL_ABILITY_DEACTIVATE, Game.Player.Handle);
        }

        // Leaving aim or entering a vehicle ends an active slowdown immediately.
        if (IsAbilityActive)
        {
            if (inVehicle || !isAiming)
            {
                IsAbilityActive = false;
                Game.TimeScale = 1.0f;
            }
        }

        bool pressedAbility = Game.IsControlJustPressed(GTA.Control.SpecialAbility)
                           || Game.IsControlJustPressed(GTA.Control.SpecialAbilityPC)
                           || Game.IsControlJustPressed(GTA.Control.SpecialAbilitySecondary);

        // A press toggles, so a second press while active turns the slowdown off; starting needs
        // time left in the pool.
        if (!inVehicle && isAiming && pressedAbility && _currentAbilitySeconds > 0.0f)
        {
            IsAbilityActive = !IsAbilityActive;
            Game.TimeScale = IsAbilityActive ? 0.25f : 1.0f;
        }

        if (IsAbilityActive)
        {
            // dt is real time, so the pool lasts its full length in wall-clock seconds whatever
            // the TimeScale; a full 6 s pool drains in 6 real seconds.
            _currentAbilitySeconds -= dt;
            if (_currentAbilitySeconds <= 0.0f)
            {
                _currentAbilitySeconds = 0.0f;
                IsAbilityActive = false;
                Game.TimeScale = 1.0f;
            }
        }
        else
        {
            // Refills at 0.1 s per real second, so an empty 6 s pool takes 60 s to fill.
            _currentAbilitySeconds += (dt * 0.1f);
            if (_currentAbilitySeconds > MaxAbilitySeconds)
                _currentAbilitySeconds = MaxAbilitySeconds;
        }
    }

    // =====================================
    // DRAW VICE HUD
    // =====================================
    private void DrawHUD(Ped player, bool isAiming, float dt, bool inVehicle)
    {
        // Draws health at the anchor and stacks armour, ability and oxygen below it as they become
        // visible; each row is a dark circle, a tinted icon and a bar. Values and visibility all
        // ease with the same per-frame factor.
        float ms = MasterScale;
        float ar = GTA.UI.Screen.AspectRatio;

        // Divided by the aspect ratio so the circle sprite stays round.
        float circleW = (CircleSize / ar) * ms;
        float circleH = CircleSize * ms;
        float rowSpc = RowSpacing * ms;

        Color circleCol = Color.FromArgb(200, 30, 30, 30);
        Color pinkIcon = Color.FromArgb(255, 245, 163, 199);
        Color tealIcon = Color.FromArgb(255, 95, 158, 160);
        Color violetIcon = Color.FromArgb(255, 150, 110, 255);
        Color redIcon = Color.FromArgb(255, 220, 20, 20);
        Color blueIcon = Color.FromArgb(255, 120, 220, 255);

        bool swimming = player.IsSwimmingUnderWater;
        float currentO2 = Function.Call<float>(Hash.GET_PLAYER_UNDERWATER_TIME_REMAINING, Game.Player.Handle);

        // The largest value seen out of water becomes the oxygen maximum, at least 10, and it
        // never shrinks.
        if (!swimming)
        {
            if (currentO2 > _maxO2) _maxO2 = currentO2;
            if (_maxO2 < 10f) _maxO2 = 10f;
        }

        int hp = Function.Call<int>(Hash.GET_ENTITY_HEALTH, player.Handle);
        int maxHp = Function.Call<int>(Hash.GET_ENTITY_MAX_HEALTH, player.Handle);
        int armor = Function.Call<int>(Hash.GET_PED_ARMOUR, player.Handle);
        int maxArmor = Function.Call<int>(Hash.GET_PLAYER_MAX_ARMOUR, Game.Player.Handle);
        // A capacity of 0 or less falls back to 100, so the armour fraction below never divides by
        // zero.
        if (maxArmor <= 0) maxArmor = 100;

        // Health counts only the part above 100: with max 200, health 150 gives 0.5 and 100 or
        // less gives 0. Math.Max(1, …) guards a max of 100 or less.
        float hpPct = Math.Max(0f, Math.Min(1f, (float)(hp - 100) / Math.Max(1, maxHp - 100)));
        float arPct = Math.Max(0f, Math.Min(1f, (float)armor / maxArmor));
        float abPct = Math.Max(0f, Math.Min(1f, _currentAbilitySeconds / MaxAbilitySeconds));
        float o2Pct = Math.Max(0f, Math.Min(1f, currentO2 / _maxO2));

        // Underwater, the armour and ability rows hide and only the oxygen row appears. The
        // ability row also needs aiming or a pool below full, so it stays up while refilling.
        bool armorVisible = !swimming && _isArmorVisible;
        bool abilityVisible = !swimming && !inVehicle && EnableAbility && (isAiming || _currentAbilitySeconds < MaxAbilitySeconds);
        bool oxygenVisible = swimming;

        float targetArmorAlpha = armorVisible ? 1.0f : 0.0f;
        float targetAbilityAlpha = abilityVisible ? 1.0f : 0.0f;
        float targetOxygenAlpha = oxygenVisible ? 1.0f : 0.0f;

        if (_displayedHealthPct < 0f)
        {
            _displayedHealthPct = hpPct;
            _displayedArmorPct = arPct;
            _displayedAbilityPct = abPct;
            _displayedOxygenPct = o2Pct;
            _armorAlpha = targetArmorAlpha;
            _abilityAlpha = targetAbilityAlpha;
            _oxygenAlpha = targetOxygenAlpha;
        }

        // min(1, dt × 12), e.g. 0.192 at 16 ms; frames of about 83 ms or longer snap to the
        // target.
        float animSpeed = Math.Min(1.0f, dt * 12.0f);
        _displayedHealthPct += (hpPct - _displayedHealthPct) * animSpeed;
        _displayedArmorPct += (arPct - _displayedArmorPct) * animSpeed;
        _displayedAbilityPct += (abPct - _displayedAbilityPct) * animSpeed;
        _displayedOxygenPct += (o2Pct - _displayedOxygenPct) * animSpeed;

        _armorAlpha += (targetArmorAlpha - _armorAlpha) * animSpeed;
        _abilityAlpha += (targetAbilityAlpha - _abilityAlpha) * animSpeed;
        _oxygenAlpha += (targetOxygenAlpha - _oxygenAlpha) * animSpeed;

        // Rows take slots in the fixed order armour, ability, oxygen, each visible row getting the
        // next slot below health, so hidden rows leave no gap. E.g. with armour hidden and ability
        // shown, ability sits at HudAnchorY + rowSpc. A fading row keeps its slot until its alpha
        // reaches 0.01.
        int activeRows = 1;
        float armorY = HudAnchorY;
        float abilityY = HudAnchorY;
        float oxygenY = HudAnchorY;

        if (_armorAlpha > 0.01f) { armorY = HudAnchorY + (rowSpc * activeRows); activeRows++; }
        if (_abilityAlpha > 0.01f) { abilityY = HudAnchorY + (rowSpc * activeRows); activeRows++; }
        if (_oxygenAlpha > 0.01f) { oxygenY = HudAnchorY + (rowSpc * activeRows); activeRows++; }

        float topSlot1Y = HudAnchorY;

        // --- HEALTH ROW ---
        Function.Call(Hash.DRAW_SPRITE, TXD, "bg_circle",
            HudAnchorX + (HealthCircleOffsetX * ms), topSlot1Y + (HealthCircleOffsetY * ms), circleW, circleH, 0.0f,
            circleCol.R, circleCol.G, circleCol.B, circleCol.A);

        Function.Call(Hash.DRAW_SPRITE, TXD, "health_x",
            HudAnchorX + (HealthIconOffsetX * ms), topSlot1Y + (HealthIconOffsetY * ms), circleW * HealthInnerScale, circleH * HealthInnerScale, 0.0f,
            pinkIcon.R, pinkIcon.G, pinkIcon.B, 255);

        // Health is always drawn at full alpha, and only its bar gets the centre divider at 50%,
        // the level where in-cover regen and bandages stop.
        DrawStrokedBarLeftAnchored(HudAnchorX, topSlot1Y, circleW, HealthBarOffsetX * ms, HealthBarWidth * ms, HealthBarHeight * ms, _displayedHealthPct, circleCol, pinkIcon, ar, ms, true, 1.0f);

        // --- ARMOR ROW ---
        if (_armorAlpha > 0.01f)
        {
            Color kCol = tealIcon;
            // For 0.30 s after armour loss the colour starts red and returns to teal as fl falls
            // from 1 to 0; at fl 0.5 the red channel is 95 + (220 − 95) × 0.5 = 157.
            if (_armorFlashTimer > 0f)
            {
                float fl = _armorFlashTimer / 0.30f;
                kCol = Color.FromArgb(255, (int)(tealIcon.R + (redIcon.R - tealIcon.R) * fl), (int)(tealIcon.G + (redIcon.G - tealIcon.G) * fl), (int)(tealIcon.B + (redIcon.B - tealIcon.B) * fl));
            }

            // The background alpha is the circle's 200 times the row alpha, and the icon alpha is
            // 255 times the row alpha.
            int kBgA = (int)(circleCol.A * _armorAlpha);
            int kIcA = (int)(255 * _armorAlpha);

            Function.Call(Hash.DRAW_SPRITE, TXD, "bg_circle",
                HudAnchorX + (ArmorCircleOffsetX * ms), armorY + (ArmorCircleOffsetY * ms), circleW, circleH, 0.0f,
                circleCol.R, circleCol.G, circleCol.B, kBgA);

            Function.Call(Hash.DRAW_SPRITE, TXD, "kevlar",
                HudAnchorX + (ArmorIconOffsetX * ms), armorY + (ArmorIconOffsetY * ms), circleW * ArmorInnerScale, circleH * ArmorInnerScale, 0.0f,
                kCol.R, kCol.G, kCol.B, kIcA);

            DrawStrokedBarLeftAnchored(HudAnchorX, armorY, circleW, ArmorBarOffsetX * ms, ArmorBarWidth * ms, ArmorBarHeight * ms, _displayedArmorPct, circleCol, kCol, ar, ms, false, _armorAlpha);
        }

        // --- ABILITY ROW ---
        if (_abilityAlpha > 0.01f)
        {
            Color aCol = violetIcon;
            // While slowed, the icon pulses once a second between violet (pulse 1) and red (pulse
            // 0), driven by wall-clock TickCount, not dt.
            if (IsAbilityActive)
            {
                float t = Environment.TickCount / 1000.0f;
                float pulse = (float)(0.5 + 0.5 * Math.Cos(t * Math.PI * 2.0));
                aCol = Color.FromArgb(255, (int)(redIcon.R + (violetIcon.R - redIcon.R) * pulse), (int)(redIcon.G + (violetIcon.G - redIcon.G) * pulse), (int)(redIcon.B + (violetIcon.B - redIcon.B) * pulse));
            }

            int aBgA = (int)(circleCol.A * _abilityAlpha);
            int aIcA = (int)(255 * _abilityAlpha);

            Function.Call(Hash.DRAW_SPRITE, TXD, "bg_circle",
                HudAnchorX + (AbilityCircleOffsetX * ms), abilityY + (AbilityCircleOffsetY * ms), circleW, circleH, 0.0f,
                circleCol.R, circleCol.G, circleCol.B, aBgA);

            Function.Call(Hash.DRAW_SPRITE, TXD, "ability_x",
                HudAnchorX + (AbilityIconOffsetX * ms), abilityY + (AbilityIconOffsetY * ms), circleW * AbilityInnerScale, circleH * AbilityInnerScale, 0.0f,
                aCol.R, aCol.G, aCol.B, aIcA);

            DrawStrokedBarLeftAnchored(HudAnchorX, abilityY, circleW, AbilityBarOffsetX * ms, AbilityBarWidth * ms, AbilityBarHeight * ms, _displayedAbilityPct, circleCol, aCol, ar, ms, false, _abilityAlpha);
        }

        // --- OXYGEN ROW ---
        if (_oxygenAlpha > 0.01f)
        {
            Color oCol = blueIcon;
            int oBgA = (int)(circleCol.A * _oxygenAlpha);
            int oIcA = (int)(255 * _oxygenAlpha);

            Function.Call(Hash.DRAW_SPRITE, TXD, "bg_circle",
                HudAnchorX + (OxygenCircleOffsetX * ms), oxygenY + (OxygenCircleOffsetY * ms), circleW, circleH, 0.0f,
                circleCol.R, circleCol.G, circleCol.B, oBgA);

            Function.Call(Hash.DRAW_SPRITE, TXD, "oxygen",
                HudAnchorX + (OxygenIconOffsetX * ms), oxygenY + (OxygenIconOffsetY * ms), circleW * OxygenInnerScale, circleH * OxygenInnerScale, 0.0f,
                oCol.R, oCol.G, oCol.B, oIcA);

            DrawStrokedBarLeftAnchored(HudAnchorX, oxygenY, circleW, OxygenBarOffsetX * ms, OxygenBarWidth * ms, OxygenBarHeight * ms, _displayedOxygenPct, circleCol, oCol, ar, ms, false, _oxygenAlpha);
        }
    }

    /// <summary>
    /// Draws a dark background bar whose left edge is at anchorX + iconWidth/2 + offsetX. A fill,
    /// inset by the stroke on every side, grows rightwards from that edge, and an optional divider
    /// marks the centre. Every alpha is multiplied by alphaMult.
    /// </summary>
    private void DrawStrokedBarLeftAnchored(float anchorX, float anchorY, float iconWidth, float offsetX, float barW, float barH, float fillPct, Color bgColor, Color fillColor, float ar, float scale, bool drawCenterSplit, float alphaMult)
    {
        // With the defaults at 16:9, iconWidth ≈ 0.143 and offsetX = −0.130 × 0.85 = −0.1105, so
        // the left edge sits about 0.039 left of anchorX and the centre another half of barW to
        // the right.
        float offsetFromIcon = (iconWidth / 2.0f) + offsetX;
        float btCenterX = anchorX + offsetFromIcon + (barW / 2.0f);
        float btY = anchorY;

        int bgA = (int)(bgColor.A * alphaMult);
        int fillA = (int)(fillColor.A * alphaMult);
        int crossA = (int)(255 * alphaMult);

        Function.Call(Hash.DRAW_RECT, btCenterX, btY, barW, barH, bgColor.R, bgColor.G, bgColor.B, bgA);

        // The stroke is scaled like everything else, and its horizontal part is divided by the
        // aspect ratio so the border looks equally thick on all sides.
        float strokeX = StrokeThickness * scale / ar;
        float strokeY = StrokeThickness * scale;

        // The fill width is the inner width times fillPct, centred half that width right of the
        // inner left edge, so it stays left-aligned; fillPct 0.5 fills the left half of the inner
        // area.
        if (fillPct > 0.0f)
        {
            float innerWidth = barW - (strokeX * 2.0f);
            float innerHeight = barH - (strokeY * 2.0f);
            float currentInnerWidth = innerWidth * fillPct;
            float fillCenterX = offsetFromIcon + strokeX + (currentInnerWidth / 2.0f) + anchorX;
            Function.Call(Hash.DRAW_RECT, fillCenterX, btY, currentInnerWidth, innerHeight, fillColor.R, fillColor.G, fillColor.B, fillA);
        }

        // The divider is a background-coloured band 1.75 strokes wide over the full height, then a
        // white strip 0.75 strokes wide within the inner height. Both are drawn after the fill.
        if (drawCenterSplit)
        {
            float crossWidth = strokeX * 1.75f;
            Function.Call(Hash.DRAW_RECT, btCenterX, btY, crossWidth, barH, bgColor.R, bgColor.G, bgColor.B, bgA);
            float stripCrossW = strokeX * 0.75f;
            float innerHeight = barH - (strokeY * 2.0f);
            Function.Call(Hash.DRAW_RECT, btCenterX, btY, stripCrossW, innerHeight, 255, 255, 255, crossA);
        }
    }

    /// <summary>
    /// Puts game speed back to normal when the script stops, so a stop during the slowdown does not
    /// leave TimeScale at 0.25.
    /// </summary>
    private void OnAborted(object sender, EventArgs e)
    {
        Game.TimeScale = 1.0f;
    }
}
