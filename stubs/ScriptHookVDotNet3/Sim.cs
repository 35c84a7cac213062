// Stand-in for the game itself: the plain in-memory world that the ScriptHookVDotNet3 stand-in API
// reads and writes, and the frame loop the script host runs. It is not part of the real API.
// Rules for what this world has no data for (one each):
// - Peds do not walk or drive by themselves: a task given to a ped is recorded (last task), not simulated.
// - Line of sight is clear within 150 m; every entity is on screen; a screen coordinate is the centre.
// - A road node is the asked point; model dimensions are one car-sized box (4.5 x 2 x 1.5 m).
// - A ped dies when its health falls to 100 or below (then reads 0); a vehicle or prop at 0.
// - A streamed texture dictionary is loaded the frame after its request when its folder is under
//   textures/; an animation dictionary or a model the frame after its request. A model marked no
//   longer needed stays loaded until the next frame unless it is requested again.
// - Game time moves 33 ms a frame; the in-game clock 30 times faster (a game minute every 2 s).
// - A control a script disabled this frame or the last does not act: no shot, no aim. Scripts still read it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GTA.Math;

namespace GTA
{
    public enum SimKind { Ped, Vehicle, Prop }

    public class SimEntity
    {
        public int Handle;
        public SimKind Kind;
        public string ModelName = "";
        public int ModelHash;
        public Vector3 Position;
        public float Heading;
        public Vector3 Velocity;
        public int Health = 200, MaxHealth = 200, Armor;
        public bool Dead, Exists = true, Mission, BlockEvents, Invincible, Frozen, Visible = true;
        public int KillerHandle;             // source of death
        public uint DeathWeapon;             // cause of death
        public int LastDamageBone;
        public readonly HashSet<int> DamagedBy = new HashSet<int>();
        public readonly Dictionary<uint, int> Weapons = new Dictionary<uint, int>(); // weapon hash -> ammo
        public uint CurrentWeapon = Sim.Unarmed;
        public int VehicleHandle;            // ped: the vehicle it sits in (0 none)
        public int Seat = -1;                // ped: its seat in that vehicle (-1 driver)
        public readonly Dictionary<int, int> Seats = new Dictionary<int, int>(); // vehicle: seat -> ped
        public int LockStatus = 1;           // vehicle: 1 unlocked, 2 locked
        public readonly HashSet<int> OpenDoors = new HashSet<int>();
        public bool EngineOn, Siren, Alarm, Horn;
        public string Plate = "";
        public int RelGroup;
        public int PedType = 4;
        public bool IsHuman = true;
        public string LastTask = "";
        public int Accuracy;
        public readonly Dictionary<int, int[]> Components = new Dictionary<int, int[]>(); // slot -> drawable, texture
        public readonly Dictionary<string, object> Flags = new Dictionary<string, object>();
        public bool IsPed => Kind == SimKind.Ped;
        public bool IsVehicle => Kind == SimKind.Vehicle;
    }

    public class SimBlip
    {
        public int Handle;
        public int EntityHandle;
        public Vector3 Position;
        public int Sprite = 1, Color, Alpha = 255;
        public float Scale = 1f;
        public string Name = "";
        public bool ShortRange, Route, Flashing, Exists = true;
    }

    /// <summary>The world's state and its frame loop.</summary>
    public static class Sim
    {
        public const int FrameMs = 33;
        public const uint Unarmed = 0xA2719263; // (WeaponHash)(-1569615261)

        public static Action<string> Output = Console.WriteLine;
        public static void Print(string line) => Output?.Invoke(line);

        public static readonly Dictionary<int, SimEntity> Entities = new Dictionary<int, SimEntity>();
        public static readonly Dictionary<int, SimBlip> Blips = new Dictionary<int, SimBlip>();
        private static int _nextHandle = 100;
        public static int NewHandle() => _nextHandle++;

        public static int PlayerHandle;
        public static SimEntity PlayerPed => Get(PlayerHandle);
        public static int GameTime;
        public static int FrameCount;
        public static float TimeScale = 1f;
        public static DateTime Clock = new DateTime(2026, 1, 1, 12, 0, 0);
        public static int WantedLevel;
        public static bool PoliceIgnore;
        public static readonly Dictionary<int, bool> DispatchOn = new Dictionary<int, bool>();
        public static string Pose = "stand";        // stand | cover | underwater
        public static bool BeingArrested;
        public static int RecoverAt = -1;           // dead or arrested: back on their feet at this time
        public static string CheatEntered;          // the cheat string entered this frame
        public static readonly Queue<string> Typed = new Queue<string>();
        public static int AimedEntity;              // the entity the player aims at (0 none)
        public static bool ShotThisFrame;           // the player fired a shot this frame (set by the host)
        public static bool SpecialAbilityEnabled = true, SpecialAbilityActive; // the player's special ability
        public static int PlayerMaxArmor = 100;     // the player's max armour (SET/GET_PLAYER_MAX_ARMOUR)

