// Stand-in for the game and its script host: loads the mod's DLLs from the game folder's scripts/,
// creates every Script subclass, creates the player, then runs the in-memory world (GTA.Sim) one
// command line at a time (see DESIGN.md, "stubs/GameHost"). Everything it prints goes through Sim.Output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using GTA.Math;

namespace GameHost
{
    public class Host
    {
        public const int HeadBone = 31086, BodyBone = 24816;
        public const int ShotDamage = 40, PunchDamage = 25, RamDamage = 50, CopAmmo = 100, DefaultAmmo = 250;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public string GameDir { get; }
        public bool Quit { get; private set; }
        public readonly List<Assembly> Loaded = new List<Assembly>();
        private readonly Action<string> _output;

        public Host(string gameDir, Action<string> output = null)
        {
            GameDir = Path.GetFullPath(gameDir ?? ".");
            _output = output ?? Console.WriteLine;
            Sim.Output = _output;
            Sim.TexturesDir = Path.Combine(GameDir, "textures");
        }

        private static void Print(string line) => Sim.Print(line);

        /// <summary>Loads scripts/*.dll, creates the player and every Script subclass, runs one frame.</summary>
        public void Start()
        {
            Sim.Output = _output;
            AppDomain.CurrentDomain.AssemblyResolve -= Resolve;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;

            string scripts = Path.Combine(GameDir, "scripts");
            if (Directory.Exists(scripts))
                foreach (string dll in Directory.GetFiles(scripts, "*.dll").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    if (Path.GetFileNameWithoutExtension(dll).Equals("ScriptHookVDotNet3", StringComparison.OrdinalIgnoreCase)) continue;
                    try { var a = Assembly.LoadFrom(dll); if (!Loaded.Contains(a)) Loaded.Add(a); }
                    catch (Exception ex) { Print($"[error] load {Path.GetFileName(dll)}: {ex.GetType().Name}: {ex.Message}"); }
                }

            var player = Sim.Add(SimKind.Ped, "player_zero", new Vector3(0, 0, 72), 0);
            Sim.PlayerHandle = player.Handle;
            SetGroup(player, "PLAYER");

            foreach (var type in Loaded.SelectMany(TypesOf))
            {
                if (!typeof(Script).IsAssignableFrom(type) || type.IsAbstract || !type.IsVisible || type.GetConstructor(Type.EmptyTypes) == null) continue;
                try { Sim.Scripts.Add((Script)Activator.CreateInstance(type)); }
                catch (Exception ex)
                {
                    var e = ex is TargetInvocationException t && t.InnerException != null ? t.InnerException : ex;
                    Print($"[error] {type.Name}: {e.GetType().Name}: {e.Message}");
                }
            }
            Sim.Frame();
        }

        private IEnumerable<Type> TypesOf(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException ex)
            {
                Print($"[error] {a.GetName().Name}: {ex.LoaderExceptions.FirstOrDefault()?.Message}");
                return ex.Types.Where(t => t != null);
            }
        }

