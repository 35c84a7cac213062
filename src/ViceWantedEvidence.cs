/*
 * Records which player traits police or CCTV capture for an active crime case, and keeps the
 * case's Current*Match flags in step with the player's live appearance, vehicle and weapon.
 * ProcessEvidenceObservations is the entry point: it expires a stale firearm report, checks CCTV
 * near the crime, syncs match flags, and only with an observer present records face, clothing,
 * vehicle and weapon. The Identified flags latch per case, while the Current*Match flags rise and
 * fall with what the player is doing now. Each new capture appends an EvidenceRecord to the case
 * ledger, and new traits go to the notifications object, which merges them into one message.
 */
using System;
using GTA;
using GTA.Native;

public class ViceWantedEvidence
{
    // Evaluates what evidence the police gather on the active case and keeps the current match states up to date.
    public void ProcessEvidenceObservations(GTA.Ped player, CrimeCase activeCase, bool hasObserver, ViceWantedNotifications notifications)
    {
        // With no active case there is nothing to record or sync, so the whole pass is skipped.
        if (activeCase == null) return;

        // Runs first so an expired report is already cleared when the sync and firearm steps below
        // call HasActiveFirearmReport.
        ProcessFirearmReportTimeout(activeCase);

        // CCTV Proximity Check
        string camName;
        // The camera check uses the crime's location, not where the player is now, and it runs
        // whether or not any officer can see the player.
        if (ViceWantedCore.CheckCCTVProximity(activeCase.CrimeLocation, out camName))
        {
            // CCTVCaptured latches, so each case gets at most one CCTV ledger entry however many
            // times this is called.
            if (!activeCase.CCTVCaptured)
            {
                // Here a mask means drawable component 1 is anything other than 0; nothing else is
                // checked on this path.
                bool isMasked = GTA.Native.Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player.Handle, 1) != 0;
                activeCase.CCTVCaptured = true;

                var cctvRec = new EvidenceRecord {
                    Type = EvidenceType.CCTV,
                    State = EvidenceState.CONFIRMED,
                    Source = EvidenceSource.CCTV,
                    Timestamp = GTA.Game.GameTime,
                    CCTVCameraName = camName,
                    Details = "Camera " + camName
                };
                activeCase.EvidenceLedger.Add(cctvRec);

                // Only an unmasked capture identifies the face and saves a warrant with the
                // player's current position; a masked capture still leaves the CCTV record in the
                // ledger.
                if (!isMasked)
                {
                    activeCase.FaceIdentified = true;
                    activeCase.CurrentFaceMatch = true;
                    activeCase.SuspectConfirmed = true;
                    ViceWantedCore.SaveCCTVWarrantToFile(camName, player.Position, activeCase.ID);
                    notifications.Show("CCTV", "CCTV caught you on camera.", ViceWantedNotifications.Priority.High, "Vice Dispatch", "Notice");
                }
                else
                {
                    notifications.Show("CCTV", "CCTV caught the crime, but your face was hidden.", ViceWantedNotifications.Priority.Normal, "Vice Dispatch", "Notice");
                }
                ViceWantedDiagnostics.Log($"[EVIDENCE STATE CHANGE] Type=CCTV Previous=OFF Current=ON Reason='Crime captured by CCTV' Case=#{activeCase.ID}", "INFO");
            }
        }

        // MATCH STATE CONSISTENCY SYNC (Evaluated before visual-contact early return!)
        SyncCurrentMatchingStates(player, activeCase);

        // Everything below needs an observer, while the sync above runs every call, so match flags
        // can drop even when no officer is watching.
        if (!hasObserver) return;

