// Stand-in for the script host's native-call API: the dispatcher that runs each native src/ names
// over the in-memory world (Sim). Setters store into SimEntity / Sim, getters answer from them.
// A "player" argument is the player index (0): it means Sim.PlayerPed. A ped, vehicle or entity
// argument is an entity handle; 0 or a gone handle is no entity (setters ignore it, getters answer
// the default). Plain rules for what the world has no data for (see also the top of Sim.cs):
// - Tasks are recorded as SimEntity.LastTask ("CombatPed #100", "VehicleDriveToCoord 1.0 2.0 3.0"), not run;
//   GET_IS_TASK_ACTIVE is true while a ped has a recorded task (index 160, entering a vehicle: a task
//   starting with "EnterVehicle").
// - Line of sight is clear within 150 m; every entity is on screen; a screen coordinate is (0.5, 0.5).
// - A road node is the asked point with heading 0; model dimensions are one 2 x 4.5 x 1.5 m box.
// - A ped has 10 drawables per component slot and 4 textures per drawable; a texture (a file
//   textures/DICT/NAME.* of a loaded dictionary) is 64 x 64, a missing one 0 x 0.
// - Underwater the player's air lasts 10 s from the first time it is asked, else it reads 10.
// - The special ability turns on when its control is pressed while it is enabled and not disabled.
// - Camera: field of view 50, third-person view mode 1, aspect ratio 16/9; no pause menu, no fades, no help
//   message on screen (src/ shows none).
// - Audio, screen effects, radar and AI tuning natives have no effect here; the AI settings are
//   kept in SimEntity.Flags. A HUD component hidden this frame goes into the draw list ("hide hud N").
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GTA.Math;

namespace GTA.Native
{
    /// <summary>
    /// Invoke is one switch on the hash that answers each native at once. Args reads each argument
    /// slot and turns a missing slot or missing value into 0, false or an empty string, so a short
    /// argument array never throws. Out writes only into slots that hold an OutputArgument. The
    /// text natives share state across calls: a BEGIN call sets _textKind and clears _text, ADD
    /// appends to it, and an END call does anything only when _textKind matches its own kind, so an
    /// END without its BEGIN is ignored. _feedHandle grows by one with each ticker post.
    /// </summary>
    internal static class NativeCalls
    {
        // Pending text command: "text", "feed" or "blip", and its pieces.
        private static string _textKind;
        private static readonly StringBuilder _text = new StringBuilder();
        private static int _feedHandle;
        private static int _underwaterSince = -1;

        private sealed class Args
        {
            private readonly InputArgument[] _a;
            public Args(InputArgument[] a) { _a = a ?? new InputArgument[0]; }
            public object V(int i) => i < _a.Length ? _a[i]?.Value : null;
            public int I(int i) => unchecked((int)Function.ToLong(V(i)));
            public float F(int i) => Function.ToFloat(V(i));
            public bool B(int i) => Function.ToLong(V(i)) != 0;
            public string S(int i) => V(i) as string ?? "";
            public SimEntity E(int i) => Sim.Get(I(i));
            public Vector3 XYZ(int i) => new Vector3(F(i), F(i + 1), F(i + 2));
            public void Out(int i, object value) { if (i < _a.Length && _a[i] is OutputArgument o) o.Result = value; }
        }

        private static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
        private static string Xyz(Vector3 v) => Inv($"{v.X:0.0} {v.Y:0.0} {v.Z:0.0}");

        private static void Task(SimEntity ped, string task) { if (ped != null) ped.LastTask = task; }
        private static void Flag(SimEntity e, string key, object value) { if (e != null) e.Flags[key] = value; }

        private static void BeginText(string kind) { _textKind = kind; _text.Clear(); }
        private static string EndText() { string s = _text.ToString(); _textKind = null; _text.Clear(); return s; }

        private static bool Aiming => Sim.Held.Contains((int)Control.Aim) && !Sim.Blocked((int)Control.Aim);