        /// <summary>One copy of each library: an already loaded assembly, else one from the game folder or scripts/.</summary>
        private Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (loaded != null) return loaded;
            foreach (string dir in new[] { GameDir, Path.Combine(GameDir, "scripts") })
            {
                string path = Path.Combine(dir, name + ".dll");
                if (File.Exists(path)) return Assembly.LoadFrom(path);
            }
            return null;
        }

        /// <summary>Reads command lines until the end of input or quit.</summary>
        public void Run(TextReader input)
        {
            string line;
            while (!Quit && (line = input.ReadLine()) != null) Execute(line);
        }

        /// <summary>Runs one command line. False once the host has quit.</summary>
        public bool Execute(string line)
        {
            if (Quit) return false;
            line = StripComment(line ?? "");
            if (line.Length == 0) return true;
            int sp = line.IndexOfAny(new[] { ' ', '\t' });
            string cmd = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string[] a = rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            try { Command(cmd, rest, a); }
            catch (HostError e) { Print("[error] " + e.Message); }
            catch (Exception e) { Print($"[error] {cmd}: {e.GetType().Name}: {e.Message}"); }
            return !Quit;
        }

        private static string StripComment(string line)
        {
            line = line.Trim();
            if (line.StartsWith("#")) return "";
            for (int i = 1; i < line.Length; i++)
                if (line[i] == '#' && char.IsWhiteSpace(line[i - 1]) && !(i + 1 < line.Length && char.IsDigit(line[i + 1]))) return line.Substring(0, i).Trim();
            return line;
        }

        private sealed class HostError : Exception { public HostError(string m) : base(m) { } }

        private void Command(string cmd, string rest, string[] a)
        {
            if (cmd == "quit") { Sim.Abort(); Quit = true; return; }
            var player = Sim.PlayerPed ?? throw new HostError("no player: the host has not started");
            switch (cmd)
            {
                case "wait":
                    {
                        Need(a, 1, 1, "wait MS");
                        int ms = Int(a[0], "MS");
                        if (ms < 0) throw new HostError("wait: MS must not be negative");
                        int until = Sim.GameTime + ms;
                        while (Sim.GameTime < until) Sim.Frame();
                        break;
                    }
                case "key":
                    {
                        Need(a, 1, 1, "key NAME");
                        var key = ParseKey(a[0]);
                        if (!IsMouse(key)) Sim.Key(key, true);
                        foreach (int c in Bound(key)) Sim.Pressed.Add(c);
                        Sim.Frame();
                        if (!IsMouse(key)) Sim.Key(key, false);
                        break;
                    }
                case "hold":
                    {
                        Need(a, 1, 1, "hold NAME");
                        var key = ParseKey(a[0]);
                        if (!IsMouse(key)) Sim.Key(key, true);
                        foreach (int c in Bound(key)) { Sim.Held.Add(c); Sim.Pressed.Add(c); }
                        break;
                    }
                case "release":
                    {
                        Need(a, 1, 1, "release NAME");
                        var key = ParseKey(a[0]);
                        foreach (int c in Bound(key)) Sim.Held.Remove(c);
                        if (!IsMouse(key)) Sim.Key(key, false);
                        break;
                    }
                case "type":
                    Sim.Typed.Enqueue(rest);
                    break;
                case "cheat":
                    if (rest.Length == 0) throw new HostError("usage: cheat TEXT");
                    Sim.CheatEntered = rest;
                    Sim.Frame();
                    break;
                case "player":
                    {
                        Need(a, 3, 4, "player X Y Z [HEADING]");
                        var pos = Vec(a, 0);
                        var veh = Sim.Get(player.VehicleHandle);
                        if (veh != null) { veh.Position = pos; if (a.Length > 3) veh.Heading = Float(a[3], "HEADING"); }
                        player.Position = pos;
                        if (a.Length > 3) player.Heading = Float(a[3], "HEADING");
                        break;
                    }
                case "health":
                    Need(a, 1, 1, "health N");
                    player.Health = Int(a[0], "N");
                    break;
                case "armor":
                case "armour":
                    Need(a, 1, 1, "armor N");
                    player.Armor = Int(a[0], "N");
                    break;
                case "hurt":
                    {
                        Need(a, 1, 1, "hurt N");
                        int n = Int(a[0], "N");
                        if (n < 0) throw new HostError("hurt: N must not be negative");
                        int armor = player.Armor;   // N comes off health, not armour
                        player.Armor = 0;
                        Sim.Damage(player, n, 0, 0);
                        player.Armor = armor;
                        Sim.Frame();
                        break;
                    }
                case "weapon":
                    {
                        Need(a, 1, 2, "weapon NAME [AMMO]");
                        uint hash = WeaponOf(a[0]);
                        int ammo = a.Length > 1 ? Int(a[1], "AMMO") : DefaultAmmo;
                        player.Weapons[hash] = ammo;
                        player.CurrentWeapon = hash;
                        break;
                    }
                case "spawn":
                    {
                        Need(a, 5, 6, "spawn ped|cop|vehicle|prop MODEL X Y Z [HEADING]");
                        string kind = a[0].ToLowerInvariant();
                        var pos = Vec(a, 2);
                        float heading = a.Length > 5 ? Float(a[5], "HEADING") : 0f;
                        SimEntity e;
                        switch (kind)
                        {
                            case "ped":
                            case "cop":
                                e = Sim.Add(SimKind.Ped, a[1], pos, heading);
                                if (kind == "cop")
                                {
                                    if (e.PedType == 4) e.PedType = 6;
                                    uint pistol = Hash32(WeaponHash.Pistol);
                                    e.Weapons[pistol] = CopAmmo;
                                    e.CurrentWeapon = pistol;
                                }
                                SetGroup(e, GroupFor(e));
                                break;
                            case "vehicle": e = Sim.Add(SimKind.Vehicle, a[1], pos, heading); break;
                            case "prop": e = Sim.Add(SimKind.Prop, a[1], pos, heading); break;
                            default: throw new HostError("usage: spawn ped|cop|vehicle|prop MODEL X Y Z [HEADING]");
                        }
                        Print($"[spawn] #{e.Handle} {e.ModelName}");
                        break;
                    }
                case "drive":
                    {
                        Need(a, 1, 2, "drive HANDLE [SPEED]");
                        var veh = Target(a[0]);
                        if (!veh.IsVehicle) throw new HostError($"drive: #{veh.Handle} is not a vehicle");
                        float speed = a.Length > 1 ? Float(a[1], "SPEED") : 0f;
                        Sim.SetSeat(player, veh.Handle, -1);
                        veh.EngineOn = true;
                        double h = veh.Heading * System.Math.PI / 180.0;
                        veh.Velocity = new Vector3((float)(-System.Math.Sin(h) * speed), (float)(System.Math.Cos(h) * speed), 0);
                        break;
                    }
                case "leave":
                    {
                        Need(a, 0, 0, "leave");
                        var veh = Sim.Get(player.VehicleHandle);
                        if (veh == null) throw new HostError("leave: the player is in no vehicle");
                        veh.Velocity = Vector3.Zero;
                        Sim.SetSeat(player, 0, -1);
                        player.Position = veh.Position;
                        player.Velocity = Vector3.Zero;
                        break;
                    }
                case "seat":
                    {
                        Need(a, 2, 2, "seat PED VEHICLE");
                        var ped = Target(a[0]); var veh = Target(a[1]);
                        if (!ped.IsPed || !veh.IsVehicle) throw new HostError("usage: seat PED VEHICLE");
                        Sim.SetSeat(ped, veh.Handle, -1);
                        break;
                    }
                case "shoot":
                    {
                        Need(a, 1, 3, "shoot N [HANDLE [head]]");
                        int n = Int(a[0], "N");
                        if (n < 1) throw new HostError("shoot: N must be at least 1");
                        var target = a.Length > 1 ? Target(a[1]) : null;
                        bool head = false;
                        if (a.Length > 2)
                        {
                            if (!a[2].Equals("head", StringComparison.OrdinalIgnoreCase)) throw new HostError("usage: shoot N [HANDLE [head]]");
                            head = true;
                        }
                        uint w = player.CurrentWeapon;
                        if (w == 0 || w == Sim.Unarmed) throw new HostError("shoot: the player holds no gun (use weapon NAME)");
                        int aimed = Sim.AimedEntity;
                        for (int i = 0; i < n; i++)
                        {
                            // A trigger is pulled about six times a second: four frames pass between shots.
                            if (i > 0) { Sim.ShotThisFrame = false; for (int f = 0; f < 4; f++) Sim.Frame(); }
                            if (Sim.Blocked((int)GTA.Control.Attack)) { Print("[shoot] no shot: a script disables Attack"); break; }
                            player.Weapons.TryGetValue(w, out int ammo);
                            if (ammo <= 0) { Print($"[error] shoot: out of ammo after {i} shots"); break; }
                            player.Weapons[w] = ammo - 1;
                            Sim.ShotThisFrame = true;
                            // Each hit deals the fixed ShotDamage whatever weapon the player
                            // holds. In the game, bullet damage depends on the weapon.
                            if (target != null)
                            {
                                Sim.AimedEntity = target.Handle;
                                if (head)
                                {
                                    Sim.Damage(target, ShotDamage, player.Handle, w, HeadBone);
                                    if (target.IsPed && !target.Invincible) Sim.Kill(target, player.Handle, w);
                                }
                                else Sim.Damage(target, ShotDamage, player.Handle, w, BodyBone);
                            }
                            Sim.Frame();
                        }
                        Sim.ShotThisFrame = false;
                        Sim.AimedEntity = aimed;
                        break;
                    }
                case "punch":
                    {
                        Need(a, 1, 1, "punch HANDLE");
                        Sim.Damage(Target(a[0]), PunchDamage, player.Handle, Sim.Unarmed, BodyBone);
                        Sim.Frame();
                        break;
                    }
                case "ram":
                    {
                        Need(a, 1, 1, "ram HANDLE");
                        var target = Target(a[0]);
                        int source = Sim.Get(player.VehicleHandle)?.Handle ?? player.Handle;
                        Sim.Damage(target, RamDamage, source, (uint)Sim.HashOf("weapon_rammed_by_car"));
                        Sim.Frame();
                        break;
                    }
                case "kill":
                    Need(a, 1, 1, "kill HANDLE");
                    Sim.Kill(Target(a[0]), player.Handle, player.CurrentWeapon);
                    Sim.Frame();
                    break;
                case "lock":
                    {
                        Need(a, 1, 1, "lock HANDLE");
                        var veh = Target(a[0]);
                        if (!veh.IsVehicle) throw new HostError($"lock: #{veh.Handle} is not a vehicle");
                        veh.LockStatus = 2;
                        break;
                    }
                case "pose":
                    {
                        Need(a, 1, 1, "pose stand|cover|underwater");
                        string p = a[0].ToLowerInvariant();
                        if (p != "stand" && p != "cover" && p != "underwater") throw new HostError("usage: pose stand|cover|underwater");
                        Sim.Pose = p;
                        break;
                    }
                case "die":
                    Need(a, 0, 0, "die");
                    Sim.Kill(player, 0, 0);
                    Sim.Frame();
                    break;
                case "arrest":
                    Need(a, 0, 0, "arrest");
                    Sim.BeingArrested = true;
                    Sim.RecoverAt = Sim.GameTime + 5000;
                    Sim.Frame();
                    break;
                case "near":
                    {
                        Need(a, 0, 1, "near [R]");
                        float r = a.Length > 0 ? Float(a[0], "R") : 100f;
                        var at = Sim.PositionOf(player);
                        foreach (var e in Sim.Entities.Values.Where(e => e.Exists && e.Handle != player.Handle && Sim.PositionOf(e).DistanceTo(at) <= r).OrderBy(e => e.Handle).ToList())
                        {
                            var p = Sim.PositionOf(e);
                            string kind = e.Kind == SimKind.Ped ? "ped" : e.Kind == SimKind.Vehicle ? "vehicle" : "prop";
                            string group = e.RelGroup == 0 ? "none" : Sim.Groups.TryGetValue(e.RelGroup, out var g) ? g : e.RelGroup.ToString(Inv);
                            string task = string.IsNullOrEmpty(e.LastTask) ? "none" : e.LastTask;
                            Print($"#{e.Handle} {kind} {e.ModelName} {F1(p.X)} {F1(p.Y)} {F1(p.Z)} {(e.Dead ? "dead" : "alive")} group={group} weapon={WeaponName(e.CurrentWeapon)} task={task}{(e.Mission ? " mission" : "")}");
                        }
                        break;
                    }
                case "clock":
                    {
                        Need(a, 1, 1, "clock +HOURS");
                        if (!double.TryParse(a[0].TrimStart('+'), NumberStyles.Float, Inv, out double hours)) throw new HostError("usage: clock +HOURS");
                        Sim.Clock = Sim.Clock.AddHours(hours);
                        break;
                    }
                case "screen":
                    Need(a, 0, 0, "screen");
                    foreach (string l in Sim.LastDraw.ToList())
                    {
                        Print("[screen] " + l);
                        if (MissingSprite(l) is string missing) Print("[screen] missing sprite " + missing);
                    }
                    break;
                case "state":
                    Need(a, 0, 0, "state");
                    State(player);
                    break;
                default:
                    throw new HostError("unknown command: " + cmd);
            }
        }

        // ---------------- Helpers ----------------

        private static void Need(string[] a, int min, int max, string usage)
        {
            if (a.Length < min || a.Length > max) throw new HostError("usage: " + usage);
        }

        private static int Int(string s, string what)
        {
            if (!int.TryParse(s, NumberStyles.Integer, Inv, out int v)) throw new HostError($"{what} is not a whole number: {s}");
            return v;
        }

        private static float Float(string s, string what)
        {
            if (!float.TryParse(s, NumberStyles.Float, Inv, out float v)) throw new HostError($"{what} is not a number: {s}");
            return v;
        }

        private static Vector3 Vec(string[] a, int i) => new Vector3(Float(a[i], "X"), Float(a[i + 1], "Y"), Float(a[i + 2], "Z"));

        private static string F1(float v) => v.ToString("0.0", Inv);

        private static SimEntity Target(string s)
        {
            int h = Int(s.TrimStart('#'), "HANDLE");
            return Sim.Get(h) ?? throw new HostError($"no entity #{h}");
        }

        private static Keys ParseKey(string name)
        {
            if (name.Length == 1 && char.IsDigit(name[0])) name = "D" + name;
            if (name.Length == 0 || !char.IsLetter(name[0]) || !Enum.TryParse(name, true, out Keys k) || !Enum.IsDefined(typeof(Keys), k))
                throw new HostError("unknown key: " + name);
            return k;
        }

        private static bool IsMouse(Keys k) => k == Keys.LButton || k == Keys.RButton || k == Keys.MButton || k == Keys.XButton1 || k == Keys.XButton2;

        /// <summary>The game controls a key is bound to by default.</summary>
        private static int[] Bound(Keys k)
        {
            switch (k)
            {
                case Keys.E: return new[] { (int)GTA.Control.Context, (int)GTA.Control.TalkE };
                case Keys.F: return new[] { (int)GTA.Control.Enter };
                case Keys.Z: return new[] { (int)GTA.Control.MultiplayerInfo };
                case Keys.Return: return new[] { (int)GTA.Control.FrontendAccept };
                case Keys.Back: return new[] { (int)GTA.Control.FrontendCancel };
                case Keys.Up: return new[] { (int)GTA.Control.FrontendUp };
                case Keys.Down: return new[] { (int)GTA.Control.FrontendDown };
                case Keys.Left: return new[] { (int)GTA.Control.FrontendLeft };
                case Keys.Right: return new[] { (int)GTA.Control.FrontendRight };
                case Keys.CapsLock: return new[] { (int)GTA.Control.SpecialAbility, (int)GTA.Control.SpecialAbilityPC };
                case Keys.RButton: return new[] { (int)GTA.Control.Aim, (int)GTA.Control.VehicleAim };
                case Keys.LButton: return new[] { (int)GTA.Control.Attack, (int)GTA.Control.VehicleAttack };
                // Any key not listed here reaches scripts only as a key event and drives no game
                // control. In the game, keys such as W or Space are bound to controls like
                // movement and jumping by default.
                default: return new int[0];
            }
        }

        private static uint WeaponOf(string name)
        {
            if (name.Length == 0 || !char.IsLetter(name[0]) || !Enum.TryParse(name, true, out WeaponHash w) || !Enum.IsDefined(typeof(WeaponHash), w))
                throw new HostError("unknown weapon: " + name);
            return Hash32(w);
        }

        /// <summary>A WeaponHash as the world's uint, whatever the enum's underlying type.</summary>
        private static uint Hash32(WeaponHash w) => unchecked((uint)Convert.ToInt64(w));

        private static string WeaponName(uint hash)
        {
            if (hash == 0 || hash == Sim.Unarmed) return "none";
            foreach (WeaponHash w in Enum.GetValues(typeof(WeaponHash))) if (Hash32(w) == hash) return w.ToString();
            return "0x" + hash.ToString("X8");
        }

        private static void SetGroup(SimEntity e, string name)
        {
            e.RelGroup = Sim.HashOf(name);
            Sim.Groups[e.RelGroup] = name;
        }

        private static string GroupFor(SimEntity ped)
        {
            if (!ped.IsHuman) return "WILD_ANIMAL";
            switch (ped.PedType)
            {
                case 6: case 27: return "COP";
                case 29: return "ARMY";
            }
            if (ped.ModelName.StartsWith("g_m_y_fam")) return "AMBIENT_GANG_FAMILY";
            if (ped.ModelName.StartsWith("g_m_y_balla")) return "AMBIENT_GANG_BALLAS";
            if (ped.ModelName.StartsWith("g_m_y_mexgoon")) return "AMBIENT_GANG_MEXICAN";
            return ped.ModelName.Length > 2 && ped.ModelName.Substring(1).StartsWith("_f_") ? "CIVFEMALE" : "CIVMALE";
        }

        /// <summary>"DICT/NAME" of a sprite line whose dictionary is streamed but has no such image.</summary>
        private static string MissingSprite(string line)
        {
            if (!line.StartsWith("sprite ")) return null;
            string id = line.Substring(7).Split(' ')[0];
            int slash = id.IndexOf('/');
            if (slash <= 0) return null;
            string dict = id.Substring(0, slash), name = id.Substring(slash + 1);
            if (!Sim.TxdLoaded(dict)) return null;
            return File.Exists(Path.Combine(Sim.TexturesDir, dict, name + ".png")) ? null : id;
        }

        private void State(SimEntity player)
        {
            var p = Sim.PositionOf(player);
            Print($"[state] pos {F1(p.X)} {F1(p.Y)} {F1(p.Z)} health {player.Health} armor {player.Armor} wanted {Sim.WantedLevel} timescale {Sim.TimeScale.ToString(Inv)} policeignore {(Sim.PoliceIgnore ? "on" : "off")} task {(player.LastTask == "" ? "none" : player.LastTask)}");
            var data = Loaded.SelectMany(TypesOf).FirstOrDefault(t => t.Name == "ViceData");
            if (data == null) return;
            string N(string field)
            {
                var f = data.GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                var v = f?.GetValue(null);
                return v == null ? "?" : v is IFormattable fm ? fm.ToString("N0", Inv) : v.ToString();
            }
            Print($"[state] cash {N("CleanCash")} bank {N("BankBalance")} loot {N("DirtyLoot")} stash {N("StashedLoot")} vp {N("VicePoints")} " +
                  $"bandages {N("Bandages")} tourniquets {N("Tourniquets")} kits {N("CarjackingKits")} phones {N("BurnerPhones")}");
        }
    }
}
