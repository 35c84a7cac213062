using System;
using System.IO;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using LemonUI;
using LemonUI.Menus;

/// <summary>
/// VicePoint Generic Modular Automated Teller Machine (ATM) Script.
/// Detects standard vending ATM props and offers a clean UI to deposit/withdraw bank funds.
/// </summary>
public class ViceATM : Script
{
    private const string INI_PATH = @"scripts\VicePoint.ini";
    
    private static readonly int[] AtmPropHashes = new int[]
    {
        Game.GenerateHash("prop_atm_01"),
        Game.GenerateHash("prop_atm_02"),
        Game.GenerateHash("prop_atm_03"),
        Game.GenerateHash("prop_fleeca_atm")
    };

    private ObjectPool _pool;
    private NativeMenu _atmMenu;
    
    /// <summary>Key configuration for ATM interactions, parsed cleanly from shared INI file.</summary>
    public static Keys AtmKey = Keys.B;

    /// <summary>
    /// Parses shared configurations from scripts/VicePoint.ini with robust error guards.
    /// </summary>
    public static void LoadConfig()
    {
        // Any failure while reading the file leaves AtmKey at its current value, which is B on
        // first load.
        try
        {
            if (File.Exists(INI_PATH))
            {
                var ini = ScriptSettings.Load(INI_PATH);
                
                string atmStr = ini.GetValue<string>("General", "AtmKey", "B");
                // Parsing ignores case. An unrecognised name keeps the previous key.
                if (Enum.TryParse<Keys>(atmStr, true, out Keys pk))
                {
                    AtmKey = pk;
                }
            }
        }
        catch
        {
            
        }
    }

    /// <summary>
    /// Initializes a fresh ATM script instance, configures LemonUI, and attaches polling events.
    /// </summary>
    public ViceATM()
    {
        LoadConfig();

        _pool = new ObjectPool();
        _atmMenu = new NativeMenu("Maze Bank ATM", "AUTOMATED TELLER MACHINE");
        _pool.Add(_atmMenu);

        Tick += OnTick;
        KeyDown += OnKeyDown;
        Aborted += OnAborted;
    }