        internal static object Invoke(Hash hash, InputArgument[] arguments)
        {
            var a = new Args(arguments);
            SimEntity e = null, player = Sim.PlayerPed;
            switch (hash)
            {
                // ---------------- entities: health, death, damage ----------------
                case Hash.DOES_ENTITY_EXIST: return a.E(0) != null;
                case Hash.GET_ENTITY_HEALTH: return a.E(0)?.Health ?? 0;
                case Hash.GET_ENTITY_MAX_HEALTH: return a.E(0)?.MaxHealth ?? 0;
                case Hash.SET_ENTITY_HEALTH:
                    if ((e = a.E(0)) == null) return null;
                    e.Health = a.I(1);
                    if (e.Health <= (e.IsPed ? 100 : 0)) Sim.Kill(e, 0, 0);
                    return null;
                case Hash.IS_ENTITY_DEAD: return a.E(0)?.Dead ?? false;
                case Hash.GET_PED_ARMOUR: return a.E(0)?.Armor ?? 0;
                case Hash.SET_PED_ARMOUR:
                    if ((e = a.E(0)) != null) e.Armor = System.Math.Max(0, e == player ? System.Math.Min(a.I(1), Sim.PlayerMaxArmor) : a.I(1));
                    return null;
                case Hash.GET_PED_SOURCE_OF_DEATH: return a.E(0) is SimEntity d && d.IsPed ? d.KillerHandle : 0;
                case Hash.GET_PED_CAUSE_OF_DEATH: return unchecked((int)(a.E(0)?.DeathWeapon ?? 0));
                case Hash.GET_PED_LAST_DAMAGE_BONE:
                    e = a.E(0);
                    a.Out(1, e?.LastDamageBone ?? 0);
                    return e != null && e.LastDamageBone != 0;
                case Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY: return a.E(0)?.DamagedBy.Contains(a.I(1)) ?? false;
                case Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY: a.E(0)?.DamagedBy.Clear(); return null;
                case Hash.IS_ENTITY_A_MISSION_ENTITY: return a.E(0)?.Mission ?? false;
                case Hash.SET_ENTITY_AS_MISSION_ENTITY: if ((e = a.E(0)) != null) e.Mission = a.B(1); return null;
                case Hash.GET_ENTITY_SPEED:
                    if ((e = a.E(0)) == null) return 0f;
                    return (e.IsPed ? Sim.Get(e.VehicleHandle) ?? e : e).Velocity.Length();
                case Hash.IS_ENTITY_ON_SCREEN: return a.E(0) != null;
                case Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY:
                {
                    SimEntity from = a.E(0), to = a.E(1);
                    return from != null && to != null && Sim.PositionOf(from).DistanceTo(Sim.PositionOf(to)) <= 150f;
                }
                // The object or vehicle is not moved here; the call only reports whether the
                // entity exists, whereas the game places it on the ground.
                case Hash.PLACE_OBJECT_ON_GROUND_PROPERLY:
                case Hash.SET_VEHICLE_ON_GROUND_PROPERLY: return a.E(0) != null;

                // ---------------- peds ----------------
                case Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS: if ((e = a.E(0)) != null) e.BlockEvents = a.B(1); return null;
                case Hash.REMOVE_ALL_PED_WEAPONS:
                    if ((e = a.E(0)) != null) { e.Weapons.Clear(); e.CurrentWeapon = Sim.Unarmed; }
                    return null;
                case Hash.SET_CURRENT_PED_WEAPON:
                {
                    uint w = unchecked((uint)a.I(1));
                    if ((e = a.E(0)) != null && (w == Sim.Unarmed || e.Weapons.ContainsKey(w))) e.CurrentWeapon = w;
                    return null;
                }
                case Hash.ADD_RELATIONSHIP_GROUP:
                {
                    int h = Sim.HashOf(a.S(0));
                    Sim.Groups[h] = a.S(0);
                    a.Out(1, h);
                    return true;
                }
                case Hash.SET_RELATIONSHIP_BETWEEN_GROUPS:
                    Sim.Relations[((long)a.I(1) << 32) | (uint)a.I(2)] = a.I(0);
                    return null;
                case Hash.GET_PED_RELATIONSHIP_GROUP_HASH: return a.E(0)?.RelGroup ?? 0;
                case Hash.SET_PED_RELATIONSHIP_GROUP_HASH: if ((e = a.E(0)) != null) e.RelGroup = a.I(1); return null;
                case Hash.GET_PED_TYPE: return a.E(0)?.PedType ?? -1;
                case Hash.IS_PED_HUMAN: return a.E(0)?.IsHuman ?? false;
                case Hash.SET_PED_ACCURACY: if ((e = a.E(0)) != null) e.Accuracy = a.I(1); return null;
                // Always false in this stub, whatever the ped does; the game reports the ped's
                // actual crouch or stealth state.
                case Hash.IS_PED_DUCKING:
                case Hash.GET_PED_STEALTH_MOVEMENT: return false;
                case Hash.IS_PED_IN_COMBAT:
                {
                    e = a.E(0);
                    int target = a.I(1);
                    return e != null && e.LastTask.StartsWith("Combat") && (target == 0 || e.LastTask.EndsWith("#" + target));
                }
                case Hash.GET_IS_TASK_ACTIVE:
                    if ((e = a.E(0)) == null) return false;
                    return a.I(1) == 160 ? e.LastTask.StartsWith("EnterVehicle") : e.LastTask != "";

                // Component variations: slot -> drawable, texture.
                case Hash.SET_PED_COMPONENT_VARIATION: if ((e = a.E(0)) != null) e.Components[a.I(1)] = new[] { a.I(2), a.I(3) }; return null;
                case Hash.GET_PED_DRAWABLE_VARIATION:
                case Hash.GET_PED_TEXTURE_VARIATION:
                    if ((e = a.E(0)) == null || !e.Components.TryGetValue(a.I(1), out var comp)) return 0;
                    return comp[hash == Hash.GET_PED_DRAWABLE_VARIATION ? 0 : 1];
                case Hash.GET_NUMBER_OF_PED_DRAWABLE_VARIATIONS: return a.E(0) != null ? 10 : 0;
                case Hash.GET_NUMBER_OF_PED_TEXTURE_VARIATIONS: return a.E(0) != null && a.I(2) >= 0 && a.I(2) < 10 ? 4 : 0;
                // Does nothing here, so Components keeps whatever was set before; the game picks
                // random component variations.
                case Hash.SET_PED_RANDOM_COMPONENT_VARIATION: return null;

                // AI tuning: kept, not simulated.
                case Hash.SET_PED_COMBAT_ABILITY: Flag(a.E(0), "CombatAbility", a.I(1)); return null;
                case Hash.SET_PED_COMBAT_RANGE: Flag(a.E(0), "CombatRange", a.I(1)); return null;
                case Hash.SET_PED_COMBAT_MOVEMENT: Flag(a.E(0), "CombatMovement", a.I(1)); return null;
                case Hash.SET_PED_COMBAT_ATTRIBUTES: Flag(a.E(0), "CombatAttribute" + a.I(1), a.B(2)); return null;
                case Hash.SET_PED_KEEP_TASK: Flag(a.E(0), "KeepTask", a.B(1)); return null;
                case Hash.SET_PED_CAN_BE_TARGETTED_BY_TEAM: Flag(a.E(0), "CanBeTargettedByTeam", a.B(1)); return null;
                case Hash.SET_DRIVER_ABILITY: Flag(a.E(0), "DriverAbility", a.F(1)); return null;
                case Hash.SET_DRIVER_AGGRESSIVENESS: Flag(a.E(0), "DriverAggressiveness", a.F(1)); return null;
                case Hash.SET_TASK_VEHICLE_CHASE_IDEAL_PURSUIT_DISTANCE: Flag(a.E(0), "ChaseDistance", a.F(1)); return null;

                // ---------------- tasks: recorded, not simulated ----------------
                case Hash.CLEAR_PED_TASKS:
                case Hash.CLEAR_PED_TASKS_IMMEDIATELY: Task(a.E(0), ""); return null;
                case Hash.STOP_ANIM_TASK:
                    if ((e = a.E(0)) != null && a.S(2) != "" && e.LastTask.Contains(a.S(2))) e.LastTask = "";
                    return null;
                case Hash.TASK_ARREST_PED: Task(a.E(0), "ArrestPed #" + a.I(1)); return null;
                case Hash.TASK_COMBAT_PED: Task(a.E(0), "CombatPed #" + a.I(1)); return null;
                case Hash.TASK_DRIVE_BY: Task(a.E(0), "DriveBy #" + a.I(1)); return null;
                case Hash.TASK_GO_TO_COORD_ANY_MEANS: Task(a.E(0), "GoToCoordAnyMeans " + Xyz(a.XYZ(1))); return null;
                case Hash.TASK_HANDS_UP: Task(a.E(0), "HandsUp"); return null;
                case Hash.TASK_HELI_CHASE: Task(a.E(0), "HeliChase #" + a.I(1)); return null;
                case Hash.TASK_HELI_MISSION:
                    Task(a.E(0), a.I(2) != 0 ? "HeliMission #" + a.I(2) : a.I(3) != 0 ? "HeliMission #" + a.I(3) : "HeliMission " + Xyz(a.XYZ(4)));
                    return null;
                case Hash.TASK_LEAVE_VEHICLE:
                    if ((e = a.E(0)) == null) return null;
                    e.LastTask = "LeaveVehicle #" + a.I(1);
                    // Unlike the game, where the ped climbs out over several frames, here the ped
                    // is taken out of its seat as soon as the call returns.
                    if (e.VehicleHandle != 0) Sim.SetSeat(e, 0, -2);
                    return null;
                case Hash.TASK_SEEK_COVER_FROM_POS: Task(a.E(0), "SeekCoverFromPos " + Xyz(a.XYZ(1))); return null;
                case Hash.TASK_SMART_FLEE_PED: Task(a.E(0), "SmartFleePed #" + a.I(1)); return null;
                case Hash.TASK_START_SCENARIO_IN_PLACE: Task(a.E(0), "Scenario " + a.S(1)); return null;
                case Hash.TASK_USE_MOBILE_PHONE_TIMED: Task(a.E(0), "UseMobilePhone " + a.I(1)); return null;
                case Hash.TASK_VEHICLE_CHASE: Task(a.E(0), "VehicleChase #" + a.I(1)); return null;
                case Hash.TASK_VEHICLE_DRIVE_TO_COORD: Task(a.E(0), "VehicleDriveToCoord " + Xyz(a.XYZ(2))); return null;
                case Hash.TASK_VEHICLE_DRIVE_WANDER: Task(a.E(0), "VehicleDriveWander #" + a.I(1)); return null;
                case Hash.TASK_VEHICLE_PARK: Task(a.E(0), "VehiclePark " + Xyz(a.XYZ(2))); return null;
                case Hash.TASK_WANDER_STANDARD: Task(a.E(0), "WanderStandard"); return null;

                // ---------------- vehicles ----------------
                case Hash.SET_VEHICLE_DOORS_LOCKED: if ((e = a.E(0)) != null) e.LockStatus = a.I(1); return null;
                case Hash.SET_VEHICLE_DOORS_LOCKED_FOR_PLAYER: Flag(a.E(0), "LockedForPlayer", a.B(2)); return null;
                case Hash.SET_VEHICLE_DOOR_OPEN: a.E(0)?.OpenDoors.Add(a.I(1)); return null;
                case Hash.SET_VEHICLE_DOOR_SHUT: a.E(0)?.OpenDoors.Remove(a.I(1)); return null;
                case Hash.SET_VEHICLE_ENGINE_ON: if ((e = a.E(0)) != null) e.EngineOn = a.B(1); return null;
                case Hash.SET_VEHICLE_SIREN: if ((e = a.E(0)) != null) e.Siren = a.B(1); return null;
                case Hash.SET_VEHICLE_ALARM: if ((e = a.E(0)) != null) e.Alarm = a.B(1); return null;
                // The duration and mode arguments the game takes are ignored here; only the Horn
                // flag is set.
                case Hash.START_VEHICLE_HORN: if ((e = a.E(0)) != null) e.Horn = true; return null;
                case Hash.SET_VEHICLE_HANDBRAKE: Flag(a.E(0), "Handbrake", a.B(1)); return null;
                case Hash.SET_HELI_BLADES_FULL_SPEED: Flag(a.E(0), "HeliBladesFullSpeed", true); return null;
                // The stop is instant here: velocity drops to zero at once, and the distance and
                // duration arguments the game uses for the stop are ignored.
                case Hash.BRING_VEHICLE_TO_HALT: if ((e = a.E(0)) != null) e.Velocity = Vector3.Zero; return null;
                case Hash.GET_VEHICLE_NUMBER_PLATE_TEXT: return a.E(0)?.Plate ?? "";
                case Hash.GET_DISPLAY_NAME_FROM_VEHICLE_MODEL:
                {
                    int model = a.I(0);
                    // Only models of entities now in Sim.Entities are known here, and the answer
                    // is their ModelName in upper case. Any other model, even a valid one, gives
                    // "CARNOTFOUND", which the game returns only for unknown models.
                    var known = Sim.Entities.Values.FirstOrDefault(x => x.ModelHash == model);
                    return known != null ? known.ModelName.ToUpperInvariant() : "CARNOTFOUND";
                }
                case Hash.CLEAR_AREA_OF_VEHICLES:
                {
                    Vector3 at = a.XYZ(0);
                    // Only the centre and radius are read; the further flag arguments the game
                    // takes are ignored.
                    float r = a.F(3);
                    foreach (var v in Sim.Entities.Values.Where(x => x.IsVehicle && !x.Mission && x.Position.DistanceTo(at) <= r
                                 && !x.Seats.ContainsValue(Sim.PlayerHandle)).ToList())
                        Sim.Delete(v.Handle);
                    return null;
                }
                case Hash.GET_MODEL_DIMENSIONS:
                    a.Out(1, new Vector3(-1f, -2.25f, -0.75f));
                    a.Out(2, new Vector3(1f, 2.25f, 0.75f));
                    return null;
                case Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING:
                    a.Out(3, a.XYZ(0));
                    a.Out(4, 0f);
                    return true;

                // ---------------- the player ----------------
                case Hash.GET_PLAYER_WANTED_LEVEL: return Sim.WantedLevel;
                case Hash.CLEAR_PLAYER_WANTED_LEVEL: Sim.WantedLevel = 0; return null;
                case Hash.SET_POLICE_IGNORE_PLAYER: Sim.PoliceIgnore = a.B(1); return null;
                case Hash.ENABLE_DISPATCH_SERVICE: Sim.DispatchOn[a.I(0)] = a.B(1); return null;
                case Hash.IS_PLAYER_DEAD: return player == null || player.Dead;
                case Hash.IS_PLAYER_BEING_ARRESTED: return Sim.BeingArrested;
                case Hash.IS_PLAYER_PLAYING: return player != null && !player.Dead && !Sim.BeingArrested;
                case Hash.IS_PLAYER_FREE_AIMING: return player != null && Aiming;
                case Hash.GET_ENTITY_PLAYER_IS_FREE_AIMING_AT:
                {
                    bool found = player != null && Aiming && Sim.Get(Sim.AimedEntity) != null;
                    a.Out(1, found ? Sim.AimedEntity : 0);
                    return found;
                }
                case Hash.SET_PLAYER_MAX_ARMOUR: Sim.PlayerMaxArmor = a.I(1); return null;
                case Hash.GET_PLAYER_MAX_ARMOUR: return Sim.PlayerMaxArmor;
                case Hash.SET_PLAYER_HEALTH_RECHARGE_MULTIPLIER: Flag(player, "HealthRechargeMultiplier", a.F(1)); return null;
                case Hash.GET_PLAYER_UNDERWATER_TIME_REMAINING:
                    if (Sim.Pose != "underwater") { _underwaterSince = -1; return 10f; }
                    if (_underwaterSince < 0) _underwaterSince = Sim.GameTime;
                    return System.Math.Max(0f, 10f - (Sim.GameTime - _underwaterSince) / 1000f);
                case Hash.ENABLE_SPECIAL_ABILITY: Sim.SpecialAbilityEnabled = a.B(1); if (!a.B(1)) Sim.SpecialAbilityActive = false; return null;
                case Hash.IS_SPECIAL_ABILITY_ACTIVE:
                    if (Sim.SpecialAbilityEnabled && new[] { (int)Control.SpecialAbility, (int)Control.SpecialAbilityPC }
                            .Any(c => Sim.Pressed.Contains(c) && !Sim.Disabled.Contains(c)))
                        Sim.SpecialAbilityActive = true;
                    return Sim.SpecialAbilityActive;
                case Hash.SPECIAL_ABILITY_DEACTIVATE: Sim.SpecialAbilityActive = false; return null;

                // ---------------- clock ----------------
                case Hash.GET_CLOCK_YEAR: return Sim.Clock.Year;
                case Hash.GET_CLOCK_MONTH: return Sim.Clock.Month - 1; // the game counts months from 0
                case Hash.GET_CLOCK_DAY_OF_MONTH: return Sim.Clock.Day;
                case Hash.GET_CLOCK_HOURS: return Sim.Clock.Hour;
                case Hash.GET_CLOCK_MINUTES: return Sim.Clock.Minute;

                // ---------------- controls ----------------
                case Hash.DISABLE_CONTROL_ACTION: Sim.Disabled.Add(a.I(1)); return null;
                case Hash.IS_DISABLED_CONTROL_JUST_PRESSED: return Sim.Pressed.Contains(a.I(1));

                // ---------------- streaming ----------------
                case Hash.REQUEST_STREAMED_TEXTURE_DICT: Sim.Request("txd:" + a.S(0)); return null;
                case Hash.HAS_STREAMED_TEXTURE_DICT_LOADED: return Sim.TxdLoaded(a.S(0));
                case Hash.SET_STREAMED_TEXTURE_DICT_AS_NO_LONGER_NEEDED: Sim.Requested.Remove("txd:" + a.S(0)); return null;
                case Hash.REQUEST_ANIM_DICT: Sim.Request("anim:" + a.S(0)); return null;
                case Hash.HAS_ANIM_DICT_LOADED: return Sim.IsStreamed("anim:" + a.S(0));
                case Hash.GET_TEXTURE_RESOLUTION:
                {
                    string dir = Path.Combine(Sim.TexturesDir, a.S(0));
                    bool there = Sim.TxdLoaded(a.S(0)) && a.S(1) != "" && Directory.GetFiles(dir, a.S(1) + ".*").Length > 0;
                    return there ? new Vector3(64f, 64f, 0f) : Vector3.Zero;
                }

                // ---------------- screen and camera ----------------
                case Hash.GET_SCREEN_COORD_FROM_WORLD_COORD:
                    a.Out(3, 0.5f);
                    a.Out(4, 0.5f);
                    return true;
                case Hash.GET_GAMEPLAY_CAM_FOV: return 50f;
                case Hash.GET_FOLLOW_PED_CAM_VIEW_MODE: return 1;
                case Hash.GET_ASPECT_RATIO: return 16f / 9f;
                case Hash.IS_PAUSE_MENU_ACTIVE:
                case Hash.IS_SCREEN_FADED_OUT:
                case Hash.IS_SCREEN_FADING_IN:
                case Hash.IS_SCREEN_FADING_OUT:
                case Hash.IS_HELP_MESSAGE_ON_SCREEN: return false;
                case Hash.CLEAR_ALL_HELP_MESSAGES: return null;

                // ---------------- drawing and text ----------------
                case Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT: BeginText("text"); return null;
                case Hash.BEGIN_TEXT_COMMAND_THEFEED_POST: BeginText("feed"); return null;
                case Hash.BEGIN_TEXT_COMMAND_SET_BLIP_NAME: BeginText("blip"); return null;
                case Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME: _text.Append(a.S(0)); return null;
                case Hash.END_TEXT_COMMAND_DISPLAY_TEXT:
                    if (_textKind == "text") Sim.Draw.Add(Inv($"text {a.F(0):0.00} {a.F(1):0.00} {EndText()}"));
                    return null;
                case Hash.END_TEXT_COMMAND_THEFEED_POST_MESSAGETEXT:
                    // Picks the message's picture and sender; the post itself goes out with the ticker.
                    return _textKind == "feed" ? _feedHandle + 1 : 0;
                case Hash.END_TEXT_COMMAND_THEFEED_POST_TICKER:
                    if (_textKind != "feed") return 0;
                    Sim.Print("[notify] " + EndText());
                    return ++_feedHandle;
                // Does nothing here; the game removes the posted notification with that handle.
                case Hash.THEFEED_REMOVE_ITEM: return null;
                case Hash.END_TEXT_COMMAND_SET_BLIP_NAME:
                {
                    if (_textKind != "blip") return null;
                    string name = EndText();
                    if (!Sim.Blips.TryGetValue(a.I(0), out var blip) || !blip.Exists) return null;
                    blip.Name = name;
                    var owner = Sim.Get(blip.EntityHandle);
                    Sim.Print("[blip] " + name + " " + Xyz(owner != null ? Sim.PositionOf(owner) : blip.Position));
                    return null;
                }
                case Hash.DRAW_SPRITE:
                    // Only the dictionary, name, position and size are recorded; heading and
                    // colour arguments are dropped.
                    Sim.Draw.Add(Inv($"sprite {a.S(0)}/{a.S(1)} {a.F(2):0.00} {a.F(3):0.00} {a.F(4):0.00} {a.F(5):0.00}"));
                    return null;
                case Hash.DRAW_RECT:
                    Sim.Draw.Add(Inv($"rect {a.F(0):0.00} {a.F(1):0.00} {a.F(2):0.00} {a.F(3):0.00} {a.I(4)},{a.I(5)},{a.I(6)},{a.I(7)}"));
                    return null;
                case Hash.DRAW_MARKER:
                    // Only the marker type and position are recorded; the many direction, scale
                    // and colour arguments are ignored.
                    Sim.Draw.Add("marker " + a.I(0) + " " + Xyz(a.XYZ(1)));
                    return null;
                // Text style is dropped here, so the text draw entry carries only position and
                // string; the game applies these settings to the next text drawn.
                case Hash.SET_TEXT_CENTRE:
                case Hash.SET_TEXT_COLOUR:
                case Hash.SET_TEXT_DROP_SHADOW:
                case Hash.SET_TEXT_FONT:
                case Hash.SET_TEXT_OUTLINE:
                case Hash.SET_TEXT_RIGHT_JUSTIFY:
                case Hash.SET_TEXT_SCALE:
                case Hash.SET_TEXT_WRAP: return null;

                // ---------------- no effect in this world ----------------
                case Hash.ANIMPOSTFX_PLAY:
                case Hash.ANIMPOSTFX_STOP:
                case Hash.ANIMPOSTFX_STOP_ALL:
                case Hash.PLAY_SOUND_FRONTEND:
                case Hash.START_AUDIO_SCENE:
                case Hash.STOP_AUDIO_SCENE:
                case Hash.HIDE_HUD_COMPONENT_THIS_FRAME: Sim.Draw.Add("hide hud " + a.I(0)); return null;
                case Hash.SET_BIGMAP_ACTIVE:
                case Hash.SET_POLICE_RADAR_BLIPS: return null;

                // Any other value (a raw (Hash)0x... cast) is accepted and does nothing.
                default: return null;
            }
        }
    }
}
