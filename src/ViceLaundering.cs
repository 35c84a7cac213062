/*
 * Runs three gang fences that turn the player's dirty loot into clean cash or bank balance, plus a
 * chop shop that buys vehicles for dirty loot. The constructor builds the two LemonUI menus and
 * map blips and hooks OnTick, which does nearly all the work each frame. Each tick it keeps gang
 * groups friendly, handles greetings, and then either runs an active ambush or steps each fence
 * through its status: 0 open, 1 locked, 2 pending wash. A settlement chosen in the menu goes to
 * ExecuteSettlement, which pays at once, schedules a 24-hour wire, or starts an ambush when more
 * than 15,000 dirty is moved. The ambush is then settled by ProcessAmbushFight on a win or by
 * LockdownGang when the player dies. Per-gang state lives in ViceData fields, reached by index 0,
 * 1 or 2 through the getter and setter pairs.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using LemonUI;
using LemonUI.Menus;

/// <summary>
/// The index of a fence in _fences is the gang index used everywhere: 0 Families, 1 Ballas, 2
/// Vagos. The ViceData accessors, the relationship group choices and the dispatcher option all rely
/// on that order.
/// </summary>
public class ViceLaundering : Script
{
    /// <summary>
    /// Pairs a fence's fixed setup with its runtime state: spawned peds, blip and greeting timers.
    /// Only the ViceData fields reached through the index accessors are written out by
    /// ViceData.Save; none of these are.
    /// </summary>
    private class GangFence
    {
        public string GangName;
        public Vector3 Position;
        public float Heading;
        public string PedModel;
        public string MemberModel;
        public WeaponHash GangWeapon;
        public string[] GreetingLines;
        public Ped FencePed;
        public Blip MapBlip;
        /// <summary>
        /// Set when the player first comes within 8 m and cleared only once they are 10 m or more
        /// away, so each approach gets one greeting.
        /// </summary>
        public bool HasGreetedThisApproach = false;
        /// <summary>
        /// Game.GameTime in milliseconds after which the fence may play another idle gesture.
        /// </summary>
        public int NextIdleGestureTime = 0;
        /// <summary>
        /// The greeting text shown above the fence; it is cleared to null once SpeechHoldUntilTime
        /// has passed.
        /// </summary>
        public string ActiveSpeechLine = null;
        public int SpeechHoldUntilTime = 0;

        // Guard Dog caretaking fields:
        public Ped DogPed;
        /// <summary>
        /// Set to Game.GameTime + 60000 only by the pet and feed actions; the sit command ignores
        /// it.
        /// </summary>
        public int NextDogPetTime = 0; // Cooldown for petting in-game ms
    }

    /// <summary>
    /// One shared generator for greeting lines, gesture timing, chop payouts, wire sender names and
    /// rival spawn distances.
    /// </summary>
    private static readonly Random _rng = new Random();

    /// <summary>
    /// Group hash the player had before an ambush switched them into a gang group. ClearAmbush
    /// skips the restore while this is 0.
    /// </summary>
    private int _originalPlayerGroup = 0;
    /// <summary>
    /// Counts ambient greetings for this script instance. It only ever grows, so after
    /// MAX_SESSION_GREETINGS every further press shows the limit message.
    /// </summary>
    private int _sessionGreetingsUsed = 0;
    private const int MAX_SESSION_GREETINGS = 6;
    /// <summary>
    /// Ped handles already greeted, so each ambient ped gives respect at most once.
    /// </summary>
    private HashSet<int> _greetedAmbientEntities = new HashSet<int>();

    // Gang relationship groups kept friendly to the player
    private static readonly int[] GangRelationshipHashes = {
        Game.GenerateHash("AMBIENT_GANG_FAMILY"),
        Game.GenerateHash("AMBIENT_GANG_BALLAS"),
        Game.GenerateHash("AMBIENT_GANG_MEXICAN"),
        Game.GenerateHash("GANG_1"),
        Game.GenerateHash("GANG_2"),
        Game.GenerateHash("GANG_9"),
        Game.GenerateHash("GANG_10")
    };

    /// <summary>
    /// Called every tick before any other gameplay logic. It makes the listed gang groups and the
    /// player's current group treat each other as companions. It then calms any nearby gang ped
    /// fighting the player and, during an ambush, turns it onto the nearest rival.
    /// </summary>
    private void MaintainGangAlliances(Ped player)
    {
        // During an ambush the player is in a gang group, so this reads that gang hash rather than
        // the player's usual group.
        int playerGroup = Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, player.Handle);

        // Force strong mutual friendliness: 0 is Companion (no combat)
        for (int i = 0; i < GangRelationshipHashes.Length; i++)
        {
            // Relationships are set in both directions because each call only sets how the first
            // group treats the second.
            Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 0, GangRelationshipHashes[i], playerGroup);
            Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 0, playerGroup, GangRelationshipHashes[i]);
        }

        Function.Call((Hash)0x2F9A292AD0A3BD89);

        Function.Call((Hash)0x596976B02B6B5700, player.Handle, true);

        // This 75 m scan runs every tick, so gang peds entering the area are handled within a
        // frame.
        Ped[] nearby = World.GetNearbyPeds(player.Position, 75.0f);
        foreach (Ped ped in nearby)
        {
            if (ped == null || !ped.Exists() || ped.IsDead || ped == player) continue;
            int pedGroup = Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle);
            bool isGang = false;
            for (int i = 0; i < GangRelationshipHashes.Length; i++)
            {
                if (pedGroup == GangRelationshipHashes[i]) { isGang = true; break; }
            }

            if (isGang)
            {
                // Stops the player's team from targeting gang peds, so friendly aiming does not
                // lock onto them.
                Function.Call(Hash.SET_PED_CAN_BE_TARGETTED_BY_TEAM, ped.Handle, false);
                if (ped.IsInCombatAgainst(player))
                {
                    // Clearing tasks ends the ped's attack on the player. Without an ambush it is
                    // simply left idle.
                    Function.Call(Hash.CLEAR_PED_TASKS, ped.Handle);
                    if (_ambushActive && _ambushers.Count > 0)
                    {
                        Ped ambushTarget = GetClosestAliveAmbusher(ped.Position);
                        if (ambushTarget != null) ped.Task.FightAgainst(ambushTarget);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Linear scan of _ambushers for the nearest existing, living rival. It returns null when none
    /// is alive or all are 999 m or more away, because closestDist starts at 999.
    /// </summary>
    private Ped GetClosestAliveAmbusher(Vector3 fromPos)
    {
        Ped closest = null;
        float closestDist = 999f;
        for (int i = 0; i < _ambushers.Count; i++)
        {
            Ped rival = _ambushers[i];
            if (rival != null && rival.Exists() && rival.IsAlive)
            {
                float dist = rival.Position.DistanceTo(fromPos);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closest = rival;
                }
            }
        }
        return closest;
    }

    /// <summary>
    /// Fixed data for the three fences. Each entry's list index is its gang index, and
    /// GetGangStatus and related accessors map 0, 1 and anything else to Families, Ballas and
    /// Vagos.
    /// </summary>
    private List<GangFence> _fences = new List<GangFence>()
    {
        new GangFence
        {
            GangName = "The Families",
            Position = new Vector3(85.8f, -1959.4f, 20.8f),
            Heading = 320.0f,
            PedModel = "g_m_y_famca_01",
            MemberModel = "g_m_y_famdnf_01",
            GangWeapon = WeaponHash.Pistol,
            GreetingLines = new string[]
            {
                "~g~Fam:~s~ Ay, look who it is. You got somethin' for me?",
                "~g~Fam:~s~ Grove Street's always open for business, homie.",
                "~g~Fam:~s~ Talk to me. What you tryin' to move?"
            }
        },
        new GangFence
        {
            GangName = "Ballas",
            Position = new Vector3(113.8f, -1698.2f, 29.3f),
            Heading = 140.0f,
            PedModel = "g_m_y_ballaeast_01",
            MemberModel = "g_m_y_ballaorig_01",
            GangWeapon = WeaponHash.MicroSMG,
            GreetingLines = new string[]
            {
                "~m~Ballas:~s~ The hell you want, cuz? Money talks.",
                "~m~Ballas:~s~ You better be here to do business, not to look.",
                "~m~Ballas:~s~ Keep it quick. Cops been rolling through."
            }
        },
        new GangFence
        {
            GangName = "Los Santos Vagos",
            Position = new Vector3(337.8f, -2012.5f, 22.4f),
            Heading = 220.0f,
            PedModel = "g_m_y_mexgoon_01",
            MemberModel = "g_m_y_mexgoon_02",
            GangWeapon = WeaponHash.CombatPistol,
            GreetingLines = new string[]
            {
                "~y~Vagos:~s~ Qué onda. You bringing that dirty paper?",
                "~y~Vagos:~s~ Vagos take care of their people. Let's talk.",
                "~y~Vagos:~s~ Ese, you know the deal. Show me what you got."
            }
        }
    };

    /// <summary>
    /// Gang index whose settlement menu is open; -1 means none, and BuildSettlementMenu then leaves
    /// the menu empty.
    /// </summary>
    private int _activeMenuGangIndex = -1;
    /// <summary>
    /// Gang index whose dog menu is open; -1 means none.
    /// </summary>
    private int _activeDogIndex = -1;
    private Blip _chopShopBlip = null;
    private Ped _chopShopPed = null;
    private readonly Vector3 _chopShopPos = new Vector3(472.5f, -1311.2f, 29.2f);
    /// <summary>
    /// The vehicle last quoted at the chop shop. While the player stays in it, the random payout
    /// and name below are not rerolled.
    /// </summary>
    private Vehicle _currentChopVehicle = null;
    private int _currentChopPayout = 0;

    // Track licensed vehicle chops
    private int _chopShopVehiclesSold = 0;
    /// <summary>
    /// Minute stamp from GetCurrentInGameMinutes before which the chop shop refuses sales. It
    /// starts at 0, so sales are open from the start.
    /// </summary>
    private int _chopShopCooldownExpiryMinutes = 0;
    /// <summary>
    /// Display name of _currentChopVehicle, shown in the mechanic's quote and the sell prompt.
    /// </summary>
    private string _currentChopName = "";

    /// <summary>
    /// The pool holds both menus; OnTick calls Process on it each frame so they draw and take
    /// input.
    /// </summary>
    private ObjectPool _pool;
    private NativeMenu _settlementMenu;
    private NativeMenu _dogMenu;
    /// <summary>
    /// Dirty amount the settlement menu will try to launder. It is set to all dirty loot when the
    /// menu opens and then changed by the amount and max items.
    /// </summary>
    private int _selectedLaunderAmount;

    // Gang Ambush variables
    private bool _ambushActive = false;
    /// <summary>
    /// Dirty amount held back while an ambush runs. It is taken from DirtyLoot only when the ambush
    /// is won or the player dies.
    /// </summary>
    private int _ambushLootAmount = 0;
    /// <summary>
    /// Remembers which payout button started the ambush, so a win schedules a wire (named sender)
    /// or a cash pickup (empty sender).
    /// </summary>
    private bool _ambushIsBankTransfer = false;
    private int _ambushGangIndex = -1;
    /// <summary>
    /// Rival peds spawned by TriggerGangAmbush; ProcessAmbushFight watches them and ClearAmbush
    /// releases them.
    /// </summary>
    private List<Ped> _ambushers = new List<Ped>();

    /// <summary>
    /// Runs once when the script loads. Fence and chop shop peds are not created here; OnTick
    /// spawns them when the player is near.
    /// </summary>
    public ViceLaundering()
    {
        _pool = new ObjectPool();
        _settlementMenu = new NativeMenu("Fence Menu", "CHOOSE PAYOUT METHOD");
        _dogMenu = new NativeMenu("Guard Dog", "CANINE INTERACTIONS");
        _pool.Add(_settlementMenu);
        _pool.Add(_dogMenu);

        // Initialize individual gang fences
        for (int i = 0; i < _fences.Count; i++)
        {
            // One blip per fence, kept for the script's lifetime and deleted in OnAborted. OnTick
            // recolours it by status.
            Blip fenceBlip = World.CreateBlip(_fences[i].Position);
            if (fenceBlip != null)
            {
                fenceBlip.Sprite = BlipSprite.DollarSign;
                fenceBlip.Color = BlipColor.Green;
                fenceBlip.IsShortRange = true;
                fenceBlip.Name = "Fence: " + _fences[i].GangName;
                _fences[i].MapBlip = fenceBlip;
            }
        }

        // Setup Commercial Chop Shop Dealer
        _chopShopBlip = World.CreateBlip(_chopShopPos);
        if (_chopShopBlip != null)
        {
            _chopShopBlip.Sprite = BlipSprite.PersonalVehicleCar;
            _chopShopBlip.Color = (BlipColor)51;
            _chopShopBlip.Name = "Chop Shop Fence";
            _chopShopBlip.IsShortRange = true;
        }

        // OnTick drives everything after construction; OnAborted removes the blips and spawned
        // peds when the script stops.
        Tick += OnTick;
        Aborted += OnAborted;
    }

    /// <summary>
    /// Used for every day-scale timer here: wire and pickup times (+1440), lockdowns (+240) and the
    /// chop shop cooldown (+5760). Stored stamps stay comparable as long as the game clock only
    /// moves forward.
    /// </summary>
    private int GetCurrentInGameMinutes()
    {
        int year = Function.Call<int>(Hash.GET_CLOCK_YEAR);
        int month = Function.Call<int>(Hash.GET_CLOCK_MONTH);
        int day = Function.Call<int>(Hash.GET_CLOCK_DAY_OF_MONTH);
        int hours = Function.Call<int>(Hash.GET_CLOCK_HOURS);
        int minutes = Function.Call<int>(Hash.GET_CLOCK_MINUTES);

        // Baseline: year 2010
        int yearsSince = Math.Max(0, year - 2010);
        // This is a comparable minute count for timers: the real minutes since 1 January 2010, by
        // the calendar (the month counts from 0). Years before 2010 count as 2010. A 24h delay is
        // +1440, four hours is +240.
        return (int)(new DateTime(2010 + yearsSince, month + 1, day, hours, minutes, 0) - new DateTime(2010, 1, 1)).TotalMinutes;
    }

    /// <summary>
    /// Projects a world point 0.30 m up onto the screen and draws centred text there. It draws
    /// nothing when the point is off-screen. The text lasts one frame, so callers repeat the call
    /// every tick for as long as it should show.
    /// </summary>
    private void DrawText3D(Vector3 pos, string text)
    {
        OutputArgument sx = new OutputArgument();
        OutputArgument sy = new OutputArgument();
        if (Function.Call<bool>(Hash.GET_SCREEN_COORD_FROM_WORLD_COORD, pos.X, pos.Y, pos.Z + 0.30f, sx, sy))
        {
            Function.Call(Hash.SET_TEXT_FONT, 0);
            Function.Call(Hash.SET_TEXT_SCALE, 0.35f, 0.35f);
            Function.Call(Hash.SET_TEXT_COLOUR, 255, 255, 255, 230);
            Function.Call(Hash.SET_TEXT_CENTRE, true);
            Function.Call(Hash.SET_TEXT_DROP_SHADOW);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, sx.GetResult<float>(), sy.GetResult<float>());
        }
    }

    /// <summary>
    /// Gang index 0 maps to Families and 1 to Ballas; any other value, including -1, falls through
    /// to Vagos. The other ViceData accessor pairs below use the same mapping.
    /// </summary>
    private int GetGangStatus(int i)
    {
        if (i == 0) return ViceData.FamiliesStatus;
        if (i == 1) return ViceData.BallasStatus;
        return ViceData.VagosStatus;
    }

    private void SetGangStatus(int i, int v)
    {
        if (i == 0) ViceData.FamiliesStatus = v;
        else if (i == 1) ViceData.BallasStatus = v;
        else ViceData.VagosStatus = v;
    }

    private int GetGangPendingCash(int i)
    {
        if (i == 0) return ViceData.FamiliesPendingCash;
        if (i == 1) return ViceData.BallasPendingCash;
        return ViceData.VagosPendingCash;
    }

    private void SetGangPendingCash(int i, int v)
    {
        if (i == 0) ViceData.FamiliesPendingCash = v;
        else if (i == 1) ViceData.BallasPendingCash = v;
        else ViceData.VagosPendingCash = v;
    }

    private int GetGangPickupTime(int i)
    {
        if (i == 0) return ViceData.NextFamiliesPickupTime;
        if (i == 1) return ViceData.NextBallasPickupTime;
        return ViceData.NextVagosPickupTime;
    }

    private void SetGangPickupTime(int i, int v)
    {
        if (i == 0) ViceData.NextFamiliesPickupTime = v;
        else if (i == 1) ViceData.NextBallasPickupTime = v;
        else ViceData.NextVagosPickupTime = v;
    }

    private string GetGangPendingSender(int i)
    {
        if (i == 0) return ViceData.FamiliesPendingSender;
        if (i == 1) return ViceData.BallasPendingSender;
        return ViceData.VagosPendingSender;
    }

    private void SetGangPendingSender(int i, string v)
    {
        if (i == 0) ViceData.FamiliesPendingSender = v;
        else if (i == 1) ViceData.BallasPendingSender = v;
        else ViceData.VagosPendingSender = v;
    }

    private int GetGangRespect(int i)
    {
        if (i == 0) return ViceData.FamiliesRespect;
        if (i == 1) return ViceData.BallasRespect;
        return ViceData.VagosRespect;
    }

    /// <summary>
    /// Changes respect and saves at once, so each respect gain is written even if the caller saves
    /// again later.
    /// </summary>
    private void AddGangRespect(int i, int val)
    {
        if (i == 0) ViceData.FamiliesRespect += val;
        else if (i == 1) ViceData.BallasRespect += val;
        else ViceData.VagosRespect += val;
        ViceData.Save();
    }

    /// <summary>
    /// The index must be set before BuildDogMenu, which reads it to pick the dog and decide whether
    /// the cooldown applies.
    /// </summary>
    private void OpenDogMenu(int gangIndex)
    {
        _activeDogIndex = gangIndex;
        BuildDogMenu();
        _dogMenu.Visible = true;
    }

    /// <summary>
    /// Rebuilds the three dog items for _activeDogIndex. The cooldown check is taken once when the
    /// menu is built, and the item handlers use that captured value.
    /// </summary>
    private void BuildDogMenu()
    {
        _dogMenu.Clear();
        int gangIndex = _activeDogIndex;
        if (gangIndex < 0 || gangIndex >= _fences.Count) return;

        bool canInteract = Game.GameTime >= _fences[gangIndex].NextDogPetTime;
        // The cooldown suffix is only added to pet and feed, since sit has no cooldown.
        string cooldownTag = canInteract ? "" : " ~r~(Cooldown)~s~";

        NativeItem petItem = new NativeItem("Pet Dog (+1 Rep)" + cooldownTag, "Show some love.");
        petItem.Activated += (s, e) =>
        {
            if (!canInteract)
            {
                Notification.Show("~r~Wait a bit before interacting again.~s~");
                return;
            }
            _dogMenu.Visible = false;
            PerformDogAction(gangIndex, "pet", 1);
        };
        _dogMenu.Add(petItem);

        NativeItem feedItem = new NativeItem("Feed Dog (-$5 Cash, +2 Rep)" + cooldownTag, "Give the dog a treat.");
        feedItem.Activated += (s, e) =>
        {
            if (!canInteract)
            {
                Notification.Show("~r~Wait a bit before interacting again.~s~");
                return;
            }
            if (ViceData.CleanCash < 5)
            {
                Notification.Show("~r~Not enough cash.~s~");
                return;
            }
            // The $5 is taken before the action runs, and only after both the cooldown and the
            // cash checks pass.
            ViceData.CleanCash -= 5;
            _dogMenu.Visible = false;
            PerformDogAction(gangIndex, "feed", 2);
        };
        _dogMenu.Add(feedItem);

        NativeItem sitItem = new NativeItem("Command: Sit", "Tell the dog to sit down.");
        sitItem.Activated += (s, e) =>
        {
            _dogMenu.Visible = false;
            PerformDogAction(gangIndex, "sit", 0);
        };
        _dogMenu.Add(sitItem);
    }

    /// <summary>
    /// Plays the player-side interaction with a fence's dog. "sit" only sets the dog's scenario.
    /// Any other action starts a 60-second cooldown, plays a low pickup animation and adds repGain
    /// respect when it is above zero. Nothing happens if the dog is missing or dead.
    /// </summary>
    private void PerformDogAction(int gangIndex, string action, int repGain)
    {
        Ped player = Game.Player.Character;
        Ped dog = _fences[gangIndex].DogPed;
        if (dog == null || !dog.Exists() || dog.IsDead) return;

        player.Task.TurnTo(dog, 1000);

        if (action == "sit")
        {
            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, dog.Handle, "WORLD_DOG_SITTING_ROTTWEILER", 0, true);
            Notification.Show("~g~Good Boy!~s~");
        }
        else
        {
            // 60000 ms is one real minute of Game.GameTime, not in-game time.
            _fences[gangIndex].NextDogPetTime = Game.GameTime + 60000;
            Function.Call(Hash.REQUEST_ANIM_DICT, "pickup_object");
            // UpperBodyOnly keeps the player free to move while the 1.5-second crouch plays.
            player.Task.PlayAnimation("pickup_object", "pickup_low", 8f, 1500, AnimationFlags.UpperBodyOnly);
            if (repGain > 0)
            {
                AddGangRespect(gangIndex, repGain);
                // Any action other than "feed" that reaches here is reported as "petted".
                string doneAction = action == "feed" ? "fed" : "petted";
                Notification.Show($"You {doneAction} the guard dog! ~y~(+{repGain} Gang Respect)~s~");
            }
        }
    }

    /// <summary>
    /// Each opening resets the amount to all current dirty loot before the items are built from it.
    /// </summary>
    private void OpenSettlementMenu(int gangIndex)
    {
        _activeMenuGangIndex = gangIndex;
        _selectedLaunderAmount = ViceData.DirtyLoot; // Default to settle 100%
        BuildSettlementMenu();
        _settlementMenu.Visible = true;
    }

    /// <summary>
    /// Clears the menu and rebuilds every item from current ViceData values. Each handler that
    /// changes state calls it again, so labels, owned counts and the fee preview stay current. It
    /// builds nothing when _activeMenuGangIndex is out of range.
    /// </summary>
    private void BuildSettlementMenu()
    {
        _settlementMenu.Clear();
        int gangIndex = _activeMenuGangIndex;
        if (gangIndex < 0 || gangIndex >= _fences.Count) return;

        // Read gang specific respect rating
        int gangRespect = GetGangRespect(gangIndex);

        // Fence tax scales individually with Gang Respect: 20% base, down to 5% max at 30 Respect
        float feeRate = Math.Max(0.05f, 0.20f - (gangRespect * 0.005f));
        // This is the net yield the player receives. At respect 10 the rate is
        // 0.20 - 0.05 = 15%, so 10,000 dirty previews as 8,500.
        int yieldPreview = _selectedLaunderAmount - (int)(_selectedLaunderAmount * feeRate);

        // Calculate available capacity remaining
        int cashRoom = Math.Max(0, ViceData.MAX_CLEAN_CASH - ViceData.CleanCash);
        // Bank room subtracts wires still pending, so scheduled transfers cannot add up past the
        // cap. With a 500,000 cap, a 480,000 balance and a 15,000 wire pending, the room is 5,000.
        int bankRoom = Math.Max(0, ViceData.MAX_BANK_BALANCE - (ViceData.BankBalance + GetTotalPendingBankCash()));

        NativeItem infoItem = new NativeItem(
            $"Laundering with {_fences[gangIndex].GangName}",
            $"Fence Fee: {feeRate * 100f:F1}% (Rep: {gangRespect}) | Dirty Loot: ${ViceData.DirtyLoot:N0}"
        );
        // Disabled rows act as read-only info lines in the menu.
        infoItem.Enabled = false;
        _settlementMenu.Add(infoItem);

        NativeItem capInfo = new NativeItem(
            "Capacity Remaining",
            $"Cash Room: ${cashRoom:N0} | Bank Room: ${bankRoom:N0}"
        );
        capInfo.Enabled = false;
        _settlementMenu.Add(capInfo);

        // Manual Input
        NativeItem customAmountItem = new NativeItem(
            $"Amount: ~y~${_selectedLaunderAmount:N0}~s~",
            "Press [Enter] to type a custom Dirty Loot amount."
        );
        customAmountItem.Activated += (s, e) =>
        {
            // The keyboard allows 10 characters. Empty, blank or non-numeric input leaves the
            // amount as it was.
            string input = Game.GetUserInput(WindowTitle.CELL_EMAIL_BOD, _selectedLaunderAmount.ToString(), 10);
            if (!string.IsNullOrWhiteSpace(input) && int.TryParse(input.Trim(), out int parsed))
            {
                // The amount is clamped between 1 and DirtyLoot. With 7,000 dirty, typing 9,000
                // gives 7,000 and typing -5 gives 1. With no dirty loot the result is 1, which
                // ExecuteSettlement then refuses.
                _selectedLaunderAmount = Math.Max(1, Math.Min(ViceData.DirtyLoot, parsed));
                BuildSettlementMenu();
            }
        };
        _settlementMenu.Add(customAmountItem);

        // Max button
        NativeItem maxItem = new NativeItem(
            "Set to Maximum Dirty Loot",
            $"Select all ${ViceData.DirtyLoot:N0} available."
        );
        maxItem.Activated += (s, e) =>
        {
            _selectedLaunderAmount = ViceData.DirtyLoot;
            BuildSettlementMenu();
        };
        _settlementMenu.Add(maxItem);

        // Burner Phone shop option
        NativeItem burnerShopItem = new NativeItem(
            "Encrypted Burner Phone (~y~1,500 VP~s~)",
            $"Owned: {ViceData.BurnerPhones}. Physical secure phone required to dial corrupt dispatch lines."
        );
        burnerShopItem.Activated += (s, e) =>
        {
            // Vice Points are checked before anything changes, so a failed purchase leaves points
            // and stock as they were.
            if (ViceData.VicePoints < 1500)
            {
                Notification.Show("~r~Insufficient Vice Points:~s~ Burner Phone requires 1,500 VP.");
                return;
            }
            ViceData.VicePoints -= 1500;
            ViceData.BurnerPhones++;
            ViceData.Save();
            Notification.Show($"~g~Purchased Burner Phone~s~ (Total: {ViceData.BurnerPhones}).");
            BuildSettlementMenu();
        };
        _settlementMenu.Add(burnerShopItem);

        // Carjacking Kit shop option
        NativeItem kitShopItem = new NativeItem(
            "Carjacking Bypass Kit (~y~60 VP~s~)",
            $"Owned: {ViceData.CarjackingKits}. Electronic tool to pop locks and bypass car alarms silently."
        );
        kitShopItem.Activated += (s, e) =>
        {
            if (ViceData.VicePoints < 60)
            {
                Notification.Show("~r~Insufficient Vice Points:~s~ Bypass Kit requires 60 VP.");
                return;
            }
            ViceData.VicePoints -= 60;
            ViceData.CarjackingKits++;
            ViceData.Save();
            Notification.Show($"~g~Purchased Bypass Kit~s~ (Total: {ViceData.CarjackingKits}).");
            BuildSettlementMenu();
        };
        _settlementMenu.Add(kitShopItem);

        // Corrupt Dispatcher Bribe Option (Only for Families)
        if (gangIndex == 0)
        {
            // Only the Families fence (index 0) shows the dispatcher row. It shows a status line
            // when a dispatcher is active and a recruit or replace item otherwise.
            if (ViceData.DispatcherContactState == DispatcherState.ActiveCorruptDispatcher)
            {
                // Risk above 50 shows as high risk; the percentage shown is the rounded risk
                // level.
                string riskLabel = ViceData.DispatcherRiskLevel > 50 ? "~r~HIGH RISK~s~" : "~g~SECURE~s~";
                NativeItem dispItem = new NativeItem(
                    "Corrupt Dispatcher: ~g~ON PAYROLL~s~",
                    $"Status: {riskLabel} (Risk: {Math.Round(ViceData.DispatcherRiskLevel)}%). Dial via Burner Phone [U] during active warrants."
                );
                dispItem.Enabled = false;
                _settlementMenu.Add(dispItem);
            }
            else
            {
                NativeItem bribeItem = new NativeItem(
                    ViceData.DispatcherContactState == DispatcherState.DispatcherBurned ? "~r~Replace Dispatcher ($20,000 Cash)~s~" : "~y~Recruit Inside Dispatcher ($20,000 Cash)~s~",
                    "Put an inside 911 dispatcher on your payroll. Requires an active Burner Phone to contact."
                );
                bribeItem.Activated += (s, e) =>
                {
                    // The phone is checked before the cash, and nothing is deducted unless both
                    // checks pass. Recruiting sets the contact active with risk reset to 0.
                    if (ViceData.BurnerPhones <= 0)
                    {
                        Notification.Show("~r~No Phone Available:~s~ You must own an Encrypted Burner Phone before linking a corrupt contact.");
                        return;
                    }
                    if (ViceData.CleanCash < 20000)
                    {
                        Notification.Show("~r~Insufficient Cash:~s~ Requires $20,000 Cash on Hand for the contact fee.");
                        return;
                    }
                    ViceData.CleanCash -= 20000;
                    ViceData.DispatcherContactState = DispatcherState.ActiveCorruptDispatcher;
                    ViceData.DispatcherRiskLevel = 0f;
                    ViceData.Save();
                    Notification.Show("~g~Contact Linked:~s~ Corrupt dispatcher assigned to your active Burner Phone.");
                    BuildSettlementMenu();
                };
                _settlementMenu.Add(bribeItem);
            }
        }

        // The yield shown on both payout items is the preview worked out above for the selected
        // amount. ExecuteSettlement may still shrink it to fit capacity.
        NativeItem cashItem = new NativeItem(
            "~g~Payout: CASH ON HAND~s~",
            $"Immediate payout. Fills Cash first (max $50k), overflow routes to Bank (max $500k). Yield: ~g~${yieldPreview:N0}~s~."
        );
        cashItem.Activated += (s, e) =>
        {
            _settlementMenu.Visible = false;
            ExecuteSettlement(gangIndex, _selectedLaunderAmount, false);
        };
        _settlementMenu.Add(cashItem);

        NativeItem bankItem = new NativeItem(
            "~b~Payout: BANK TRANSFER~s~",
            $"Pending wire transfer via corporate shell (24h). Credits account upon arrival. Yield: ~b~${yieldPreview:N0}~s~."
        );
        bankItem.Activated += (s, e) =>
        {
            _settlementMenu.Visible = false;
            ExecuteSettlement(gangIndex, _selectedLaunderAmount, true);
        };
        _settlementMenu.Add(bankItem);
    }

    /// <summary>
    /// Adds pending cash only for gangs with a sender name, meaning bank wires. Cash pickups
    /// waiting at a fence (empty sender) do not count against bank room.
    /// </summary>
    private int GetTotalPendingBankCash()
    {
        int total = 0;
        if (!string.IsNullOrEmpty(ViceData.FamiliesPendingSender)) total += ViceData.FamiliesPendingCash;
        if (!string.IsNullOrEmpty(ViceData.BallasPendingSender)) total += ViceData.BallasPendingCash;
        if (!string.IsNullOrEmpty(ViceData.VagosPendingSender)) total += ViceData.VagosPendingCash;
        return total;
    }

    /// <summary>
    /// Clamps the request to the dirty loot on hand and applies the gang's respect fee. When the
    /// payout would overflow capacity, it solves for the dirty amount that exactly fits. Above
    /// 15,000 dirty it hands off to an ambush. Otherwise it deducts the loot and either schedules a
    /// wire (status 2 with a sender, due in 1440 minutes) or pays cash first with any overflow
    /// going to the bank.
    /// </summary>
    private void ExecuteSettlement(int gangIndex, int dirtyRequested, bool isBankTransfer)
    {
        if (dirtyRequested <= 0 || ViceData.DirtyLoot <= 0)
        {
            Notification.Show("~y~Fence:~s~ You have no illicit cash to clean.");
            return;
        }

        // Clamp request to available Dirty Loot
        dirtyRequested = Math.Min(dirtyRequested, ViceData.DirtyLoot);

        // Fetch gang specific respect fee scale
        int gangRespect = GetGangRespect(gangIndex);
        float feeRate = Math.Max(0.05f, 0.20f - (gangRespect * 0.005f));

        // Calculate available capacity remaining
        int cashRoom = Math.Max(0, ViceData.MAX_CLEAN_CASH - ViceData.CleanCash);
        int bankRoom = Math.Max(0, ViceData.MAX_BANK_BALANCE - (ViceData.BankBalance + GetTotalPendingBankCash()));
        // A wire can only land in the bank. A cash payout may fill cash and then overflow into the
        // bank, so it can use both rooms.
        int totalRoom = isBankTransfer ? bankRoom : (cashRoom + bankRoom);

        if (totalRoom <= 0)
        {
            Notification.Show(isBankTransfer
                ? "~r~Transfer Rejected:~s~ Bank account capacity ($500,000) reached."
                : "~r~Settlement Rejected:~s~ Both Cash ($50,000) and Bank ($500,000) are full.");
            return;
        }

        // Solve for Clean Amount: CleanOut = Dirty - floor(Dirty * feeRate)
        int actualDirty = dirtyRequested;
        // Net is the dirty amount minus the floored fee. At a 15% fee, 10,000 dirty nets 8,500.
        int netOut = actualDirty - (int)(actualDirty * feeRate);
        if (netOut > totalRoom)
        {
            netOut = totalRoom;
            // Works backwards from the room to a dirty amount. With a 15% fee and 1,000 of room,
            // 1000 / 0.85 rounds up to 1177, which nets 1001. The first loop below steps it down
            // to 1176, which nets exactly 1,000.
            actualDirty = (int)Math.Ceiling(netOut / (1.0f - feeRate));

            while (actualDirty > 0 && actualDirty - (int)(actualDirty * feeRate) > netOut) actualDirty--;
            while (actualDirty < dirtyRequested && actualDirty - (int)(actualDirty * feeRate) < netOut) actualDirty++;
        }

        if (actualDirty <= 0 || netOut <= 0)
        {
            Notification.Show("~r~Capacity Limit:~s~ Cannot process funds without exceeding balance caps.");
            return;
        }

        // Gang Ambush Trigger (dirty amount over $15,000)
        if (actualDirty > 15000)
        {
            _ambushLootAmount = actualDirty;
            _ambushIsBankTransfer = isBankTransfer;
            TriggerGangAmbush(Game.Player.Character, gangIndex);
            return; // Stop immediate payout, await ambush resolution!
        }

        // The fee is recomputed from the final dirty amount, so a capped settlement reports the
        // fee on what was actually moved.
        int fee = (int)(actualDirty * feeRate);
        int actualClean = actualDirty - fee;

        ViceData.DirtyLoot -= actualDirty;

        if (isBankTransfer)
        {
            // Request Bank Transfer via pending wire through named shell
            string sender = ViceData.FictionalSenders[_rng.Next(ViceData.FictionalSenders.Length)];
            SetGangPendingCash(gangIndex, actualClean);
            SetGangStatus(gangIndex, 2);
            SetGangPickupTime(gangIndex, GetCurrentInGameMinutes() + 1440); // 24h delay
            SetGangPendingSender(gangIndex, sender);
            AddGangRespect(gangIndex, 2); // +2 Respect for signed contract
            ViceData.Save();
            Notification.Show($"~b~Wire Scheduled:~s~ Cleared ${actualDirty:N0} (Fee: ~r~${fee:N0}~s~).\n~y~+2 Gang Respect~s~");
        }
        else
        {
            // Split payout: Cash first, overflow to Bank
            int cashChange = Math.Min(actualClean, cashRoom);
            int bankChange = Math.Min(actualClean - cashChange, bankRoom);

            ViceData.AddCleanCash(cashChange);
            ViceData.AddBankBalance(bankChange);
            ViceData.TotalCashLaundered += (cashChange + bankChange);

            AddGangRespect(gangIndex, 1); // +1 Respect for completed cash drop
            ViceData.Save();

            string payoutDesc = bankChange > 0
                ? $"Received ~g~${cashChange:N0}~s~ Cash, ~b~${bankChange:N0}~s~ Bank"
                : $"Received ~g~${cashChange:N0}~s~ Cash";

            Notification.Show($"~g~Laundered:~s~ {payoutDesc} (Fee: ~r~${fee:N0}~s~).\n~y~+1 Gang Respect~s~");
        }
    }

    // Ambient Gang Member Greeting & Respect interaction
    private void ProcessAmbientInteractions(Ped player)
    {
        // Greetings are only offered on foot.
        if (player.IsInVehicle()) return;

        // Sorting by distance puts the closest ped first. The loop then stops at the first ped of
        // a recognised gang, so only that ped gets a prompt each tick.
        Ped[] nearby = World.GetNearbyPeds(player.Position, 2.5f);
        System.Array.Sort(nearby, (a, b) => player.Position.DistanceTo(a.Position).CompareTo(player.Position.DistanceTo(b.Position)));
        foreach (Ped ped in nearby)
        {
            if (ped == null || !ped.Exists() || ped.IsDead || ped == player) continue;
            // Peds already greeted, fighting or fleeing are passed over, and the next nearest ped
            // is checked instead.
            if (_greetedAmbientEntities.Contains(ped.Handle)) continue;
            if (ped.IsInCombat || ped.IsFleeing) continue;
            bool isFence = false;
            for (int f = 0; f < _fences.Count; f++)
            {
                // Fences and their dogs are skipped so that E near them opens their menus instead
                // of counting as a greeting.
                if (_fences[f].FencePed == ped || _fences[f].DogPed == ped) { isFence = true; break; }
            }
            if (isFence) continue;

            // Test for gang relationship
            int pedGroup = Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle);
            int gangIndex = -1;
            // Only these three groups map to a fence's gang index. The other groups kept friendly
            // in MaintainGangAlliances give no greeting.
            if (pedGroup == Game.GenerateHash("AMBIENT_GANG_FAMILY")) gangIndex = 0;
            else if (pedGroup == Game.GenerateHash("AMBIENT_GANG_BALLAS")) gangIndex = 1;
            else if (pedGroup == Game.GenerateHash("AMBIENT_GANG_MEXICAN")) gangIndex = 2;

            if (gangIndex != -1)
            {
                // A dog in a gang relationship group (fence dogs are skipped above) gets the pet
                // prompt, drawn lower.
                bool isDog = Function.Call<int>(Hash.GET_PED_TYPE, ped.Handle) == (int)PedType.Animal;
                string prompt = isDog ? "[~g~E~w~] Pet Guard Dog" : "[~g~E~w~] Greet Gang Member";
                DrawText3D(ped.Position + new Vector3(0f, 0f, isDog ? 0.5f : 1.0f), prompt);

                // The greeting is blocked while the settlement menu is open, so pressing E to
                // select an item there does not also greet.
                if (Game.IsControlJustPressed(GTA.Control.Context) && (_settlementMenu == null || !_settlementMenu.Visible))
                {
                    if (_sessionGreetingsUsed >= MAX_SESSION_GREETINGS)
                    {
                        Notification.Show("~r~Limit Reached:~s~ You've built enough relations for today.");
                        // At the limit nothing is recorded for this ped, so it can still be
                        // greeted in a later instance of the script.
                        break;
                    }

                    _sessionGreetingsUsed++;
                    // The handle is recorded before the respect is added, so even a save or
                    // animation failure cannot repeat the greeting on the same ped.
                    _greetedAmbientEntities.Add(ped.Handle);
                    AddGangRespect(gangIndex, 1);

                    player.Task.TurnTo(ped, 1000);
                    if (isDog)
                    {
                        Function.Call(Hash.REQUEST_ANIM_DICT, "pickup_object");
                        player.Task.PlayAnimation("pickup_object", "pickup_low", 8f, 1500, AnimationFlags.UpperBodyOnly);
                        Notification.Show($"~g~Good Boy!~s~ (+1 {_fences[gangIndex].GangName} Respect) [{_sessionGreetingsUsed}/{MAX_SESSION_GREETINGS}]");
                    }
                    else
                    {
                        ped.Task.TurnTo(player, 1000);
                        Function.Call(Hash.REQUEST_ANIM_DICT, "gestures@m@standing@casual");
                        player.Task.PlayAnimation("gestures@m@standing@casual", "gesture_hello", 8f, 2000, AnimationFlags.UpperBodyOnly | AnimationFlags.AllowRotation);
                        ped.Task.PlayAnimation("gestures@m@standing@casual", "gesture_hello", 8f, 2000, AnimationFlags.UpperBodyOnly | AnimationFlags.AllowRotation);
                        Notification.Show($"~g~Respect Earned!~s~ (+1 {_fences[gangIndex].GangName} Respect) [{_sessionGreetingsUsed}/{MAX_SESSION_GREETINGS}]");
                    }
                    break;
                }
                // Leaves after the first gang ped whether or not E was pressed, so farther gang
                // peds never get a prompt while a nearer one is in range.
                break;
            }
        }
    }

    /// <summary>
    /// Runs in this order: menus, then alliances and greetings, then either the ambush fight or the
    /// per-fence status loop, then the chop shop. Ambush handling returns early, so fence spawning,
    /// prompts and the chop shop pause during a fight.
    /// </summary>
    private void OnTick(object sender, EventArgs e)
    {
        // The menus are processed even when the player is dead or missing, so open menus keep
        // drawing.
        _pool.Process();
        Ped player = Game.Player.Character;
        if (player == null || !player.Exists() || player.IsDead)
        {
            // Dying during an ambush loses the held dirty amount, never below zero. It also locks
            // that gang's fence for four in-game hours and releases the rivals.
            if (_ambushActive && player?.IsDead == true)
            {
                ViceData.DirtyLoot = Math.Max(0, ViceData.DirtyLoot - _ambushLootAmount);
                LockdownGang(_ambushGangIndex);
                ClearAmbush();
            }
            return;
        }

        MaintainGangAlliances(player);
        ProcessAmbientInteractions(player);

        if (_ambushActive)
        {
            ProcessAmbushFight(player);
            return;
        }

        // Read once per tick so every fence compares against the same minute.
        int currentMinutes = GetCurrentInGameMinutes();

        // Fence Ped Spawning
        for (int i = 0; i < _fences.Count; i++)
        {
            float distToFence = player.Position.DistanceTo(_fences[i].Position);
            int status = GetGangStatus(i);

            // A lockdown ends once its stored minute has passed. A pickup time of 0 unlocks at
            // once, and status becomes 0 in the same tick so the fence can spawn.
            if (status == 1) // LOCKED
            {
                int pickup = GetGangPickupTime(i);
                if (pickup == 0 || currentMinutes >= pickup)
                {
                    SetGangStatus(i, 0);
                    SetGangPickupTime(i, 0);
                    ViceData.Save();
                    status = 0;
                }
            }

            // Only wires (non-empty sender) are delivered automatically here. A pending cash
            // pickup waits until the player collects it at the fence.
            if (status == 2) // PENDING WASH
            {
                int pickup = GetGangPickupTime(i);
                string pendingSender = GetGangPendingSender(i);
                if (!string.IsNullOrEmpty(pendingSender) && currentMinutes >= pickup)
                {
                    int pendingCash = GetGangPendingCash(i);

                    // This room ignores pending wires, since this wire is the one being paid. The
                    // credit is the smaller of the wire and the room left under the cap.
                    int bankRoom = Math.Max(0, ViceData.MAX_BANK_BALANCE - ViceData.BankBalance);
                    int bankChange = Math.Min(pendingCash, bankRoom);

                    ViceData.AddBankBalance(bankChange);
                    ViceData.TotalCashLaundered += bankChange;

                    Notification.Show($"BANK TRANSFER RECEIVED — ~g~+${bankChange:N0}~s~ from ~y~{pendingSender}~s~");

                    SetGangPendingCash(i, 0);
                    SetGangStatus(i, 0);
                    SetGangPickupTime(i, 0);
                    SetGangPendingSender(i, "");
                    ViceData.Save();
                    status = 0;
                }
            }

            // Change map blip color
            if (_fences[i].MapBlip != null && _fences[i].MapBlip.Exists())
            {
                // Red is used while locked, the numeric colour while a wash is pending, and green
                // otherwise.
                if (status == 1) _fences[i].MapBlip.Color = BlipColor.Red;
                else if (status == 2) _fences[i].MapBlip.Color = (BlipColor)66;
                else _fences[i].MapBlip.Color = BlipColor.Green;
            }

            // Ambient Spawning Logic
            if (distToFence < 100.0f && status != 1 && !_ambushActive)
            {
                // 1. Spawn Guard Dog if missing
                if (_fences[i].DogPed == null || !_fences[i].DogPed.Exists() || _fences[i].DogPed.IsDead)
                {
                    Model rottModel = new Model("a_c_rottweiler");
                    rottModel.Request(1000);
                    if (rottModel.IsLoaded)
                    {
                        // The dog sits 2 m to the fence's right when the fence ped exists. On a
                        // fresh approach the dog is spawned before the fence, so it lands 2 m
                        // along world X.
                        Vector3 canineSpot = _fences[i].Position + (_fences[i].FencePed != null ? _fences[i].FencePed.RightVector * 2.0f : new Vector3(2f, 0f, 0f));
                        Ped dog = World.CreatePed(rottModel, canineSpot, 0.0f);
                        if (dog != null && dog.Exists())
                        {
                            Function.Call(Hash.SET_PED_RANDOM_COMPONENT_VARIATION, dog.Handle, true);
                            int dogGroup = 0;
                            // The dog joins its gang's group, which makes
                            // ProcessAmbientInteractions skip it as a fence dog and
                            // MaintainGangAlliances treat it as friendly.
                            if (i == 0) dogGroup = Game.GenerateHash("AMBIENT_GANG_FAMILY");
                            else if (i == 1) dogGroup = Game.GenerateHash("AMBIENT_GANG_BALLAS");
                            else dogGroup = Game.GenerateHash("AMBIENT_GANG_MEXICAN");
                            Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, dog.Handle, dogGroup);
                            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, dog.Handle, "WORLD_DOG_SITTING_ROTTWEILER", 0, true);
                            _fences[i].DogPed = dog;
                        }
                        // The model is released only after a load succeeded; if loading timed out,
                        // the next tick requests it again.
                        rottModel.MarkAsNoLongerNeeded();
                    }
                }

                // 2. Spawn Fence Ped if missing
                if (_fences[i].FencePed == null || !_fences[i].FencePed.Exists() || _fences[i].FencePed.IsDead)
                {
                    Model pedModel = new Model(_fences[i].PedModel);
                    pedModel.Request(1000);
                    if (pedModel.IsLoaded)
                    {
                        Ped fence = World.CreatePed(pedModel, _fences[i].Position, _fences[i].Heading);
                        if (fence != null && fence.Exists())
                        {
                            Function.Call(Hash.SET_PED_RANDOM_COMPONENT_VARIATION, fence.Handle, true);
                            // Keeps the scenario task in place so the fence goes on hanging out at
                            // its spot.
                            Function.Call(Hash.SET_PED_KEEP_TASK, fence.Handle, true);
                            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, fence.Handle, "WORLD_HUMAN_HANG_OUT_STREET", 0, true);
                            _fences[i].FencePed = fence;
                            _fences[i].HasGreetedThisApproach = false;
                            // The first idle gesture comes 6 to 14 seconds after spawning.
                            _fences[i].NextIdleGestureTime = Game.GameTime + _rng.Next(6000, 14000);
                        }
                        pedModel.MarkAsNoLongerNeeded();
                    }
                }
            }
            else if (distToFence > 140.0f || status == 1 || _ambushActive)
            {
                // Despawn when far or locked down
                if (_fences[i].FencePed != null && _fences[i].FencePed.Exists())
                {
                    _fences[i].FencePed.Delete();
                    _fences[i].FencePed = null;
                }
                if (_fences[i].DogPed != null && _fences[i].DogPed.Exists())
                {
                    _fences[i].DogPed.Delete();
                    _fences[i].DogPed = null;
                }
            }

            // Draw caution circle on ground
            if (distToFence < 25.0f && status != 1)
            {
                // The marker is drawn every frame within 25 m and is placed 1 m below the stored
                // position, which sits at roughly chest height.
                Function.Call(Hash.DRAW_MARKER, 1,
                    _fences[i].Position.X, _fences[i].Position.Y, _fences[i].Position.Z - 1.0f,
                    0.0f, 0.0f, 0.0f,
                    0.0f, 0.0f, 0.0f,
                    1.2f, 1.2f, 0.4f,
                    50, 205, 50, 100,
                    false, false, 2, false, null, null, false
                );
            }

            if (status != 1 && _fences[i].FencePed != null && _fences[i].FencePed.Exists() && !_fences[i].FencePed.IsDead)
            {
                Ped fencePed = _fences[i].FencePed;

                // GREETING STATE MACHINE
                if (distToFence < 8.0f)
                {
                    if (!_fences[i].HasGreetedThisApproach)
                    {
                        _fences[i].HasGreetedThisApproach = true;
                        fencePed.Task.LookAt(player, 3000);
                        Function.Call(Hash.REQUEST_ANIM_DICT, "gestures@m@standing@casual");
                        fencePed.Task.PlayAnimation("gestures@m@standing@casual", "gesture_hey_you", 8f, 2000, AnimationFlags.UpperBodyOnly | AnimationFlags.AllowRotation);
                        string[] lines = _fences[i].GreetingLines;
                        // The chosen line shows for 3.2 seconds. The next idle gesture is pushed
                        // back 9 to 16 seconds so it does not cut into the greeting.
                        _fences[i].ActiveSpeechLine = lines[_rng.Next(lines.Length)];
                        _fences[i].SpeechHoldUntilTime = Game.GameTime + 3200;
                        _fences[i].NextIdleGestureTime = Game.GameTime + _rng.Next(9000, 16000);
                    }
                }
                else if (distToFence >= 10.0f)
                {
                    _fences[i].HasGreetedThisApproach = false;
                }

                // Idle gestures repeat every 8 to 15 seconds while the player is within 25 m,
                // picking "what" or "hello" at random.
                if (distToFence < 25.0f && Game.GameTime >= _fences[i].NextIdleGestureTime)
                {
                    _fences[i].NextIdleGestureTime = Game.GameTime + _rng.Next(8000, 15000);
                    Function.Call(Hash.REQUEST_ANIM_DICT, "gestures@m@standing@casual");
                    string gestAnim = _rng.Next(2) == 0 ? "gesture_what" : "gesture_hello";
                    fencePed.Task.PlayAnimation("gestures@m@standing@casual", gestAnim, 8f, 1500, AnimationFlags.UpperBodyOnly | AnimationFlags.AllowRotation);
                }

                // The speech line is drawn only until its hold time, then cleared so it is not
                // drawn again.
                if (!string.IsNullOrEmpty(_fences[i].ActiveSpeechLine) && Game.GameTime < _fences[i].SpeechHoldUntilTime)
                {
                    DrawText3D(fencePed.Position + new Vector3(0f, 0f, 1.05f), _fences[i].ActiveSpeechLine);
                }
                else
                {
                    _fences[i].ActiveSpeechLine = null;
                }
            }

            // The 2.5 m prompts depend on status. Locked shows a refusal and pending shows a wait
            // or collect prompt, and both skip the dog handling below. Open offers the settlement
            // menu.
            if (distToFence < 2.5f)
            {
                if (status == 1)
                {
                    // Lockdown message
                    DrawText3D(_fences[i].Position, "~r~Area on lockdown.~s~ Take your business elsewhere.");
                    continue;
                }
                else if (status == 2)
                {
                    // Pending check
                    int pickupTime = GetGangPickupTime(i);
                    string wireSender = GetGangPendingSender(i);

                    // An empty sender means a cash pickup. It needs the player to press E here
                    // once due, and that calls CollectPendingWashedCash.
                    if (string.IsNullOrEmpty(wireSender))
                    {
                        if (currentMinutes >= pickupTime)
                        {
                            DrawText3D(_fences[i].Position, "[~g~E~w~] Collect Laundered Cash");
                            if (Game.IsControlJustPressed(GTA.Control.Context))
                            {
                                CollectPendingWashedCash(i);
                            }
                        }
                        else
                        {
                            // Hours left round up and never show below 1. With 61 minutes to go,
                            // (61 + 59) / 60 gives 2h.
                            int hoursLeft = Math.Max(1, (pickupTime - currentMinutes + 59) / 60);
                            DrawText3D(_fences[i].Position, $"Money is being cleaned. Ready in ~y~{hoursLeft}h~s~.");
                        }
                    }
                    else
                    {
                        int hoursLeft = Math.Max(1, (pickupTime - currentMinutes + 59) / 60);
                        DrawText3D(_fences[i].Position, $"Wire from ~y~{wireSender}~s~ clearing in ~y~{hoursLeft}h~s~.");
                    }
                    continue;
                }
                else
                {
                    DrawText3D(_fences[i].Position, "[~g~E~w~] Talk to Fence (" + _fences[i].GangName + ")");
                    if (Game.IsControlJustPressed(GTA.Control.Context))
                    {
                        // The menu only opens if neither menu is already showing.
                        if (!_settlementMenu.Visible && !_dogMenu.Visible) OpenSettlementMenu(i);
                    }
                }
            }
            else if (_settlementMenu.Visible && _activeMenuGangIndex == i && distToFence > 3.5f)
            {
                _settlementMenu.Visible = false;
            }

            // Interact with Guard Dog manually on press E
            if (_fences[i].DogPed != null && _fences[i].DogPed.Exists() && !_fences[i].DogPed.IsDead)
            {
                // Dog interaction is offered within 2 m of the dog while the fence is not locked.
                if (player.Position.DistanceTo(_fences[i].DogPed.Position) < 2.0f && status != 1)
                {
                    DrawText3D(_fences[i].DogPed.Position + new Vector3(0f, 0f, 0.5f), "[~g~E~w~] Interact with Dog");
                    if (Game.IsControlJustPressed(GTA.Control.Context) && !player.IsInVehicle() && !_dogMenu.Visible)
                    {
                        OpenDogMenu(i);
                    }
                }
            }

            // Close Dog Menu if walking away
            if (_dogMenu.Visible && _activeDogIndex == i)
            {
                // The dog menu closes by distance to the fence's position, not the dog's, once it
                // passes 5 m.
                if (player.Position.DistanceTo(_fences[i].Position) > 5.0f)
                {
                    _dogMenu.Visible = false;
                }
            }
        }

        // Commercial Chop Shop fence logic
        float distToChop = player.Position.DistanceTo(_chopShopPos);
        // The mechanic spawns within 80 m and is deleted beyond 120 m. In between, the existing
        // ped is kept.
        if (distToChop < 80.0f)
        {
            if (_chopShopPed == null || !_chopShopPed.Exists() || _chopShopPed.IsDead)
            {
                Model chopModel = new Model("g_m_y_salvaboss_01");
                chopModel.Request(1000);
                if (chopModel.IsLoaded)
                {
                    _chopShopPed = World.CreatePed(chopModel, _chopShopPos, 120.0f);
                    if (_chopShopPed != null)
                    {
                        Function.Call(Hash.SET_PED_RANDOM_COMPONENT_VARIATION, _chopShopPed.Handle, true);
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, _chopShopPed.Handle, "WORLD_HUMAN_WELDING", 0, true);
                    }
                    chopModel.MarkAsNoLongerNeeded();
                }
            }

            if (distToChop < 25.0f && player.IsInVehicle())
            {
                Vehicle currentVeh = player.CurrentVehicle;

                // A new vehicle gets a fresh quote of 2,500 to 7,999 dirty and a display name.
                // Staying in the same vehicle keeps the quote.
                if (_currentChopVehicle != currentVeh)
                {
                    _currentChopVehicle = currentVeh;
                    _currentChopPayout = _rng.Next(2500, 8000);
                    string rawModel = Function.Call<string>(Hash.GET_DISPLAY_NAME_FROM_VEHICLE_MODEL, currentVeh.Model.Hash);
                    string localizedName = Game.GetLocalizedString(rawModel);
                    // Falls back to the raw model label when the label has no localized text.
                    _currentChopName = string.IsNullOrEmpty(localizedName) ? rawModel : localizedName;
                }

                int nowMinutes = GetCurrentInGameMinutes();
                // A sale is offered only when the vehicle is almost stopped, the cooldown minute
                // has passed and the mechanic exists and is alive.
                if (currentVeh.Speed < 2.0f && nowMinutes > _chopShopCooldownExpiryMinutes && _chopShopPed != null && !_chopShopPed.IsDead)
                {
                    DrawText3D(_chopShopPed.Position + new Vector3(0f, 0f, 1.10f), $"~y~Mechanic:~s~ I'll take that {_currentChopName} for ${_currentChopPayout:N0}.");
                    // The counter shows sales in the current batch of two.
                    DrawText3D(_chopShopPos + new Vector3(0f, 0f, 0.20f), $"[~g~E~w~] Sell {_currentChopName} ({_chopShopVehiclesSold}/2 Limit)");

                    if (Game.IsControlJustPressed(GTA.Control.Context))
                    {
                        player.Task.LeaveVehicle(currentVeh, false);
                        // Sold vehicles pay dirty loot, which then has to go through a fence.
                        ViceData.DirtyLoot += _currentChopPayout;
                        ViceData.Save();

                        _chopShopVehiclesSold++;
                        // The second sale in a batch starts a 5,760-minute (four in-game days)
                        // cooldown and resets the count.
                        if (_chopShopVehiclesSold >= 2)
                        {
                            _chopShopCooldownExpiryMinutes = nowMinutes + 4 * 24 * 60; // 4 Days
                            _chopShopVehiclesSold = 0;
                            Notification.Show("~g~Vehicle Sold:~s~ Garage full. The mechanic needs 4 days to chop these.");
                        }
                        else
                        {
                            Notification.Show($"~g~Vehicle Sold:~s~ {_currentChopName} chopped for ~r~${_currentChopPayout:N0} Loot~s~. (1 space left)");
                        }

                        // Locking the doors for the player keeps them from getting back in while
                        // the mechanic drives it off.
                        Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED_FOR_PLAYER, currentVeh.Handle, player.Handle, true);
                        Function.Call((Hash)0x31B927BBC44156CD, currentVeh.Handle, false);
                        // The welding scenario is cleared at once so the mechanic can start
                        // entering the vehicle.
                        Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, _chopShopPed.Handle);
                        _chopShopPed.Task.EnterVehicle(currentVeh, VehicleSeat.Driver, -1, 1.0f, EnterVehicleFlags.None);

                        currentVeh.MarkAsNoLongerNeeded();
                        // Clearing the cached vehicle means any later vehicle here gets a fresh
                        // quote.
                        _currentChopVehicle = null;
                    }
                }
                else if (nowMinutes <= _chopShopCooldownExpiryMinutes)
                {
                    int restMinutes = _chopShopCooldownExpiryMinutes - nowMinutes;
                    // Days left round down with a minimum of 1. 3,000 minutes left shows 2 days.
                    int daysLeft = Math.Max(1, restMinutes / (24 * 60));
                    DrawText3D(_chopShopPos + new Vector3(0f, 0f, 1.0f), $"~r~Garage is full. Come back in ~y~{daysLeft} days~r~.~s~");
                }
            }
            else
            {
                // Leaving the vehicle or the 25 m range drops the quote, so returning rerolls the
                // payout.
                _currentChopVehicle = null;
            }
        }
        else
        {
            _currentChopVehicle = null;
            if (distToChop > 120.0f && _chopShopPed != null)
            {
                if (_chopShopPed.Exists()) _chopShopPed.Delete();
                _chopShopPed = null;
            }
        }
    }

    /// <summary>
    /// Pays out a due cash pickup (status 2 with no sender) cash first, with any overflow going to
    /// the bank. It awards Vice Points, then resets all four pending fields for the gang and saves.
    /// </summary>
    private void CollectPendingWashedCash(int gangIndex)
    {
        int pendingGross = GetGangPendingCash(gangIndex);

        int cashRoom = Math.Max(0, ViceData.MAX_CLEAN_CASH - ViceData.CleanCash);
        int bankRoom = Math.Max(0, ViceData.MAX_BANK_BALANCE - ViceData.BankBalance);

        int cashChange = Math.Min(pendingGross, cashRoom);
        // The bank share is capped by room, so with both full any remainder beyond the rooms is
        // not credited.
        int bankChange = Math.Min(pendingGross - cashChange, bankRoom);

        ViceData.AddCleanCash(cashChange);
        ViceData.AddBankBalance(bankChange);
        ViceData.TotalCashLaundered += (cashChange + bankChange);

        string collectionMessage = bankChange > 0
            ? $"~g~Collected:~s~ Received ~g~${cashChange:N0}~s~ Cash, ~b~${bankChange:N0}~s~ wired to Bank."
            : $"~g~Collected:~s~ Received ~g~${cashChange:N0}~s~ in clean cash!";

        VicePointsManager.AwardVP("LaunderingSettled", 80, 0, VPSource.Laundering, 1.0f);
        Notification.Show(collectionMessage);

        SetGangPendingCash(gangIndex, 0);
        SetGangStatus(gangIndex, 0);
        SetGangPickupTime(gangIndex, 0);
        SetGangPendingSender(gangIndex, "");
        ViceData.Save();
    }

    // Gang Ambush Mechanics
    private void TriggerGangAmbush(Ped player, int gangIndex)
    {
        _ambushActive = true;
        _ambushGangIndex = gangIndex;
        _ambushers.Clear();

        Notification.Show("~r~Ambush!~s~ Rival hijackers are intercepting the drop! Defend the cash!");

        // Gang Loyalty & Respect Check: >= 15 Respect means the fence stands ground!
        bool isLoyal = GetGangRespect(gangIndex) >= 15;

        // Arm the fence if loyal, otherwise make them flee
        if (_fences[gangIndex].FencePed != null && _fences[gangIndex].FencePed.Exists())
        {
            Ped fence = _fences[gangIndex].FencePed;
            // Enables AI events so the fence reacts to gunfire instead of standing in its
            // scenario.
            fence.BlockPermanentEvents = false; // Unblock AI events for combat

            if (isLoyal)
            {
                Notification.Show("~g~Gang Support:~s~ Your respect is high! The fence is holding the line!");
                fence.Weapons.Give(_fences[gangIndex].GangWeapon, 999, true, true);
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, fence.Handle, (int)_fences[gangIndex].GangWeapon, true);
            }
            else
            {
                fence.Task.FleeFrom(player);
                // The dropped fence is released to the game. OnTick does not spawn a replacement
                // during the ambush.
                fence.MarkAsNoLongerNeeded(); // Despawn naturally
                _fences[gangIndex].FencePed = null;
            }
        }

        // Save original group and adopt gang faction temporarily
        _originalPlayerGroup = Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, player.Handle);

        int targetGroup;
        switch (gangIndex)
        {
            case 0: targetGroup = Game.GenerateHash("AMBIENT_GANG_FAMILY"); break;
            case 1: targetGroup = Game.GenerateHash("AMBIENT_GANG_BALLAS"); break;
            default: targetGroup = Game.GenerateHash("AMBIENT_GANG_MEXICAN"); break;
        }
        // In the gang's group the player shares the fence's side, so the hate set below also
        // covers the player.
        Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, player.Handle, targetGroup);

        // Setup rival groups hostility
        OutputArgument rivalGroup = new OutputArgument();
        // The rival group handle is read from the output argument and used for both relationship
        // calls and every rival.
        Function.Call(Hash.ADD_RELATIONSHIP_GROUP, "RIVAL_HIJACKERS", rivalGroup);
        int rivalGroupHandle = rivalGroup.GetResult<int>();
        Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 5, targetGroup, rivalGroupHandle); // 5 = Hate
        Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 5, rivalGroupHandle, targetGroup);  // 5 = Hate

        // Spawn 4 Rival Hijackers
        string[] rivalModels = { "g_m_m_armgoon_01", "g_m_y_salvagoon_01", "g_m_y_strpunk_01", "g_m_m_chicold_01" };
        for (int i = 0; i < 4; i++)
        {
            // Each rival spawns 28 to 41 m ahead, alternating 14 m to the right and left of the
            // player.
            Vector3 spawnPos = player.Position + player.ForwardVector * _rng.Next(28, 42) + player.RightVector * (i % 2 == 0 ? 14f : -14f);
            // Rivals that fail to spawn are skipped, so _ambushers can hold fewer than four.
            Ped rival = World.CreatePed(rivalModels[i % rivalModels.Length], spawnPos, 0f);
            if (rival != null && rival.Exists())
            {
                Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, rival.Handle, rivalGroupHandle);
                rival.Weapons.Give(WeaponHash.MicroSMG, 9999, true, true);
                rival.Task.FightAgainst(player);
                rival.Accuracy = 60;

                // Add map blip
                Blip b = rival.AddBlip();
                if (b != null && b.Exists())
                {
                    b.Sprite = (BlipSprite)270;
                    b.Color = BlipColor.Red;
                    b.Scale = 0.7f;
                    b.Name = "Rival Hijacker";
                }
                _ambushers.Add(rival);
            }
        }

        // A loyal fence is sent after the first spawned rival. MaintainGangAlliances later steers
        // other gang peds to the nearest living rival.
        if (isLoyal && _fences[gangIndex].FencePed != null && _ambushers.Count > 0)
        {
            _fences[gangIndex].FencePed.Task.FightAgainst(_ambushers[0]);
        }
    }

    /// <summary>
    /// Resets every ambush field and releases the rivals after deleting their blips. It then puts
    /// the player back in the saved group. It is called after a win, on player death and on abort.
    /// </summary>
    private void ClearAmbush()
    {
        _ambushActive = false;
        _ambushGangIndex = -1;
        _ambushLootAmount = 0;
        _ambushIsBankTransfer = false;
        // The rivals lose their blips and are released, so the game can clean them up.
        foreach (Ped rival in _ambushers) if (rival != null && rival.Exists()) { rival.AttachedBlip?.Delete(); rival.MarkAsNoLongerNeeded(); }
        _ambushers.Clear();

        // Restore player's original group hash
        Ped player = Game.Player.Character;
        if (player != null && player.Exists() && _originalPlayerGroup != 0)
        {
            Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, player.Handle, _originalPlayerGroup);
        }
    }

    /// <summary>
    /// Checks each tick whether any rival is still alive. An empty list counts as all dead, so an
    /// ambush where no rival spawned resolves as a win on the next tick.
    /// </summary>
    private void ProcessAmbushFight(Ped player)
    {
        // Check if all rivals are dead
        bool allDead = true;
        for (int i = 0; i < _ambushers.Count; i++)
        {
            if (_ambushers[i] != null && _ambushers[i].Exists() && _ambushers[i].IsAlive)
            {
                allDead = false;
                break;
            }
        }

        // Victory Condition: All rivals were killed!
        if (allDead)
        {
            Notification.Show("~g~Ambush Eliminated!~s~ The fence went into hiding. 100% of your cash will clear in 24 hours.");

            // Only now is the held dirty amount removed.
            ViceData.DirtyLoot -= _ambushLootAmount;
            // The full dirty amount is stored as pending, with no fee taken, and due in 24 in-game
            // hours.
            SetGangPendingCash(_ambushGangIndex, _ambushLootAmount);
            SetGangStatus(_ambushGangIndex, 2);
            SetGangPickupTime(_ambushGangIndex, GetCurrentInGameMinutes() + 1440); // 24h

            // The sender decides how the money arrives. A name makes OnTick wire it to the bank;
            // an empty string waits for a cash pickup at the fence.
            if (_ambushIsBankTransfer)
            {
                string sender = ViceData.FictionalSenders[_rng.Next(ViceData.FictionalSenders.Length)];
                SetGangPendingSender(_ambushGangIndex, sender);
            }
            else
            {
                SetGangPendingSender(_ambushGangIndex, "");
            }

            ViceData.Save();
            ClearAmbush();
        }
    }

    /// <summary>
    /// Locks the fence for 240 in-game minutes. OnTick reopens it once that minute passes and
    /// despawns its peds while locked.
    /// </summary>
    private void LockdownGang(int index)
    {
        SetGangStatus(index, 1);
        SetGangPickupTime(index, GetCurrentInGameMinutes() + 240);
        ViceData.Save();
    }

    /// <summary>
    /// Deletes every blip and ped this script created and ends any running ambush, so the player's
    /// group is restored.
    /// </summary>
    private void OnAborted(object sender, EventArgs e)
    {
        for (int i = 0; i < _fences.Count; i++)
        {
            if (_fences[i].MapBlip != null && _fences[i].MapBlip.Exists()) _fences[i].MapBlip.Delete();
            if (_fences[i].FencePed != null && _fences[i].FencePed.Exists()) _fences[i].FencePed.Delete();
            if (_fences[i].DogPed != null && _fences[i].DogPed.Exists()) _fences[i].DogPed.Delete();
        }

        if (_chopShopPed != null && _chopShopPed.Exists()) _chopShopPed.Delete();
        if (_chopShopBlip != null && _chopShopBlip.Exists()) _chopShopBlip.Delete();
        if (_ambushActive) ClearAmbush();
    }
}
