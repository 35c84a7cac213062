/*
 * Runs a convenience-store script with two parts, a counter menu and an armed robbery, at six
 * fixed store spots. Each tick OnTick finds whether the player stands within 3 m of a spot. If so,
 * it opens the LemonUI menus or starts and drives a robbery through StartRobbery,
 * ProcessStoreRobbery and EndRobbery. Robbery state lives in shared fields that StartRobbery sets
 * and EndRobbery clears. FindClerk feeds both the aim check and robbery start from a cache it
 * refreshes every 1.5 s. Purchases and loot change ViceData and save it at once.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using LemonUI;
using LemonUI.Menus;
using LemonUI.Elements;
using Native = GTA.Native;

public class ViceStore : Script
{
    /// <summary>
    /// One shared generator for payout, loot chunk, clerk outcome and alarm delay rolls.
    /// </summary>
    private static readonly Random _rnd = new Random();

    /// <summary>
    /// Rolled once per robbery: Hostile fights back, Alarming lets looting go on but raises an
    /// alarm after a delay, Compliant never raises one.
    /// </summary>
    private enum ClerkState { None, Compliant, Alarming, Hostile }

    /// <summary>
    /// Owns both menus; it must be processed every tick for them to draw and take input.
    /// </summary>
    private ObjectPool _pool;
    private NativeMenu _actionMenu;
    private NativeMenu _storeMenu;
    /// <summary>
    /// Kept so the Aborted handler can delete every blip this script created.
    /// </summary>
    private readonly List<Blip> _blips = new List<Blip>();
    
    // Robbery Tracking
    private bool _isRobbing = false;
    /// <summary>
    /// Compared against Game.GameTime in milliseconds; while GameTime is below it, both the menu
    /// item and aiming refuse to start a robbery.
    /// </summary>
    private int _robberyCooldownEndTime = 0; // In-game GameTime
    /// <summary>
    /// Total cash the register holds this robbery; zero means no robbery is in progress, and the
    /// auto-finish check depends on that.
    /// </summary>
    private int _activeRobberyPool = 0;
    /// <summary>
    /// Cash taken so far; each chunk goes to ViceData.DirtyLoot as it is grabbed, so fleeing early
    /// keeps it.
    /// </summary>
    private int _activeRobberyStolen = 0;
    /// <summary>
    /// Milliseconds of aiming built up toward the next 800 ms loot chunk.
    /// </summary>
    private int _robberyTickTimer = 0;
    private Ped _activeClerk = null;
    /// <summary>
    /// Set the first time aiming succeeds, so the hands-up task and notice are issued only once.
    /// </summary>
    private bool _clerkPanicked = false;
    private ClerkState _clerkState = ClerkState.None;
    /// <summary>
    /// GameTime after which a Hostile clerk attacks or an Alarming clerk triggers the alarm.
    /// </summary>
    private int _alarmTripTime = 0;
    /// <summary>
    /// Keeps the alarm from being raised more than once per robbery.
    /// </summary>
    private bool _alarmTripped = false;

    // Safe cached clerk tracking
    private Ped _cachedClerk = null;
    /// <summary>
    /// GameTime before which FindClerk may reuse the cached ped without scanning again.
    /// </summary>
    private int _nextClerkScan = 0;

    /// <summary>
    /// Store positions; a player within 3 m of one counts as at its counter.
    /// </summary>
    private readonly Vector3[] _storeLocations = new Vector3[]
    {
        new Vector3(373.875f, 325.846f, 103.566f), // 24/7 Vinewood
        new Vector3(25.7f, -1347.3f, 29.5f),      // Innocence Blvd
        new Vector3(-707.6f, -914.2f, 19.2f),     // Little Seoul
        new Vector3(-48.5f, -1757.5f, 29.4f),     // Davis
        new Vector3(1163.3f, -323.8f, 69.2f),     // Mirror Park
        new Vector3(-1222.9f, -906.9f, 12.3f),    // Vespucci
    };

    /// <summary>
    /// Builds both menus, puts a short-range green store blip on each location and hooks the tick
    /// and cleanup handlers.
    /// </summary>
    public ViceStore()
    {
        _pool = new ObjectPool();

        _actionMenu = new NativeMenu("Store Counter", "SELECT ACTION");
        _storeMenu = new NativeMenu("Convenience Store", "PURCHASE SUPPLIES");
        _pool.Add(_actionMenu);
        _pool.Add(_storeMenu);

        SetupMenus();

        // Create Map Blips
        foreach (var loc in _storeLocations)
        {
            // A null blip is skipped, so _blips may hold fewer entries than there are stores.
            Blip blip = World.CreateBlip(loc);
            if (blip != null)
            {
                _blips.Add(blip);
                blip.Sprite = BlipSprite.Store;
                blip.Color = BlipColor.Green;
                blip.Name = "Convenience Store";
                blip.IsShortRange = true;
            }
        }

        Tick += OnTick;
        // Removes the blips when the script stops, so they do not stay on the map.
        Aborted += (s, e) => { foreach (var b in _blips) if (b.Exists()) b.Delete(); };
    }

    private void SetupMenus()
    {
        // --- Action Menu Item 1: Browse Shop ---
        var browseItem = new NativeItem("Browse Shop", "Buy medical supplies and food using Clean Cash.");
        // Swaps menus by hiding the action menu before showing the store menu.
        browseItem.Activated += (s, e) =>
        {
            _actionMenu.Visible = false;
            _storeMenu.Visible = true;
        };
        _actionMenu.Add(browseItem);

        // --- Action Menu Item 2: Rob Register ---
        var robItem = new NativeItem("~r~Rob Register~s~", "Threaten the clerk and progressively loot the register.");
        robItem.Activated += (s, e) =>
        {
            // Refuses during the cooldown before hiding the menu, so the menu stays open on
            // refusal.
            if (Game.GameTime < _robberyCooldownEndTime)
            {
                Notification.Show("~r~Register Empty:~s~ This store was hit recently.");
                return;
            }
            _actionMenu.Visible = false;
            StartRobbery();
        };
        _actionMenu.Add(robItem);

        // --- Action Menu Item 3: Leave ---
        var leaveItem = new NativeItem("Leave (Freeroam)", "Step away from the counter.");
        leaveItem.Activated += (s, e) =>
        {
            _actionMenu.Visible = false;
        };
        _actionMenu.Add(leaveItem);

        // --- Store Menu: Dynamic consumable List ---
        AddFoodItem("Energy Bar", 10, 4, "mp_player_inteat@burger", "mp_player_int_eat_burger_fp");
        // Arguments are heal amount, then cost: the Energy Bar heals 10 HP for $4.
        AddFoodItem("Gummy Candy", 15, 6, "mp_player_inteat@burger", "mp_player_int_eat_burger_fp");
        AddFoodItem("Light Sandwich", 25, 12, "mp_player_inteat@burger", "mp_player_int_eat_burger_fp");
        AddFoodItem("Iced Coffee", 35, 16, "mp_player_intdrink", "loop_bottle");
        AddFoodItem("Energy Drink", 50, 22, "mp_player_intdrink", "loop_bottle");

        // --- Store Menu: Medical Supplies ---
        var bandageItem = new NativeItem("Sterile Bandage ($45)", "Cures minor bleed & restores +15 HP.");
        // Only adds to the ViceData bandage count and saves; nothing here applies the described
        // healing.
        bandageItem.Activated += (s, e) =>
        {
            if (ViceData.CleanCash >= 45)
            {
                ViceData.CleanCash -= 45;
                ViceData.Bandages++;
                ViceData.Save();
                Notification.Show($"Purchased ~y~Bandage~s~. (Total: {ViceData.Bandages})");
            }
            else Notification.Show("~r~Insufficient clean cash.~s~");
        };
        _storeMenu.Add(bandageItem);

        // Same flow as the bandage at $95, adding to the tourniquet count.
        var tourniquetItem = new NativeItem("Combat Tourniquet ($95)", "Stops critical 5% arterial bleeding.");
        tourniquetItem.Activated += (s, e) =>
        {
            if (ViceData.CleanCash >= 95)
            {
                ViceData.CleanCash -= 95;
                ViceData.Tourniquets++;
                ViceData.Save();
                Notification.Show($"Purchased ~y~Tourniquet~s~. (Total: {ViceData.Tourniquets})");
            }
            else Notification.Show("~r~Insufficient clean cash.~s~");
        };
        _storeMenu.Add(tourniquetItem);
    }

    /// <summary>
    /// Adds one store entry that charges cost, heals by healAmount up to max health and plays an
    /// upper-body animation for 2000 ms.
    /// </summary>
    private void AddFoodItem(string name, int healAmount, int cost, string animDict, string animName)
    {
        var item = new NativeItem($"{name} (${cost})", $"Restores ~g~+{healAmount} HP~s~.");
        item.Activated += (s, e) =>
        {
            // The checks run before any charge, so a refused purchase costs nothing.
            if (ViceData.CleanCash < cost)
            {
                Notification.Show("~r~Insufficient clean cash.~s~");
                return;
            }

            Ped player = Game.Player.Character;
            int curHealth = Native.Function.Call<int>(Hash.GET_ENTITY_HEALTH, player.Handle);
            int maxHealth = Native.Function.Call<int>(Hash.GET_ENTITY_MAX_HEALTH, player.Handle);

            // At full health the purchase is refused and no cash is taken.
            if (curHealth >= maxHealth)
            {
                Notification.Show("Your health is already full.");
                return;
            }

            ViceData.CleanCash -= cost;
            ViceData.Save();

            // Healing is capped: at 190 of 200 HP a 25 HP sandwich sets health to 200, not 215.
            Native.Function.Call(Hash.SET_ENTITY_HEALTH, player.Handle, Math.Min(maxHealth, curHealth + healAmount));
            
            Native.Function.Call(Hash.REQUEST_ANIM_DICT, animDict);
            player.Task.PlayAnimation(animDict, animName, 8.0f, 2000, AnimationFlags.UpperBodyOnly);

            Notification.Show($"Consumed ~y~{name}~s~ (+{healAmount} HP).");
        };
        _storeMenu.Add(item);
    }

    // Scans for a clerk within 8m at most once every 1.5 seconds, reusing the cached clerk in between
    private Ped FindClerk(Vector3 storePos)
    {
        // The cache is used only inside the 1.5 s window and only if that ped still exists, lives
        // and is not fleeing; otherwise a fresh scan runs.
        if (Game.GameTime < _nextClerkScan && _cachedClerk != null && _cachedClerk.Exists() && _cachedClerk.IsAlive && !_cachedClerk.IsFleeing)
            return _cachedClerk;

        _nextClerkScan = Game.GameTime + 1500;
        // The clerk is the first living, non-fleeing ped other than the player within 8 m, whoever
        // that ped is.
        var peds = World.GetNearbyPeds(storePos, 8.0f);
        foreach (var ped in peds)
        {
            if (ped != Game.Player.Character && ped.IsAlive && !ped.IsFleeing)
            {
                _cachedClerk = ped;
                return ped;
            }
        }

        // Clearing the cache on a failed scan stops a stale ped from being returned next time.
        _cachedClerk = null;
        return null;
    }

    /// <summary>
    /// Picks the clerk near the player, locks it in place, rolls the payout and outcome, then sets
    /// _isRobbing so later ticks go to ProcessStoreRobbery.
    /// </summary>
    private void StartRobbery()
    {
        _activeClerk = FindClerk(Game.Player.Character.Position);
        if (_activeClerk == null)
        {
            Notification.Show("~r~No Clerk:~s~ There is no one here to rob.");
            return;
        }

        // Lock down and disarm the clerk
        Native.Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, _activeClerk.Handle);
        // Blocking non-temporary events keeps the clerk from reacting on its own; EndRobbery and
        // the Hostile branch lift it again.
        Native.Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, _activeClerk.Handle, true);
        Native.Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, _activeClerk.Handle, true);

        _isRobbing = true;
        // The upper bound is exclusive, so the pool runs from 2500 to 8499.
        _activeRobberyPool = _rnd.Next(2500, 8500); // $2,500 to $8,500 payout
        _activeRobberyStolen = 0;
        _robberyTickTimer = 0;
        _clerkPanicked = false;
        _alarmTripped = false;

        // roll is 0 to 99: 0 to 19 gives Hostile (20%), 20 to 59 Alarming (40%), 60 to 99
        // Compliant (40%).
        int roll = _rnd.Next(0, 100);
        if (roll < 20)
        {
            _clerkState = ClerkState.Hostile;
            // Hostile clerks turn 0.5 to 1.5 s after the start, timed from here rather than from
            // when aiming begins.
            _alarmTripTime = Game.GameTime + _rnd.Next(500, 1500);
        }
        else if (roll < 60)
        {
            _clerkState = ClerkState.Alarming;
            _alarmTripTime = Game.GameTime + _rnd.Next(3000, 6000);
        }
        else
        {
            // Compliant leaves _alarmTripTime at its old value; it is only read for the other two
            // states.
            _clerkState = ClerkState.Compliant;
        }

        Notification.Show("~y~Aim your weapon at the clerk to demand cash!~s~");
    }

    /// <summary>
    /// Closes a robbery however it ends; the cooldown and points come only when something was
    /// stolen, while saving and pool reset always happen.
    /// </summary>
    private void EndRobbery(string message)
    {
        _isRobbing = false;
        Notification.Show(message);

        // The clerk reference is dropped only if the ped still exists.
        if (_activeClerk != null && _activeClerk.Exists())
        {
            Native.Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, _activeClerk.Handle, false);
            _activeClerk = null;
        }

        if (_activeRobberyStolen > 0)
        {
            ViceData.TotalStoresRobbed++;
            // A robbery that gets nothing starts no cooldown here; the Hostile branch sets its
            // own.
            _robberyCooldownEndTime = Game.GameTime + 90000; // 90 seconds
            VicePointsManager.AwardVP("StoreRobberySuccess", 120, 0, VPSource.Robbery, 1f);
        }
        // Saving here also stores the TotalStoresRobbed increment.
        ViceData.Save();
        _activeRobberyPool = 0;
        _activeRobberyStolen = 0;
    }

    private void OnTick(object sender, EventArgs e)
    {
        // Runs before the player check so menus still process when the player is dead or missing.
        _pool.Process();

        var player = Game.Player.Character;
        if (player == null || !player.Exists() || player.IsDead) return;

        // Check proximity to a store
        bool nearStore = false;
        Vector3 activeLoc = Vector3.Zero;

        // The first store within 3 m wins; its position anchors the prompt text and the clerk
        // search.
        for (int i = 0; i < _storeLocations.Length; i++)
        {
            if (player.Position.DistanceTo(_storeLocations[i]) < 3.0f)
            {
                nearStore = true;
                activeLoc = _storeLocations[i];
                break;
            }
        }

        // The disabled controls and cleared help messages apply only while at a counter.
        if (nearStore)
        {
            // Disable context actions at the counter
            Native.Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 46, true);
            Native.Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 51, true);

            // Clear any help messages
            Native.Function.Call(Hash.CLEAR_ALL_HELP_MESSAGES);

            if (_isRobbing)
            {
                ProcessStoreRobbery(player, activeLoc);
            }
            else
            {
                // Aiming a weapon at the clerk starts a robbery
                bool isAiming = Game.IsControlPressed(GTA.Control.Aim) || Native.Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player);
                // Unarmed and melee groups do not count, so only ranged weapons can start a
                // robbery.
                bool hasWeapon = player.Weapons.Current.Group != WeaponGroup.Unarmed && player.Weapons.Current.Group != WeaponGroup.Melee;
                
                bool isAimingAtClerk = false;
                if (isAiming && hasWeapon)
                {
                    // Once robbing, the clerk chosen at start is used instead of this lookup.
                    Ped targetClerk = FindClerk(activeLoc);
                    if (targetClerk != null)
                    {
                        Vector3 dirToClerk = (targetClerk.Position - player.Position).Normalized;
                        // A dot above 0.35 means the clerk is within about 69.5 degrees of where
                        // the player faces, not an exact aim.
                        if (Vector3.Dot(player.ForwardVector, dirToClerk) > 0.35f)
                        {
                            isAimingAtClerk = true;

                            // Close menus while aiming at the clerk
                            if (_actionMenu.Visible) _actionMenu.Visible = false;
                            if (_storeMenu.Visible) _storeMenu.Visible = false;

                            // During the cooldown aiming only shows a label, so the clerk is not
                            // disarmed again.
                            if (Game.GameTime < _robberyCooldownEndTime)
                            {
                                DrawText3D(activeLoc + new Vector3(0, 0, 1.15f), "~r~Register Empty~s~");
                            }
                            else
                            {
                                // Starting here sets _isRobbing, so from the next tick on this
                                // spot runs ProcessStoreRobbery.
                                StartRobbery();
                            }
                        }
                    }
                }

                if (!isAimingAtClerk)
                {
                    DrawText3D(activeLoc + new Vector3(0, 0, 1.15f), "[~g~F~w~] Interact");

                    // The Enter control opens the action menu only when neither menu is already
                    // open.
                    if (Game.IsControlJustPressed(GTA.Control.Enter) && !_actionMenu.Visible && !_storeMenu.Visible)
                    {
                        _actionMenu.Visible = true;
                    }
                }
            }
        }
        else
        {
            // If player walked away during robbery, gracefully end it and keep what was stolen!
            if (_isRobbing)
            {
                // Moving more than 3 m away ends the robbery; loot was already banked chunk by
                // chunk, and any loot starts the cooldown.
                EndRobbery("~y~Fled:~s~ You walked away early, but kept what you grabbed.");
            }

            // Leaving the counter also closes any open menu.
            if (_actionMenu.Visible) _actionMenu.Visible = false;
            if (_storeMenu.Visible) _storeMenu.Visible = false;
        }
    }

    /// <summary>
    /// Runs each tick of a robbery: it checks the clerk, handles the Hostile and Alarming outcomes,
    /// banks loot while the player keeps aiming and ends the robbery when the pool is empty.
    /// </summary>
    private void ProcessStoreRobbery(Ped player, Vector3 storeTextPos)
    {
        // A missing, dead or fleeing clerk ends the robbery, keeping any loot already taken.
        if (_activeClerk == null || !_activeClerk.Exists() || _activeClerk.IsDead || _activeClerk.IsFleeing)
        {
            EndRobbery("~r~Robbery Failed:~s~ The clerk is dead or fled.");
            return;
        }

        bool currentWeaponArmed = player.Weapons.Current.Group != WeaponGroup.Unarmed && player.Weapons.Current.Group != WeaponGroup.Melee;
        Vector3 dirToClerk = (_activeClerk.Position - player.Position).Normalized;
        // Same 0.35 facing test as the start check, now against the locked clerk.
        bool isFacingClerk = Vector3.Dot(player.ForwardVector, dirToClerk) > 0.35f;

        // Robbery ticks only progress when actively facing the clerk, aiming, AND holding a non-melee weapon
        if ((Game.IsControlPressed(GTA.Control.Aim) || Native.Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player)) && isFacingClerk && currentWeaponArmed)
        {
            // Check Hostile outcome
            if (_clerkState == ClerkState.Hostile)
            {
                // Before the trip time a Hostile clerk only holds still, and the early return
                // below means no loot is taken.
                if (Game.GameTime > _alarmTripTime)
                {
                    Native.Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, _activeClerk.Handle);
                    // The clerk is armed and released from event blocking so the combat task can
                    // run.
                    _activeClerk.Weapons.Give(WeaponHash.Pistol, 999, true, true);
                    Native.Function.Call(Hash.SET_CURRENT_PED_WEAPON, _activeClerk.Handle, unchecked((int)WeaponHash.Pistol), true);
                    Native.Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, _activeClerk.Handle, false);
                    Native.Function.Call(Hash.TASK_COMBAT_PED, _activeClerk.Handle, player.Handle, 0, 16);
                    
                    // Reading _alarmTripped keeps the alarm to once per robbery; without a wanted
                    // instance the alarm is skipped but the robbery still fails.
                    if (ViceWanted2.Instance != null && !_alarmTripped)
                    {
                        string cctvName;
                        ViceWantedCore.CheckCCTVProximity(player.Position, out cctvName);
                        if (string.IsNullOrEmpty(cctvName))
                        {
                            cctvName = "a local store";
                        }
                        ViceWanted2.Instance.TriggerRobberyAlarm(player.Position, player.ForwardVector, cctvName);
                        _alarmTripped = true;
                    }
                    // Clearing the pool also keeps the auto-finish check from firing, because it
                    // needs a pool above zero. No cash was taken, so EndRobbery starts no cooldown:
                    // it starts here, or the next tick of aiming would start a new robbery and
                    // disarm the clerk.
                    _activeRobberyPool = 0; // Cancel the robbery
                    _robberyCooldownEndTime = Game.GameTime + 90000;
                    EndRobbery("~r~Robbery Failed:~s~ The clerk fought back!");
                }
                return;
            }

            // The first successful aim puts the clerk's hands up toward the player with no time
            // limit.
            if (!_clerkPanicked)
            {
                _activeClerk.BlockPermanentEvents = true;
                Native.Function.Call(Hash.TASK_HANDS_UP, _activeClerk.Handle, -1, player.Handle, -1, true);
                _clerkPanicked = true;
                Notification.Show("~r~Robbery Active:~s~ Keep aiming to bag cash!");
            }

            // Trip Alarm if designated
            if (_clerkState == ClerkState.Alarming && !_alarmTripped && Game.GameTime > _alarmTripTime)
            {
                // The flag is set even without a wanted instance, so the alarm check does not run
                // again.
                _alarmTripped = true;
                if (ViceWanted2.Instance != null)
                {
                    string cctvName;
                    ViceWantedCore.CheckCCTVProximity(player.Position, out cctvName);
                    if (string.IsNullOrEmpty(cctvName))
                    {
                        cctvName = "a local store";
                    }
                    ViceWanted2.Instance.TriggerRobberyAlarm(player.Position, player.ForwardVector, cctvName);
                }
            }

            // Only frames spent aiming add time; the float-to-int cast drops fractions, so a 16.7
            // ms frame adds 16.
            _robberyTickTimer += (int)(Game.LastFrameTime * 1000);
            // Reset to zero on each chunk, so extra time past 800 ms is dropped.
            if (_robberyTickTimer >= 800 && _activeRobberyStolen < _activeRobberyPool)
            {
                _robberyTickTimer = 0;
                // Loot chunks: $250 to $750 per 0.8s tick
                int chunk = Math.Min(_rnd.Next(250, 750), _activeRobberyPool - _activeRobberyStolen);
                _activeRobberyStolen += chunk;
                // Each chunk is banked and saved at once, not at the end of the robbery.
                ViceData.DirtyLoot += chunk; // Direct accumulation of stolen cash
                ViceData.Save();
            }

            // Shown only while aiming; with a 5000 pool and average 500 chunks it takes about ten
            // chunks, roughly 8 s of aiming.
            DrawText3D(storeTextPos + new Vector3(0, 0, 1.15f), $"~r~Snatching: ${_activeRobberyStolen:N0} / ${_activeRobberyPool:N0}~s~");
        }
        else
        {
            // The prompt depends on whether the clerk has already been made to raise their hands.
            if (_clerkPanicked)
            {
                DrawText3D(storeTextPos + new Vector3(0, 0, 1.15f), "~y~Keep aiming at the clerk to continue!~s~");
            }
            else
            {
                DrawText3D(storeTextPos + new Vector3(0, 0, 1.15f), "~y~Aim weapon at clerk to grab cash~s~");
            }
        }

        // Auto-finish if successfully emptied register
        if (_activeRobberyStolen >= _activeRobberyPool && _activeRobberyPool > 0)
        {
            // The pool check stops this firing after the Hostile branch has cleared the pool to
            // zero.
            EndRobbery("~g~Register Emptied:~s~ You got it all! Get out of here.");
        }
    }

    /// <summary>
    /// Draws centered, outlined white text at a world point by projecting it to screen space.
    /// </summary>
    private void DrawText3D(Vector3 pos, string text)
    {
        GTA.Native.OutputArgument sx = new GTA.Native.OutputArgument();
        GTA.Native.OutputArgument sy = new GTA.Native.OutputArgument();
        // The projection returns false when the point is off screen, and then nothing is drawn
        // that frame.
        if (Native.Function.Call<bool>(Hash.GET_SCREEN_COORD_FROM_WORLD_COORD, pos.X, pos.Y, pos.Z, sx, sy))
        {
            Native.Function.Call(Hash.SET_TEXT_FONT, 0);
            Native.Function.Call(Hash.SET_TEXT_SCALE, 0.35f, 0.35f);
            Native.Function.Call(Hash.SET_TEXT_COLOUR, 255, 255, 255, 230);
            Native.Function.Call(Hash.SET_TEXT_CENTRE, true);
            Native.Function.Call(Hash.SET_TEXT_OUTLINE);
            Native.Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Native.Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            // Screen coordinates come from the projection's output arguments, so the text tracks
            // the world point as the camera moves.
            Native.Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, sx.GetResult<float>(), sy.GetResult<float>());
        }
    }
}
