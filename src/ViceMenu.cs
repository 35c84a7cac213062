public class ViceMenu
{
    public enum PreviewTarget { None, PistolReticle, ShotgunReticle, RifleReticle, HitWhite, HitYellow, HitRed }

    public static bool IsMenuOpen;
    public static PreviewTarget ActivePreview = PreviewTarget.None;
    public static bool ForceWantedPreview, ForceEvidencePreview, ForceJammerPreview;
    public static int PreviewStars;
    public static ViceWanted2.WantedState PreviewWantedState;
}
