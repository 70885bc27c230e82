/*
 * Holds one fuel grade: its letter, an optional low-blend percent, per-index credit and cash
 * prices, and a changed flag.
 */
namespace SOLRENIX.Models
{
    public class FuelGrade
    {
        public char grade { get; set; }
        public int? lowblendpercent { get; set; }
        public decimal[] creditprice { get; set; }
        public decimal[] cashprice { get; set; }
        public bool changed { get; set; }

        /// <summary>
        /// Both price arrays start with four entries of zero.
        /// </summary>
        public FuelGrade()
        {
            grade = '0';
            creditprice = new decimal[4];
            cashprice = new decimal[4];
        }
        public override string ToString()
        {
            return grade.ToString();
        }
    }
}
