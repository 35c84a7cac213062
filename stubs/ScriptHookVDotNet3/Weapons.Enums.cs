// Stand-in for the script host's GTA.WeaponHash and GTA.WeaponGroup enums.
// WeaponHash values (int, so the hash reads signed as in the game): the one-at-a-time hash of "weapon_" +
// the lower-cased name (Mk2 weapons end in "_mk2", as the game names them);
// WeaponGroup values: that hash of the group's name ("GROUP_PISTOL", ...). Generated once by a small script.
namespace GTA
{
    /// <summary>
    /// Enums of weapon and weapon-group hashes, plus a switch that maps a weapon to its group by
    /// kind: melee, pistol, SMG, rifle, MG, shotgun, sniper, heavy or thrown, or a group of its own
    /// for the petrol can, extinguisher and parachute.
    /// </summary>
    public enum WeaponHash
    {
        Unarmed = -1569615261,
        Knife = -1716189206,
        Nightstick = 1737195953,
        Hammer = 1317494643,
        Bat = -1786099057,
        Crowbar = -2067956739,
        GolfClub = 1141786504,
        Bottle = -102323637,
        Dagger = -1834847097,
        Hatchet = -102973651,
        KnuckleDuster = 1744261162,
        Machete = -581044007,
        Flashlight = -1951375401,
        SwitchBlade = -538741184,
        PoolCue = -1810795771,
        Wrench = 419712736,
        BattleAxe = -853065399,
        StoneHatchet = 23285809,
        Pistol = 453432689,
        PistolMk2 = -1075685676,
        CombatPistol = 1593441988,
        APPistol = 584646201,
        StunGun = 911657153,
        Pistol50 = -1716589765,
        SNSPistol = -1076751822,
        HeavyPistol = -771403250,
        VintagePistol = 137902532,
        FlareGun = 1198879012,
        MarksmanPistol = -598887786,
        Revolver = -1045183535,
        DoubleActionRevolver = 1146382990,
        MicroSMG = 324215364,
        SMG = 736523883,
        SMGMk2 = 2024373456,
        AssaultSMG = -270015777,
        CombatPDW = 171789620,
        MachinePistol = -619010992,
        MiniSMG = -1121678507,
        AssaultRifle = -1074790547,
        AssaultRifleMk2 = 961495388,
        CarbineRifle = -2084633992,
        CarbineRifleMk2 = -86904375,
        AdvancedRifle = -1357824103,
        SpecialCarbine = -1063057011,
        SpecialCarbineMk2 = -1768145561,
        BullpupRifle = 2132975508,
        BullpupRifleMk2 = -2066285827,
        CompactRifle = 1649403952,
        MG = -1660422300,
        CombatMG = 2144741730,
        CombatMGMk2 = -608341376,
        Gusenberg = 1627465347,
        PumpShotgun = 487013001,
        PumpShotgunMk2 = 1432025498,
        SawnOffShotgun = 2017895192,
        AssaultShotgun = -494615257,
        BullpupShotgun = -1654528753,
        Musket = -1466123874,
        HeavyShotgun = 984333226,
        DoubleBarrelShotgun = -1508516016,
        SweeperShotgun = -1652067232,
        SniperRifle = 100416529,
        HeavySniper = 205991906,
        HeavySniperMk2 = 177293209,
        MarksmanRifle = -952879014,
        MarksmanRifleMk2 = 1785463520,
        RPG = -1312131151,
        GrenadeLauncher = -1568386805,
        Minigun = 1119849093,
        Firework = 2138347493,
        Railgun = 1834241177,
        HomingLauncher = 1672152130,
        CompactGrenadeLauncher = 1980066947,
        Grenade = -1813897027,
        StickyBomb = 741814745,
        ProximityMine = 986082911,
        BZGas = -1600701090,
        Molotov = 615608432,
        SmokeGrenade = -37975472,
        Flare = 1233104067,
        Ball = 600439132,
        PipeBomb = -1169823560,
        Snowball = 126349499,
        PetrolCan = 883325847,
        FireExtinguisher = 101631238,
        Parachute = -196322845,
    }

    public enum WeaponGroup : uint
    {
        Unarmed = 0xA00FC1E4,
        Melee = 0xD49321D4,
        Pistol = 0x18D5FA97,
        SMG = 0xC6E9A5C5,
        AssaultRifle = 0x39D5C192,
        MG = 0x451B04BC,
        Shotgun = 0x33431399,
        Sniper = 0xB7BBD827,
        Heavy = 0xA27A4F9F,
        Thrown = 0x5C4C5883,
        PetrolCan = 0x5F1BE07C,
        FireExtinguisher = 0xFDBF656C,
        Parachute = 0x19B9968F,
    }

