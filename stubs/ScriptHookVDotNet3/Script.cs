// Stand-in for the script host's GTA.Script: the base class of every script the host creates.
// The host (Sim) raises Tick each frame, KeyDown/KeyUp for keys and Aborted on unload.
using System;
using System.Windows.Forms;

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;
        public event EventHandler Aborted;

        public int Interval { get; set; }
        public ScriptRunner Runner { get; }
        private int _nextTick;

        protected Script()
        {
            Runner = new ScriptRunner(this);
        }

        /// <summary>Pauses the calling script until the game clock has moved on by ms.</summary>
        public static void Wait(int ms)
        {
            ScriptRunner.Current?.WaitFor(ms);
        }

        public static void Yield() => Wait(0);

        internal void RaiseTick()
        {
            if (Sim.GameTime < _nextTick) return;
            _nextTick = Sim.GameTime + Interval;
            Tick?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseKey(bool down, KeyEventArgs e) => (down ? KeyDown : KeyUp)?.Invoke(this, e);
        internal void RaiseAborted() => Aborted?.Invoke(this, EventArgs.Empty);
    }
}
