/*
 * Selects serial or Ethernet links; Serial is 0 and the default.
 */
namespace SOLRENIX.Enums
{
    public enum CommType
    {
        Serial,
        Ethernet,
    }
}
