/*
 * Shows a red screen-edge vignette that fades out over a short time after the player kills a ped.
 * Each tick, OnTick scans nearby dead peds and records each handle once in a set. When a ped's
 * death source is the player's character or current vehicle, it restarts the shared static end
 * time. While that end time lies ahead, the vignette's alpha shrinks with the remaining time.
 * Debug mode draws it at full strength regardless.
 */
using GTA;
using GTA.Native;
using GTA.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VicePointEffects
{
    public class ViceKillEffect : Script
    {
        /// <summary>
        /// Shared by every instance and by the static TriggerKillEffect, so a trigger from anywhere
        /// drives the same vignette.
        /// </summary>
        private static int _effectEndTime = 0;
        public static bool IsEnabled = true; // Global toggle
        public static int EffectDurationMs = 600;
        /// <summary>
        /// Border depth as a fraction of the screen, split into 45 bands; 0.15 / 45 gives bands
        /// about 0.0033 wide.
        /// </summary>
        public static float FadeDistance = 0.15f;
        public static bool IsDebugMode = false;

        private int _lastCleanupTime = 0;
        /// <summary>
        /// Lets a corpse that lingers in range trigger the effect at most once.
        /// </summary>
        private readonly HashSet<int> _processedPeds = new HashSet<int>();

        public ViceKillEffect()
        {
            this.Tick += OnTick;
        }

        public static void TriggerKillEffect()
        {
            if (!IsEnabled) return;
            // A new kill restarts the full duration rather than adding to what remains.
            _effectEndTime = Game.GameTime + EffectDurationMs;
        }

        private void OnTick(object sender, EventArgs e)
        {
            if (IsEnabled)
            {
                DetectPlayerKills();
            }

            // Computed even when disabled so that debug mode can still draw.
            bool isEffectActive = Game.GameTime <= _effectEndTime;
            if ((isEffectActive && IsEnabled) || IsDebugMode)
            {
                float timeProgress = 1.0f; // 1.0 = full red, 0.0 = clear
                if (!IsDebugMode && isEffectActive)
                {
                    // Fraction of the duration left: 300 ms remaining of 600 gives 0.5, halving
                    // the peak alpha.
                    timeProgress = (float)(_effectEndTime - Game.GameTime) / EffectDurationMs;

                    // Stop the game's own screen effects while the vignette is shown
                    Function.Call(GTA.Native.Hash.ANIMPOSTFX_STOP, "KillStreak");
                    Function.Call(GTA.Native.Hash.ANIMPOSTFX_STOP, "MP_Killstreak");
                    Function.Call(GTA.Native.Hash.ANIMPOSTFX_STOP, "Damage");
                    Function.Call(GTA.Native.Hash.ANIMPOSTFX_STOP, "OPEndKill");
                    Function.Call((Hash)0x0F07E7745A32A951);
                }

                DrawFlawlessVignette(timeProgress);
            }
        }

        private void DetectPlayerKills()
        {
            // Periodically drop handles of peds that no longer exist from our tracking set (once every 5 seconds)
            if (Game.GameTime - _lastCleanupTime > 5000)
            {
                // Dropping handles of entities that no longer exist keeps the set from growing for
                // the whole session.
                _processedPeds.RemoveWhere(handle => !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle));
                _lastCleanupTime = Game.GameTime;
            }

            if (Game.Player.Character.IsDead) return;

            Ped[] nearbyPeds = World.GetNearbyPeds(Game.Player.Character, 150.0f);
            foreach (Ped ped in nearbyPeds)
            {
                if (ped.IsDead && !_processedPeds.Contains(ped.Handle))
                {
                    _processedPeds.Add(ped.Handle);

                    int killerHandle = Function.Call<int>(Hash.GET_PED_SOURCE_OF_DEATH, ped.Handle);
                    bool playerKilled = (killerHandle == Game.Player.Character.Handle);
                    // A death whose source is the vehicle the player is sitting in also counts as
                    // a player kill.
                    if (!playerKilled && Game.Player.Character.IsInVehicle())
                    {
                        if (killerHandle == Game.Player.Character.CurrentVehicle?.Handle)
                        {
                            playerKilled = true;
                        }
                    }

                    if (playerKilled)
                    {
                        TriggerKillEffect();
                    }
                }
            }
        }

        private void DrawFlawlessVignette(float timeProgress)
        {
            // Peak alpha is 64 of 255, so at progress 0.5 the peak is 32; once it truncates to 0,
            // nothing is drawn.
            int localMaxAlpha = (int)(64 * timeProgress);
            if (localMaxAlpha <= 0) return;

            int steps = 45;

            float stepUnitY = FadeDistance / steps;
            float stepUnitX = FadeDistance / steps;

            for (int i = 0; i < steps; i++)
            {
                float progress = (float)i / steps;
                // Band 0 is the outermost and gets the full peak; band 15 gets (2/3)^1.5, about
                // 0.54 of it.
                float ease = (float)Math.Pow(1.0f - progress, 1.5);
                int stepAlpha = (int)(localMaxAlpha * ease);
                if (stepAlpha <= 0) continue;

                Color red = Color.FromArgb(stepAlpha, 255, 0, 0);

                // Each band's frame shrinks by one band width per side. With 45 bands the
                // innermost frame still spans about 0.71 of the screen, so the break below fires
                // only if FadeDistance reaches about 0.51.
                float maskW = 1.0f - (2f * i * stepUnitX);
                float maskH = 1.0f - (2f * i * stepUnitY);

                if (maskW <= 0 || maskH <= 0) break;

                // Rectangles are placed by their centres in screen fractions, so each strip sits
                // half a band inside its frame edge. The side strips are shortened by two bands so
                // they don't overlap the top and bottom strips and double the alpha at the
                // corners.
                float cx = 0.5f;
                float cy = 0.5f;

                // Top segment
                DrawRect(cx, cy - (maskH / 2) + (stepUnitY / 2), maskW, stepUnitY, red);
                // Bottom segment
                DrawRect(cx, cy + (maskH / 2) - (stepUnitY / 2), maskW, stepUnitY, red);
                // Left segment
                DrawRect(cx - (maskW / 2) + (stepUnitX / 2), cy, stepUnitX, maskH - (2 * stepUnitY), red);
                // Right segment
                DrawRect(cx + (maskW / 2) - (stepUnitX / 2), cy, stepUnitX, maskH - (2 * stepUnitY), red);
            }
        }

        private void DrawRect(float x, float y, float width, float height, Color color)
        {
            // DRAW_RECT draws only for the current frame, which is why the vignette is redrawn
            // every tick.
            Function.Call(GTA.Native.Hash.DRAW_RECT, x, y, width, height, color.R, color.G, color.B, color.A);
        }
    }
}