        // Controls: pressed this frame, held, disabled this frame and in the last frame.
        public static readonly HashSet<int> Pressed = new HashSet<int>();
        public static readonly HashSet<int> Held = new HashSet<int>();
        public static readonly HashSet<int> Disabled = new HashSet<int>();
        public static readonly HashSet<int> LastDisabled = new HashSet<int>();
        public static bool Blocked(int control) => Disabled.Contains(control) || LastDisabled.Contains(control);

        // Drawing: this frame's list and the last complete frame's.
        public static List<string> Draw = new List<string>();
        public static List<string> LastDraw = new List<string>();

        // Streaming.
        public static string TexturesDir = "textures";
        public static readonly Dictionary<string, int> Requested = new Dictionary<string, int>(); // name -> frame asked
        public static bool IsStreamed(string name) => Requested.TryGetValue(name, out int f) && FrameCount > f;
        public static void Request(string name) { if (!Requested.ContainsKey(name)) Requested[name] = FrameCount; }
        public static readonly HashSet<string> Unneeded = new HashSet<string>(); // models let go: unloaded at the next frame
        public static bool TxdLoaded(string txd) => IsStreamed("txd:" + txd) && Directory.Exists(Path.Combine(TexturesDir, txd));

        // Relationship groups: hash -> name; (a,b) -> relation.
        public static readonly Dictionary<int, string> Groups = new Dictionary<int, string>();
        public static readonly Dictionary<long, int> Relations = new Dictionary<long, int>();

        public static SimEntity Get(int handle) => handle != 0 && Entities.TryGetValue(handle, out var e) && e.Exists ? e : null;

        public static SimEntity Add(SimKind kind, string model, Vector3 pos, float heading)
        {
            var e = new SimEntity { Handle = NewHandle(), Kind = kind, ModelName = model.ToLowerInvariant(), ModelHash = Model.Register(model), Position = pos, Heading = heading };
            string m = e.ModelName;
            if (kind == SimKind.Ped)
            {
                if (m.StartsWith("a_c_")) { e.IsHuman = false; e.PedType = 28; }
                else if (m == "s_m_y_cop_01" || m == "s_f_y_cop_01" || m.Contains("sheriff") || m == "s_m_y_hwaycop_01") e.PedType = 6;
                else if (m == "s_m_y_swat_01") e.PedType = 27;
                else if (m == "s_m_y_marine_01" || m == "s_m_m_marine_01" || m == "s_m_y_armymech_01") e.PedType = 29;
                e.Health = e.MaxHealth = 200;
            }
            else
            {
                e.Health = e.MaxHealth = 1000;
                if (kind == SimKind.Vehicle) e.Plate = (e.Handle * 7919 % 90000000 + 10000000).ToString();
            }
            Entities[e.Handle] = e;
            return e;
        }

        public static void Delete(int handle)
        {
            var e = Get(handle);
            if (e == null) return;
            if (e.IsPed) SetSeat(e, 0, -2);
            foreach (var kv in e.Seats.ToList()) { var p = Get(kv.Value); if (p != null) p.VehicleHandle = 0; }
            e.Exists = false;
            Entities.Remove(handle);
            foreach (var b in Blips.Values.Where(b => b.EntityHandle == handle).ToList()) { b.Exists = false; Blips.Remove(b.Handle); }
        }

        /// <summary>Puts a ped into a vehicle seat (-1 driver), or out with vehicle 0.</summary>
        public static void SetSeat(SimEntity ped, int vehicle, int seat)
        {
            var old = Get(ped.VehicleHandle);
            if (old != null) old.Seats.Remove(ped.Seat);
            ped.VehicleHandle = 0; ped.Seat = -1;
            var veh = Get(vehicle);
            if (veh == null) return;
            if (veh.Seats.TryGetValue(seat, out int other) && Get(other) is SimEntity o) { o.VehicleHandle = 0; }
            veh.Seats[seat] = ped.Handle;
            ped.VehicleHandle = vehicle; ped.Seat = seat;
            ped.Position = veh.Position;
        }

        /// <summary>Position of an entity, following the vehicle a ped sits in.</summary>
        public static Vector3 PositionOf(SimEntity e)
        {
            var v = e.IsPed ? Get(e.VehicleHandle) : null;
            return v != null ? v.Position : e.Position;
        }

