using System;
using System.Windows.Forms;
using GTA;
using LemonUI;
using LemonUI.Menus;

/// <summary>
/// The HUD preview menu. While it is open the crosshair script draws only ActivePreview and
/// ViceWanted2 draws the forced stars, evidence and jammer; closing it ends every preview.
/// </summary>
public class ViceMenu : Script
{
    public enum PreviewTarget { None, PistolReticle, ShotgunReticle, RifleReticle, HitWhite, HitYellow, HitRed }

    public static bool IsMenuOpen;
    public static PreviewTarget ActivePreview = PreviewTarget.None;
    public static bool ForceWantedPreview, ForceEvidencePreview, ForceJammerPreview;
    public static int PreviewStars = 5;
    public static ViceWanted2.WantedState PreviewWantedState;

    private readonly ObjectPool _pool = new ObjectPool();
    private readonly NativeMenu _menu = new NativeMenu("Vice Preview", "HUD PREVIEWS");
    private readonly Keys _key;

    public ViceMenu()
    {
        try { _key = ScriptSettings.Load("scripts\\VicePoint.ini").GetValue<Keys>("Keybinds", "PreviewMenuKey", Keys.F11); } catch { _key = Keys.F11; }
        foreach (PreviewTarget t in Enum.GetValues(typeof(PreviewTarget)))
            if (t != PreviewTarget.None) Add(t.ToString(), () => ActivePreview = t);
        foreach (var s in new[] { ViceWanted2.WantedState.Hollow, ViceWanted2.WantedState.SolidWhite, ViceWanted2.WantedState.SolidRed })
            Add("Stars " + s, () => { ForceWantedPreview = true; PreviewWantedState = s; });
        // Evidence icons are drawn under the stars, so that preview forces the stars too.
        Add("Evidence", () => ForceWantedPreview = ForceEvidencePreview = true);
        Add("Jammer", () => ForceJammerPreview = true);
        _menu.Closed += (o, e) => { IsMenuOpen = false; Choose(null); };
        _pool.Add(_menu);
        Tick += (o, e) => _pool.Process();
        KeyDown += (o, e) => { if (e.KeyCode == _key) IsMenuOpen = _menu.Visible = !_menu.Visible; };
    }

    private void Add(string title, Action preview)
    {
        var item = new NativeItem(title);
        item.Activated += (o, e) => Choose(preview);
        _menu.Add(item);
    }

    /// <summary>Ends every preview, then starts the chosen one (none when null).</summary>
    private static void Choose(Action preview)
    {
        ActivePreview = PreviewTarget.None;
        ForceWantedPreview = ForceEvidencePreview = ForceJammerPreview = false;
        preview?.Invoke();
    }
}
