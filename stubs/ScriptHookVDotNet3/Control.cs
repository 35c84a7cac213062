// Stand-in for the script host's GTA.Control: the game's input actions that src/, the menu
// stand-in and the host use. Numbers src/ also uses raw keep their value (Attack 24, Aim 25,
// Context 51; 46 is the second E binding).
namespace GTA
{
    public enum Control
    {
        Enter = 23,
        Attack = 24,
        Aim = 25,
        SpecialAbility = 28,
        SpecialAbilitySecondary = 29,
        TalkE = 46,
        MultiplayerInfo = 48,
        Context = 51,
        VehicleAim = 68,
        VehicleAttack = 69,
        FrontendDown = 187,
        FrontendUp = 188,
        FrontendLeft = 189,
        FrontendRight = 190,
        FrontendAccept = 201,
        FrontendCancel = 202,
        SpecialAbilityPC = 171
    }
}
