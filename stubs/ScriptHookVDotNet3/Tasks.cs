// Stand-in for the script host's GTA.TaskInvoker and GTA.TaskSequence. Peds do not act by themselves
// in the Sim world: a task is recorded as the ped's LastTask (a short text), not simulated. A
// sequence records its tasks and hands them to the ped as one "Sequence a; b; ..." task.
using System;
using System.Collections.Generic;
using System.Globalization;
using GTA.Math;

namespace GTA
{
    public sealed class TaskInvoker
    {
        private readonly Action<string> _record;

        internal TaskInvoker(Ped ped) { _record = t => { var e = ped.E; if (e != null) e.LastTask = t; }; }
        internal TaskInvoker(TaskSequence seq) { _record = t => { if (!seq.IsClosed) seq.Tasks.Add(t); }; }

        internal static string Of(Entity e) => "#" + (e?.Handle ?? 0);
        internal static string Of(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "{0:0.0} {1:0.0} {2:0.0}", v.X, v.Y, v.Z);

        public void ClearAll() => _record("");
        public void EnterVehicle(Vehicle vehicle, VehicleSeat seat, int timeout, float speed, EnterVehicleFlags flag = EnterVehicleFlags.None)
            => _record($"EnterVehicle {Of(vehicle)} {seat}");
        public void FightAgainst(Ped target) => _record("Combat " + Of(target));
        public void FleeFrom(Ped ped) => _record("FleeFrom " + Of(ped));
        public void HandsUp(int duration) => _record("HandsUp " + duration);
        public void LeaveVehicle(Vehicle vehicle, bool closeDoor) => _record("LeaveVehicle " + Of(vehicle));
        public void LeaveVehicle(Vehicle vehicle, LeaveVehicleFlags flags) => _record("LeaveVehicle " + Of(vehicle));
        public void LookAt(Entity target, int duration) => _record("LookAt " + Of(target));
        public void PerformSequence(TaskSequence sequence) => _record("Sequence " + string.Join("; ", sequence.Tasks));
        public void PlayAnimation(string dict, string name, float speed, int duration, AnimationFlags flags) => _record($"PlayAnimation {dict} {name}");
        public void RunTo(Vector3 position) => _record("RunTo " + Of(position));
        public void TurnTo(Entity target, int duration) => _record("TurnTo " + Of(target));
    }

    public sealed class TaskSequence : IDisposable
    {
        internal readonly List<string> Tasks = new List<string>();
        public TaskSequence() { AddTask = new TaskInvoker(this); }
        public TaskInvoker AddTask { get; }
        public bool IsClosed { get; private set; }
        public void Close() => IsClosed = true;
        public void Dispose() { }
    }
}
