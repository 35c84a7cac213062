using System;
using GTA;
using GTA.Native;
using GTA.UI;

public class ViceHUDSuppressor : Script
{
    private GTA.Scaleform _minimapScaleform;
    private int _minimapState;

    public ViceHUDSuppressor()
    {
        _minimapScaleform = new GTA.Scaleform("minimap");
        Tick += OnTick;
    }

    private void OnTick(object sender, EventArgs e)
    {
        // Hide the native cash counters and the cash change indicator
        Function.Call(Hash.HIDE_HUD_COMPONENT_THIS_FRAME, (int)HudComponent.Cash);
        Function.Call(Hash.HIDE_HUD_COMPONENT_THIS_FRAME, (int)HudComponent.MpCash);
        Function.Call(Hash.HIDE_HUD_COMPONENT_THIS_FRAME, (int)HudComponent.CashChange);

        // Toggle the big map once on and off to initialize the minimap,
        // then keep the health/armour display in minimal mode (state 3).
        if (_minimapScaleform != null && _minimapScaleform.IsLoaded)
        {
            // State 0 and state 1 each take their own tick and return early, so the big map is on
            // for exactly one frame before the health and armour setup starts.
            if (_minimapState == 0)
            {
                Function.Call(Hash.SET_BIGMAP_ACTIVE, true, false);
                _minimapState = 1;
                return;
            }
            if (_minimapState == 1)
            {
                Function.Call(Hash.SET_BIGMAP_ACTIVE, false, false);
                _minimapState = 2;
                return;
            }
            // Sent on every tick once state 2 is reached.
            _minimapScaleform.CallFunction("SETUP_HEALTH_ARMOUR", 3);
        }
    }
}
