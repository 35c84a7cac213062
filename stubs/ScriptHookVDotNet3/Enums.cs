// Stand-in for the script host's small GTA enums that src/ names: animation flags, blips, seats,
// vehicle locks, ped types and the enter/leave vehicle flags.
using System;

namespace GTA
{
    [Flags]
    public enum AnimationFlags { None = 0, UpperBodyOnly = 16, AllowRotation = 32 }

    public enum BlipSprite { Standard = 1, BigCircle = 9, Store = 52, PoliceCar = 56, DollarSign = 108, PersonalVehicleCar = 225 }

    public enum BlipColor { White = 0, Red = 1, Green = 2, Blue = 3, Yellow2 = 46 }

    public enum VehicleSeat { Driver = -1, RightFront = 0, LeftRear = 1, RightRear = 2 }

    public enum VehicleLockStatus { None = 0, Unlocked = 1, Locked = 2 }

    public enum PedType { CivMale = 4, CivFemale = 5, Cop = 6, Swat = 27, Animal = 28, Army = 29 }

    [Flags]
    public enum EnterVehicleFlags { None = 0 }

    [Flags]
    public enum LeaveVehicleFlags { None = 0, LeaveDoorOpen = 256 }
}
