/*
 * Runs a burner-phone dispatcher service, a first-aid hotkey, a trunk loot stash and a vehicle
 * bypass kit from one script, driven by a per-frame tick and a key handler. Opening the phone
 * builds a priced menu from the current wanted level and dispatcher risk. Choosing an item records
 * a pending order, and the tick fires ExecuteServiceArrival 4.5 seconds later, where tracing,
 * refusal, payment and the chosen effect are settled in that order. Timed effects are kept in
 * fields and statics (the suppression deadlines, the decoy end time and the bypass channel timer),
 * and the tick both advances and expires them, restoring native dispatch when a window closes.
 * Persistent values such as bank balance, risk and item counts live in ViceData and are saved
 * after inventory, money and contact changes, while the per-frame risk decay is left unsaved.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using LemonUI;
using LemonUI.Menus;

/// <summary>
/// A single script object whose constructor publishes itself as Instance and hooks the tick, key
/// and abort events; all timed state below is owned by this object or its statics.
/// </summary>
public class ViceTactics : Script
{
    /// <summary>
    /// Assigned in the constructor, giving static access to the running script object.
    /// </summary>
    public static ViceTactics Instance { get; private set; }
    /// <summary>
    /// Relative path handed to ViceLogger for every line written by LogDispatcher.
    /// </summary>
    private const string DISPATCHER_LOG = @"scripts\ViceDispatcher.log";
    /// <summary>
    /// Shared generator for the trace and refusal rolls in ExecuteServiceArrival; both rolls draw
    /// values from 0 to 99.
    /// </summary>
    private static readonly Random _rnd = new Random();

    /// <summary>
    /// Game-time deadline in milliseconds; the starting value of 0 means no window, since game time
    /// is never below it. The delay service sets it 60 s ahead.
    /// </summary>
    public static int DelayResponseUntilTime = 0;
    /// <summary>
    /// Same rule as the ground deadline; the heli service sets it 45 s ahead.
    /// </summary>
    public static int GroundAirSupportUntilTime = 0;

    /// <summary>
    /// True only while the deadline lies in the future; OnTick lifts ground suppression as soon as
    /// this turns false.
    /// </summary>
    public static bool IsResponseDelayed { get { return Game.GameTime < DelayResponseUntilTime; } }
    public static bool IsAirSupportGrounded { get { return Game.GameTime < GroundAirSupportUntilTime; } }

    // Suppress/restore new ground & air unit *dispatch* via the native ENABLE_DISPATCH_SERVICE
    // rather than patrolling the already-spawned units afterward — the game never sends them
    // in the first place.
    private static bool _groundDispatchSuppressed = false;
    /// <summary>
    /// Both flags record what was last sent to the native, so the setters only call it when the
    /// wanted state actually changes.
    /// </summary>
    private static bool _airDispatchSuppressed = false;

    /// <summary>
    /// Service ids passed to ENABLE_DISPATCH_SERVICE whenever ground units are toggled; the whole
    /// set is always switched together.
    /// </summary>
    private static readonly int[] GroundDispatchServiceIds = new int[] { 1, 4, 6, 8, 9, 10, 14 };
    /// <summary>
    /// Air service ids, switched as a group by SetAirDispatchSuppressed.
    /// </summary>
    private static readonly int[] AirDispatchServiceIds    = new int[] { 2, 12 };

    /// <summary>
    /// The early return makes repeated calls with an unchanged value cost nothing and log nothing,
    /// which matters because OnTick calls this every frame.
    /// </summary>
    private static void SetGroundDispatchSuppressed(bool suppressed)
    {
        if (_groundDispatchSuppressed == suppressed) return;
        _groundDispatchSuppressed = suppressed;

        for (int i = 0; i < GroundDispatchServiceIds.Length; i++)
        {
            // The negation maps the flag onto the native: suppressed=true disables each service
            // and false enables it again.
            Function.Call(Hash.ENABLE_DISPATCH_SERVICE, GroundDispatchServiceIds[i], !suppressed);
        }
        LogDispatcher("NATIVE_DISPATCH", $"Ground unit dispatch suppressed={suppressed}");
    }

    /// <summary>
    /// Mirror of the ground setter for the air ids; called every frame from OnTick, by the heli
    /// service, and from OnAborted.
    /// </summary>
    private static void SetAirDispatchSuppressed(bool suppressed)
    {
        if (_airDispatchSuppressed == suppressed) return;
        _airDispatchSuppressed = suppressed;

        for (int i = 0; i < AirDispatchServiceIds.Length; i++)
        {
            Function.Call(Hash.ENABLE_DISPATCH_SERVICE, AirDispatchServiceIds[i], !suppressed);
        }
        LogDispatcher("NATIVE_DISPATCH", $"Air unit dispatch suppressed={suppressed}");
    }

    /// <summary>
    /// Defaults used until LoadKeybinds reads the ini, and put back if reading it throws.
    /// </summary>
    public static Keys BurnerPhoneKey { get; private set; } = Keys.U;
    public static Keys FirstAidKey { get; private set; } = Keys.H;
    public static Keys TrunkStashKey { get; private set; } = Keys.L;

    /// <summary>
    /// Reads three keys from the Keybinds section of the ini. The default passed to each GetValue
    /// covers a missing entry, while the catch resets all three together if loading or parsing
    /// throws.
    /// </summary>
    private void LoadKeybinds()
    {
        try
        {
            ScriptSettings config = ScriptSettings.Load(@"scripts\VicePoint.ini");
            BurnerPhoneKey = config.GetValue<Keys>("Keybinds", "BurnerPhoneKey", Keys.U);
            FirstAidKey = config.GetValue<Keys>("Keybinds", "FirstAidKey", Keys.H);
            TrunkStashKey = config.GetValue<Keys>("Keybinds", "TrunkStashKey", Keys.L);
        }
        catch
        {
            BurnerPhoneKey = Keys.U;
            FirstAidKey = Keys.H;
            TrunkStashKey = Keys.L;
        }
    }

    /// <summary>
    /// Handle of the vehicle holding StashedLoot, 0 when there is none. Retrieval works only from
    /// this vehicle, and OnTick wipes the stash once the vehicle stops existing or is dead.
    /// </summary>
    private int _stashedVehicleHandle = 0;

    /// <summary>
    /// Seconds the player must stay in place before a bypass completes, counted down by frame time
    /// in ProcessBypassKitChannel.
    /// </summary>
    private const float BYPASS_KIT_CHANNEL_SECONDS = 2f;
    /// <summary>
    /// While true, OnTick advances the channel instead of offering the prompt; the origin records
    /// where the player stood at the start and drives the 2-unit movement cancel.
    /// </summary>
    private bool _isBypassing = false;
    private float _bypassChannelTimer = 0f;
    private int _bypassTargetVehicleHandle = 0;
    private Vector3 _bypassChannelOrigin = Vector3.Zero;
    
    /// <summary>
    /// A nonzero end time marks a running spoof, and EndDecoySpoof sets it back to 0. The next-task
    /// time limits the police scan in OnTick to once per second.
    /// </summary>
    private int _decoyEndTime = 0;
    private int _decoyPedHandle = 0;
    private int _nextDecoyTaskTime = 0;
    private Blip _decoyBlip = null;
    /// <summary>
    /// Cops already cleared and sent after the decoy during the current spoof, so each one is
    /// tasked only once while its event blocking is renewed every second.
    /// </summary>
    private readonly HashSet<int> _decoyTaskedCops = new HashSet<int>();

    /// <summary>
    /// The pool has to be processed on every tick (see OnTick) for the menu to draw and take input.
    /// </summary>
    private ObjectPool _pool;
    private NativeMenu _dispatcherMenu;
    /// <summary>
    /// Earliest game time a new call is accepted; ExecuteServiceArrival sets it 25 s ahead on every
    /// outcome.
    /// </summary>
    private int _nextAllowedCallGameTime = 0;

    /// <summary>
    /// Snapshot of the pending order taken in InitiateServiceOrder. The wanted level stored here is
    /// the one at call time, so the trace roll uses the stars the menu was built for, not the
    /// current ones.
    /// </summary>
    private bool _servicePending = false;
    private int _serviceProcessTime = 0;
    private string _pendingServiceType = "";
    private int _pendingCost = 0;
    private int _pendingWantedAtCall = 0;

    /// <summary>
    /// Loads key bindings before any handler can read them, creates the menu once (it is refilled
    /// on every open), then wires the tick, key and abort handlers.
    /// </summary>
    public ViceTactics()
    {
        Instance = this;
        LoadKeybinds();
        _pool = new ObjectPool();
        _dispatcherMenu = new NativeMenu("Burner Phone", "ENCRYPTED DISPATCH FREQUENCY");
        _pool.Add(_dispatcherMenu);

        // Any close of the menu, including backing out without ordering, ends the phone animation.
        _dispatcherMenu.Closed += (s, e) => { StopPhoneCallAnimation(); };

        Tick += OnTick;
        KeyDown += OnKeyDown;
        Aborted += OnAborted;
        LogDispatcher("INIT", "Burner Phone Consumable Engine Loaded.");
    }

    private void OnAborted(object sender, EventArgs e)
    {
        // A native dispatcher service toggle has no automatic cleanup if this script is unloaded
        // mid-window — restore before exiting so the mod never leaves the game permanently muted
        // for police dispatch just because it was disabled/uninstalled while suppressed.
        SetGroundDispatchSuppressed(false);
        SetAirDispatchSuppressed(false);
        // Removes the decoy map marker if it is still present.
        if (_decoyBlip != null && _decoyBlip.Exists()) _decoyBlip.Delete();
        // A nonzero end time means a spoof is running and SET_POLICE_IGNORE_PLAYER may be on, so
        // it is switched off before unload.
        if (_decoyEndTime > 0) Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player.Handle, false);
        // Asks ViceLogger to flush, so lines written just before unload are not held back.
        ViceLogger.Flush();
    }

    /// <summary>Ends the spoof: the decoy and its car are released, the officers unblocked and the player no longer ignored.</summary>
    private void EndDecoySpoof()
    {
        // Zeroing the end time first means the spoof ends only once.
        _decoyEndTime = 0;
        
        // FromHandle on a stale handle can give null or an entity that no longer exists, so both
        // are checked before anything is released.
        Ped decoy = Entity.FromHandle(_decoyPedHandle) as Ped;
        if (decoy != null && decoy.Exists())
        {
            // Undoes the mission-entity flag set when the spoof began and hands the ped back to
            // the game, along with the vehicle it is still sitting in, if any.
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, decoy.Handle, false, true);
            decoy.MarkAsNoLongerNeeded();
            if (decoy.IsInVehicle())
            {
                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, decoy.CurrentVehicle.Handle, false, true);
                decoy.CurrentVehicle.MarkAsNoLongerNeeded();
            }
        }
        _decoyPedHandle = 0;

        Ped playerObj = Game.Player.Character;
        // Unblocks law-enforcement peds within 250 units of the player, the same radius OnTick
        // uses when blocking them.
        Ped[] nearbyCops = World.GetNearbyPeds(playerObj.Position, 250f);
        
        for (int i = 0; i < nearbyCops.Length; i++)
        {
            Ped cop = nearbyCops[i];
            if (cop != null && cop.Exists() && ViceWantedCore.IsLawEnforcement(cop))
            {
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, cop.Handle, false);
            }
        }
        // Emptied so that a later spoof tasks every cop again from scratch.
        _decoyTaskedCops.Clear();
        Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player.Handle, false);

        if (_decoyBlip != null)
        {
            if (_decoyBlip.Exists()) _decoyBlip.Delete();
            _decoyBlip = null;
        }
    }

    /// <summary>
    /// Prefixes a local timestamp with milliseconds and the bracketed tag, and ends with a newline,
    /// so ViceLogger receives one complete line per call.
    /// </summary>
    public static void LogDispatcher(string tag, string message)
    {
        string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] [{1}] {2}{3}", DateTime.Now, tag, message, Environment.NewLine);
        ViceLogger.WriteLine(DISPATCHER_LOG, line);
    }

    /// <summary>
    /// Skipped in vehicles. The dictionary is requested and the animation plays only if the
    /// dictionary is already loaded on this call. The flags keep the legs free and allow turning,
    /// and -1 keeps it playing until it is stopped.
    /// </summary>
    private void PlayPhoneCallAnimation(Ped player)
    {
        if (player.IsInVehicle()) return;
        Function.Call(Hash.REQUEST_ANIM_DICT, "cellphone@");
        if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, "cellphone@"))
        {
            player.Task.PlayAnimation("cellphone@", "cellphone_call_listen_base", 4.0f, -1, AnimationFlags.UpperBodyOnly | AnimationFlags.AllowRotation);
        }
    }

    /// <summary>
    /// Looks up the player itself instead of taking a parameter, because the menu Closed event also
    /// calls it; it blends out over 3.0 and only on foot, matching where the animation can start.
    /// </summary>
    private void StopPhoneCallAnimation()
    {
        Ped player = Game.Player.Character;
        if (player != null && player.Exists() && !player.IsInVehicle())
        {
            Function.Call(Hash.STOP_ANIM_TASK, player.Handle, "cellphone@", "cellphone_call_listen_base", 3.0f);
        }
    }

    /// <summary>
    /// Rebuilt on each open because prices and the visible items depend on the wanted level and
    /// risk at that moment. Each item's lambda captures currentWanted, which InitiateServiceOrder
    /// then stores for the trace roll.
    /// </summary>
    private void BuildDispatcherServiceMenu(int currentWanted)
    {
        _dispatcherMenu.Clear();
        
        // Risk from 0 to 100 scales prices from 1.0x to 1.9x; at risk 50 the multiplier is 1 + 0.5
        // * 0.9 = 1.45.
        float riskMult = 1.0f + (ViceData.DispatcherRiskLevel / 100f) * 0.9f;

        // Base price by stars: 1 star 4000, 2 or 3 stars 8000, 4 or more 14000. Example: 2 stars
        // at risk 50 gives (int)(8000 * 1.45) = 11600.
        int costDelay = (int)((currentWanted == 1 ? 4000 : (currentWanted >= 4 ? 14000 : 8000)) * riskMult);
        int costSearch = (int)((currentWanted == 1 ? 5000 : (currentWanted >= 4 ? 18000 : 10000)) * riskMult);
        int costHeli = (int)(15000 * riskMult);
        // Intel and status prices are flat and do not follow the risk multiplier.
        int costIntel = 2500;
        int costStatus = 1200;
        int costDecoy = (int)(18000 * riskMult);

        // Thresholds are 60 and up for critical, 30 to 59 for elevated, and below 30 for secure;
        // the tilde tokens colour the text and ~s~ resets it.
        string riskGlow = ViceData.DispatcherRiskLevel >= 60 ? "~r~CRITICAL RISK~s~" : (ViceData.DispatcherRiskLevel >= 30 ? "~y~ELEVATED RISK~s~" : "~g~SECURE~s~");

        var statusInfo = new NativeItem($"Active Phone: {riskGlow}", $"Risk: {Math.Round(ViceData.DispatcherRiskLevel)}% | Inventory: {ViceData.BurnerPhones} phones\nPayment is wired strictly from your Bank account.");
        // Disabled, so the row only shows status and cannot be activated.
        statusInfo.Enabled = false;
        _dispatcherMenu.Add(statusInfo);

        var bribeDecoyItem = new NativeItem($"Spoof APB Target (~b~${costDecoy:N0}~s~)", "Dispatcher broadcasts a fake ID match on a nearby civilian vehicle, forcing police to chase them instead of you for 10 seconds.");
        // The third argument is the risk added at order time, larger from 3 stars up; every item
        // passes its own pair of values.
        bribeDecoyItem.Activated += (s, e) => InitiateServiceOrder("decoy", costDecoy, (currentWanted >= 3 ? 35f : 20f), currentWanted);
        _dispatcherMenu.Add(bribeDecoyItem);

        var delayItem = new NativeItem($"Delay Ground Backup (~b~${costDelay:N0}~s~)", "Suspend new patrol car & SWAT dispatch for 60s. Cruisers already on scene keep acting; this only stops fresh ones from being sent.");
        delayItem.Activated += (s, e) => InitiateServiceOrder("delay", costDelay, (currentWanted >= 4 ? 40f : 15f), currentWanted);
        _dispatcherMenu.Add(delayItem);

        var searchItem = new NativeItem($"Scramble Search Telemetry (~b~${costSearch:N0}~s~)", "Purge dispatch tracking anchors and halve the remaining police search timer.");
        searchItem.Activated += (s, e) => InitiateServiceOrder("search", costSearch, (currentWanted >= 4 ? 45f : 20f), currentWanted);
        _dispatcherMenu.Add(searchItem);

        // The air-support item is offered only from 3 stars up.
        if (currentWanted >= 3)
        {
            var groundItem = new NativeItem($"Ground Police Air Support (~b~${costHeli:N0}~s~)", "Force every police helicopter to break off immediately AND suspend new air dispatch for 45s, so nothing replaces them until it expires.");
            groundItem.Activated += (s, e) => InitiateServiceOrder("heli", costHeli, (currentWanted >= 4 ? 50f : 25f), currentWanted);
            _dispatcherMenu.Add(groundItem);
        }

        // The phone opens only with a wanted level above 0, so this block always runs when
        // OnKeyDown builds the menu.
        if (currentWanted >= 1)
        {
            int costMuddy = (int)(9000 * riskMult);
            var bribeMuddy = new NativeItem($"Bribe: Muddy the Description (~b~${costMuddy:N0}~s~)", "Have the dispatcher scramble the suspect description on file — clothing and face identification on your case are invalidated, forcing officers to re-identify you from scratch.");
            bribeMuddy.Activated += (s, e) => InitiateServiceOrder("bribe_muddy", costMuddy, (currentWanted >= 3 ? 25f : 12f), currentWanted);
            _dispatcherMenu.Add(bribeMuddy);

            int costCool = (int)(14000 * riskMult);
            var bribeCool = new NativeItem($"Bribe: Cool the Search (~b~${costCool:N0}~s~)", "Have the dispatcher stand down active search units — your case's search timer is reset to a fresh, generous window, buying time to actually break contact and let it expire naturally.");
            bribeCool.Activated += (s, e) => InitiateServiceOrder("bribe_cool", costCool, (currentWanted >= 3 ? 28f : 15f), currentWanted);
            _dispatcherMenu.Add(bribeCool);
        }

        // The downgrade bribe is offered only from 2 stars upward.
        if (currentWanted >= 2)
        {
            int costDowngrade = (int)(22000 * riskMult);
            var bribeDowngrade = new NativeItem($"Bribe: Downgrade Alert (~b~${costDowngrade:N0}~s~)", "Have the dispatcher file your case as a lesser incident, dropping your wanted level by exactly one star. Does not clear the case, and can still escalate again from there.");
            bribeDowngrade.Activated += (s, e) => InitiateServiceOrder("bribe_downgrade", costDowngrade, (currentWanted >= 4 ? 40f : 22f), currentWanted);
            _dispatcherMenu.Add(bribeDowngrade);
        }

        var intelItem = new NativeItem($"Wiretap Incident Docket (~b~${costIntel:N0}~s~)", "Read live evidence profiles and suspect descriptions logged against your active CaseID.");
        intelItem.Activated += (s, e) => InitiateServiceOrder("intel", costIntel, 5f, currentWanted);
        _dispatcherMenu.Add(intelItem);

        var statusItem = new NativeItem($"Query Case Status (~b~${costStatus:N0}~s~)", "Check line of sight, officer re-acquisition status, and cooldown progress.");
        statusItem.Activated += (s, e) => InitiateServiceOrder("status", costStatus, 3f, currentWanted);
        _dispatcherMenu.Add(statusItem);
    }

    /// <summary>
    /// Checks funds without charging anything. Payment happens only in ExecuteServiceArrival, after
    /// the trace and refusal rolls pass, and the balance is checked again there.
    /// </summary>
    private void InitiateServiceOrder(string serviceType, int bankCost, float addedRisk, int currentWanted)
    {
        if (ViceData.BankBalance < bankCost)
        {
            Notification.Show($"~r~Transfer Rejected:~s~ Insufficient bank funds. Wire required: ~b~${bankCost:N0}~s~.");
            LogDispatcher("SERVICE_REJECTED", $"Insufficient bank funds for '{serviceType}'. Demanded=${bankCost}, Balance=${ViceData.BankBalance}");
            return;
        }

        // Hiding the menu stops a second item being chosen while this one is pending; OnKeyDown
        // also refuses calls while _servicePending is set.
        _dispatcherMenu.Visible = false;
        StopPhoneCallAnimation();

        _servicePending = true;
        // The order is settled 4.5 s of game time later, on the first tick where GameTime reaches
        // this value.
        _serviceProcessTime = Game.GameTime + 4500; 
        _pendingServiceType = serviceType;
        _pendingCost = bankCost;
        _pendingWantedAtCall = currentWanted;

        // Risk rises at order time even if the order later bounces, burns or is refused, and is
        // capped at 100. Example: 75 + 35 gives 100, not 110.
        ViceData.DispatcherRiskLevel = Math.Min(100f, ViceData.DispatcherRiskLevel + addedRisk);
        ViceData.Save();

        LogDispatcher("SERVICE_ORDERED", $"Service='{serviceType}' Cost=${bankCost:N0} AddedRisk={addedRisk}% TotalRisk={ViceData.DispatcherRiskLevel:F1}% Wanted={currentWanted}★");
        Notification.Show($"~y~Order Transmitted:~s~ Routing ~b~${bankCost:N0}~s~ via bank wire. Awaiting dispatch clearance...");
    }

    /// <summary>
    /// Works through a fixed order: cooldown, funds recheck, trace roll, refusal roll, payment,
    /// then the service effect. Every exit before payment leaves the bank balance untouched.
    /// </summary>
    private void ExecuteServiceArrival()
    {
        // The cooldown starts on every outcome, including bounced, burned and refused orders.
        _nextAllowedCallGameTime = Game.GameTime + 25000;

        if (ViceData.BankBalance < _pendingCost)
        {
            LogDispatcher("WIRE_BOUNCED", $"Bank funds missing on clearance for '{_pendingServiceType}'.");
            Notification.Show("~r~Wire Transfer Bounced:~s~ Bank account lacked funds upon clearance.");
            return;
        }

        // One roll serves both tiers. From 4 stars, risk of 40 or more burns the phone on rolls 0
        // to 64 (65%); below 4 stars, it takes risk of 80 or more and rolls 0 to 39 (40%).
        int traceRoll = _rnd.Next(0, 100);
        bool burnerCompromised = false;

        if (_pendingWantedAtCall >= 4)
        {
            if (ViceData.DispatcherRiskLevel >= 40f && traceRoll < 65) burnerCompromised = true;
        }
        else
        {
            if (ViceData.DispatcherRiskLevel >= 80f && traceRoll < 40) burnerCompromised = true;
        }

        if (burnerCompromised)
        {
            // A burn costs one phone (floored at 0), marks the contact burned, which OnKeyDown
            // then refuses, and resets risk to 0. No payment is taken.
            ViceData.BurnerPhones = Math.Max(0, ViceData.BurnerPhones - 1);
            ViceData.DispatcherContactState = DispatcherState.DispatcherBurned;
            ViceData.DispatcherRiskLevel = 0f;
            ViceData.Save();

            LogDispatcher("PHONE_BURNED", $"Burner Phone destroyed! Trace intercepted at {_pendingWantedAtCall}★. PhonesRemaining={ViceData.BurnerPhones}");

            // Only the three bribe services take the betrayal path; every other service just shows
            // the burned notice.
            if (_pendingServiceType == "bribe_muddy" || _pendingServiceType == "bribe_cool" || _pendingServiceType == "bribe_downgrade")
            {
                // A tapped bribe line doesn't just burn the phone and warn — it actively betrays the
                // player by leaking their position.
                ViceData.TotalBribesAttempted++;
                ViceData.Save();
                ViceWanted2.TriggerBribeBetrayal();
                Notification.Show($"~r~BRIBE INTERCEPTED:~s~ The wire was tapped — your position was leaked live! Phone destroyed (~y~{ViceData.BurnerPhones} remaining~s~).");
            }
            else
            {
                Notification.Show($"~r~BURNER PHONE COMPROMISED:~s~ Federal tracing fried the number! Discarded phone (~y~{ViceData.BurnerPhones} remaining~s~). Establish a new contact at Grove Street.");
            }
            return;
        }

        // Refusal uses a fresh roll: at risk 60 or more, rolls 0 to 29 (30%) refuse and keep the
        // funds. The risk here already includes what this order added, less about 0.54 of decay
        // over the 4.5 s wait.
        if (ViceData.DispatcherRiskLevel >= 60f && _rnd.Next(0, 100) < 30)
        {
            LogDispatcher("SERVICE_REFUSED", $"Dispatcher refused service '{_pendingServiceType}' due to heat. Risk={ViceData.DispatcherRiskLevel:F1}%");
            Notification.Show("~y~Dispatcher Refusal:~s~ \"Feds are auditing my terminal right now, I can't touch that!\" (Funds retained)");
            return;
        }

        // Payment is taken before the switch; only the decoy case gives it back, when no target is
        // found.
        ViceData.BankBalance -= _pendingCost;
        ViceData.Save();
        LogDispatcher("PAYMENT_SETTLED", $"Service='{_pendingServiceType}' Paid=${_pendingCost:N0} BankAfter=${ViceData.BankBalance:N0}");

        // Fetched once for the intel and status cases; it is null when no ViceWanted2 instance
        // exists.
        CrimeCase activeCase = ViceWanted2.Instance?.GetActiveCase();

        switch (_pendingServiceType)
        {
            case "decoy":
                Ped player = Game.Player.Character;
                // Takes the first entry in the returned array that is drivable, not an emergency
                // vehicle or helicopter, and has a living non-police driver who is not the player,
                // so the array order decides which civilian is framed.
                Vehicle[] nearbyVehs = World.GetNearbyVehicles(player.Position, 250f);
                Vehicle decoyVeh = null;
                Ped decoyPed = null;

                for (int i = 0; i < nearbyVehs.Length; i++)
                {
                    Vehicle v = nearbyVehs[i];
                    if (v != null && v.Exists() && v.IsDriveable && !v.Model.IsEmergencyVehicle && !v.Model.IsHelicopter)
                    {
                        Ped driver = v.Driver;
                        if (driver != null && driver.Exists() && !driver.IsDead && !ViceWantedCore.IsLawEnforcement(driver) && driver != player)
                        {
                            decoyVeh = v;
                            decoyPed = driver;
                            break;
                        }
                    }
                }

                if (decoyPed != null)
                {
                    _decoyPedHandle = decoyPed.Handle;
                    _decoyEndTime = Game.GameTime + 10000;
                    _decoyTaskedCops.Clear();
                    
                    // Mission-entity flags keep the ped and the car from being cleaned up during
                    // the spoof, and blocking non-temporary events keeps the driver on its wander
                    // task instead of reacting to the chase.
                    Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, decoyPed.Handle, true, true);
                    Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, decoyVeh.Handle, true, true);
                    Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, decoyPed.Handle, true);
                    Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, decoyPed.Handle, 1f);
                    Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, decoyPed.Handle, decoyVeh.Handle, 60f, 786603);

                    // A flashing map marker on the decoy's vehicle; its properties are set only if
                    // the blip was actually created.
                    _decoyBlip = decoyVeh.AddBlip();
                    if (_decoyBlip != null && _decoyBlip.Exists())
                    {
                        _decoyBlip.Sprite = BlipSprite.Standard;
                        _decoyBlip.Color = (BlipColor)50;
                        _decoyBlip.Scale = 0.9f;
                        _decoyBlip.Name = "Decoy Target";
                        _decoyBlip.IsFlashing = true;
                    }

                    Notification.Show($"~g~APB Spoofed:~s~ Police units diverted to a civilian vehicle for 10 seconds!");
                }
                else 
                {
                    // The refund undoes the payment above; the risk added at order time stays.
                    ViceData.BankBalance += _pendingCost;
                    ViceData.Save();
                    Notification.Show($"~y~Spoof Failed:~s~ No viable civilian vehicles nearby to frame. Funds refunded.");
                }
                break;

            case "bribe_muddy":
                // Wipes the cops' ID confirmation of the *player* (clothing desc + faceprint) without
                // clearing the warrant or search — the next officer re-runs standard identification
                // from scratch, which turns a quick ambush into another face-check / potential stop.
                ViceData.TotalBribesAttempted++;
                ViceData.Save();
                // The result of the Apply call only picks the message; the payment and the attempt
                // count stand either way.
                if (ViceWanted2.Instance != null && ViceWanted2.Instance.ApplyBribeMuddyDescription())
                {
                    Notification.Show("~g~Bribe Accepted:~s~ Your description got \"lost\" in the system. Change your look and you're a stranger to them again.");
                }
                else
                {
                    Notification.Show("~y~Bribe Accepted:~s~ Nothing on file to muddy right now.");
                }
                break;

            case "bribe_cool":
                // Equivalent to a dispatcher tapping the brakes on the search — hands the active
                // case's search timer back to a fresh full window. Distinct from "search", which
                // purges search telemetry.
                ViceData.TotalBribesAttempted++;
                ViceData.Save();
                if (ViceWanted2.Instance != null && ViceWanted2.Instance.ApplyBribeCoolSearch())
                {
                    Notification.Show("~g~Bribe Accepted:~s~ Search units stood down. Break contact and this cools off on its own.");
                }
                else
                {
                    Notification.Show("~y~Bribe Accepted:~s~ No active search to cool right now.");
                }
                break;

            case "bribe_downgrade":
                // Counted as an attempt even when nothing is downgraded.
                ViceData.TotalBribesAttempted++;
                ViceData.Save();
                if (ViceWanted2.Instance != null && ViceWanted2.Instance.ApplyBribeDowngrade())
                {
                    Notification.Show("~g~Bribe Accepted:~s~ Your case just got filed as something a lot less serious.");
                }
                else
                {
                    Notification.Show("~y~Bribe Accepted:~s~ Already at the floor — nothing left to downgrade.");
                }
                break;

            case "delay":
                // Arms a window during which new patrol-car and SWAT dispatch is suspended. This is
                // an interval gate, not a one-shot "send nobody" flag — units already on scene keep
                // chasing/stopping/firing for as long as the window is open.
                DelayResponseUntilTime = Game.GameTime + 60000;
                // The deadline is set first. A second purchase inside an open window only extends
                // the deadline, since the setter returns early, and OnTick lifts suppression once
                // IsResponseDelayed turns false.
                SetGroundDispatchSuppressed(true);
                Notification.Show("~g~Ground Backup Suspended:~s~ Dispatcher froze new patrol car & SWAT callouts for 60s.");
                break;

            case "search":
                // Multiplies the timer by 0.45 with a floor of 4: 30 becomes 13.5, while 6 would
                // give 2.7 and becomes 4.
                if (ViceWanted2.Instance != null) ViceWanted2.Instance.SearchTimer = Math.Max(4.0f, ViceWanted2.Instance.SearchTimer * 0.45f);
                Notification.Show($"~g~Search Telemetry Scrambled:~s~ Dispatcher purged search grid vectors. Heat cooling accelerated.");
                break;

            case "heli":
                // Breaks off the helicopters already in the air right now and keeps new air dispatch
                // suppressed for the full window, so nothing replaces them until it expires.
                GroundAirSupportUntilTime = Game.GameTime + 45000;
                SetAirDispatchSuppressed(true);
                // Both null-conditional steps make the helicopter release optional, while air
                // suppression above applies regardless.
                var response = ViceWanted2.Instance?.GetSixStarResponse();
                response?.ReleaseAllHelicopters("Grounded by corrupt dispatcher directive");
                Notification.Show("~g~Air Units Grounded:~s~ Existing helicopters broke off and new air dispatch is suspended for 45s.");
                break;

            case "intel":
                // With no case on file, the message is shown and the method ends; payment has
                // already been taken.
                if (activeCase == null) { Notification.Show("~y~Wiretap Report:~s~ No active incident docket on file."); return; }
                string confirmedFace = activeCase.CurrentFaceMatch ? "FACE LOGGED" : "FACE UNKNOWN";
                string knownVeh = activeCase.CurrentVehicleMatch ? $"VEH: {activeCase.KnownVehicleName}" : "VEH UNKNOWN";
                // The weapon entry shows the stored hash value exactly as it is held.
                string knownWep = activeCase.CurrentWeaponMatch ? $"WEP: {activeCase.KnownWeaponHash}" : "WEP UNREPORTED";
                Notification.Show($"~b~Case #{activeCase.ID} Wiretap:~s~ {confirmedFace} | {knownVeh} | {knownWep}");
                break;

            case "status":
                // Status reads the wanted level, case and timer live at arrival, not the wanted
                // level captured at call time.
                if (ViceWanted2.Instance == null || ViceWanted2.Instance.GetWantedLevel() == 0)
                {
                    Notification.Show("~b~Dispatch Status:~s~ Frequencies clear. No active police warrants.");
                    return;
                }
                // A timer that rounds to 0 or below is shown as active pursuit; for example, 0.4
                // rounds to 0.
                string timerStat = Math.Round(ViceWanted2.Instance.SearchTimer) > 0 ? $"{Math.Round(ViceWanted2.Instance.SearchTimer)}s remaining" : "Active Pursuit";
                string suspectStat = activeCase != null && activeCase.SuspectConfirmed ? "CONFIRMED SUSPECT" : "PERSON OF INTEREST";
                Notification.Show($"~b~Case Telemetry:~s~ Status: {suspectStat} | Search: {timerStat}");
                break;
        }
    }

    /// <summary>
    /// Three independent key checks, not an else chain, so one press matches more than one block if
    /// bindings share a key. Nothing runs for a missing or dead player.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        Ped player = Game.Player.Character;
        if (player == null || player.IsDead) return;

        if (e.KeyCode == FirstAidKey)
        {
            // Tier 0 means no bleeding. Tier 3 is handled only with a tourniquet, while lower
            // tiers use a bandage first and fall back to a tourniquet; for example, tier 2 with no
            // bandages and one tourniquet uses the tourniquet.
            int bleedTier = VicePlayerHUD.BleedTier;

            if (bleedTier > 0)
            {
                // Bleeding takes priority over a generic health top-up — stopping the bleed first
                // is what matters, plain HP regen afterward is just comfort. Tourniquet is the
                // premium, faster option (and the only thing that stops serious/arterial bleeding);
                // a plain bandage is enough for light scrapes.
                if (bleedTier == 3)
                {
                    if (ViceData.Tourniquets > 0)
                    {
                        ViceData.Tourniquets--;
                        ViceData.Save();
                        VicePlayerHUD.ApplyTourniquet();
                        Notification.Show($"~g~Tourniquet Applied:~s~ Arterial bleeding treated ({ViceData.Tourniquets} remaining).");
                    }
                    else
                    {
                        Notification.Show("~r~Out of Tourniquets:~s~ Arterial bleeding requires a Tourniquet. Restock at any 24/7 store.");
                    }
                }
                else if (ViceData.Bandages > 0)
                {
                    ViceData.Bandages--;
                    ViceData.Save();
                    VicePlayerHUD.ApplyBandage();
                    Notification.Show($"~g~Bandage Applied:~s~ Treated wounds ({ViceData.Bandages} remaining).");
                }
                else if (ViceData.Tourniquets > 0)
                {
                    // Light bleeding with no bandages left — a tourniquet still stops it, it's just
                    // a bit of overkill. Better to apply something than nothing at all.
                    ViceData.Tourniquets--;
                    ViceData.Save();
                    VicePlayerHUD.ApplyTourniquet();
                    Notification.Show($"~g~Tourniquet Applied:~s~ Bleeding treated ({ViceData.Tourniquets} remaining).");
                }
                else
                {
                    Notification.Show("~r~Out of First Aid Supplies:~s~ Restock bandages and tourniquets at any 24/7 store.");
                }
            }
            else if (player.Health < player.MaxHealth)
            {
                Notification.Show("~y~First Aid:~s~ No active bleeding to treat.");
            }
            else
            {
                Notification.Show("~y~First Aid:~s~ Health is already full.");
            }
        }

        if (e.KeyCode == BurnerPhoneKey)
        {
            // The same key closes an open menu, and the open checks below are skipped.
            if (_dispatcherMenu.Visible)
            {
                _dispatcherMenu.Visible = false;
                StopPhoneCallAnimation();
                return;
            }

            // Checks run in order and the first failing one shows its message: no wanted level,
            // cooldown, pending order, no phone, no contact, burned contact.
            int currentWanted = Function.Call<int>(Hash.GET_PLAYER_WANTED_LEVEL, Game.Player.Handle);
            if (currentWanted == 0)
            {
                Notification.Show("~y~Burner Phone:~s~ Frequencies clear. Dispatch services are only available during active warrants.");
                return;
            }

            if (Game.GameTime < _nextAllowedCallGameTime)
            {
                // Rounds up to whole seconds, so 12300 ms left shows as 13s.
                int remaining = (int)Math.Ceiling((_nextAllowedCallGameTime - Game.GameTime) / 1000f);
                Notification.Show($"~y~Line Cooling Down:~s~ Secure frequency busy. Wait ~y~{remaining}s~s~ before calling again.");
                return;
            }

            if (_servicePending)
            {
                Notification.Show("~y~Line Busy:~s~ Dispatcher is processing your previous request.");
                return;
            }

            if (ViceData.BurnerPhones <= 0)
            {
                Notification.Show("~r~No Burner Phone:~s~ You do not have a Burner Phone. Buy one for 1,500 VP at Grove Street.");
                return;
            }

            if (ViceData.DispatcherContactState == DispatcherState.NoCorruptDispatcher)
            {
                Notification.Show("~r~No Contact Assigned:~s~ This Burner Phone has no inside dispatcher. Meet The Families at Grove Street ($20,000 Cash).");
                return;
            }

            if (ViceData.DispatcherContactState == DispatcherState.DispatcherBurned)
            {
                Notification.Show("~r~Line Burned:~s~ Your previous contact was compromised. Visit Grove Street to link a replacement phone.");
                return;
            }

            // The animation starts before the menu opens; StopPhoneCallAnimation ends it when the
            // menu closes or an order is placed.
            PlayPhoneCallAnimation(player);
            BuildDispatcherServiceMenu(currentWanted);
            _dispatcherMenu.Visible = true;
        }

        if (e.KeyCode == TrunkStashKey)
        {
            // Trunk actions work only on foot, against the closest vehicle within 4.5 units.
            if (!player.IsInVehicle())
            {
                Vehicle nearVeh = World.GetClosestVehicle(player.Position, 4.5f);
                if (nearVeh != null && nearVeh.Exists() && nearVeh.IsDriveable)
                {
                    var minDimOutput = new OutputArgument();
                    var maxDimOutput = new OutputArgument();
                    // The model's minimum corner gives the rear extent along Y. The point 0.2
                    // behind it and 0.3 up is converted into world space, and the player must be
                    // within 2 units of it.
                    Function.Call(Hash.GET_MODEL_DIMENSIONS, nearVeh.Model.Hash, minDimOutput, maxDimOutput);
                    Vector3 trunkPos = nearVeh.GetOffsetPosition(new Vector3(0, minDimOutput.GetResult<Vector3>().Y - 0.2f, 0.3f));

                    if (player.Position.DistanceTo(trunkPos) < 2.0f)
                    {
                        // Carried loot takes priority over retrieval: while DirtyLoot is above 0
                        // the key always stashes, adding to any existing stash and moving the
                        // record to this vehicle.
                        if (ViceData.DirtyLoot > 0)
                        {
                            Function.Call(Hash.SET_VEHICLE_DOOR_OPEN, nearVeh.Handle, 5, false, false);
                            ViceData.StashedLoot += ViceData.DirtyLoot;
                            _stashedVehicleHandle = nearVeh.Handle;
                            // The message is built before DirtyLoot is zeroed, so it shows the
                            // amount moved.
                            Notification.Show($"Stashed ~r~${ViceData.DirtyLoot:N0}~s~ in the trunk.");
                            ViceData.DirtyLoot = 0;
                            ViceData.Save();
                            
                            // Pauses this script for 1.5 s with the door open and then shuts it;
                            // tick and key work for this script waits meanwhile.
                            Script.Wait(1500);
                            Function.Call(Hash.SET_VEHICLE_DOOR_SHUT, nearVeh.Handle, 5, false);
                        }
                        else if (ViceData.StashedLoot > 0 && nearVeh.Handle == _stashedVehicleHandle)
                        {
                            Function.Call(Hash.SET_VEHICLE_DOOR_OPEN, nearVeh.Handle, 5, false, false);
                            ViceData.DirtyLoot += ViceData.StashedLoot;
                            Notification.Show($"Retrieved ~r~${ViceData.StashedLoot:N0}~s~ from the trunk.");
                            ViceData.StashedLoot = 0;
                            _stashedVehicleHandle = 0;
                            ViceData.Save();
                            
                            Script.Wait(1500);
                            Function.Call(Hash.SET_VEHICLE_DOOR_SHUT, nearVeh.Handle, 5, false);
                        }
                        else
                        {
                            Notification.Show("No dirty loot to stash.");
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs in order: menu processing, suppression expiry, risk decay, the pending order, the decoy
    /// spoof, the stash check, loot confiscation, the bypass kit, then cheat strings.
    /// </summary>
    private void OnTick(object sender, EventArgs e)
    {
        // Keeps LemonUI's menu base active
        _pool.Process();

        // Restore normal dispatching the moment a suppression window expires, rather than
        // waiting for the next service order to come in and happen to call toward a state change.
        if (!IsResponseDelayed) SetGroundDispatchSuppressed(false);
        if (!IsAirSupportGrounded) SetAirDispatchSuppressed(false);

        if (ViceData.DispatcherRiskLevel > 0)
        {
            // Decays by 0.12 points per second of frame time, so 30 points take 250 s to clear;
            // this change is not saved here.
            ViceData.DispatcherRiskLevel = Math.Max(0f, ViceData.DispatcherRiskLevel - (Game.LastFrameTime * 0.12f));
        }

        if (_servicePending && Game.GameTime >= _serviceProcessTime)
        {
            // Cleared before the call, so the arrival fires only once per order.
            _servicePending = false;
            ExecuteServiceArrival();
        }

        if (_decoyEndTime > 0)
        {
            if (Game.GameTime < _decoyEndTime)
            {
                Ped decoy = Entity.FromHandle(_decoyPedHandle) as Ped;
                if (decoy != null && decoy.Exists() && decoy.IsAlive)
                {
                    // Reapplied every tick while the decoy lives, so police ignore the player for
                    // the whole window.
                    Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player.Handle, true);

                    // The scan runs at most once per second. Blocking is renewed for every cop
                    // found, but tasking happens only for cops not yet in the set, so officers who
                    // enter the 250-unit radius later also join the chase.
                    if (Game.GameTime >= _nextDecoyTaskTime)
                    {
                        _nextDecoyTaskTime = Game.GameTime + 1000;
                        Ped playerObj = Game.Player.Character;
                        Ped[] nearbyCops = World.GetNearbyPeds(playerObj.Position, 250f);
                        
                        for (int i = 0; i < nearbyCops.Length; i++)
                        {
                            Ped cop = nearbyCops[i];
                            if (cop != null && cop.Exists() && cop.IsAlive && cop != playerObj && ViceWantedCore.IsLawEnforcement(cop))
                            {
                                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, cop.Handle, true);

                                if (!_decoyTaskedCops.Contains(cop.Handle))
                                {
                                    _decoyTaskedCops.Add(cop.Handle);
                                    Function.Call(Hash.CLEAR_PED_TASKS, cop.Handle);

                                    if (cop.IsInVehicle())
                                    {
                                        // Cops in vehicles get sirens and a chase task against the
                                        // decoy; cops on foot get a combat task against it.
                                        Function.Call(Hash.SET_VEHICLE_SIREN, cop.CurrentVehicle.Handle, true);
                                        Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, cop.Handle, 1f);
                                        Function.Call(Hash.TASK_VEHICLE_CHASE, cop.Handle, decoy.Handle);
                                    }
                                    else
                                    {
                                        Function.Call(Hash.TASK_COMBAT_PED, cop.Handle, decoy.Handle, 0, 16);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // If the decoy dies or despawns early, the spoof ends at once. What is left of
                    // the decoy and its car is released, and the officers and the player are let
                    // go as on expiry.
                    EndDecoySpoof();
                    Notification.Show("~y~Spoof Ended:~s~ The decoy target was eliminated or lost.");
                }
            }
            else
            {
                // Normal expiry after 10 s goes through the same release path as an early loss.
                EndDecoySpoof();
                Notification.Show("~y~Spoof Expired:~s~ Police dispatch realized the error. Reacquiring real suspect.");
            }
        }

        if (ViceData.StashedLoot > 0)
        {
            // Checked every tick while loot is stashed; a missing or dead vehicle loses the whole
            // stash and shows a message.
            Entity trunkVeh = Entity.FromHandle(_stashedVehicleHandle);
            if (trunkVeh == null || !trunkVeh.Exists() || trunkVeh.IsDead)
            {
                Notification.Show($"~r~Disaster:~s~ Your stash vehicle was destroyed! ~r~${ViceData.StashedLoot:N0}~s~ lost.");
                ViceData.StashedLoot = 0;
                _stashedVehicleHandle = 0;
                ViceData.Save();
            }
        }

        Ped player = Game.Player.Character;
        if (player != null)
        {
            // Runs on every tick during death or arrest, but acts and logs only once, because
            // DirtyLoot becomes 0; StashedLoot is not changed here.
            if (player.IsDead || Function.Call<bool>(Hash.IS_PLAYER_BEING_ARRESTED, Game.Player.Handle, true))
            {
                if (ViceData.DirtyLoot > 0)
                {
                    ViceData.DirtyLoot = 0;
                    ViceData.Save();
                    LogDispatcher("CONFISCATED", "Player was Wasted/Busted. Dirty loot confiscated by authorities.");
                }
            }
        }

        if (_isBypassing)
        {
            // While a channel is running, no prompt is shown and the channel is advanced instead.
            ProcessBypassKitChannel(player);
        }
        else if (player != null && !player.IsInVehicle() && ViceData.CarjackingKits > 0)
        {
            // Same 4.5-unit closest-vehicle search as the trunk stash, run every tick while the
            // player is on foot and holds at least one kit.
            Vehicle nearVeh = World.GetClosestVehicle(player.Position, 4.5f);
            // Only vehicles with a lock state beyond plain Unlocked can be bypassed.
            if (nearVeh != null && nearVeh.Exists() && nearVeh.LockStatus > VehicleLockStatus.Unlocked)
            {
                // Drawn 1 unit above the vehicle on each tick the conditions hold, since text
                // drawn this way lasts a single frame.
                DrawText3D(nearVeh.Position + new Vector3(0, 0, 1.0f), $"[~g~E~w~] Use Bypass Kit");
                if (Game.IsControlJustPressed(GTA.Control.Context))
                {
                    StartBypassKitChannel(player, nearVeh);
                }
            }
        }

        // Checked every tick as typed cheat strings: vp grants 1000 Vice Points, and vm adds clean
        // cash, dirty loot and bank funds.
        if (Game.WasCheatStringJustEntered("vp"))
        {
            ViceData.VicePoints += 1000;
            ViceData.Save();
            Notification.Show("~y~CHEAT ACTIVATED:~s~ +1000 Vice Points");
        }

        if (Game.WasCheatStringJustEntered("vm"))
        {
            ViceData.AddCleanCash(10000);
            ViceData.AddDirtyLoot(10000);
            ViceData.AddBankBalance(125000);
            ViceData.Save();
            Notification.Show("~g~CHEAT ACTIVATED:~s~ +$125k Bank depo, +$10k Clean Cash, +$10k Dirty Loot");
        }
    }

    /// <summary>
    /// Records the target and starting spot, clears the player's tasks and plays a 2000 ms key-fob
    /// animation that spans the 2 s channel; the animation is tried right after its dictionary is
    /// requested.
    /// </summary>
    private void StartBypassKitChannel(Ped player, Vehicle targetVeh)
    {
        _isBypassing = true;
        _bypassChannelTimer = BYPASS_KIT_CHANNEL_SECONDS;
        _bypassTargetVehicleHandle = targetVeh.Handle;
        _bypassChannelOrigin = player.Position;

        player.Task.ClearAll();
        Function.Call(Hash.REQUEST_ANIM_DICT, "anim@mp_player_intmenu@key_fob@");
        player.Task.PlayAnimation("anim@mp_player_intmenu@key_fob@", "fob_click", 8.0f, 2000, AnimationFlags.UpperBodyOnly);

        Notification.Show("~y~Bypassing Security...~s~ Hold still.");
        LogDispatcher("BYPASS_KIT_START", $"Channel started on vehicle #{targetVeh.Handle}.");
    }

    /// <summary>
    /// Called each tick while _isBypassing is set. It cancels if the player is gone or dead, more
    /// than 2 units from the starting spot, or in a vehicle, or if the target no longer exists.
    /// </summary>
    private void ProcessBypassKitChannel(Ped player)
    {
        Vehicle targetVeh = Entity.FromHandle(_bypassTargetVehicleHandle) as Vehicle;
        bool cancelled = player == null || !player.Exists() || player.IsDead
            || targetVeh == null || !targetVeh.Exists()
            || player.Position.DistanceTo(_bypassChannelOrigin) > 2.0f
            || player.IsInVehicle();

        if (cancelled)
        {
            _isBypassing = false;
            _bypassChannelTimer = 0f;
            // Clearing the flag and handle returns OnTick to offering the prompt on the next tick.
            _bypassTargetVehicleHandle = 0;
            // No kit consumed on a cancelled channel — the player loses nothing but the time they
            // already stood still for.
            LogDispatcher("BYPASS_KIT_CANCELLED", "Channel aborted — moved away, died, or target lost.");
            return;
        }

        // Counts down in frame seconds, so at 60 fps the channel takes about 120 ticks.
        _bypassChannelTimer -= Game.LastFrameTime;
        if (_bypassChannelTimer > 0f) return;

        _isBypassing = false;
        _bypassTargetVehicleHandle = 0;

        // A kit is used up only when the channel completes.
        ViceData.CarjackingKits--;
        ViceData.Save();

        // Unlocks the vehicle, removes the hotwire need and silences the alarm before the player
        // is sent to the driver seat, so entry meets none of them.
        targetVeh.LockStatus = VehicleLockStatus.Unlocked;
        targetVeh.NeedsToBeHotwired = false;
        Function.Call(Hash.SET_VEHICLE_ALARM, targetVeh.Handle, false);

        player.Task.ClearAll();
        player.Task.EnterVehicle(targetVeh, VehicleSeat.Driver, -1, 1.0f);
        Notification.Show("~g~Bypass Kit Used:~s~ Security disabled.");
        LogDispatcher("BYPASS_KIT_COMPLETE", $"Vehicle #{targetVeh.Handle} unlocked after {BYPASS_KIT_CHANNEL_SECONDS}s channel.");
    }

    /// <summary>
    /// Projects a world point onto the screen; the native returns false for a point that is not on
    /// screen, and then nothing is drawn.
    /// </summary>
    private void DrawText3D(Vector3 pos, string text)
    {
        var outX = new OutputArgument();
        var outY = new OutputArgument();
        if (Function.Call<bool>(Hash.GET_SCREEN_COORD_FROM_WORLD_COORD, pos.X, pos.Y, pos.Z, outX, outY))
        {
            Function.Call(Hash.SET_TEXT_FONT, 0);
            Function.Call(Hash.SET_TEXT_SCALE, 0.35f, 0.35f);
            Function.Call(Hash.SET_TEXT_COLOUR, 255, 255, 255, 230);
            Function.Call(Hash.SET_TEXT_CENTRE, true);
            Function.Call(Hash.SET_TEXT_DROP_SHADOW);
            // The STRING text command with a player-name substring prints the given text as is, at
            // the projected screen position.
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, outX.GetResult<float>(), outY.GetResult<float>());
        }
    }
}
