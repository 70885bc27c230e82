namespace SOLRENIX.Models
{
    /// <summary>
    /// One hose of a dispenser: its grade, prices and totals. sendPrices and getTotals ask the pump
    /// side to send the prices or read the totals on its next pass.
    /// </summary>
    public class DispenserHose
    {
        public int hoseId { get; set; }
        public FuelGrade assignedFuelGrade { get; set; }
        public decimal cashPrice { get; set; }
        public decimal creditPrice { get; set; }
        public decimal cashTotal { get; set; }
        public decimal creditTotal { get; set; }
        public decimal volumeTotal { get; set; }
        public bool sendPrices { get; set; }
        public bool getTotals { get; set; } = true;
    }
}
