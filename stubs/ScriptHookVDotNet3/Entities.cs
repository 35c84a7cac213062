// Stand-in for the script host's GTA.Entity, GTA.Ped, GTA.Vehicle and GTA.Prop: thin handles over
// the entities of the Sim world. Every getter reads the SimEntity, every setter writes it; an entity
// that no longer exists reads as default values and ignores writes. Rules for what the world has no
// data for: every vehicle seats a driver and three passengers; no ped is ever reloading.
using System;
using System.Linq;
using GTA.Math;

namespace GTA
{
    public abstract class Entity : IEquatable<Entity>
    {
        protected Entity(int handle) { Handle = handle; }

        public int Handle { get; }
        internal SimEntity E => Sim.Get(Handle);
        private SimEntity W => Sim.Get(Handle) ?? Dummy;
        private static readonly SimEntity Dummy = new SimEntity { Exists = false };

        public static Entity FromHandle(int handle)
        {
            var e = Sim.Get(handle);
            if (e == null) return null;
            switch (e.Kind)
            {
                case SimKind.Ped: return new Ped(handle);
                case SimKind.Vehicle: return new Vehicle(handle);
                // Any kind other than ped or vehicle comes back as a Prop, while the real lookup
                // asks the game for the entity's type and gives null when it is none of ped,
                // vehicle or object.
                default: return new Prop(handle);
            }
        }

        public bool Exists() => E != null;

        public Model Model => new Model(W.ModelHash);

        public Vector3 Position
        {
            get { var e = E; return e == null ? Vector3.Zero : Sim.PositionOf(e); }
            set { var e = E; if (e == null) return; if (e.IsPed && e.VehicleHandle != 0) Sim.SetSeat(e, 0, -1); e.Position = value; }
        }

        public Vector3 ForwardVector
        {
            // The direction comes from the heading alone with z fixed at 0, so a pitched or rolled
            // entity still gets a flat vector, where the real property reads the entity's full
            // orientation; heading 90 gives (-1, 0, 0).
            get { double r = Heading * System.Math.PI / 180.0; return new Vector3((float)-System.Math.Sin(r), (float)System.Math.Cos(r), 0f); }
        }

        public Vector3 RightVector
        {
            // Flat in the same way: heading 90 gives (0, 1, 0), the right-hand side of an entity
            // facing (-1, 0, 0).
            get { double r = Heading * System.Math.PI / 180.0; return new Vector3((float)System.Math.Cos(r), (float)System.Math.Sin(r), 0f); }
        }

        /// <summary>A point given in the entity's own frame (right, forward, up) in world coordinates.</summary>
        public Vector3 GetOffsetPosition(Vector3 offset) => Position + RightVector * offset.X + ForwardVector * offset.Y + new Vector3(0, 0, offset.Z);

        // What moves: a ped in a vehicle moves with the vehicle.
        private SimEntity Mover { get { var e = E; return e == null ? null : (e.IsPed ? Sim.Get(e.VehicleHandle) : null) ?? e; } }

        public float Heading { get => Mover?.Heading ?? 0f; set { if (E != null) E.Heading = ((value % 360f) + 360f) % 360f; } }

        public Vector3 Velocity
        {
            get => Mover?.Velocity ?? Vector3.Zero;
            set { var m = Mover; if (m != null) m.Velocity = value; }
        }

        public float Speed { get => Velocity.Length(); set => Velocity = ForwardVector * value; }

        public int Health
        {
            get => W.Health;
            set { var e = E; if (e == null) return; e.Health = value; if (!e.Dead && value <= (e.IsPed ? 100 : 0)) Sim.Kill(e, 0, Sim.Unarmed); }
        }

        public int MaxHealth { get => W.MaxHealth; set { if (E != null) E.MaxHealth = value; } }

        public bool IsDead => E != null && E.Dead;
        public bool IsAlive => E != null && !E.Dead;

        public void MarkAsNoLongerNeeded() { if (E != null) E.Mission = false; }

        public void Delete() => Sim.Delete(Handle);

