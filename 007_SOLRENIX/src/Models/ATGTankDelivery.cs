/*
 * Snapshots a tank's state at the start and end of a delivery. Subtracting a starting value from
 * its ending partner gives the change, so volume 1200 to 5200 is 4000. Unset times stay
 * DateTime.MinValue.
 */
using System;

namespace SOLRENIX.Models
{
	public class ATGTankDelivery
	{
		public DateTime startingTime { get; set; }
		public DateTime endingTime { get; set; }
		public int TankId { get; set; }
		public int ProductCode { get; set; }
		public decimal startingVolume { get; set; }
		public decimal startingTCVolume { get; set; }
		public decimal startingWater { get; set; }
		public decimal startingTemp { get; set; }
		public decimal endingVolume { get; set; }
		public decimal endingTCVolume { get; set; }
		public decimal endingWater { get; set; }
		public decimal endingTemp { get; set; }
		public decimal startingHeight { get; set; }
		public decimal endingHeight { get; set; }
	}
}
