// Stand-in for the script host's GTA.Game, GTA.Player, GTA.GameplayCamera and GTA.Scaleform over the
// Sim world. Rules for what the world has no data for:
// - Game.IsControlPressed/IsControlJustPressed read the input whether or not a script disabled the
//   control this frame (disabling only keeps the game itself from reacting to it).
// - The world has no text labels: a label's localized string reads empty.
// - The gameplay camera is at the player and looks the way the player faces.
// - A scaleform movie is loaded the frame after it is asked for; its function calls do nothing.
using System;
using GTA.Math;

namespace GTA
{
    public enum WindowTitle { CELL_EMAIL_BOD }

    public static class Game
    {
        public static Player Player => new Player(0);

        public static int GameTime => Sim.GameTime;
        public static int FrameCount => Sim.FrameCount;
        public static float LastFrameTime => Sim.FrameMs / 1000f;
        public static float TimeScale { get => Sim.TimeScale; set => Sim.TimeScale = value; }

        public static int GenerateHash(string input) => Model.Register(input);

        public static bool IsControlPressed(Control control) => Sim.Held.Contains((int)control) || Sim.Pressed.Contains((int)control);
        public static bool IsControlJustPressed(Control control) => Sim.Pressed.Contains((int)control);
        public static void DisableControlThisFrame(Control control) => Sim.Disabled.Add((int)control);

        public static bool WasCheatStringJustEntered(string cheat) =>
            Sim.CheatEntered != null && string.Equals(Sim.CheatEntered, cheat, StringComparison.OrdinalIgnoreCase);

        /// <summary>The on-screen keyboard: answers with the next text the host queued, or "" when none.</summary>
        public static string GetUserInput(WindowTitle windowTitle, string defaultText, int maxLength)
        {
            Sim.Print($"[input] {windowTitle} {defaultText}");
            string text = Sim.Typed.Count > 0 ? Sim.Typed.Dequeue() : "";
            return text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }

        public static string GetLocalizedString(string entry) => "";
    }

    public sealed class Player
    {
        public Player(int handle) { Handle = handle; }

        /// <summary>The player's index (0), not the ped's handle.</summary>
        public int Handle { get; }
        public Ped Character => new Ped(Sim.PlayerHandle);
        public int WantedLevel { get => Sim.WantedLevel; set => Sim.WantedLevel = System.Math.Max(0, System.Math.Min(5, value)); }
    }

    public static class GameplayCamera
    {
        private static SimEntity P => Sim.PlayerPed;
        public static Vector3 Position => P == null ? Vector3.Zero : Sim.PositionOf(P);
        public static Vector3 Direction => P == null ? new Vector3(0, 1, 0) : new Ped(P.Handle).ForwardVector;
    }

    public sealed class Scaleform
    {
        private readonly string _key;
        public Scaleform(string name) { _key = "scaleform:" + name; Sim.Request(_key); }
        public bool IsLoaded => Sim.IsStreamed(_key);
        public void CallFunction(string function, params object[] arguments) { }
    }
}
