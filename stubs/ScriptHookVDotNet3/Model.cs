// Stand-in for the script host's GTA.Model: a model hash (one-at-a-time hash of the lower-cased
// name) with streaming over the Sim world (valid when named; loaded the frame after its request)
// and the vehicle kind read from a small table of model names.
using System.Collections.Generic;

namespace GTA
{
    public struct Model
    {
        // Names seen through Model(name), Game.GenerateHash or Sim.Add, so a hash can be turned back into its name.
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();

        private static readonly HashSet<string> Helicopters = new HashSet<string> {
            "polmav", "buzzard", "buzzard2", "annihilator", "maverick", "frogger", "frogger2", "cargobob", "cargobob2",
            "cargobob3", "cargobob4", "valkyrie", "valkyrie2", "savage", "swift", "swift2", "supervolito", "supervolito2",
            "volatus", "skylift", "akula", "hunter", "havok", "seasparrow" };
        private static readonly HashSet<string> Planes = new HashSet<string> {
            "lazer", "titan", "cuban800", "luxor", "luxor2", "shamal", "duster", "mammatus", "velum", "velum2", "besra",
            "hydra", "jet", "miljet", "vestra", "dodo", "stunt", "cargoplane", "nimbus", "mallard", "blimp" };
        private static readonly HashSet<string> Emergency = new HashSet<string> {
            "police", "police2", "police3", "police4", "policeb", "policet", "policeold1", "policeold2", "sheriff", "sheriff2",
            "fbi", "fbi2", "riot", "riot2", "pranger", "ambulance", "firetruk", "lguard", "pbus", "polmav" };

        public Model(string name) : this(Register(name)) { }
        public Model(int hash) { Hash = hash; }

        public int Hash { get; }

        internal static int Register(string name)
        {
            int h = Sim.HashOf(name);
            if (!string.IsNullOrEmpty(name)) lock (Names) Names[h] = name.ToLowerInvariant();
            return h;
        }

        /// <summary>The name behind a hash, or null when it was never named.</summary>
        internal static string NameOf(int hash) { lock (Names) return Names.TryGetValue(hash, out var n) ? n : null; }

        internal string Name => NameOf(Hash);
        private string Key => "model:" + Hash;

        public bool IsValid => Hash != 0 && Name != null;
        public bool IsInCdImage => IsValid;
        public bool IsLoaded => IsValid && Sim.IsStreamed(Key);
        public bool IsHelicopter => Name != null && Helicopters.Contains(Name);
        public bool IsPlane => Name != null && Planes.Contains(Name);
        public bool IsEmergencyVehicle => Name != null && Emergency.Contains(Name);

        public void Request() { if (IsValid) { Sim.Request(Key); Sim.Unneeded.Remove(Key); } }

        public bool Request(int timeout)
        {
            Request();
            int end = Sim.GameTime + timeout;
            while (!IsLoaded && IsValid && Sim.GameTime < end && ScriptRunner.Current != null) Script.Wait(0);
            return IsLoaded;
        }

        public void MarkAsNoLongerNeeded() { if (Sim.Requested.ContainsKey(Key)) Sim.Unneeded.Add(Key); }

        public static implicit operator Model(string name) => new Model(name);
    }
}
