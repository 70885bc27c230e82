/*
 * Minimal record pairing an integer Id with a fuel mode number string.
 */
namespace SOLRENIX.Models.IFSF
{
    public class IFSFFPFuelModeDBR
    {
        public int Id { get; set; }
        public string ModeNo { get; set; }
    }
}
