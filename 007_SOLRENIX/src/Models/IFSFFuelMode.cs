/*
 * Names a fuel mode by a number string and a name.
 */
namespace SOLRENIX.Models
{
    public class IFSFFuelMode
    {
        public string modeno { get; set; }
        public string modename { get; set; }
    }
}