    /// <summary>
    /// Interprets key events matching the configured ATM hotkey to open the menu when near an ATM.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == AtmKey)
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead) return;

            // The hotkey toggles the menu. Like the E prompt in OnTick, it opens it only within
            // 1.8 m of an ATM.
            if (_atmMenu.Visible)
            {
                _atmMenu.Visible = false;
                return;
            }
            if (FindNearbyAmbientAtm(player.Position, 1.8f) == null) return;

            BuildMenu();
            _atmMenu.Visible = true;
        }
    }

    /// <summary>
    /// Periodically checks player distance to nearby ATM props and renders contextual prompts.
    /// </summary>
    private void OnTick(object sender, EventArgs e)
    {
        // The pool is processed before the early return below, so an open menu is still drawn and
        // handled on the same frame it gets hidden.
        _pool.Process();

        Ped player = Game.Player.Character;
        // The menu is forced closed when the player dies, leaves or enters a vehicle, so a
        // transaction cannot run away from an ATM.
        if (player == null || !player.Exists() || player.IsDead || player.IsInVehicle())
        {
            if (_atmMenu.Visible) _atmMenu.Visible = false;
            return;
        }

        // Returns the first matching prop in the order World.GetNearbyProps gives them, not
        // necessarily the closest one.
        if (FindNearbyAmbientAtm(player.Position, 1.8f) is Prop atm)
        {
            // Control 0/51 is disabled so the game's own action on that input does not fire next
            // to the ATM. It is then read back through IS_DISABLED_CONTROL_JUST_PRESSED, because
            // the plain check no longer sees a disabled control.
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 51, true);
            Function.Call(Hash.CLEAR_ALL_HELP_MESSAGES);

            Vector3 atmPos = atm.Position + new Vector3(0, 0, 0.4f);
            DrawText3D(atmPos, $"[~g~E~w~ / ~g~{AtmKey}~w~] Access ATM");

            // The visibility check keeps a held or repeated press from rebuilding a menu that is
            // already open.
            if (Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, 51) && !_atmMenu.Visible)
            {
                BuildMenu();
                _atmMenu.Visible = true;
            }
        }
    }

    /// <summary>
    /// Scans world props to locate and isolate standard vending ATMs within specified radius.
    /// </summary>
    private Prop FindNearbyAmbientAtm(Vector3 position, float radius)
    {
        Prop[] nearbyProps = World.GetNearbyProps(position, radius);
        foreach (Prop p in nearbyProps)
        {
            if (p == null || !p.Exists()) continue;
            int hash = p.Model.Hash;
            for (int i = 0; i < AtmPropHashes.Length; i++)
            {
                if (hash == AtmPropHashes[i])
                {
                    return p;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Dynamically constructs or rebuilds the ATM interactive menu options based on active balances.
    /// </summary>
    private void BuildMenu()
    {
        // The menu is cleared first so each rebuild replaces the items instead of appending
        // duplicates, and the balance line reflects the current values.
        _atmMenu.Clear();

        // These caps are repeated as local values in ExecuteDeposit and ExecuteWithdrawal and in
        // the notification text. Changing one requires changing all of them, or the limits shown
        // here will differ from the ones enforced.
        int CASH_MAX = ViceData.MAX_CLEAN_CASH;
        int BANK_MAX = ViceData.MAX_BANK_BALANCE;

        // Clamped at zero so that a cash balance already above the cap gives a withdraw-max of 0,
        // which ExecuteWithdrawal ignores, rather than a negative amount.
        int cashRoom = Math.Max(0, CASH_MAX - ViceData.CleanCash);

        NativeItem balanceItem = new NativeItem($"Cash: ~g~${ViceData.CleanCash:N0}~s~ | Bank: ~b~${ViceData.BankBalance:N0}~s~",
                                                $"Limits: Cash Max ${CASH_MAX:N0} | Bank Max ${BANK_MAX:N0}");
        balanceItem.Enabled = false;
        _atmMenu.Add(balanceItem);

        // 1. Deposit All Cash
        NativeItem depAllItem = new NativeItem("~g~Deposit All Cash~s~", "Transfer maximum possible cash on hand into your bank account.");
        depAllItem.Activated += (s, ev) =>
        {
            ExecuteDeposit(ViceData.CleanCash);
            BuildMenu();
        };
        _atmMenu.Add(depAllItem);

        // 2. Deposit Custom Amount
        NativeItem depCustomItem = new NativeItem("Deposit Custom Amount", "Specify an exact amount of cash to deposit.");
        depCustomItem.Activated += (s, ev) =>
        {
            string inputStr = Game.GetUserInput(WindowTitle.CELL_EMAIL_BOD, ViceData.CleanCash.ToString(), 10);
            // Empty, non-numeric or out-of-range input is dropped silently, with no notification.
            // ExecuteDeposit also ignores zero and negative values.
            if (!string.IsNullOrWhiteSpace(inputStr))
            {
                if (int.TryParse(inputStr.Trim(), out int customAmt))
                {
                    ExecuteDeposit(customAmt);
                    BuildMenu();
                }
            }
        };
        _atmMenu.Add(depCustomItem);

        // 3. Withdraw Max Cash
        NativeItem withAllItem = new NativeItem("~b~Withdraw Max Cash~s~", $"Fill Cash on Hand to the ${CASH_MAX:N0} capacity.");
        withAllItem.Activated += (s, ev) =>
        {
            // cashRoom is captured when the menu is built. Every successful activation calls
            // BuildMenu, which recomputes it, so this value matches the cash held when the menu
            // was last shown.
            ExecuteWithdrawal(cashRoom);
            BuildMenu();
        };
        _atmMenu.Add(withAllItem);

        // 4. Withdraw Custom Amount
        NativeItem withCustomItem = new NativeItem("Withdraw Custom Amount", "Specify an exact amount to withdraw to Cash on Hand.");
        withCustomItem.Activated += (s, ev) =>
        {
            string inputStr = Game.GetUserInput(WindowTitle.CELL_EMAIL_BOD, cashRoom.ToString(), 10);
            if (!string.IsNullOrWhiteSpace(inputStr))
            {
                if (int.TryParse(inputStr.Trim(), out int customAmt))
                {
                    ExecuteWithdrawal(customAmt);
                    BuildMenu();
                }
            }
        };
        _atmMenu.Add(withCustomItem);
    }

    /// <summary>
    /// Subtracts cash from pocket to add to bank account, checking max bank capacity constraints.
    /// </summary>
    private void ExecuteDeposit(int amountRequested)
    {
        // Non-positive amounts return quietly before any message. This covers an empty wallet on
        // "Deposit All" too, since the amount requested is the cash itself.
        if (amountRequested <= 0) return;
        if (ViceData.CleanCash <= 0)
        {
            GTA.UI.Notification.Show("~y~ATM:~s~ No cash on hand to deposit.", false);
            return;
        }

        int BANK_MAX = ViceData.MAX_BANK_BALANCE;
        int bankRoom = Math.Max(0, BANK_MAX - ViceData.BankBalance);
        if (bankRoom <= 0)
        {
            GTA.UI.Notification.Show("~r~Transaction Denied:~s~ Bank account is at maximum capacity ($2,500,000).", false);
            return;
        }

        // Worked example: cash 30,000, bank 2,490,000 and a request of 50,000 give bankRoom
        // 10,000, so 10,000 moves and 20,000 stays on hand. Requests above what is held are
        // clamped rather than refused.
        int actualDeposit = Math.Min(amountRequested, Math.Min(ViceData.CleanCash, bankRoom));
        // Cash is subtracted before the bank is credited, and the result is saved only after both
        // balances change.
        ViceData.CleanCash -= actualDeposit;
        ViceData.AddBankBalance(actualDeposit);
        ViceData.Save();

        PlayAtmSuccessSound();
        GTA.UI.Notification.Show($"~g~Deposit Complete:~s~ Deposited ~g~${actualDeposit:N0}~s~ into your bank account.", false);
    }

    /// <summary>
    /// Subtracts cash from bank balance to add to cash on hand, checking cash capacity constraints.
    /// </summary>
    private void ExecuteWithdrawal(int amountRequested)
    {
        if (amountRequested <= 0) return;
        if (ViceData.BankBalance <= 0)
        {
            GTA.UI.Notification.Show("~y~ATM:~s~ Insufficient bank funds.", false);
            return;
        }

        int CASH_MAX = ViceData.MAX_CLEAN_CASH;
        int cashRoom = Math.Max(0, CASH_MAX - ViceData.CleanCash);
        if (cashRoom <= 0)
        {
            GTA.UI.Notification.Show("~r~Transaction Denied:~s~ Cash on hand capacity ($50,000) reached.", false);
            return;
        }

        // Worked example: cash 45,000, bank 100,000 and a request of 20,000 give cashRoom 5,000,
        // so only 5,000 is dispensed. The result is capped by the request, the bank balance and
        // the room left under the cash cap.
        int actualWithdraw = Math.Min(amountRequested, Math.Min(ViceData.BankBalance, cashRoom));
        ViceData.BankBalance -= actualWithdraw;
        ViceData.AddCleanCash(actualWithdraw);
        ViceData.Save();

        PlayAtmSuccessSound();
        GTA.UI.Notification.Show($"~b~Withdrawal Complete:~s~ Dispensed ~g~${actualWithdraw:N0}~s~ in cash.", false);
    }

    private void PlayAtmSuccessSound()
    {
        Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "PIN_BUTTON", "ATM_SOUNDS", true);
    }

    /// <summary>
    /// Renders floating text box properly projected into 3D space over props.
    /// </summary>
    private void DrawText3D(Vector3 pos, string text)
    {
        OutputArgument screenX = new OutputArgument();
        OutputArgument screenY = new OutputArgument();
        
        // Text is drawn only when the point projects onto the screen. Otherwise the outputs have
        // no usable coordinates.
        if (Function.Call<bool>(Hash.GET_SCREEN_COORD_FROM_WORLD_COORD, pos.X, pos.Y, pos.Z, screenX, screenY))
        {
            Function.Call(Hash.SET_TEXT_FONT, 0);
            Function.Call(Hash.SET_TEXT_SCALE, 0.35f, 0.35f);
            Function.Call(Hash.SET_TEXT_COLOUR, 255, 255, 255, 230);
            Function.Call(Hash.SET_TEXT_CENTRE, true);
            Function.Call(Hash.SET_TEXT_OUTLINE);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, screenX.GetResult<float>(), screenY.GetResult<float>());
        }
    }

    /// <summary>
    /// Clean shutdown mapping for script unload events.
    /// </summary>
    private void OnAborted(object sender, EventArgs e)
    {
        if (_atmMenu != null && _atmMenu.Visible)
        {
            _atmMenu.Visible = false;
        }
    }
}
