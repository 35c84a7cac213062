// Stand-in for the script host's native-call API (GTA.Native): Function.Call, its arguments and the
// Hash enum. The Hash enum holds only the natives src/ names; its values are plain numbers of this
// stand-in, so any raw (Hash)0x... value the code casts is no member: it is accepted and does nothing.
// NativeCalls.cs runs each named native over the in-memory world (Sim).
using System;
using GTA.Math;

namespace GTA.Native
{
    public enum Hash : ulong
    {
        ADD_RELATIONSHIP_GROUP = 1,
        ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME = 2,
        ANIMPOSTFX_PLAY = 3,
        ANIMPOSTFX_STOP = 4,
        ANIMPOSTFX_STOP_ALL = 5,
        BEGIN_TEXT_COMMAND_DISPLAY_TEXT = 6,
        BEGIN_TEXT_COMMAND_SET_BLIP_NAME = 7,
        BEGIN_TEXT_COMMAND_THEFEED_POST = 8,
        BRING_VEHICLE_TO_HALT = 9,
        CLEAR_ALL_HELP_MESSAGES = 10,
        CLEAR_AREA_OF_VEHICLES = 11,
        CLEAR_ENTITY_LAST_DAMAGE_ENTITY = 12,
        CLEAR_PED_TASKS = 13,
        CLEAR_PED_TASKS_IMMEDIATELY = 14,
        CLEAR_PLAYER_WANTED_LEVEL = 15,
        DISABLE_CONTROL_ACTION = 16,
        DOES_ENTITY_EXIST = 17,
        DRAW_MARKER = 18,
        DRAW_RECT = 19,
        DRAW_SPRITE = 20,
        ENABLE_DISPATCH_SERVICE = 21,
        ENABLE_SPECIAL_ABILITY = 22,
        END_TEXT_COMMAND_DISPLAY_TEXT = 23,
        END_TEXT_COMMAND_SET_BLIP_NAME = 24,
        END_TEXT_COMMAND_THEFEED_POST_MESSAGETEXT = 25,
        END_TEXT_COMMAND_THEFEED_POST_TICKER = 26,
        GET_ASPECT_RATIO = 27,
        GET_CLOCK_DAY_OF_MONTH = 28,
        GET_CLOCK_HOURS = 29,
        GET_CLOCK_MINUTES = 30,
        GET_CLOCK_MONTH = 31,
        GET_CLOCK_YEAR = 32,
        GET_CLOSEST_VEHICLE_NODE_WITH_HEADING = 33,
        GET_DISPLAY_NAME_FROM_VEHICLE_MODEL = 34,
        GET_ENTITY_HEALTH = 35,
        GET_ENTITY_MAX_HEALTH = 36,
        GET_ENTITY_PLAYER_IS_FREE_AIMING_AT = 37,
        GET_ENTITY_SPEED = 38,
        GET_FOLLOW_PED_CAM_VIEW_MODE = 39,
        GET_GAMEPLAY_CAM_FOV = 40,
        GET_IS_TASK_ACTIVE = 41,
        GET_MODEL_DIMENSIONS = 42,
        GET_NUMBER_OF_PED_DRAWABLE_VARIATIONS = 43,
        GET_NUMBER_OF_PED_TEXTURE_VARIATIONS = 44,
        GET_PED_ARMOUR = 45,
        GET_PED_CAUSE_OF_DEATH = 46,
        GET_PED_DRAWABLE_VARIATION = 47,
        GET_PED_LAST_DAMAGE_BONE = 48,
        GET_PED_RELATIONSHIP_GROUP_HASH = 49,
        GET_PED_SOURCE_OF_DEATH = 50,
        GET_PED_STEALTH_MOVEMENT = 51,
        GET_PED_TEXTURE_VARIATION = 52,
        GET_PED_TYPE = 53,
        GET_PLAYER_MAX_ARMOUR = 54,
        GET_PLAYER_UNDERWATER_TIME_REMAINING = 55,
        GET_PLAYER_WANTED_LEVEL = 56,
        GET_SCREEN_COORD_FROM_WORLD_COORD = 57,
        GET_TEXTURE_RESOLUTION = 58,
        GET_VEHICLE_NUMBER_PLATE_TEXT = 59,
        HAS_ANIM_DICT_LOADED = 60,
        HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY = 61,
        HAS_ENTITY_CLEAR_LOS_TO_ENTITY = 62,
        HAS_STREAMED_TEXTURE_DICT_LOADED = 63,
        HIDE_HUD_COMPONENT_THIS_FRAME = 64,
        IS_DISABLED_CONTROL_JUST_PRESSED = 65,
        IS_ENTITY_A_MISSION_ENTITY = 66,
        IS_ENTITY_DEAD = 67,
        IS_ENTITY_ON_SCREEN = 68,
        IS_HELP_MESSAGE_ON_SCREEN = 69,
        IS_PAUSE_MENU_ACTIVE = 70,
        IS_PED_DUCKING = 71,
        IS_PED_HUMAN = 72,
        IS_PED_IN_COMBAT = 73,
        IS_PLAYER_BEING_ARRESTED = 74,
        IS_PLAYER_DEAD = 75,
        IS_PLAYER_FREE_AIMING = 76,
        IS_PLAYER_PLAYING = 77,
        IS_SCREEN_FADED_OUT = 78,
        IS_SCREEN_FADING_IN = 79,
        IS_SCREEN_FADING_OUT = 80,
        IS_SPECIAL_ABILITY_ACTIVE = 81,
        PLACE_OBJECT_ON_GROUND_PROPERLY = 82,
        PLAY_SOUND_FRONTEND = 83,
        REMOVE_ALL_PED_WEAPONS = 84,
        REQUEST_ANIM_DICT = 85,
        REQUEST_STREAMED_TEXTURE_DICT = 86,
        SET_BIGMAP_ACTIVE = 87,
        SET_BLOCKING_OF_NON_TEMPORARY_EVENTS = 88,
        SET_CURRENT_PED_WEAPON = 89,
        SET_DRIVER_ABILITY = 90,
        SET_DRIVER_AGGRESSIVENESS = 91,
        SET_ENTITY_AS_MISSION_ENTITY = 92,
        SET_ENTITY_HEALTH = 93,
        SET_HELI_BLADES_FULL_SPEED = 94,
        SET_PED_ACCURACY = 95,
        SET_PED_ARMOUR = 96,
        SET_PED_CAN_BE_TARGETTED_BY_TEAM = 97,
        SET_PED_COMBAT_ABILITY = 98,
        SET_PED_COMBAT_ATTRIBUTES = 99,
        SET_PED_COMBAT_MOVEMENT = 100,
        SET_PED_COMBAT_RANGE = 101,
        SET_PED_COMPONENT_VARIATION = 102,
        SET_PED_KEEP_TASK = 103,
        SET_PED_RANDOM_COMPONENT_VARIATION = 104,
        SET_PED_RELATIONSHIP_GROUP_HASH = 105,
        SET_PLAYER_HEALTH_RECHARGE_MULTIPLIER = 106,
        SET_PLAYER_MAX_ARMOUR = 107,
        SET_POLICE_IGNORE_PLAYER = 108,
        SET_POLICE_RADAR_BLIPS = 109,
        SET_RELATIONSHIP_BETWEEN_GROUPS = 110,
        SET_STREAMED_TEXTURE_DICT_AS_NO_LONGER_NEEDED = 111,
        SET_TASK_VEHICLE_CHASE_IDEAL_PURSUIT_DISTANCE = 112,
        SET_TEXT_CENTRE = 113,
        SET_TEXT_COLOUR = 114,
        SET_TEXT_DROP_SHADOW = 115,
        SET_TEXT_FONT = 116,
        SET_TEXT_OUTLINE = 117,
        SET_TEXT_RIGHT_JUSTIFY = 118,
        SET_TEXT_SCALE = 119,
        SET_TEXT_WRAP = 120,
        SET_VEHICLE_ALARM = 121,
        SET_VEHICLE_DOORS_LOCKED = 122,
        SET_VEHICLE_DOORS_LOCKED_FOR_PLAYER = 123,
        SET_VEHICLE_DOOR_OPEN = 124,
        SET_VEHICLE_DOOR_SHUT = 125,
        SET_VEHICLE_ENGINE_ON = 126,
        SET_VEHICLE_HANDBRAKE = 127,
        SET_VEHICLE_ON_GROUND_PROPERLY = 128,
        SET_VEHICLE_SIREN = 129,
        SPECIAL_ABILITY_DEACTIVATE = 130,
        START_AUDIO_SCENE = 131,
        START_VEHICLE_HORN = 132,
        STOP_ANIM_TASK = 133,
        STOP_AUDIO_SCENE = 134,
        TASK_ARREST_PED = 135,
        TASK_COMBAT_PED = 136,
        TASK_DRIVE_BY = 137,
        TASK_GO_TO_COORD_ANY_MEANS = 138,
        TASK_HANDS_UP = 139,
        TASK_HELI_CHASE = 140,
        TASK_HELI_MISSION = 141,
        TASK_LEAVE_VEHICLE = 142,
        TASK_SEEK_COVER_FROM_POS = 143,
        TASK_SMART_FLEE_PED = 144,
        TASK_START_SCENARIO_IN_PLACE = 145,
        TASK_USE_MOBILE_PHONE_TIMED = 146,
        TASK_VEHICLE_CHASE = 147,
        TASK_VEHICLE_DRIVE_TO_COORD = 148,
        TASK_VEHICLE_DRIVE_WANDER = 149,
        TASK_VEHICLE_PARK = 150,
        TASK_WANDER_STANDARD = 151,
        THEFEED_REMOVE_ITEM = 152,
    }

