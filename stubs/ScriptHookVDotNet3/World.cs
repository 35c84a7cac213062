// Stand-in for the script host's GTA.World: creating and finding entities and blips in the Sim world.
// A model must be valid (named) to create an entity from it; creation is immediate, and what a script
// creates is a mission entity until it is marked no longer needed.
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace GTA
{
    /// <summary>
    /// Entities and blips are made in and found from the Sim tables; searches return live entities
    /// in ascending handle order and measure distance from PositionOf.
    /// </summary>
    public static class World
    {
        internal static SimEntity Spawn(SimKind kind, Model model, Vector3 position, float heading)
        {
            string name = Model.NameOf(model.Hash);
            // Any named model passes, whatever its kind and without streaming, where the real host
            // rejects a model that is of the wrong kind or not loaded.
            if (model.Hash == 0 || name == null) return null;
            var e = Sim.Add(kind, name, position, heading);
            e.Mission = true;
            return e;
        }

        public static Ped CreatePed(Model model, Vector3 position, float heading = 0f)
        {
            var e = Spawn(SimKind.Ped, model, position, heading);
            return e == null ? null : new Ped(e.Handle);
        }

        public static Vehicle CreateVehicle(Model model, Vector3 position, float heading = 0f)
        {
            var e = Spawn(SimKind.Vehicle, model, position, heading);
            return e == null ? null : new Vehicle(e.Handle);
        }

        public static Prop CreateProp(Model model, Vector3 position, bool dynamic, bool placeOnGround)
        {
            // dynamic and placeOnGround are ignored here.
            var e = Spawn(SimKind.Prop, model, position, 0f);
            return e == null ? null : new Prop(e.Handle);
        }

        public static Blip CreateBlip(Vector3 position)
        {
            var b = new SimBlip { Handle = Sim.NewHandle(), Position = position };
            Sim.Blips[b.Handle] = b;
            return new Blip(b.Handle);
        }

        private static IEnumerable<SimEntity> All(SimKind kind) => Sim.Entities.Values.Where(e => e.Exists && e.Kind == kind).OrderBy(e => e.Handle).ToList();
        private static IEnumerable<SimEntity> Near(SimKind kind, Vector3 pos, float radius) => All(kind).Where(e => Sim.PositionOf(e).DistanceTo(pos) <= radius);

        public static Ped[] GetAllPeds() => All(SimKind.Ped).Select(e => new Ped(e.Handle)).ToArray();
        public static Vehicle[] GetAllVehicles() => All(SimKind.Vehicle).Select(e => new Vehicle(e.Handle)).ToArray();
        public static Prop[] GetAllProps() => All(SimKind.Prop).Select(e => new Prop(e.Handle)).ToArray();

        public static Ped[] GetNearbyPeds(Vector3 position, float radius) => Near(SimKind.Ped, position, radius).Select(e => new Ped(e.Handle)).ToArray();
        public static Ped[] GetNearbyPeds(Ped ped, float radius) =>
            ped == null || !ped.Exists() ? new Ped[0] : Near(SimKind.Ped, ped.Position, radius).Where(e => e.Handle != ped.Handle).Select(e => new Ped(e.Handle)).ToArray();
        public static Vehicle[] GetNearbyVehicles(Vector3 position, float radius) => Near(SimKind.Vehicle, position, radius).Select(e => new Vehicle(e.Handle)).ToArray();
        public static Prop[] GetNearbyProps(Vector3 position, float radius) => Near(SimKind.Prop, position, radius).Select(e => new Prop(e.Handle)).ToArray();

        public static Vehicle GetClosestVehicle(Vector3 position, float radius)
        {
            var e = Near(SimKind.Vehicle, position, radius).OrderBy(v => v.Position.DistanceTo(position)).FirstOrDefault();
            return e == null ? null : new Vehicle(e.Handle);
        }
    }
}
