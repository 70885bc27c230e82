/*
 * Fuel mode with a number and a name; both strings start null.
 */
namespace SOLRENIX.Models.IFSF
{
    public class IFSFFuelMode
    {
        public string modeno { get; set; }
        public string modename { get; set; }
    }
}
