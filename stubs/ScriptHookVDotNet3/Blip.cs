// Stand-in for the script host's GTA.Blip: a handle over a SimBlip in Sim.Blips. A blip attached to
// an entity sits where the entity is. Naming a blip prints "[blip] NAME X Y Z" to the host's output.
using System.Globalization;
using GTA.Math;

namespace GTA
{
    /// <summary>
    /// The real setter only labels the blip on the map; the line printed here uses invariant
    /// culture with one decimal, so a blip at 12.34, -5.06, 30 prints as 12.3 -5.1 30.0.
    /// </summary>
    public sealed class Blip
    {
        public Blip(int handle) { Handle = handle; }

        public int Handle { get; }
        private SimBlip B => Sim.Blips.TryGetValue(Handle, out var b) && b.Exists ? b : null;

        public bool Exists() => B != null;

        public Vector3 Position
        {
            get { var b = B; if (b == null) return Vector3.Zero; var e = Sim.Get(b.EntityHandle); return e != null ? Sim.PositionOf(e) : b.Position; }
            set { var b = B; if (b != null) b.Position = value; }
        }

        public BlipSprite Sprite { get => (BlipSprite)(B?.Sprite ?? 0); set { if (B != null) B.Sprite = (int)value; } }
        public BlipColor Color { get => (BlipColor)(B?.Color ?? 0); set { if (B != null) B.Color = (int)value; } }
        public int Alpha { get => B?.Alpha ?? 0; set { if (B != null) B.Alpha = value; } }
        public float Scale { get => B?.Scale ?? 0f; set { if (B != null) B.Scale = value; } }
        public bool IsShortRange { get => B != null && B.ShortRange; set { if (B != null) B.ShortRange = value; } }
        public bool IsFlashing { get => B != null && B.Flashing; set { if (B != null) B.Flashing = value; } }

        public string Name
        {
            get => B?.Name ?? "";
            set
            {
                var b = B;
                if (b == null) return;
                b.Name = value ?? "";
                var p = Position;
                // The real setter only labels the blip on the map; the line printed here uses
                // invariant culture with one decimal, so a blip at 12.34, -5.06, 30 prints as 12.3
                // -5.1 30.0.
                Sim.Print(string.Format(CultureInfo.InvariantCulture, "[blip] {0} {1:F1} {2:F1} {3:F1}", b.Name, p.X, p.Y, p.Z));
            }
        }

        public void Delete()
        {
            var b = B;
            if (b == null) return;
            b.Exists = false;
            Sim.Blips.Remove(Handle);
        }

        public override bool Equals(object obj) => obj is Blip o && o.Handle == Handle;
        public override int GetHashCode() => Handle;
    }
}
