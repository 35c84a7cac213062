// Stand-in for the script host's GTA.Weapon and GTA.WeaponCollection: a ped's weapons and ammo as
// kept in its SimEntity (weapon hash -> ammo, current weapon). The clip holds up to the group's clip size.
using System;

namespace GTA
{
    /// <summary>
    /// Weapons sit in the ped's SimEntity table; Give adds ammo (negative counts as 0) to any
    /// already held, and AmmoInClip caps ammo at a fixed size per group.
    /// </summary>
    public sealed class WeaponCollection
    {
        private readonly Ped _owner;
        internal WeaponCollection(Ped owner) { _owner = owner; }

        public Weapon Current => _owner.E == null ? null : new Weapon(_owner, _owner.E.CurrentWeapon);

        public Weapon Give(WeaponHash hash, int ammo, bool equipNow, bool isAmmoLoaded)
        {
            var e = _owner.E;
            if (e == null) return null;
            e.Weapons.TryGetValue((uint)hash, out int have);
            e.Weapons[(uint)hash] = have + System.Math.Max(0, ammo);
            if (equipNow) e.CurrentWeapon = (uint)hash;
            return new Weapon(_owner, (uint)hash);
        }
    }

    public sealed class Weapon
    {
        private readonly Ped _owner;
        private readonly uint _hash;
        internal Weapon(Ped owner, uint hash) { _owner = owner; _hash = hash; }

        public WeaponHash Hash => (WeaponHash)_hash;
        public WeaponGroup Group => WeaponGroups.Of(_hash);
        public bool IsPresent => _hash == Sim.Unarmed || (_owner.E != null && _owner.E.Weapons.ContainsKey(_hash));
        /// <summary>
        /// This is the enum's name, not the game's text.
        /// </summary>
        public string LocalizedName => Enum.IsDefined(typeof(WeaponHash), Hash) ? Hash.ToString() : "";

        public int Ammo => _owner.E != null && _owner.E.Weapons.TryGetValue(_hash, out int a) ? a : 0;

        private int ClipSize
        {
            get
            {
                switch (Group)
                {
                    case WeaponGroup.Pistol: return 12;
                    case WeaponGroup.SMG: case WeaponGroup.AssaultRifle: return 30;
                    case WeaponGroup.MG: return 100;
                    case WeaponGroup.Shotgun: return 8;
                    case WeaponGroup.Sniper: return 10;
                    case WeaponGroup.Unarmed: case WeaponGroup.Melee: return 0;
                    default: return 1;
                }
            }
        }

        public int AmmoInClip => System.Math.Min(Ammo, ClipSize);
    }
}