        public Blip AttachedBlip => Sim.Blips.Values.Where(b => b.EntityHandle == Handle && b.Exists).Select(b => new Blip(b.Handle)).FirstOrDefault();

        public Blip AddBlip()
        {
            var e = E;
            if (e == null) return new Blip(0);
            var b = new SimBlip { Handle = Sim.NewHandle(), EntityHandle = Handle, Position = Sim.PositionOf(e) };
            Sim.Blips[b.Handle] = b;
            return new Blip(b.Handle);
        }

        public bool Equals(Entity other) => !(other is null) && other.Handle == Handle;
        public override bool Equals(object obj) => obj is Entity e && Equals(e);
        public override int GetHashCode() => Handle;
        public static bool operator ==(Entity a, Entity b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !(a == b);
    }

    public sealed class Ped : Entity
    {
        public Ped(int handle) : base(handle) { }

        private SimEntity P => E;

        public TaskInvoker Task => new TaskInvoker(this);
        public WeaponCollection Weapons => new WeaponCollection(this);

        public bool IsInVehicle() => P != null && Sim.Get(P.VehicleHandle) != null;
        public Vehicle CurrentVehicle => IsInVehicle() ? new Vehicle(P.VehicleHandle) : null;
        public void SetIntoVehicle(Vehicle v, VehicleSeat seat) { if (P != null && v != null && v.Exists()) Sim.SetSeat(P, v.Handle, (int)seat); }

        private bool IsLivePlayer => Handle == Sim.PlayerHandle && P != null && !P.Dead;
        private WeaponGroup Group => P == null ? WeaponGroup.Unarmed : WeaponGroups.Of(P.CurrentWeapon);

        /// <summary>The player shoots while Attack is held with a gun out, or on a frame the host fired a shot; other peds' shooting is not simulated.</summary>
        public bool IsShooting => IsLivePlayer && Group != WeaponGroup.Unarmed && Group != WeaponGroup.Melee && (Game.IsControlPressed(Control.Attack) && !Sim.Blocked((int)Control.Attack) || Sim.ShotThisFrame);
        public bool IsReloading => false;
        public bool IsInCover => IsLivePlayer && Sim.Pose == "cover";
        public bool IsSwimmingUnderWater => IsLivePlayer && Sim.Pose == "underwater";

        public bool IsInCombat => P != null && !P.Dead && P.LastTask.StartsWith("Combat");
        public bool IsInCombatAgainst(Ped target) => target != null && P != null && !P.Dead && P.LastTask.StartsWith("Combat") && P.LastTask.EndsWith(" #" + target.Handle);
        public bool IsFleeing => P != null && !P.Dead && P.LastTask.Contains("Flee");

        public bool BlockPermanentEvents { get => P != null && P.BlockEvents; set { if (P != null) P.BlockEvents = value; } }
        public int Accuracy { get => P?.Accuracy ?? 0; set { if (P != null) P.Accuracy = value; } }
    }

    public sealed class Vehicle : Entity
    {
        public Vehicle(int handle) : base(handle) { }

        private SimEntity V => E;

        public Ped Driver
        {
            get
            {
                var v = V;
                if (v == null || !v.Seats.TryGetValue((int)VehicleSeat.Driver, out int h)) return null;
                var p = Sim.Get(h);
                return p != null && p.VehicleHandle == v.Handle ? new Ped(h) : null;
            }
        }

        public VehicleLockStatus LockStatus { get => (VehicleLockStatus)(V?.LockStatus ?? 0); set { if (V != null) V.LockStatus = (int)value; } }
        public bool IsDriveable => V != null && !V.Dead;

        public bool NeedsToBeHotwired
        {
            get => V != null && V.Flags.TryGetValue("NeedsToBeHotwired", out var f) && (bool)f;
            set { if (V != null) V.Flags["NeedsToBeHotwired"] = value; }
        }

        /// <summary>Every vehicle seats a driver and three passengers.</summary>
        public int PassengerCapacity => V == null ? 0 : 3;
    }

    public sealed class Prop : Entity
    {
        public Prop(int handle) : base(handle) { }
    }
}
