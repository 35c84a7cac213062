/*
 * Dresses the player ped in a random outfit preset chosen by the ped's model, adds a random mask
 * and switches to a hair style different from the current one. ApplyNextPreset picks the list for
 * one of five model names and avoids repeating the previous index. It then resets four accessory
 * slots and sets undershirt, torso, legs, shoes and top from the preset. Every component change
 * goes through helpers that first ask the game how many drawables and textures exist, then clamp
 * or skip accordingly. Models without a list instead advance the texture of their current top and
 * legs.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

/// <summary>
/// Holds drawable and texture index pairs for five ped components. ApplyNextPreset maps them to
/// component ids 3 (torso), 4 (legs), 6 (shoes), 8 (undershirt) and 11 (top).
/// </summary>
public struct DisguiseOutfit
{
    public string Name;
    public int Torso;
    public int TorsoTex;
    public int Legs;
    public int LegsTex;
    public int Shoes;
    public int ShoesTex;
    public int Undershirt;
    public int UndershirtTex;
    public int Top;
    public int TopTex;

    /// <summary>
    /// Parameter order is the name, then drawable and texture pairs for torso, legs, shoes,
    /// undershirt and top.
    /// </summary>
    public DisguiseOutfit(string name, int torso, int torsoTex, int legs, int legsTex, int shoes, int shoesTex, int under, int underTex, int top, int topTex)
    {
        Name = name;
        Torso = torso; TorsoTex = torsoTex;
        Legs = legs; LegsTex = legsTex;
        Shoes = shoes; ShoesTex = shoesTex;
        Undershirt = under; UndershirtTex = underTex;
        Top = top; TopTex = topTex;
    }
}

public static class ViceDisguisePresets
{
    /// <summary>
    /// This index is shared across all preset lists. After a model change it holds an index from
    /// another list, so it only stops that same index number from repeating.
    /// </summary>
    private static int _lastPresetIndex = -1;
    private static readonly Random _rnd = new Random();

    /// <summary>
    /// Preset indices are requested values; SetComponentSafely clamps any that exceed what the
    /// model offers.
    /// </summary>
    private static readonly List<DisguiseOutfit> MichaelPresets = new List<DisguiseOutfit>
    {
        new DisguiseOutfit("Polo & Khakis", 0, 0, 0, 0, 0, 0, 15, 0, 0, 0),
        new DisguiseOutfit("T-Shirt & Jeans", 0, 0, 1, 0, 1, 0, 15, 0, 1, 0),
        new DisguiseOutfit("Suit & Tie", 12, 0, 4, 0, 4, 0, 10, 0, 4, 0),
        new DisguiseOutfit("Sweater & Slacks", 1, 0, 2, 0, 2, 0, 15, 0, 2, 0)
    };

    private static readonly List<DisguiseOutfit> FranklinPresets = new List<DisguiseOutfit>
    {
        new DisguiseOutfit("T-Shirt & Jeans", 0, 0, 0, 0, 0, 0, 15, 0, 0, 0),
        new DisguiseOutfit("Tank Top & Shorts", 0, 0, 1, 0, 1, 0, 15, 0, 2, 0),
        new DisguiseOutfit("Hoodie & Sweats", 1, 0, 2, 0, 2, 0, 15, 0, 3, 0),
        new DisguiseOutfit("Jacket & Denim", 1, 0, 3, 0, 3, 0, 15, 0, 5, 0)
    };

    private static readonly List<DisguiseOutfit> TrevorPresets = new List<DisguiseOutfit>
    {
        new DisguiseOutfit("V-Neck & Jeans", 0, 0, 1, 0, 1, 0, 15, 0, 0, 0),
        new DisguiseOutfit("Jacket & Khakis", 1, 0, 0, 0, 0, 0, 15, 0, 3, 0),
        new DisguiseOutfit("Dirty T-Shirt", 0, 0, 2, 0, 2, 0, 15, 0, 4, 0),
        new DisguiseOutfit("Singlet & Sweats", 0, 0, 1, 1, 1, 0, 15, 0, 1, 0)
    };

    private static readonly List<DisguiseOutfit> MpMalePresets = new List<DisguiseOutfit>
    {
        new DisguiseOutfit("T-Shirt & Jeans", 0, 0, 0, 0, 1, 0, 15, 0, 0, 0),
        new DisguiseOutfit("Sweater & Cargo", 1, 0, 1, 0, 2, 0, 15, 0, 2, 0),
        new DisguiseOutfit("Leather Jacket", 4, 0, 4, 0, 4, 0, 15, 0, 4, 0)
    };

    private static readonly List<DisguiseOutfit> MpFemalePresets = new List<DisguiseOutfit>
    {
        new DisguiseOutfit("T-Shirt & Denim", 0, 0, 0, 0, 1, 0, 14, 0, 0, 0),
        new DisguiseOutfit("Jacket & Pants", 2, 0, 1, 0, 2, 0, 14, 0, 2, 0),
        new DisguiseOutfit("Tank Top & Shorts", 0, 0, 4, 0, 3, 0, 14, 0, 5, 0)
    };

    public static bool ApplyNextPreset(Ped player)
    {
        // This is the only path that returns false; every other path, including the fallback,
        // returns true.
        if (player == null || !player.Exists()) return false;

        int currentModel = player.Model.Hash;
        List<DisguiseOutfit> targetPresets = null;

        // On each call, the model hash is compared against hashes of the five model names.
        if (currentModel == Game.GenerateHash("player_zero")) targetPresets = MichaelPresets;
        else if (currentModel == Game.GenerateHash("player_one")) targetPresets = FranklinPresets;
        else if (currentModel == Game.GenerateHash("player_two")) targetPresets = TrevorPresets;
        else if (currentModel == Game.GenerateHash("mp_m_freemode_01")) targetPresets = MpMalePresets;
        else if (currentModel == Game.GenerateHash("mp_f_freemode_01")) targetPresets = MpFemalePresets;

        // The fallback path leaves _lastPresetIndex untouched.
        if (targetPresets == null || targetPresets.Count == 0)
        {
            // Generic cyclical fallback for custom models
            CycleComponentSafely(player, 11); // Top
            CycleComponentSafely(player, 4);  // Legs
            return true;
        }

        // Pick a random preset index distinct from the last one
        int nextIndex = _rnd.Next(targetPresets.Count);
        // With four presets and a last index of 2, a roll of 2 becomes 3, and a roll of 3 after a
        // last index of 3 wraps to 0. A single-preset list always reuses index 0.
        if (targetPresets.Count > 1 && nextIndex == _lastPresetIndex)
        {
            nextIndex = (nextIndex + 1) % targetPresets.Count;
        }
        _lastPresetIndex = nextIndex;

        // The accessory, bag and extra slots below are reset to drawable 0 first, so leftovers
        // from the previous look are not layered over the new outfit.
        DisguiseOutfit outfit = targetPresets[nextIndex];

        // Apply base outfit layers
        ClearComponentSafely(player, 9);  // Clear Lower Accessories
        ClearComponentSafely(player, 10); // Clear Upper Accessories
        ClearComponentSafely(player, 5);  // Clear Parachutes/Bags
        ClearComponentSafely(player, 7);  // Clear Bodyguard Torsos

        // Each of these calls is clamped to the model's own drawable and texture ranges.
        SetComponentSafely(player, 8, outfit.Undershirt, outfit.UndershirtTex);
        SetComponentSafely(player, 3, outfit.Torso, outfit.TorsoTex);
        SetComponentSafely(player, 4, outfit.Legs, outfit.LegsTex);
        SetComponentSafely(player, 6, outfit.Shoes, outfit.ShoesTex);
        SetComponentSafely(player, 11, outfit.Top, outfit.TopTex);

        // Independently randomize Mask (Comp 1) and Hair (Comp 2) to create authentic combinations!
        // Randomize Mask (Comp 1)
        int maxMask = Function.Call<int>(Hash.GET_NUMBER_OF_PED_DRAWABLE_VARIATIONS, player.Handle, 1);
        int selectedMask = 0;
        if (maxMask > 1)
        {
            // The upper bound of Next is exclusive, so with 5 mask drawables the pick is 1 to 4;
            // texture 0 is always requested.
            selectedMask = _rnd.Next(1, maxMask); // Exclude 0 (no mask)
            SetComponentSafely(player, 1, selectedMask, 0);
        }
        else
        {
            // With one mask drawable or none, the slot is reset to drawable 0, and 0 is what gets
            // logged as the mask.
            ClearComponentSafely(player, 1);
        }

        // Randomize Hair (Comp 2)
        int maxHair = Function.Call<int>(Hash.GET_NUMBER_OF_PED_DRAWABLE_VARIATIONS, player.Handle, 2);
        if (maxHair > 1)
        {
            int currentHair = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player.Handle, 2);
            int selectedHair = _rnd.Next(0, maxHair);
            // Stepping by one wraps within range, so the result always differs from the current
            // hair. For example, with 3 styles and current style 2, a roll of 2 becomes 0.
            if (selectedHair == currentHair) selectedHair = (selectedHair + 1) % maxHair;
            SetComponentSafely(player, 2, selectedHair, 0);
        }

        ViceWantedDiagnostics.Log($"[DISGUISE APPLIED] Preset='{outfit.Name}' Mask={selectedMask} Top={outfit.Top} Legs={outfit.Legs} on Ped={currentModel}", "INFO");
        return true;
    }

    private static void SetComponentSafely(Ped player, int componentId, int drawableId, int textureId)
    {
        // Asking the game first lets one preset table serve models that offer fewer variations.
        int maxDrawables = Function.Call<int>(Hash.GET_NUMBER_OF_PED_DRAWABLE_VARIATIONS, player.Handle, componentId);
        if (maxDrawables <= 0) return;

        // The requested drawable is clamped into range; for example, drawable 4 on a component
        // with 3 drawables becomes 2. The texture count is then taken for that clamped drawable.
        int safeDrawable = Math.Max(0, Math.Min(drawableId, maxDrawables - 1));
        int maxTextures = Function.Call<int>(Hash.GET_NUMBER_OF_PED_TEXTURE_VARIATIONS, player.Handle, componentId, safeDrawable);
        // When no textures are reported, texture 0 is used.
        int safeTexture = maxTextures > 0 ? Math.Max(0, Math.Min(textureId, maxTextures - 1)) : 0;

        // The trailing 0 is the palette argument of SET_PED_COMPONENT_VARIATION.
        Function.Call(Hash.SET_PED_COMPONENT_VARIATION, player.Handle, componentId, safeDrawable, safeTexture, 0);
    }

    private static void ClearComponentSafely(Ped player, int componentId)
    {
        int maxDrawables = Function.Call<int>(Hash.GET_NUMBER_OF_PED_DRAWABLE_VARIATIONS, player.Handle, componentId);
        if (maxDrawables <= 0) return;

        // Clearing here means drawable 0 with texture 0, which is whatever the model defines first
        // for that slot.
        Function.Call(Hash.SET_PED_COMPONENT_VARIATION, player.Handle, componentId, 0, 0, 0);
    }

    private static void CycleComponentSafely(Ped player, int componentId)
    {
        int maxDrawables = Function.Call<int>(Hash.GET_NUMBER_OF_PED_DRAWABLE_VARIATIONS, player.Handle, componentId);
        if (maxDrawables <= 0) return;

        int currentDrawable = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player.Handle, componentId);
        // Only the texture advances and the drawable stays put. For example, texture 2 of 3
        // becomes 3, which wraps to 0.
        int nextTexture = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, player.Handle, componentId) + 1;
        int maxTextures = Function.Call<int>(Hash.GET_NUMBER_OF_PED_TEXTURE_VARIATIONS, player.Handle, componentId, currentDrawable);

        if (nextTexture >= maxTextures) nextTexture = 0;
        Function.Call(Hash.SET_PED_COMPONENT_VARIATION, player.Handle, componentId, currentDrawable, nextTexture, 0);
    }
}