    /// <summary>One argument of a native call: the plain value it carries.</summary>
    public class InputArgument
    {
        internal readonly object Value;

        public InputArgument(object value) { Value = value; }

        public static implicit operator InputArgument(bool value) => new InputArgument(value);
        public static implicit operator InputArgument(byte value) => new InputArgument((int)value);
        public static implicit operator InputArgument(sbyte value) => new InputArgument((int)value);
        public static implicit operator InputArgument(short value) => new InputArgument((int)value);
        public static implicit operator InputArgument(ushort value) => new InputArgument((int)value);
        public static implicit operator InputArgument(int value) => new InputArgument(value);
        public static implicit operator InputArgument(uint value) => new InputArgument(unchecked((int)value));
        public static implicit operator InputArgument(long value) => new InputArgument(value);
        public static implicit operator InputArgument(ulong value) => new InputArgument(unchecked((long)value));
        public static implicit operator InputArgument(float value) => new InputArgument(value);
        public static implicit operator InputArgument(double value) => new InputArgument((float)value);
        public static implicit operator InputArgument(string value) => new InputArgument(value);
        public static implicit operator InputArgument(Enum value) => new InputArgument(unchecked((int)Convert.ToInt64(value)));
        // Game objects pass their handle; a Player passes its index (0), a Model its hash.
        public static implicit operator InputArgument(Entity value) => new InputArgument(value?.Handle ?? 0);
        public static implicit operator InputArgument(Player value) => new InputArgument(value?.Handle ?? 0);
        public static implicit operator InputArgument(Blip value) => new InputArgument(value?.Handle ?? 0);
        public static implicit operator InputArgument(Model value) => new InputArgument(value.Hash);
    }