        /// <summary>Damage from a source: health (and armour for peds) goes down; death records who and what.</summary>
        public static void Damage(SimEntity e, int amount, int source, uint weapon, int bone = 0)
        {
            if (e == null || e.Dead || e.Invincible) return;
            if (source != 0) e.DamagedBy.Add(source);
            if (bone != 0) e.LastDamageBone = bone;
            if (e.IsPed && e.Armor > 0) { int a = System.Math.Min(e.Armor, amount); e.Armor -= a; amount -= a; }
            e.Health -= amount;
            if (e.Health <= (e.IsPed ? 100 : 0)) Kill(e, source, weapon);
        }

        public static void Kill(SimEntity e, int source, uint weapon)
        {
            if (e.Dead) return;
            e.Dead = true; e.Health = 0; e.KillerHandle = source; e.DeathWeapon = weapon;
            if (source != 0) e.DamagedBy.Add(source);
            if (e.Handle == PlayerHandle) RecoverAt = GameTime + 5000;
        }

        /// <summary>The game's one-at-a-time hash of the lower-cased name.</summary>
        public static int HashOf(string name)
        {
            uint h = 0;
            foreach (char c in (name ?? "").ToLowerInvariant())
            {
                h += c; h += h << 10; h ^= h >> 6;
            }
            h += h << 3; h ^= h >> 11; h += h << 15;
            return unchecked((int)h);
        }

        public static int Relation(int a, int b) => Relations.TryGetValue(((long)a << 32) | (uint)b, out int r) ? r : (a == b ? 0 : 3);

        // ---------------- The script host's part: scripts and the frame loop ----------------
        public static readonly List<Script> Scripts = new List<Script>();

        /// <summary>Runs one frame: game time and clock move on, streams load, then every script ticks.</summary>
        public static void Frame()
        {
            Draw = new List<string>();
            GameTime += FrameMs;
            FrameCount++;
            foreach (string n in Unneeded) Requested.Remove(n);
            Unneeded.Clear();
            Clock = Clock.AddSeconds(FrameMs * 30 / 1000.0);
            var player = PlayerPed;
            if (player != null && RecoverAt >= 0 && GameTime >= RecoverAt)
            {
                RecoverAt = -1; BeingArrested = false;
                player.Dead = false; player.Health = player.MaxHealth; player.KillerHandle = 0;
                WantedLevel = 0;
            }
            foreach (var s in Scripts.ToList()) s.Runner.Run(s.RaiseTick);
            LastDraw = Draw;
            Pressed.Clear();
            LastDisabled.Clear();
            LastDisabled.UnionWith(Disabled);
            Disabled.Clear();
            CheatEntered = null;
            ShotThisFrame = false;
        }

        public static void Key(System.Windows.Forms.Keys key, bool down)
        {
            var args = new System.Windows.Forms.KeyEventArgs(key);
            foreach (var s in Scripts.ToList()) s.Runner.RunKey(() => s.RaiseKey(down, args));
        }

        public static void Abort()
        {
            foreach (var s in Scripts.ToList()) s.Runner.Run(s.RaiseAborted);
        }
    }

    /// <summary>Runs one script on its own thread so that Script.Wait can hand control back to the host.</summary>
    public sealed class ScriptRunner
    {
        [ThreadStatic] internal static ScriptRunner Current;
        private readonly SemaphoreSlim _go = new SemaphoreSlim(0), _done = new SemaphoreSlim(0);
        private Action _work;
        private int _waitUntil = -1;
        private bool _waiting;
        private readonly Queue<Action> _keys = new Queue<Action>();
        private readonly Script _script;

        internal ScriptRunner(Script script)
        {
            _script = script;
            var t = new Thread(Loop) { IsBackground = true, Name = script.GetType().Name };
            t.Start();
        }

        /// <summary>Runs the work on the script's thread; a script inside Wait is resumed when its time has come instead.</summary>
        public void Run(Action work)
        {
            if (_waiting)
            {
                if (Sim.GameTime < _waitUntil) return;
                _waiting = false;
            }
            else _work = work;
            _go.Release();
            _done.Wait();
        }

        /// <summary>Raises a key; a script inside Wait keeps it and gets it once it resumes, after the work it was doing.</summary>
        public void RunKey(Action work)
        {
            if (_waiting) _keys.Enqueue(work);
            else Run(work);
        }

        internal void WaitFor(int ms)
        {
            _waitUntil = Sim.GameTime + ms;
            _waiting = true;
            _done.Release();
            _go.Wait();
        }

        private void Loop()
        {
            Current = this;
            while (true)
            {
                _go.Wait();
                Invoke(_work);
                while (_keys.Count > 0) Invoke(_keys.Dequeue());
                _done.Release();
            }
        }

        private void Invoke(Action work)
        {
            try { work?.Invoke(); }
            catch (Exception ex) when (!(ex is ThreadAbortException)) { Sim.Print($"[error] {_script.GetType().Name}: {ex.GetType().Name}: {ex.Message}"); }
        }
    }
}