    internal static class WeaponGroups
    {
        /// <summary>The group of a weapon, from its kind.</summary>
        internal static WeaponGroup Of(uint hash)
        {
            // The group comes from this fixed table rather than from the game as in the real host;
            // any hash not listed, Unarmed included, reads as WeaponGroup.Unarmed.
            switch ((WeaponHash)hash)
            {
                case WeaponHash.Knife: case WeaponHash.Nightstick: case WeaponHash.Hammer: case WeaponHash.Bat: case WeaponHash.Crowbar: case WeaponHash.GolfClub: case WeaponHash.Bottle: case WeaponHash.Dagger: case WeaponHash.Hatchet: case WeaponHash.KnuckleDuster: case WeaponHash.Machete: case WeaponHash.Flashlight: case WeaponHash.SwitchBlade: case WeaponHash.PoolCue: case WeaponHash.Wrench: case WeaponHash.BattleAxe: case WeaponHash.StoneHatchet:
                    return WeaponGroup.Melee;
                case WeaponHash.Pistol: case WeaponHash.PistolMk2: case WeaponHash.CombatPistol: case WeaponHash.APPistol: case WeaponHash.StunGun: case WeaponHash.Pistol50: case WeaponHash.SNSPistol: case WeaponHash.HeavyPistol: case WeaponHash.VintagePistol: case WeaponHash.FlareGun: case WeaponHash.MarksmanPistol: case WeaponHash.Revolver: case WeaponHash.DoubleActionRevolver:
                    return WeaponGroup.Pistol;
                case WeaponHash.MicroSMG: case WeaponHash.SMG: case WeaponHash.SMGMk2: case WeaponHash.AssaultSMG: case WeaponHash.CombatPDW: case WeaponHash.MachinePistol: case WeaponHash.MiniSMG:
                    return WeaponGroup.SMG;
                case WeaponHash.AssaultRifle: case WeaponHash.AssaultRifleMk2: case WeaponHash.CarbineRifle: case WeaponHash.CarbineRifleMk2: case WeaponHash.AdvancedRifle: case WeaponHash.SpecialCarbine: case WeaponHash.SpecialCarbineMk2: case WeaponHash.BullpupRifle: case WeaponHash.BullpupRifleMk2: case WeaponHash.CompactRifle:
                    return WeaponGroup.AssaultRifle;
                case WeaponHash.MG: case WeaponHash.CombatMG: case WeaponHash.CombatMGMk2: case WeaponHash.Gusenberg:
                    return WeaponGroup.MG;
                case WeaponHash.PumpShotgun: case WeaponHash.PumpShotgunMk2: case WeaponHash.SawnOffShotgun: case WeaponHash.AssaultShotgun: case WeaponHash.BullpupShotgun: case WeaponHash.Musket: case WeaponHash.HeavyShotgun: case WeaponHash.DoubleBarrelShotgun: case WeaponHash.SweeperShotgun:
                    return WeaponGroup.Shotgun;
                case WeaponHash.SniperRifle: case WeaponHash.HeavySniper: case WeaponHash.HeavySniperMk2: case WeaponHash.MarksmanRifle: case WeaponHash.MarksmanRifleMk2:
                    return WeaponGroup.Sniper;
                case WeaponHash.RPG: case WeaponHash.GrenadeLauncher: case WeaponHash.Minigun: case WeaponHash.Firework: case WeaponHash.Railgun: case WeaponHash.HomingLauncher: case WeaponHash.CompactGrenadeLauncher:
                    return WeaponGroup.Heavy;
                case WeaponHash.Grenade: case WeaponHash.StickyBomb: case WeaponHash.ProximityMine: case WeaponHash.BZGas: case WeaponHash.Molotov: case WeaponHash.SmokeGrenade: case WeaponHash.Flare: case WeaponHash.Ball: case WeaponHash.PipeBomb: case WeaponHash.Snowball:
                    return WeaponGroup.Thrown;
                case WeaponHash.PetrolCan:
                    return WeaponGroup.PetrolCan;
                case WeaponHash.FireExtinguisher:
                    return WeaponGroup.FireExtinguisher;
                case WeaponHash.Parachute:
                    return WeaponGroup.Parachute;
                default: return WeaponGroup.Unarmed;
            }
        }
    }
}
