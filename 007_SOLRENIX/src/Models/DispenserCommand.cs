using SOLRENIX.Enums;

namespace SOLRENIX.Models
{
    /// <summary>
    /// One operator command queued on a dispenser; the pump side applies it on its next pass.
    /// </summary>
    public class DispenserCommand
    {
        public DispenserCommandType commandtype { get; set; }
        public MOPType? MOPType { get; set; }
        public decimal? AuthAmount { get; set; }
        public decimal? AuthVolume { get; set; }
        public PresetType? PresetType { get; set; }
        /// <summary>
        /// Hose 0 means no specific hose.
        /// </summary>
        public int AuthHose { get; set; }
        public string ReleaseToken { get; set; }
    }
}
