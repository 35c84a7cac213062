/*
 * Shows a right-aligned LemonUI menu with the player's money, Vice Points, gang standing and
 * counters from ViceData. A key from VicePoint.ini, F7 by default, toggles the menu, and it is
 * rebuilt each time it opens. The pool is processed every tick so the menu can draw and take
 * input.
 */
using System;
using GTA;
using GTA.Native;
using GTA.UI;
using LemonUI;
using LemonUI.Menus;
using Control = GTA.Control;

// Client-side profile dossier menu
public class ViceProfile : Script
{
    private ObjectPool _pool;
    private NativeMenu _profileMenu;
    private System.Windows.Forms.Keys _profileMenuKey = System.Windows.Forms.Keys.F7;

    public ViceProfile()
    {
        _pool = new ObjectPool();
        _profileMenu = new NativeMenu("Vice Profile", "UNDERWORLD DOSSIER");
        _profileMenu.Alignment = GTA.UI.Alignment.Right;
        _pool.Add(_profileMenu);
        
        LoadConfig();
        Tick += OnTick;
        KeyDown += OnKeyDown;
    }

    private void LoadConfig()
    {
        try
        {
            ScriptSettings ini = ScriptSettings.Load("scripts\\VicePoint.ini");
            // A missing or unreadable key falls back to F7.
            _profileMenuKey = ini.GetValue<System.Windows.Forms.Keys>("Keybinds", "ProfileMenuKey", System.Windows.Forms.Keys.F7);
        }
        catch { _profileMenuKey = System.Windows.Forms.Keys.F7; }
    }

    private void RefreshProfile()
    {
        _profileMenu.Clear();
        // Net worth adds bank, clean cash, dirty loot and stashed loot; stashed loot has no row of
        // its own.
        int totalValue = ViceData.BankBalance + ViceData.CleanCash + ViceData.DirtyLoot + ViceData.StashedLoot;
        _profileMenu.Add(new NativeItem("Net Worth", "Total combined assets.", $"~g~${totalValue:N0}"));
        _profileMenu.Add(new NativeItem("Bank", "Secured funds.", $"~b~${ViceData.BankBalance:N0}"));
        _profileMenu.Add(new NativeItem("Cash", "Clean cash.", $"~g~${ViceData.CleanCash:N0}"));
        _profileMenu.Add(new NativeItem("Loot", "Stolen/Dirty cash.", $"~r~${ViceData.DirtyLoot:N0}"));
        _profileMenu.Add(new NativeItem("Vice Points", "", $"~y~{ViceData.VicePoints:N0} VP"));
        _profileMenu.Add(new NativeItem("Families Rep", "", $"{ViceData.FamiliesRespect}"));
        _profileMenu.Add(new NativeItem("Ballas Rep", "", $"{ViceData.BallasRespect}"));
        _profileMenu.Add(new NativeItem("Vagos Rep", "", $"{ViceData.VagosRespect}"));
        _profileMenu.Add(new NativeItem("Stores Robbed", "", $"{ViceData.TotalStoresRobbed}"));
        _profileMenu.Add(new NativeItem("Laundered", "", $"${ViceData.TotalCashLaundered:N0}"));
        _profileMenu.Add(new NativeItem("Bribes Used", "", $"{ViceData.TotalBribesAttempted}"));
    }

    private void OnKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
    {
        if (e.KeyCode == _profileMenuKey)
        {
            // Values are read only when the menu opens, so they do not change while it stays
            // visible. Pressing the key again hides it.
            if (!_profileMenu.Visible) { RefreshProfile(); _profileMenu.Visible = true; }
            else { _profileMenu.Visible = false; }
        }
    }

    private void OnTick(object sender, EventArgs e)
    {
        _pool.Process();
    }
}
