/*
 * Hides the game's two cash counters for five seconds after the multiplayer-info control is
 * pressed, counting the window down by frame time on each tick.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Native;
using GTA.UI;

public class ViceEconomyHUD : Script
{
    private float _displayTimer = 0.0f;

    public ViceEconomyHUD()
    {
        Tick += OnTick;
    }

    private void OnTick(object sender, EventArgs e)
    {
        // View temporarily on multiplayer info press (Z key)
        if (Game.IsControlJustPressed(GTA.Control.MultiplayerInfo))
        {
            // A repeat press restarts the full five seconds rather than adding to what remains.
            _displayTimer = 5.0f;
        }

        if (_displayTimer > 0.0f)
        {
            _displayTimer -= Game.LastFrameTime;
            // HIDE_HUD_COMPONENT_THIS_FRAME lasts a single frame, so it has to be called every
            // tick while the timer is positive.
            HideNativeCashCounters();
        }
    }

    private void HideNativeCashCounters()
    {
        // Suppress the native cash counters while the view is active
        Function.Call(Hash.HIDE_HUD_COMPONENT_THIS_FRAME, (int)HudComponent.Cash);
        Function.Call(Hash.HIDE_HUD_COMPONENT_THIS_FRAME, (int)HudComponent.MpCash);
    }

    private void DrawRightAlignedText(string text, float rightEdgeX, float y, float scale, Color color)
    {
        Function.Call(Hash.SET_TEXT_FONT, 0); // Font 0
        Function.Call(Hash.SET_TEXT_SCALE, scale, scale);
        Function.Call(Hash.SET_TEXT_COLOUR, (int)color.R, (int)color.G, (int)color.B, (int)color.A);
        // Right justification with a wrap box from 0 to rightEdgeX makes the text end at
        // rightEdgeX, which is also passed as the draw x below.
        Function.Call(Hash.SET_TEXT_RIGHT_JUSTIFY, true);
        Function.Call(Hash.SET_TEXT_WRAP, 0.0f, rightEdgeX);
        Function.Call(Hash.SET_TEXT_OUTLINE);
        Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
        Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
        Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, rightEdgeX, y);
    }
}
