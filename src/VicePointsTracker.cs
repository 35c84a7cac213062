/*
 * Finds dead peds and wrecked vehicles near the player and hands the ones the player caused to
 * VicePointsManager. Peds within 70 m are scanned every 350 ms and vehicles within 80 m every 500
 * ms. A shared set of handles stops the same entity being handed over twice, and awarded entities
 * are released back to the game.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

// Entity scanning engine: awards VP for player kills and destroyed vehicles nearby
public class VicePointsTracker : Script
{
    /// <summary>
    /// Holds ped and vehicle handles together. Every 60 s the set is emptied whole if it has grown
    /// past 256 entries, after which the manager's 120 s handle lock is the remaining guard.
    /// </summary>
    private static readonly HashSet<int> _processedEntities = new HashSet<int>();
    private static int _nextCleanupTime = 0;

    public VicePointsTracker() { Tick += OnTick; }

    private int _nextPedScanTime = 0;
    private int _nextVehScanTime = 0;

    private void OnTick(object sender, EventArgs e)
    {
        Ped player = Game.Player.Character;
        // Nothing is scanned while the player is dead or missing. Deaths in that time are picked
        // up later only if the bodies are still in range.
        if (player == null || !player.Exists() || player.IsDead) return;

        int currentTime = Game.GameTime;

        if (currentTime >= _nextCleanupTime)
        {
            _nextCleanupTime = currentTime + 60000;
            if (_processedEntities.Count > 256) _processedEntities.Clear();
        }

        if (currentTime >= _nextPedScanTime)
        {
            _nextPedScanTime = currentTime + 350;
            Ped[] peds = World.GetNearbyPeds(player.Position, 70.0f);
            for (int i = 0; i < peds.Length; i++)
            {
                Ped ped = peds[i];
                if (ped == null || !ped.Exists() || ped.IsAlive || ped == player) continue;
                int handle = ped.Handle;
                if (_processedEntities.Contains(handle)) continue;

                // Peds killed by someone else are not added to the set, so they are checked again
                // on every scan while they stay nearby.
                int killer = Function.Call<int>(Hash.GET_PED_SOURCE_OF_DEATH, handle);
                if (killer == player.Handle)
                {
                    _processedEntities.Add(handle);
                    OutputArgument bodyOut = new OutputArgument();
                    // The last damaged bone is compared with two fixed bone ids. A match on either
                    // sets the headshot flag, which raises the award by 1.3.
                    bool hasHeadshot = Function.Call<bool>(Hash.GET_PED_LAST_DAMAGE_BONE, handle, bodyOut) && (bodyOut.GetResult<int>() == 31086 || bodyOut.GetResult<int>() == 39317);
                    VicePointsManager.AwardCombatKill(ped, hasHeadshot);
                    ped.MarkAsNoLongerNeeded();
                }
            }
        }

        if (currentTime >= _nextVehScanTime)
        {
            _nextVehScanTime = currentTime + 500;
            Vehicle[] vehs = World.GetNearbyVehicles(player.Position, 80.0f);
            for (int i = 0; i < vehs.Length; i++)
            {
                Vehicle veh = vehs[i];
                if (veh == null || !veh.Exists() || !veh.IsDead) continue;
                int handle = veh.Handle;
                if (_processedEntities.Contains(handle)) continue;

                // A vehicle has no source of death, so a wreck the player damaged is the player's.
                // A wreck within 20 m of the player is awarded even when the player did not
                // damage it.
                bool damagedByPlayer = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, handle, player.Handle, true);
                if (damagedByPlayer || veh.Position.DistanceTo(player.Position) < 20.0f)
                {
                    _processedEntities.Add(handle);
                    VicePointsManager.AwardVehicleDestruction(veh);
                    veh.MarkAsNoLongerNeeded();
                }
            }
        }
    }
}