        // Face Logic
        if (GTA.Native.Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player.Handle, 1) == 0 && !ViceCountermeasures.IsGhostMaskActive)
        {
            // FaceIdentified latches, so the face record is written once per case; later unmasking
            // only restores CurrentFaceMatch through SyncCurrentMatchingStates.
            if (!activeCase.FaceIdentified)
            {
                activeCase.FaceIdentified = true; 
                activeCase.CurrentFaceMatch = true;
                activeCase.SuspectConfirmed = true;
                var faceRec = new EvidenceRecord {
                    Type = EvidenceType.Face,
                    State = EvidenceState.CONFIRMED,
                    Source = EvidenceSource.PoliceOfficer,
                    Timestamp = GTA.Game.GameTime,
                    Details = "Unmasked facial capture"
                };
                activeCase.EvidenceLedger.Add(faceRec);
                ViceWantedDiagnostics.Log($"[EVIDENCE STATE CHANGE] Type=Face Previous=OFF Current=ON Reason='Police observed unmasked suspect' Case=#{activeCase.ID}", "INFO");
                // NotifiedEvidenceTypes keeps each trait to one queued notification per case;
                // traits queued within the coalescing window are merged into a single message.
                if (!activeCase.NotifiedEvidenceTypes.Contains(EvidenceType.Face))
                {
                    activeCase.NotifiedEvidenceTypes.Add(EvidenceType.Face);
                    notifications.QueueEvidenceTrait("face");
                }
            }
        }

        // Clothing Logic
        if (!activeCase.ClothingIdentified && !activeCase.ClothingRequiresFreshReportAfterDisguise)
        {
            // Clothing is captured on the first observed pass, unless
            // InvalidateClothingAndDisguise has set ClothingRequiresFreshReportAfterDisguise;
            // while that flag holds, no new clothing record is made here.
            int currTop = GTA.Native.Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player.Handle, 11);
            int currLegs = GTA.Native.Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player.Handle, 4);
            activeCase.ClothingIdentified = true; 
            activeCase.CurrentClothingMatch = true;
            // These two drawables are the baseline that SyncCurrentMatchingStates compares against
            // to decide whether the outfit still matches.
            activeCase.KnownTopDrawable = currTop;
            activeCase.KnownLegsDrawable = currLegs;
            var clothingRec = new EvidenceRecord {
                Type = EvidenceType.Clothing,
                State = EvidenceState.CONFIRMED,
                Source = EvidenceSource.PoliceOfficer,
                Timestamp = GTA.Game.GameTime,
                TopDrawable = currTop,
                LegsDrawable = currLegs,
                Details = $"Top #{currTop}, Legs #{currLegs}"
            };
            activeCase.EvidenceLedger.Add(clothingRec);
            ViceWantedDiagnostics.Log($"[EVIDENCE STATE CHANGE] Type=Clothing Previous=OFF Current=ON Reason='Police observed clothing description' Case=#{activeCase.ID}", "INFO");
            if (!activeCase.NotifiedEvidenceTypes.Contains(EvidenceType.Clothing))
            {
                activeCase.NotifiedEvidenceTypes.Add(EvidenceType.Clothing);
                notifications.QueueEvidenceTrait("clothing");
            }
        }

        // Vehicle Logic
        if (player.IsInVehicle())
        {
            GTA.Vehicle currVeh = player.CurrentVehicle;
            if (SafeNative.IsVehicleDriveable(currVeh))
            {
                // A new record is written on first sighting and again whenever the player is seen
                // in a vehicle with a different handle, which overwrites all the Known vehicle
                // fields.
                if (!activeCase.VehicleIdentified || activeCase.KnownVehicleHandle != currVeh.Handle)
                {
                    string vName = GTA.Native.Function.Call<string>(Hash.GET_DISPLAY_NAME_FROM_VEHICLE_MODEL, currVeh.Model.Hash);
                    // With the scrambler active the stored plate is the literal "SCRAMBLED"; the
                    // plate goes into the case fields but not into the ledger record.
                    string vPlate = ViceCountermeasures.IsPlateScramblerActive ? "SCRAMBLED" : GTA.Native.Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, currVeh.Handle).Trim();
                    activeCase.VehicleIdentified = true; 
                    activeCase.CurrentVehicleMatch = true;
                    activeCase.KnownVehicleHandle = currVeh.Handle;
                    activeCase.KnownVehicleModelHash = currVeh.Model.Hash;
                    activeCase.KnownVehicleName = vName;
                    activeCase.KnownVehiclePlate = vPlate;
                    var vehRec = new EvidenceRecord {
                        Type = EvidenceType.Vehicle,
                        State = EvidenceState.CONFIRMED,
                        Source = EvidenceSource.PoliceOfficer,
                        Timestamp = GTA.Game.GameTime,
                        VehicleModelHash = currVeh.Model.Hash,
                        VehicleName = vName,
                        Details = vName
                    };
                    activeCase.EvidenceLedger.Add(vehRec);
                    ViceWantedDiagnostics.Log($"[EVIDENCE STATE CHANGE] Type=Vehicle Previous=OFF Current=ON Reason='Police observed suspect vehicle' Case=#{activeCase.ID}", "INFO");
                    if (!activeCase.NotifiedEvidenceTypes.Contains(EvidenceType.Vehicle))
                    {
                        activeCase.NotifiedEvidenceTypes.Add(EvidenceType.Vehicle);
                        notifications.QueueEvidenceTrait("vehicle");
                    }
                }
            }
        }

        // Firearm Logic
        GTA.Weapon playerWeapon = player.Weapons.Current;
        // Unarmed and melee weapons do not count, so fists or a bat never produce weapon evidence.
        bool holdingWeapon = playerWeapon != null && playerWeapon.Hash != WeaponHash.Unarmed && 
                             playerWeapon.Group != WeaponGroup.Melee && playerWeapon.Group != WeaponGroup.Unarmed;
        // Aiming counts as well as firing, so holding aim with a gun is enough for a sighting.
        bool isShooting = player.IsShooting || GTA.Game.IsControlPressed(GTA.Control.Aim) || GTA.Native.Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, GTA.Game.Player.Handle);

        // While a firearm report is active, no new weapon record is written, even for a different
        // gun.
        if (holdingWeapon && isShooting && !activeCase.HasActiveFirearmReport(GTA.Game.GameTime))
        {
            // A second record is added only when the weapon differs from the known one; for
            // example, seen with a pistol and later a rifle gives two weapon entries.
            if (!activeCase.WeaponIdentified || activeCase.KnownWeaponHash != playerWeapon.Hash)
            {
                activeCase.WeaponIdentified = true; 
                activeCase.CurrentWeaponMatch = true;
                activeCase.KnownWeaponHash = playerWeapon.Hash;
                var gunRec = new EvidenceRecord {
                    Type = EvidenceType.Weapon,
                    State = EvidenceState.CONFIRMED,
                    Source = EvidenceSource.PoliceOfficer,
                    Timestamp = GTA.Game.GameTime,
                    WeaponHash = playerWeapon.Hash,
                    Details = playerWeapon.Hash.ToString()
                };
                activeCase.EvidenceLedger.Add(gunRec);
                ViceWantedDiagnostics.Log($"[EVIDENCE STATE CHANGE] Type=Weapon Previous=OFF Current=ON Reason='Police observed suspect weapon' Case=#{activeCase.ID}", "INFO");
                if (!activeCase.NotifiedEvidenceTypes.Contains(EvidenceType.Weapon))
                {
                    activeCase.NotifiedEvidenceTypes.Add(EvidenceType.Weapon);
                    notifications.QueueEvidenceTrait("weapon");
                }
            }
        }
    }

    /// <summary>
    /// Updates only the Current*Match flags, and never clears an Identified flag, so evidence
    /// already gathered stays on the case while the live match can go off and on.
    /// </summary>
    public void SyncCurrentMatchingStates(GTA.Ped player, CrimeCase activeCase)
    {
        if (activeCase == null) return;

        // Face Sync
        bool isFaceHidden = GTA.Native.Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player.Handle, 1) != 0 || ViceCountermeasures.IsGhostMaskActive;
        if (activeCase.FaceIdentified)
        {
            if (isFaceHidden && activeCase.CurrentFaceMatch)
            {
                activeCase.CurrentFaceMatch = false;
            }
            else if (!isFaceHidden && !activeCase.CurrentFaceMatch)
            {
                activeCase.CurrentFaceMatch = true;
            }
        }

        // Clothing Sync
        if (activeCase.ClothingIdentified)
        {
            int currTop = GTA.Native.Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player.Handle, 11);
            int currLegs = GTA.Native.Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player.Handle, 4);
            // Both top and legs must equal the recorded drawables; this method only turns the
            // clothing match off, so changing back to the recorded outfit does not restore it
            // here.
            bool exactMatch = (currTop == activeCase.KnownTopDrawable && currLegs == activeCase.KnownLegsDrawable);
            if (!exactMatch && activeCase.CurrentClothingMatch)
            {
                activeCase.CurrentClothingMatch = false;
                ViceWantedDiagnostics.Log($"[EVIDENCE STATE CHANGE] Type=Clothing Previous=ON Current=OFF Reason='Player changed outfit' Case=#{activeCase.ID}", "INFO");
            }
        }

        // Vehicle Sync (Proximity-based evidence staleness)
        if (activeCase.VehicleIdentified)
        {
            if (player.IsInVehicle())
            {
                GTA.Vehicle currVeh = player.CurrentVehicle;
                if (currVeh != null && currVeh.Exists())
                {
                    // Sitting in any other vehicle drops the match; climbing back into the vehicle
                    // with the known handle restores it.
                    if (currVeh.Handle != activeCase.KnownVehicleHandle)
                    {
                        if (activeCase.CurrentVehicleMatch)
                        {
                            activeCase.CurrentVehicleMatch = false;
                            string newModelName = GTA.Native.Function.Call<string>(Hash.GET_DISPLAY_NAME_FROM_VEHICLE_MODEL, currVeh.Model.Hash);
                            ViceWantedDiagnostics.Log($"[EVIDENCE STATE CHANGE] Type=Vehicle Previous=ON Current=OFF Reason='Player switched vehicle' OldVehicle={activeCase.KnownVehicleName} NewVehicle={newModelName} Case=#{activeCase.ID}", "INFO");
                        }
                    }
                    else if (!activeCase.CurrentVehicleMatch)
                    {
                        activeCase.CurrentVehicleMatch = true;
                        ViceWantedDiagnostics.Log($"[EVIDENCE STATE CHANGE] Type=Vehicle Previous=OFF Current=ON Reason='Player re-entered known vehicle' Case=#{activeCase.ID}", "INFO");
                    }
                }
            }
            else
            {
                // On foot the match lasts until the player is over 100 m from the known vehicle;
                // if that vehicle no longer exists, the 9999 fallback counts as far away and drops
                // it.
                GTA.Entity knownVeh = GTA.Entity.FromHandle(activeCase.KnownVehicleHandle);
                float dist = (knownVeh != null && knownVeh.Exists()) ? player.Position.DistanceTo(knownVeh.Position) : 9999.0f;
                if (dist > 100.0f && activeCase.CurrentVehicleMatch)
                {
                    activeCase.CurrentVehicleMatch = false;
                    ViceWantedDiagnostics.Log($"[EVIDENCE STATE CHANGE] Type=Vehicle Previous=ON Current=OFF Reason='Player moved >100m from abandoned vehicle ({dist:F1}m)' Case=#{activeCase.ID}", "INFO");
                }
            }
        }

        // Firearm Sync (Per-crime timed persistence window)
        if (activeCase.WeaponIdentified)
        {
            // An active firearm report forces the weapon match on, whatever the player is holding.
            if (activeCase.HasActiveFirearmReport(GTA.Game.GameTime))
            {
                // While a firearm report is active, treat weapon as matching
                if (!activeCase.CurrentWeaponMatch)
                {
                    activeCase.CurrentWeaponMatch = true;
                    ViceWantedDiagnostics.Log($"[EVIDENCE STATE CHANGE] Type=Weapon Previous=OFF Current=ON Reason='Reported firearm evidence still active' Case=#{activeCase.ID}", "INFO");
                }
            }
            else
            {
                GTA.Weapon currWep = player.Weapons.Current;
                // Holding no weapon object counts as Unarmed, which can never restore the match
                // below.
                GTA.WeaponHash currHash = currWep != null ? currWep.Hash : WeaponHash.Unarmed;
                // Switching from the known weapon drops the match; with a known pistol, drawing a
                // rifle turns it off and drawing the pistol again turns it back on.
                if (currHash != activeCase.KnownWeaponHash)
                {
                    if (activeCase.CurrentWeaponMatch)
                    {
                        activeCase.CurrentWeaponMatch = false;
                        ViceWantedDiagnostics.Log($"[EVIDENCE STATE CHANGE] Type=Weapon Previous=ON Current=OFF Reason='Player switched weapon' OldWeapon={activeCase.KnownWeaponHash} NewWeapon={currHash} Case=#{activeCase.ID}", "INFO");
                    }
                }
                else if (!activeCase.CurrentWeaponMatch && currHash != WeaponHash.Unarmed)
                {
                    activeCase.CurrentWeaponMatch = true;
                    ViceWantedDiagnostics.Log($"[EVIDENCE STATE CHANGE] Type=Weapon Previous=OFF Current=ON Reason='Player re-equipped known weapon' Case=#{activeCase.ID}", "INFO");
                }
            }
        }
    }

    public void ProcessFirearmReportTimeout(CrimeCase activeCase)
    {
        // A FirearmReportedGameTime of 0 means there is no report, so only a set but expired
        // report reaches the reset below.
        if (activeCase == null || activeCase.FirearmReportedGameTime == 0) return;
        if (activeCase.HasActiveFirearmReport(GTA.Game.GameTime)) return;

        // Zeroing the time makes the guard above return early afterwards, so the expiry is logged
        // once per report.
        activeCase.FirearmReportedGameTime = 0;
        ViceWantedDiagnostics.Log($"[HUD UPDATE] Weapon report timeout expired (Case=#{activeCase.ID})", "INFO");
    }

    /// <summary>
    /// Drops clothing identity only while the clothing still matches, and sets the fresh-report
    /// flag so ProcessEvidenceObservations will not capture the new outfit straight away.
    /// </summary>
    public void InvalidateClothingAndDisguise(GTA.Ped player, CrimeCase activeCase)
    {
        if (activeCase == null) return;

        if (activeCase.CurrentClothingMatch)
        {
            activeCase.CurrentClothingMatch = false;
            activeCase.ClothingIdentified = false;
            activeCase.KnownTopDrawable = -1;
            activeCase.KnownLegsDrawable = -1;
            activeCase.ClothingRequiresFreshReportAfterDisguise = true;
            ViceWantedDiagnostics.Log($"[EVIDENCE STATE CHANGE] Type=Clothing Previous=ON Current=OFF Reason='Player changed trunk outfit' Case=#{activeCase.ID}", "INFO");
        }

        // Here only drawable component 1 is checked, and the face match is turned off but
        // FaceIdentified stays set.
        if (GTA.Native.Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player.Handle, 1) != 0 && activeCase.CurrentFaceMatch)
        {
            activeCase.CurrentFaceMatch = false;
            ViceWantedDiagnostics.Log($"[EVIDENCE STATE CHANGE] Type=Face Previous=ON Current=OFF Reason='Player equipped disguise mask' Case=#{activeCase.ID}", "INFO");
        }
    }

    /// <summary>
    /// The class has no fields, so there is nothing to reset.
    /// </summary>
    public void Reset() {}
}