    /// <summary>An argument the native writes a result into.</summary>
    public class OutputArgument : InputArgument
    {
        internal object Result;

        /// <summary>
        /// Unlike the real OutputArgument, which reserves native memory for the result and is
        /// disposable, this one carries null as its value and keeps whatever the native stores in
        /// Result.
        /// </summary>
        public OutputArgument() : base(null) { }

        public T GetResult<T>() => Function.ConvertTo<T>(Result);
    }

    /// <summary>Calls a native by its hash over the in-memory world.</summary>
    public static class Function
    {
        public static void Call(Hash hash, params InputArgument[] arguments) => NativeCalls.Invoke(hash, arguments);

        public static T Call<T>(Hash hash, params InputArgument[] arguments) => ConvertTo<T>(NativeCalls.Invoke(hash, arguments));

        /// <summary>Converts a native's result (bool, int, long, float, string, Vector3 or null) to T.</summary>
        internal static T ConvertTo<T>(object value)
        {
            if (value is T same) return same;
            Type t = typeof(T);
            if (value == null) return t == typeof(string) ? (T)(object)"" : default(T);
            if (t == typeof(string)) return (T)(object)value.ToString();
            // A Vector3 result passes only through the first check, when the native already
            // returned one; any other value asked for as Vector3 gives the zero vector, while the
            // real call reads the three coordinates from the native's result.
            if (t == typeof(Vector3) || !(value is IConvertible)) return default(T);
            if (t == typeof(float)) return (T)(object)ToFloat(value);
            if (t == typeof(double)) return (T)(object)(double)ToFloat(value);
            // Numbers convert by value here: a result of 3.7f read as int truncates to 3, and read
            // as bool it is true because 3 is not 0, while the real Function.Call takes the raw
            // bits the native returned.
            long n = ToLong(value);
            if (t == typeof(bool)) return (T)(object)(n != 0);
            if (t == typeof(int)) return (T)(object)unchecked((int)n);
            if (t == typeof(uint)) return (T)(object)unchecked((uint)n);
            if (t == typeof(long)) return (T)(object)n;
            if (t == typeof(ulong)) return (T)(object)unchecked((ulong)n);
            if (t.IsEnum) return (T)Enum.ToObject(t, n);
            // Any other T gives its default here, where the real Function.Call throws for a return
            // type it cannot convert.
            return default(T);
        }

        internal static long ToLong(object value)
        {
            switch (value)
            {
                case null: return 0;
                case bool b: return b ? 1 : 0;
                case float f: return (long)f;
                case double d: return (long)d;
                case ulong u: return unchecked((long)u);
                // A string reads as 0, so a result of "12" asked for as int gives 0, where the
                // real call would hand back the raw text pointer instead.
                case string _: return 0;
                case IConvertible c: return c.ToInt64(null);
                default: return 0;
            }
        }

        internal static float ToFloat(object value)
        {
            switch (value)
            {
                case float f: return f;
                case double d: return (float)d;
                case IConvertible c when !(value is string): return ToLong(value);
                default: return 0f;
            }
        }
    }
}
