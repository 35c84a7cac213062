/*
 * Shows a blocking startup notice until the player presses Enter, then stores the acknowledgement
 * in VicePoint.ini so the notice stays hidden on later loads. The static ShowWipNotice flag links
 * the tick, the key handler and the config: the tick draws and blocks controls while it is true,
 * and Enter clears it and persists false. AsyncModelSet is separate: it requests a group of models
 * once, and callers poll IsReady, consult HasTimedOut and call Release when done.
 */
using System;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.UI;
using GTA.Native;

public class ViceWipNotice : Script
{
    private const string INI_PATH = @"scripts\VicePoint.ini";
    /// <summary>
    /// It starts true, so if loading the ini throws, the notice still shows.
    /// </summary>
    public static bool ShowWipNotice = true;

    public ViceWipNotice()
    {
        LoadConfig();
        Tick += OnTick;
        KeyDown += OnKeyDown;
    }

    private void LoadConfig()
    {
        try { 
            ShowWipNotice = GTA.ScriptSettings.Load(INI_PATH).GetValue<bool>("General", "ShowWipNotice", true);
        } catch {}
    }

    private void SaveConfig()
    {
        try { 
            var s = GTA.ScriptSettings.Load(INI_PATH);
            // This always writes false, since its only caller runs on acknowledgement.
            s.SetValue("General", "ShowWipNotice", false);
            s.Save(); 
        } catch {}
    }

    private void OnTick(object sender, EventArgs e)
    {
        // Once the notice is acknowledged the tick does nothing; until then the control disables,
        // which hold for one frame, are reissued every tick.
        if (!ShowWipNotice) return;

        // Block attack and aim controls while notice is visible
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 24, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 25, true);

        DrawNoticeWindow();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Enter acts only while the notice is up; later presses are ignored.
        if (ShowWipNotice && e.KeyCode == Keys.Return)
        {
            ShowWipNotice = false;
            SaveConfig();
            GTA.UI.Notification.Show("~g~[VicePoint]~s~ v0.2.0 initialized successfully.");
        }
    }

    private void DrawNoticeWindow()
    {
        float x = 0.5f;
        float y = 0.5f;
        float width = 0.5f;
        // The panel is centred on screen and spans y from 0.31 to 0.69.
        float height = 0.38f;

        // Background Panel
        Function.Call(Hash.DRAW_RECT, x, y, width, height, 15, 15, 15, 240);
        // The bar's centre y is 0.5 - 0.19 + 0.004 = 0.314, so the 0.008-high bar covers 0.310 to
        // 0.318, flush with the panel's top edge.
        Function.Call(Hash.DRAW_RECT, x, y - (height / 2) + 0.004f, width, 0.008f, 214, 81, 80, 255); // VC Red Top bar

        // Header
        DrawText("VicePoint v0.2.0 — WIP Notice", x, y - 0.155f, 0.5f, 214, 81, 80, true);

        // Paragraph Text
        float startY = y - 0.1f;
        // The white lines sit at 0.400, 0.426, 0.452 and 0.478; the index then jumps from 3 to 5,
        // leaving one blank line before the grey pair at 0.530 and 0.556.
        float lh = 0.026f;
        DrawText("v0.2.0 is a major expansion over v0.1.2 and is still a work-in-progress build.", x, startY, 0.30f, 255, 255, 255, true);
        DrawText("It includes reworked gameplay systems, police AI, economy and HUD additions.", x, startY + (lh * 1), 0.30f, 255, 255, 255, true);
        DrawText("Due to its scope, expect bugs, micro stutters, freezes or occasional crashes.", x, startY + (lh * 2), 0.30f, 255, 255, 255, true);
        DrawText("Some features may also conflict with other gameplay or GTA VI-style mods.", x, startY + (lh * 3), 0.30f, 255, 255, 255, true);

        DrawText("If you prefer stability, the lightweight v0.1.2 remains available.", x, startY + (lh * 5), 0.30f, 200, 200, 200, true);
        DrawText("v0.2.0 is meant for users wanting the expanded experience while testing continues.", x, startY + (lh * 6), 0.30f, 200, 200, 200, true);

        DrawText("Press [ENTER] to Acknowledge", x, y + 0.145f, 0.35f, 100, 208, 96, true);
    }

    private void DrawText(string text, float x, float y, float scale, int r, int g, int b, bool center)
    {
        // Font, scale, colour, centring and outline apply only to the next text draw, so every
        // call sets them again before the BEGIN...END sequence.
        Function.Call(Hash.SET_TEXT_FONT, 0);
        Function.Call(Hash.SET_TEXT_SCALE, scale, scale);
        Function.Call(Hash.SET_TEXT_COLOUR, r, g, b, 255);
        if (center) Function.Call(Hash.SET_TEXT_CENTRE, true);
        Function.Call(Hash.SET_TEXT_OUTLINE);
        // The text goes in as a single substring component of the STRING format and is drawn at x,
        // y when the command ends.
        Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
        Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
        Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, x, y);
    }
}

/// <summary>
/// Requests several models together and tracks how long the request has been pending.
/// </summary>
public class AsyncModelSet
{
    private readonly Model[] _models;
    private bool _requested;
    // In-game millisecond timestamp (Game.GameTime) of the first request
    private int _requestStartTime;
    private const int GIVE_UP_MS = 8000; // give up after 8 seconds of requesting

    public AsyncModelSet(params string[] modelNames)
    {
        _models = new Model[modelNames.Length];
        for (int i = 0; i < modelNames.Length; i++)
        {
            _models[i] = new Model(modelNames[i]);
        }
    }

    public Model this[int index] { get { return _models[index]; } }

    public bool IsReady()
    {
        // Check all valid
        foreach (var model in _models)
        {
            // A model that is invalid or missing from the CD image makes IsReady return false
            // before any request is made, so _requested stays false and HasTimedOut never becomes
            // true for that set.
            if (!model.IsValid || !model.IsInCdImage)
                return false;
        }

        // The request happens only on the first call that passes validation. Release does not
        // clear _requested, so a released set is never requested again.
        if (!_requested)
        {
            _requested = true;
            _requestStartTime = Game.GameTime;
            foreach (var model in _models)
            {
                model.Request();
            }
        }

        // If any fails to load, we consider it not ready (caller can check HasTimedOut)
        bool ready = true;
        // This is true only when every model is loaded; an empty set is ready at once.
        foreach (var model in _models)
        {
            if (!model.IsLoaded)
                ready = false;
        }

        return ready;
    }

    public bool HasTimedOut()
    {
        // The check is strictly greater: a request started at 10000 ms times out at 18001, not at
        // 18000. Timing out does not stop IsReady from returning true later.
        return _requested && (Game.GameTime - _requestStartTime) > GIVE_UP_MS;
    }

    public void Release()
    {
        foreach (var model in _models)
        {
            // Every model is released, loaded or not, so a request still streaming is not left
            // pinned.
            model.MarkAsNoLongerNeeded();
        }
    }
}
