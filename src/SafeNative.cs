/*
 * Null-safe checks that a ped exists and is alive, or that a vehicle exists, is alive and is
 * driveable.
 */
using GTA;

public static class SafeNative
{
    public static bool IsPedAlive(Ped ped)
    {
        return ped != null && ped.Exists() && !ped.IsDead;
    }

    public static bool IsVehicleDriveable(Vehicle veh)
    {
        return veh != null && veh.Exists() && veh.IsAlive && veh.IsDriveable;
    }
}
