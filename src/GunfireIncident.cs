/*
 * Tracks a gunfire burst's shot count and timing, and expires it once the gap since the last shot
 * exceeds a given limit.
 */
using GTA;
using GTA.Math;
using GTA.Native;

public class GunfireIncident
{
    public int ShotCount = 0;
    public int FirstShotGameTime = 0;
    public int LastShotGameTime = 0;
    public bool Reported = false;
    public bool IsExpired(int nowGameTime, int expiryMs) => nowGameTime - LastShotGameTime > expiryMs;
}
