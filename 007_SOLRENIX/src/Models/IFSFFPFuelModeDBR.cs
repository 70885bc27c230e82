/*
 * Minimal record linking an integer Id to a mode number string.
 */
namespace SOLRENIX.Models
{
    public class IFSFFPFuelModeDBR
    {
        public int Id { get; set; }
        public string ModeNo { get; set; }

    }
}
