/*
 * Dispenser commands, numbered implicitly from 0; AUTHORIZE is the default.
 */
namespace SOLRENIX.Enums
{
    public enum DispenserCommandType
    {
        AUTHORIZE,
        STOP,
        RESUME,
        DEAUTHORIZE,
        PAYOUT
    }
}
